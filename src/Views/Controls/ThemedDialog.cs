/*
 * Builds borderless, rounded, theme-coloured modal dialogs entirely in code and shows them
 * synchronously. Each public method builds a message row (an icon from GetIcon and wrapped text)
 * and buttons from MakeButton, wraps them with WrapContent into a card with a title bar, and puts
 * that card in a transparent window from MakeWindow. ShowDialog then blocks until a button, a key
 * or the close glyph closes the window. Colours come from dynamic resource keys such as Surface,
 * Card, Border, TextPrimary, Accent, Red, Yellow, Green and Blue, so the active theme must define
 * them. The result lives in a local captured by the handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace NeuroGit.Views.Controls;

public static class ThemedDialog
{
    /// <summary>
    /// Returns true only when Yes is clicked or Enter is pressed; No, Escape and the title-bar
    /// close glyph all leave the result at its initial false. The type string picks both the icon
    /// and the Yes colour, e.g. "delete" gives a red warning glyph and a red Yes button.
    /// </summary>
    public static bool Confirm(string message, string title = "Confirm", string type = "question", Window? owner = null)
    {
        bool result = false;
        var w = MakeWindow(title, 420, owner);
        var content = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        var icon = GetIcon(type);
        icon.Margin = new Thickness(0, 2, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(icon);
        var tb = new TextBlock { Text = message, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 320, VerticalAlignment = VerticalAlignment.Center };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        row.Children.Add(tb);
        content.Children.Add(row);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var yes = MakeButton("Yes", true, type);
        var no = MakeButton("No", false);
        yes.Click += (_, _) => { result = true; w.Close(); };
        no.Click += (_, _) => { result = false; w.Close(); };
        btnRow.Children.Add(yes);
        btnRow.Children.Add(no);
        content.Children.Add(btnRow);
        w.Content = WrapContent(content);
        // PreviewKeyDown tunnels down from the window, so it sees keys before any button does;
        // Enter sets true whichever button has focus.
        w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { result = false; w.Close(); } if (e.Key == Key.Enter) { result = true; w.Close(); } };
        // ShowDialog blocks until the window closes, so by the next line the handlers have already
        // written result.
        w.ShowDialog();
        return result;
    }

    /// <summary>
    /// Single-button variant with no return value; OK, Enter, Escape and the close glyph all just
    /// close the window, which is 400 wide with text capped at 310.
    /// </summary>
    public static void Alert(string message, string title = "Info", string type = "info", Window? owner = null)
    {
        var w = MakeWindow(title, 400, owner);
        var content = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        var icon = GetIcon(type);
        icon.Margin = new Thickness(0, 2, 14, 0);
        row.Children.Add(icon);
        var tb = new TextBlock { Text = message, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 310 };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        row.Children.Add(tb);
        content.Children.Add(row);
        var ok = MakeButton("OK", true, type);
        // There is no button row here, so the lone OK button is right-aligned directly inside the
        // vertical content stack.
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Click += (_, _) => w.Close();
        content.Children.Add(ok);
        w.Content = WrapContent(content);
        w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape || e.Key == Key.Enter) w.Close(); };
        w.ShowDialog();
    }

    /// <summary>
    /// Same flow as Confirm with OK and Cancel labels, and warning as the default type, which gives
    /// a yellow icon and a yellow OK button with black text.
    /// </summary>
    public static bool OkCancel(string message, string title = "Confirm", string type = "warning", Window? owner = null)
    {
        bool result = false;
        var w = MakeWindow(title, 420, owner);
        var content = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        var icon = GetIcon(type);
        icon.Margin = new Thickness(0, 2, 14, 0);
        row.Children.Add(icon);
        var tb = new TextBlock { Text = message, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        row.Children.Add(tb);
        content.Children.Add(row);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = MakeButton("OK", true, type);
        var cancel = MakeButton("Cancel", false);
        ok.Click += (_, _) => { result = true; w.Close(); };
        cancel.Click += (_, _) => { result = false; w.Close(); };
        btnRow.Children.Add(ok);
        btnRow.Children.Add(cancel);
        content.Children.Add(btnRow);
        w.Content = WrapContent(content);
        w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { result = false; w.Close(); } if (e.Key == Key.Enter) { result = true; w.Close(); } };
        w.ShowDialog();
        return result;
    }

    /// <summary>
    /// Native chrome is removed and transparency enabled so only the rounded card from WrapContent
    /// shows; width is fixed and height follows the message length through SizeToContent.
    /// </summary>
    static Window MakeWindow(string title, int width, Window? owner)
    {
        var w = new Window
        {
            Title = title, Width = width, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, Topmost = true
        };
        // CenterOwner needs an owner to centre on, so without one the dialog centres on the screen
        // instead.
        if (owner != null) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // With no native title bar, a left press on the window starts a drag; DragMove throws when
        // the button is no longer down, and the empty catch swallows that.
        w.MouseLeftButtonDown += (_, _) => { try { w.DragMove(); } catch { } };
        return w;
    }

    /// <summary>
    /// Puts content under a title bar inside a rounded, shadowed card. Title text and the close
    /// action are not passed in; they are found on Loaded from whichever window hosts the border,
    /// so the shown title is the Title set in MakeWindow.
    /// </summary>
    static Border WrapContent(UIElement content)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5 }
        };
        border.SetResourceReference(Border.BackgroundProperty, "Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "Border");
        
        // Title bar
        var titleBar = new Border { Padding = new Thickness(16, 10, 10, 10) };
        titleBar.SetResourceReference(Border.BackgroundProperty, "Card");
        var titleDock = new DockPanel();
        // Added first and docked right, so the title text, as the DockPanel's last child, fills
        // the remaining width.
        var closeTb = new TextBlock { Text = "✕", FontSize = 11, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        closeTb.SetResourceReference(TextBlock.ForegroundProperty, "Red");
        DockPanel.SetDock(closeTb, Dock.Right);
        titleDock.Children.Add(closeTb);
        var titleText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        titleDock.Children.Add(titleText);
        titleBar.Child = titleDock;

        var stack = new StackPanel();
        stack.Children.Add(titleBar);
        stack.Children.Add(content);
        border.Child = stack;

        // Window.GetWindow finds the host only once the border is in a window's tree, hence the
        // wait for Loaded; with no host, the title stays empty and the glyph gets no close
        // handler.
        border.Loaded += (_, _) => {
            var host = Window.GetWindow(border);
            if (host != null) {
                titleText.Text = host.Title;
                closeTb.MouseLeftButtonDown += (_, _) => host.Close();
            }
        };
        return border;
    }

    /// <summary>
    /// Maps a type name, case-insensitively, to a glyph and a theme colour key, drawn in a 32x32
    /// circle (radius 16 is half the size). Unknown types, including "", fall back to "?" on
    /// Accent.
    /// </summary>
    static FrameworkElement GetIcon(string type)
    {
        var (icon, color) = type.ToLower() switch
        {
            "delete" or "danger" => ("⚠", "Red"),
            "warning" => ("⚠", "Yellow"),
            "success" => ("✓", "Green"),
            "info" => ("ℹ", "Blue"),
            "question" => ("?", "Accent"),
            _ => ("?", "Accent")
        };
        var border = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16) };
        border.SetResourceReference(Border.BackgroundProperty, color);
        var tb = new TextBlock { Text = icon, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        border.Child = tb;
        return border;
    }

    /// <summary>
    /// Primary buttons take their fill from type: delete or danger gives Red, warning gives Yellow,
    /// anything else Accent; secondary buttons use Card and TextPrimary. The right margin of 8
    /// spaces buttons placed side by side.
    /// </summary>
    static Button MakeButton(string label, bool isPrimary, string type = "")
    {
        var btn = new Button
        {
            Content = label, MinWidth = 80,
            Padding = new Thickness(16, 7, 16, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            FontSize = 11, FontWeight = isPrimary ? FontWeights.SemiBold : FontWeights.Normal
        };
        if (isPrimary)
        {
            var bg = type.ToLower() switch { "delete" or "danger" => "Red", "warning" => "Yellow", _ => "Accent" };
            btn.SetResourceReference(Control.BackgroundProperty, bg);
            // Text is black on the Yellow fill of "warning", in any letter case; every other primary
            // fill gets white text.
            btn.Foreground = type.ToLower() == "warning" ? Brushes.Black : Brushes.White;
        }
        else
        {
            btn.SetResourceReference(Control.BackgroundProperty, "Card");
            btn.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        }
        // Replaces the default button chrome with a 5-radius rounded border that takes background,
        // padding and border brush through TemplateBinding; the XAML is parsed anew for each
        // button.
        btn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border Background='{TemplateBinding Background}' CornerRadius='5' Padding='{TemplateBinding Padding}' BorderThickness='1' BorderBrush='{TemplateBinding BorderBrush}'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
        // Feeds the template's BorderBrush binding with the theme's Border colour.
        btn.SetResourceReference(Control.BorderBrushProperty, "Border");
        return btn;
    }
}
