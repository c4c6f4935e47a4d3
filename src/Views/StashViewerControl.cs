/*
 * The panel, named "stashViewer" in the main window, that shows one stash above the diff pane:
 * its title, the files it changed with their added and removed line counts, and a close mark.
 * Selecting a file raises FileSelected with that file's diff, which the window renders in the
 * diff pane; the first file is selected on Show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeuroGit.Models;

namespace NeuroGit.Views;

public class StashViewerControl : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly ListBox _files = new() { MaxHeight = 110, BorderThickness = new Thickness(0), Margin = new Thickness(0, 4, 0, 0) };

    public event Action<DiffModel>? FileSelected;

    public StashViewerControl()
    {
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Purple");
        _files.SetResourceReference(BackgroundProperty, "Card");
        _files.SetResourceReference(ForegroundProperty, "TextPrimary");
        _files.SelectionChanged += (_, _) => { if (_files.SelectedItem is ListBoxItem { Tag: DiffModel d }) FileSelected?.Invoke(d); };
        var close = new TextBlock { Text = "✕", FontSize = 12, Cursor = Cursors.Hand, ToolTip = "Close the stash view", Margin = new Thickness(8, 0, 0, 0) };
        close.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        close.MouseLeftButtonDown += (_, _) => Visibility = Visibility.Collapsed;
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(_title);
        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        body.Children.Add(_files);
        var frame = new Border { Child = body, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };
        frame.SetResourceReference(Border.BackgroundProperty, "Surface");
        frame.SetResourceReference(Border.BorderBrushProperty, "Purple");
        Content = frame;
    }

    public void Show(string title, IReadOnlyList<DiffModel> files)
    {
        _title.Text = $"📦 {title} — {files.Count} file(s)";
        _files.Items.Clear();
        foreach (var f in files)
            _files.Items.Add(new ListBoxItem { Content = $"{f.FilePath}   +{f.Additions} −{f.Deletions}", Tag = f, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 10.5 });
        Visibility = Visibility.Visible;
        if (_files.Items.Count > 0) _files.SelectedIndex = 0;
    }
}
