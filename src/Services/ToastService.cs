/*
 * Short notices in the host window's bottom-right corner: a small borderless window per toast,
 * owned by the host but never activated, so typing carries on. Each one is coloured by its type,
 * stacks above the ones still showing, fades out after its duration and closes on a click. The
 * most recent toasts are kept, newest last, for the notification centre.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace NeuroGit.Services;

public enum ToastType { Info, Success, Warning, Error }

public static class ToastService
{
    /// <summary>
    /// History cap: the 51st notice removes the oldest.
    /// </summary>
    private const int Keep = 50;
    /// <summary>
    /// Stays null until Init; until then Show only records history.
    /// </summary>
    private static Window? _host;
    /// <summary>
    /// Open toasts in the order shown; Place stacks by this order and Close uses membership to
    /// close each toast once.
    /// </summary>
    private static readonly List<Window> _showing = new();
    private static readonly List<(string Message, ToastType Type, DateTime Time)> _recent = new();

    /// <summary>The last toasts shown, oldest first.</summary>
    public static IReadOnlyList<(string Message, ToastType Type, DateTime Time)> Recent => _recent;

    public static void Init(Window host) => _host = host;

    public static void Show(string message, ToastType type = ToastType.Info, int durationMs = 3000)
    {
        // History is updated before the host check, so notices raised while the window is hidden
        // still appear in Recent.
        _recent.Add((message, type, DateTime.Now));
        if (_recent.Count > Keep) _recent.RemoveAt(0);
        if (_host == null || !_host.IsVisible) return;

        // The stripe and icon colours are fixed per type, while the text and card background
        // follow the theme through resource references.
        var color = (Color)ColorConverter.ConvertFromString(type switch
        {
            ToastType.Success => "#06d6a0", ToastType.Warning => "#ffbe0b", ToastType.Error => "#ef476f", _ => "#4ea8de",
        });
        var icon = type switch { ToastType.Success => "✓", ToastType.Warning => "⚠", ToastType.Error => "✕", _ => "ℹ" };
        var row = new DockPanel();
        var mark = new TextBlock { Text = icon, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(color), Margin = new Thickness(0, 0, 10, 0) };
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        var text = new TextBlock { Text = message, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        row.Children.Add(text);
        var card = new Border
        {
            Child = row, MaxWidth = 380, Padding = new Thickness(14, 10, 16, 10), CornerRadius = new CornerRadius(6),
            BorderBrush = new SolidColorBrush(color), BorderThickness = new Thickness(4, 0, 0, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Opacity = 0.45 },
        };
        card.SetResourceReference(Border.BackgroundProperty, "Card");

        // The window starts transparent and far off-screen so it can size itself to its content
        // before Loaded moves it into place.
        var toast = new Window
        {
            Owner = _host, Content = card, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
            Padding = new Thickness(8), Opacity = 0, Left = -10000, Top = -10000,
        };
        toast.Loaded += (_, _) =>
        {
            Place(toast);
            toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
        };
        toast.MouseLeftButtonDown += (_, _) => Close(toast);
        // Added before Show so that Place, run from Loaded, finds this toast and sums only the
        // ones before it.
        _showing.Add(toast);
        toast.Show();

        // Durations under 500 ms are raised to 500; the 400 ms fade comes on top.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(500, durationMs)) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (_, _) => Close(toast);
            toast.BeginAnimation(UIElement.OpacityProperty, fade);
        };
        timer.Start();
    }

    /// <summary>Bottom-right of the host's client area, above the toasts already showing.</summary>
    private static void Place(Window toast)
    {
        // Without a presentation source for the host, the toast stays off-screen until it fades.
        if (_host == null || PresentationSource.FromVisual(_host) is not { CompositionTarget: { } target }) return;
        // PointToScreen returns device pixels, while Left and Top are device-independent; at 150%
        // scaling the screen point (1500, 900) becomes (1000, 600).
        var corner = target.TransformFromDevice.Transform(_host.PointToScreen(new Point(_host.ActualWidth, _host.ActualHeight)));
        // Computed only once, on load, so a toast does not move down when earlier ones close.
        var above = _showing.TakeWhile(t => t != toast).Sum(t => t.ActualHeight);
        toast.Left = corner.X - toast.ActualWidth - 12;
        // With the corner at (1000, 600), a 300×60 toast and 120 already above, Left is 688 and
        // Top is 384.
        toast.Top = corner.Y - toast.ActualHeight - 36 - above;
    }

    private static void Close(Window toast)
    {
        // A click during the fade followed by the fade's Completed handler closes the window only
        // once.
        if (!_showing.Remove(toast)) return;
        toast.Close();
    }
}
