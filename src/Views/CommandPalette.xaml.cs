/*
 * Shows the commands, narrows them to those whose name, category or shortcut contains the typed
 * text, and runs the one chosen by Enter or double click after closing the window. The window's
 * preview key handler sees keys before the search box, so arrows move the list while typing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeuroGit.Views;

public partial class CommandPalette : Window
{
    private readonly List<PaletteCommand> _commands;
    public CommandPalette(List<PaletteCommand> commands)
    {
        InitializeComponent();
        _commands = commands;
        lstResults.ItemsSource = _commands;
        Loaded += (_, _) => txtSearch.Focus();
    }

    private void Search_Changed(object s, TextChangedEventArgs e)
    {
        var q = txtSearch.Text.Trim().ToLower();
        // An empty query restores the full list. Otherwise a new filtered list replaces the
        // source, which drops any selection.
        lstResults.ItemsSource = string.IsNullOrEmpty(q) ? _commands :
            _commands.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || c.Category.Contains(q, StringComparison.OrdinalIgnoreCase) || c.Shortcut.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    private void Result_Selected(object s, SelectionChangedEventArgs e) { }
    private void Result_Execute(object s, MouseButtonEventArgs e)
    {
        if (lstResults.SelectedItem is PaletteCommand cmd)
        {
            Close();
            cmd.Execute();
        }
    }
    /// <summary>
    /// Down and Up stop at the list ends. With nothing selected (index -1), both select the first
    /// item.
    /// </summary>
    private void Window_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); }
        else if (e.Key == Key.Enter)
        {
            // With no selection, Enter runs the first visible match.
            var cmd = lstResults.SelectedItem as PaletteCommand ?? (lstResults.Items.Count > 0 ? lstResults.Items[0] as PaletteCommand : null);
            if (cmd != null) { Close(); cmd.Execute(); }
        }
        else if (e.Key == Key.Down && lstResults.Items.Count > 0) { lstResults.SelectedIndex = Math.Min(lstResults.SelectedIndex + 1, lstResults.Items.Count - 1); lstResults.ScrollIntoView(lstResults.SelectedItem); }
        else if (e.Key == Key.Up && lstResults.Items.Count > 0) { lstResults.SelectedIndex = Math.Max(lstResults.SelectedIndex - 1, 0); lstResults.ScrollIntoView(lstResults.SelectedItem); }
    }
}
