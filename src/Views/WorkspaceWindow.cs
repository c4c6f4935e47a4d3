/*
 * Manages the workspaces in settings: create, rename, delete and reorder them, set their icon
 * and colour, and add or remove their repository folders. Every change edits
 * settings.Workspaces in place and saves at once, like the settings window; the main window
 * redraws its workspace selector when this dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views;

/// <summary>
/// Builds its whole layout in code: the workspace list with its buttons on the left, and the name,
/// icon and colour fields above the selected workspace's repository list on the right. Each action
/// works on Selected and ends in Changed, which saves and then rebuilds both lists.
/// </summary>
public class WorkspaceWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// _list holds one ListBoxItem per workspace, with the Workspace in Tag; _repos holds the
    /// selected workspace's repository paths as plain strings, which RemoveRepo relies on.
    /// </summary>
    private readonly ListBox _list = new(), _repos = new();
    private readonly TextBox _name = new(), _icon = new(), _color = new();

    /// <summary>
    /// Null when nothing is selected, so each action that needs a workspace returns early on null.
    /// </summary>
    private Workspace? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as Workspace;
    /// <summary>
    /// A new sorted list on every call: setting SortOrder on its elements changes the workspaces,
    /// but swapping its slots leaves settings.Workspaces untouched. OrderBy is stable, so equal
    /// SortOrder values keep their stored order.
    /// </summary>
    private List<Workspace> Ordered => _settings.Workspaces.OrderBy(w => w.SortOrder).ToList();

    public WorkspaceWindow(AppSettings settings)
    {
        _settings = settings;
        Title = "Manage Workspaces"; Width = 720; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.ToolWindow;
        SetResourceReference(BackgroundProperty, "Surface");
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var grid = new Grid { Margin = new Thickness(14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var left = new DockPanel();
        // Docked to the bottom before the list is added, so the list, added last, fills the rest
        // of the DockPanel.
        left.Children.Add(Docked(Row(Btn("+ New", NewWorkspace, "Accent"), Btn("▲", () => Move(-1)), Btn("▼", () => Move(1)), Btn("Delete", DeleteWorkspace, "Red")), Dock.Bottom));
        Themed(_list);
        _list.SelectionChanged += (_, _) => ShowSelected();
        left.Children.Add(_list);
        grid.Children.Add(left);

        var right = new DockPanel();
        Grid.SetColumn(right, 2);
        var fields = new StackPanel();
        foreach (var (label, box) in new[] { ("Name", _name), ("Icon (an emoji)", _icon), ("Colour (#RRGGBB)", _color) })
        {
            fields.Children.Add(Label(label));
            Themed(box);
            box.Padding = new Thickness(6, 3, 6, 3);
            fields.Children.Add(box);
        }
        fields.Children.Add(Row(Btn("Apply", ApplyFields, "Accent")));
        fields.Children.Add(Label("Repositories"));
        right.Children.Add(Docked(fields, Dock.Top));
        right.Children.Add(Docked(Row(Btn("Add Folder…", AddRepo), Btn("Remove", RemoveRepo, "Red")), Dock.Bottom));
        Themed(_repos);
        right.Children.Add(_repos);
        grid.Children.Add(right);

        Content = grid;
        // Selects the workspace with the lowest SortOrder, or none when there are no workspaces,
        // which leaves every field blank.
        Reload(Ordered.FirstOrDefault());
    }

    private void Reload(Workspace? select)
    {
        _list.Items.Clear();
        foreach (var ws in Ordered)
        {
            var item = new ListBoxItem { Content = $"{ws.Icon}  {ws.Name}  ({ws.Repos.Count})", Tag = ws };
            // A colour that ColorConverter cannot parse is ignored and the item keeps its default
            // text colour, so a bad stored value does not stop the list from loading.
            try { item.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ws.Color)); } catch { }
            _list.Items.Add(item);
            // Matched by reference, so when select is null or no longer in settings, nothing is
            // selected.
            if (ws == select) _list.SelectedItem = item;
        }
        // Called again after the loop so the fields match the selection that ends up set.
        ShowSelected();
    }

    private void ShowSelected()
    {
        var ws = Selected;
        _name.Text = ws?.Name ?? ""; _icon.Text = ws?.Icon ?? ""; _color.Text = ws?.Color ?? "";
        _repos.Items.Clear();
        if (ws != null) foreach (var r in ws.Repos) _repos.Items.Add(r);
    }

    private void Changed(Workspace? select) { _settings.Save(); Reload(select); }

    private void NewWorkspace()
    {
        // One above the highest SortOrder, so the new workspace lands last: orders 0, 1 and 4 give
        // 5. An empty list starts at 0, because Max throws on an empty sequence.
        var ws = new Workspace { Name = "New Workspace", SortOrder = _settings.Workspaces.Count == 0 ? 0 : _settings.Workspaces.Max(w => w.SortOrder) + 1 };
        _settings.Workspaces.Add(ws);
        Changed(ws);
        // Focuses and selects the default name so it can be typed over and then saved with Apply.
        _name.Focus(); _name.SelectAll();
    }

    private void DeleteWorkspace()
    {
        if (Selected is not { } ws || !ThemedDialog.Confirm($"Delete workspace '{ws.Name}'? Its repositories stay on disk.", "Delete Workspace", "delete", this)) return;
        _settings.Workspaces.Remove(ws);
        // Renumbers the rest from 0 to close the gap: after deleting the workspace at 1, orders 0,
        // 2, 3 become 0, 1, 2. The first workspace is then selected.
        var order = Ordered;
        for (int i = 0; i < order.Count; i++) order[i].SortOrder = i;
        Changed(order.FirstOrDefault());
    }

    /// <summary>Swaps the selected workspace with its neighbour in SortOrder.</summary>
    private void Move(int step)
    {
        if (Selected is not { } ws) return;
        var order = Ordered;
        int i = order.IndexOf(ws), j = i + step;
        // Moving the first workspace up or the last one down puts j outside the list, so nothing
        // changes.
        if (j < 0 || j >= order.Count) return;
        (order[i], order[j]) = (order[j], order[i]);
        // Every workspace is renumbered, not only the two swapped ones, which also clears gaps and
        // ties. With orders 0, 0, 1, moving the middle one up gives 0, 1, 2 with it first.
        for (int k = 0; k < order.Count; k++) order[k].SortOrder = k;
        Changed(ws);
    }

    private void ApplyFields()
    {
        if (Selected is not { } ws) return;
        if (string.IsNullOrWhiteSpace(_name.Text)) { ThemedDialog.Alert("A workspace needs a name.", "Workspaces", "warning", this); return; }
        // Only checks that the text parses; the trimmed text is stored, not the parsed colour, so
        // a named colour passes as well.
        try { ColorConverter.ConvertFromString(_color.Text.Trim()); }
        catch { ThemedDialog.Alert($"'{_color.Text}' is not a colour; use the form #8B5CF6.", "Workspaces", "warning", this); return; }
        ws.Name = _name.Text.Trim();
        // A blank icon falls back to the folder emoji.
        ws.Icon = string.IsNullOrWhiteSpace(_icon.Text) ? "📁" : _icon.Text.Trim();
        ws.Color = _color.Text.Trim();
        Changed(ws);
    }

    private void AddRepo()
    {
        if (Selected is not { } ws) return;
        var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = $"Add a repository to {ws.Name}" };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Paths are compared ignoring case, so a folder already listed in different letter case is
        // not added twice. Changed runs either way.
        if (!ws.Repos.Any(r => r.Equals(dlg.SelectedPath, StringComparison.OrdinalIgnoreCase))) ws.Repos.Add(dlg.SelectedPath);
        Changed(ws);
    }

    private void RemoveRepo()
    {
        // The _repos items are the path strings themselves, so the selected item can be removed
        // from Repos directly.
        if (Selected is not { } ws || _repos.SelectedItem is not string path) return;
        ws.Repos.Remove(path);
        Changed(ws);
    }

    private static void Themed(Control c)
    {
        c.SetResourceReference(BackgroundProperty, "Card");
        c.SetResourceReference(ForegroundProperty, "TextPrimary");
        c.SetResourceReference(BorderBrushProperty, "Border");
    }

    private static TextBlock Label(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(0, 8, 0, 3) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        return t;
    }

    private static Button Btn(string text, Action click, string brush = "Card")
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 6, 0), Cursor = Cursors.Hand };
        b.SetResourceReference(BackgroundProperty, brush);
        // Accent and Red buttons get white text; only the default Card brush follows the theme's
        // text colour.
        if (brush == "Card") b.SetResourceReference(ForegroundProperty, "TextPrimary"); else b.Foreground = Brushes.White;
        b.Click += (_, _) => click();
        return b;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var c in children) row.Children.Add(c);
        return row;
    }

    /// <summary>
    /// Returns the element so its dock can be set inline while it is added as a child.
    /// </summary>
    private static UIElement Docked(UIElement e, Dock dock) { DockPanel.SetDock(e, dock); return e; }
}
