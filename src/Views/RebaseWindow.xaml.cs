/*
 * Shows the entries GitService returns for a typed onto reference as editable rebase rows, then
 * applies the plan only as a soft reset to that reference. LoadItems fills _items from GitService,
 * and RenderItems builds one row per entry with an action ComboBox that writes back into _items.
 * Start_Click formats those actions into a confirmation text. The chosen actions are only
 * displayed; the reset uses just the onto text, and Started records whether it succeeded.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views;

public partial class RebaseWindow : Window
{
    private readonly GitService _git;
    private List<RebaseItem> _items = new();
    /// <summary>
    /// Sets the ComboBox order. An item whose Action is not one of these strings renders with
    /// nothing selected.
    /// </summary>
    private readonly string[] _actions = { "pick", "reword", "squash", "fixup", "drop" };
    /// <summary>
    /// Set only after ResetSoft returns without throwing; it stays false on cancel, on error or on
    /// a plain close.
    /// </summary>
    public bool Started { get; private set; }

    public RebaseWindow(GitService git, string defaultOnto = "")
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        _git = git;
        txtOnto.Text = defaultOnto;
        // With no default reference the list stays empty until Load Commits is clicked.
        if (!string.IsNullOrEmpty(defaultOnto)) LoadItems();
    }

    /// <summary>
    /// The window has no system title bar, so the header border calls DragMove. The button check
    /// matters because DragMove throws when the left button isn't down.
    /// </summary>
    private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void LoadCommits_Click(object s, RoutedEventArgs e) => LoadItems();

    private void LoadItems()
    {
        // A blank reference leaves the current rows as they are rather than clearing them.
        if (string.IsNullOrWhiteSpace(txtOnto.Text)) return;
        _items = _git.GetRebaseItems(txtOnto.Text, 20);
        RenderItems();
    }

    private void RenderItems()
    {
        // Rows are rebuilt from scratch each time, so handlers from earlier renders go away with
        // their controls.
        pnlItems.Children.Clear();
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var row = new System.Windows.Controls.Border { Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 1, 0, 1), CornerRadius = new CornerRadius(3) };
            row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("RowHover");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(100) });

            var cb = new System.Windows.Controls.ComboBox { FontSize = 9, Width = 70 };
            foreach (var a in _actions) cb.Items.Add(a);
            cb.SelectedItem = item.Action;
            // Copies the loop index. The for loop shares one i across iterations, so capturing i
            // directly would leave every handler using i == _items.Count, one past the end of the
            // list.
            int idx = i;
            // Edits the RebaseItem in place; Start_Click reads it back when building the plan.
            cb.SelectionChanged += (_, _) => { if (cb.SelectedItem is string a) _items[idx].Action = a; };
            System.Windows.Controls.Grid.SetColumn(cb, 0);
            grid.Children.Add(cb);

            var sha = new System.Windows.Controls.TextBlock { Text = item.ShortSha, FontSize = 9, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = (Brush)FindResource("Accent"), VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(sha, 1);
            grid.Children.Add(sha);

            var msg = new System.Windows.Controls.TextBlock { Text = item.Message, FontSize = 10, Foreground = (Brush)FindResource("TextPrimary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            System.Windows.Controls.Grid.SetColumn(msg, 2);
            grid.Children.Add(msg);

            var author = new System.Windows.Controls.TextBlock { Text = item.Author, FontSize = 8, Foreground = (Brush)FindResource("TextDim"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            System.Windows.Controls.Grid.SetColumn(author, 3);
            grid.Children.Add(author);

            row.Child = grid;
            pnlItems.Children.Add(row);
        }
    }

    private void Start_Click(object s, RoutedEventArgs e)
    {
        // Builds one line per item, so an item with action squash, short sha 1a2b3c4 and message
        // Add tests gives "squash 1a2b3c4 Add tests".
        var plan = string.Join("\n", _items.Select(i => $"{i.Action} {i.ShortSha} {i.Message}"));
        if (!ThemedDialog.Confirm(
            $"Rebase plan:\n\n{plan}\n\nNote: LibGit2Sharp has limited interactive rebase support.\nFor full interactive rebase, use the Terminal.\n\nProceed with soft reset to '{txtOnto.Text}' instead?",
            "Interactive Rebase")) return;

        try
        {
            // Reads the onto box at click time, not the value that was used for loading, and the
            // item actions play no part in the reset.
            _git.ResetSoft(txtOnto.Text);
            Started = true;
            Close();
        }
        catch (Exception ex) { ThemedDialog.Alert(ex.Message, "Error", "danger"); }
    }
}
