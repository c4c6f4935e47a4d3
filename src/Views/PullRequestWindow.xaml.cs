/*
 * Lists a hosted repository's open pull requests, opens one in the browser when it is selected,
 * and creates new ones from the current branch onto the default branch. The connection details and
 * both branch names are fixed at construction. LoadPrs fetches the list through CiCdService,
 * rebuilds the ListBox rows and tags each row with its PullRequestInfo, which Pr_Selected reads
 * back. NewPr_Click asks for a title in a modal window, sends it, and on success reloads the list
 * the same way Refresh does.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views;

public partial class PullRequestWindow : Window
{
    /// <summary>
    /// Owner, repository and token are passed unchanged to every CiCdService call.
    /// </summary>
    private readonly string _owner, _repo, _token;
    private readonly string _currentBranch, _defaultBranch;
    /// <summary>
    /// Each LoadPrs replaces this list whole; it starts empty so it is never null before the first
    /// load.
    /// </summary>
    private List<PullRequestInfo> _prs = new();

    public PullRequestWindow(string owner, string repo, string token, string currentBranch, string defaultBranch)
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        _owner = owner; _repo = repo; _token = token;
        _currentBranch = currentBranch; _defaultBranch = defaultBranch;
        // The first load runs once the window is shown. The exception is caught here because one
        // escaping an async lambda on Loaded would reach the dispatcher unhandled. The message
        // replaces the loading text, which stays visible because LoadPrs collapses it only after
        // the fetch returns.
        Loaded += async (_, _) => { try { await LoadPrs(); } catch (Exception ex) { LogService.Error(ex.Message, "PR.Load"); txtLoading.Text = $"Error: {ex.Message}"; } };
    }

    private async Task LoadPrs()
    {
        txtLoading.Visibility = Visibility.Visible;
        // Clearing also drops any selection, so Pr_Selected fires with no item and opens nothing.
        lstPrs.Items.Clear();
        _prs = await CiCdService.GetPullRequests(_owner, _repo, _token, "open");
        txtLoading.Visibility = Visibility.Collapsed;

        foreach (var pr in _prs)
        {
            var row = new StackPanel();
            var title = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Only the exact string "open" is drawn green; any other state string shows gray.
            var color = pr.State == "open" ? Colors.LimeGreen : Colors.Gray;
            title.Children.Add(new TextBlock { Text = $"#{pr.Number}", FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(color), FontSize = 12, Margin = new Thickness(0,0,6,0) });
            title.Children.Add(new TextBlock { Text = pr.Title, FontSize = 12, Foreground = (Brush)FindResource("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 460 });
            row.Children.Add(title);

            var details = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,3,0,0) };
            details.Children.Add(new TextBlock { Text = pr.Author ?? "", FontSize = 9, Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(0,0,8,0) });
            details.Children.Add(new TextBlock { Text = pr.Branch + " → " + pr.BaseBranch, FontSize = 9, Foreground = (Brush)FindResource("Accent"), FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0,0,8,0) });
            details.Children.Add(new TextBlock { Text = $"+{pr.Additions} −{pr.Deletions}", FontSize = 9, Foreground = (Brush)FindResource("TextDim"), Margin = new Thickness(0,0,8,0) });
            details.Children.Add(new TextBlock { Text = $"💬 {pr.Comments}", FontSize = 9, Foreground = (Brush)FindResource("TextDim") });
            row.Children.Add(details);

            // Tag carries the PullRequestInfo so Pr_Selected can recover it from the selected row.
            var li = new ListBoxItem { Content = row, Tag = pr };
            lstPrs.Items.Add(li);
        }

        // The placeholder is disabled and has no PullRequestInfo tag, so it can't be selected and
        // would not be opened.
        if (_prs.Count == 0) lstPrs.Items.Add(new ListBoxItem { Content = new TextBlock { Text = "No open pull requests", FontSize = 11, Foreground = (Brush)FindResource("TextDim") }, IsEnabled = false });
    }

    private void Pr_Selected(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (lstPrs.SelectedItem is ListBoxItem { Tag: PullRequestInfo pr })
        {
            // Only rows built by LoadPrs match the pattern; UseShellExecute hands the URL to the
            // system's default handler, normally the browser.
            Process.Start(new ProcessStartInfo(pr.Url) { UseShellExecute = true });
        }
    }

    private async void NewPr_Click(object s, RoutedEventArgs e)
    {
        // Stays null unless Create PR is clicked, so closing the dialog any other way cancels. An
        // empty box still yields an empty string, which goes on to the request.
        string? title = null;
        var dlg = new Window { Title = "New Pull Request", Width = 420, Height = 150, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.ToolWindow, Background = (Brush)FindResource("Surface"), ResizeMode = ResizeMode.NoResize, Owner = this };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = $"Create PR: {_currentBranch} → {_defaultBranch}", Foreground = (Brush)FindResource("TextPrimary"), FontSize = 10, Margin = new Thickness(0,0,0,6) });
        var tb = new System.Windows.Controls.TextBox { FontSize = 11, Padding = new Thickness(6,4,6,4), Background = (Brush)FindResource("Card"), Foreground = (Brush)FindResource("TextPrimary"), BorderBrush = (Brush)FindResource("Border") };
        panel.Children.Add(tb);
        var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,10,0,0) };
        // IsDefault lets Enter in the text box trigger this button.
        var create = new System.Windows.Controls.Button { Content = "Create PR", Padding = new Thickness(12,4,12,4), Background = (Brush)FindResource("Accent"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, IsDefault = true, BorderThickness = new Thickness(0) };
        create.Click += (_, _) => { title = tb.Text; dlg.Close(); };
        btnRow.Children.Add(create);
        panel.Children.Add(btnRow);
        dlg.Content = panel;
        tb.Focus();
        // Blocks until the dialog closes, and title is only read after that.
        dlg.ShowDialog();

        if (title == null) return;
        var result = await CiCdService.CreatePullRequest(_owner, _repo, _token, title, _currentBranch, _defaultBranch);
        // A null result is the only failure signal checked. On success the new PR opens in the
        // browser and the list is reloaded so it appears.
        if (result != null)
        {
            ThemedDialog.Alert($"PR #{result.Number} created!", "Success");
            Process.Start(new ProcessStartInfo(result.Url) { UseShellExecute = true });
            await LoadPrs();
        }
        else { ThemedDialog.Alert("Failed to create PR. Check your token permissions.", "Error"); }
    }

    private async void Refresh_Click(object s, RoutedEventArgs e) => await LoadPrs();
}
