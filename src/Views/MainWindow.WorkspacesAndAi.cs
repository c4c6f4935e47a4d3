/*
 * Runs one Git operation over every existing folder of the active workspace, asks AiService for a
 * pull-request description, a review of pending changes or a repository overview, and manages
 * switching between workspaces. Multi-repo work opens a separate GitService per repository on a
 * worker thread, and the progress text is updated on the UI thread between repositories. The three
 * AI methods share one sequence: check that a repository is open and an AI key is set, show
 * progress, gather context from the open repository, await AiService, hide progress, then pass the
 * text to ShowAiResult or show a toast on failure. Switching workspaces first saves the current
 * workspace's tab paths into that workspace object. It then disposes every tab's Git instance,
 * saves settings, redraws the selector and status bar, and reopens the target workspace's saved
 * tabs.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    // ── Multi-Repo Operations ──
    private async Task MultiRepoOp(string operation)
    {
        // Nothing happens in "All Repositories" mode. Paths whose folders no longer exist are
        // dropped before counting, so the total in the progress text counts only existing folders.
        if (_activeWorkspace == null) return;
        var repos = _activeWorkspace.Repos.Where(Directory.Exists).ToList();
        // Credentials are read once and the same pair is passed to every repository.
        var creds = GetCreds();
        ShowProgress($"{operation} all repos in {_activeWorkspace.Name}...", "");
        int success = 0, fail = 0;
        foreach (var repoPath in repos)
        {
            // Trimming the trailing separator lets a path such as C:\src\app\ yield "app" instead
            // of an empty name.
            string name = Path.GetFileName(repoPath.TrimEnd(Path.DirectorySeparatorChar));
            try
            {
                // The position is success + fail + 1, so failures still advance it; with three
                // repos and the first done, the second shows "(2/3)".
                txtProgressDetail.Text = $"{name} ({success + fail + 1}/{repos.Count})";
                // Each repository gets its own GitService on a worker thread, and _git is not used
                // for this work.
                await Task.Run(() =>
                {
                    using var g = new Services.GitService();
                    g.Open(repoPath);
                    // An operation string other than the three cases opens and disposes the
                    // repository without doing anything, and it still counts as a success. The
                    // using disposes it when Open or the operation throws too.
                    switch (operation)
                    {
                        case "Fetch": g.Fetch(creds.user, creds.pass); break;
                        case "Pull": g.Pull(creds.user, creds.pass); break;
                        case "Push": g.Push(creds.user, creds.pass); break;
                    }
                });
                // Reached only if the awaited task completed without throwing. An exception from
                // Open or from the operation counts as a failure, is logged with the operation and
                // repo name, and the loop continues.
                success++;
            }
            catch (Exception ex) { fail++; Services.LogService.Error(ex, $"MultiRepo:{operation}:{name}"); }
        }
        HideProgress();
        // For example, 4 successes and 1 failure gives "Pull: 4 ✓ 1 ✗" as a warning. With no
        // failures the failure part is empty and the toast is a success.
        Services.ToastService.Show($"{operation}: {success} ✓ {(fail > 0 ? $"{fail} ✗" : "")}", fail > 0 ? Services.ToastType.Warning : Services.ToastType.Success);
        // Refresh runs only when a repository is open in the main view.
        if (_git.IsOpen) Refresh();
    }

    // ── AI Features ──
    private async Task AiGeneratePrDescription()
    {
        // The same guard opens all three AI methods: without an open repository or an API key,
        // only a warning toast is shown.
        if (!_git.IsOpen || string.IsNullOrEmpty(_settings.AiApiKey))
        { Services.ToastService.Show("Set AI API key in Settings first", Services.ToastType.Warning); return; }
        // The source is the branch marked current, or "main" when none is marked. The target comes
        // from settings.
        string src = _git.GetBranches().FirstOrDefault(b => b.IsCurrent)?.FriendlyName ?? "main";
        string dst = _settings.DefaultBranch;
        ShowProgress("AI generating PR description...", "");
        try
        {
            // Twenty commits are fetched, but only the first ten short messages go into the
            // prompt.
            var commits = _git.GetCommits(20);
            string commitList = string.Join("\n", commits.Take(10).Select(c => $"- {c.MessageShort}"));
            string diffSummary = "";
            // Up to 20 status entries each add one line with counts only, such as "--- src/a.cs
            // (+12/-3)". A file whose diff throws is skipped so the rest can still be sent.
            foreach (var f in _git.GetStatus().Take(20))
            {
                try { var d = _git.GetDiff(f.FilePath, f.IsStaged); diffSummary += $"--- {f.FilePath} (+{d.Additions}/-{d.Deletions})\n"; } catch { }
            }
            string result = await Services.AiService.GeneratePrDescription(diffSummary, src, dst, commitList, _settings.AiApiKey, _settings.AiProvider);
            // Progress is hidden before the dialog opens, because ShowAiResult blocks in
            // ShowDialog until the user closes it.
            HideProgress();
            // Only this result gets a Copy button.
            ShowAiResult("AI PR Description", result, copyable: true);
        }
        catch (Exception ex) { HideProgress(); Services.ToastService.Show("AI error: " + ex.Message, Services.ToastType.Error); }
    }

    private async Task AiInlineReview()
    {
        if (!_git.IsOpen || string.IsNullOrEmpty(_settings.AiApiKey))
        { Services.ToastService.Show("Set AI API key in Settings first", Services.ToastType.Warning); return; }
        ShowProgress("AI reviewing your changes...", "");
        try
        {
            string diffContent = "";
            // Up to 15 changed files contribute their added and removed lines, and context lines
            // are left out. Each line is prefixed "path:line: ", using the new line number, or the
            // old one for a deleted line, for example "src/a.cs:42: var x = 1;".
            foreach (var f in _git.GetStatus().Take(15))
            {
                try { var d = _git.GetDiff(f.FilePath, f.IsStaged); foreach (var h in d.Hunks) foreach (var l in h.Lines) if (l.Type != NeuroGit.Models.DiffLineType.Context) diffContent += $"{d.FilePath}:{l.NewLineNumber ?? l.OldLineNumber}: {l.Content}\n"; } catch { }
            }
            // If nothing was gathered, either because there are no changes or because every diff
            // failed, progress is hidden and no request is sent.
            if (string.IsNullOrWhiteSpace(diffContent)) { HideProgress(); Services.ToastService.Show("No changes to review", Services.ToastType.Info); return; }
            var result = await Services.AiService.InlineReview(diffContent, _settings.AiApiKey, _settings.AiProvider);
            HideProgress();
            // Parse and display results
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("AI Code Review Results\n");
            try
            {
                // The reply is expected to be a JSON array of objects with severity, file and
                // message, and an optional line. Non-JSON text, a non-array, or an item missing a
                // required property throws into the catch below, which appends the raw reply after
                // any entries already formatted.
                var json = System.Text.Json.JsonDocument.Parse(result).RootElement;
                foreach (var item in json.EnumerateArray())
                {
                    string sev = item.GetProperty("severity").GetString() ?? "info";
                    string file = item.GetProperty("file").GetString() ?? "";
                    int line = item.TryGetProperty("line", out var ln) ? ln.GetInt32() : 0;
                    string msg = item.GetProperty("message").GetString() ?? "";
                    // Any severity other than "error" or "warning", including a missing one
                    // treated as "info", gets the green marker.
                    string icon = sev switch { "error" => "🔴", "warning" => "🟡", _ => "🟢" };
                    sb.AppendLine($"{icon} {sev.ToUpper()}  {file}:{line}");
                    sb.AppendLine($"   {msg}\n");
                }
                // An empty array produces the no-issues message instead of entries.
                if (json.GetArrayLength() == 0) sb.AppendLine("✅ No issues found — code looks clean!");
            }
            catch { sb.AppendLine(result); }
            ShowAiResult("AI Code Review", sb.ToString());
        }
        catch (Exception ex) { HideProgress(); Services.ToastService.Show("AI error: " + ex.Message, Services.ToastType.Error); }
    }

    private async Task AiExplainRepo()
    {
        if (!_git.IsOpen || string.IsNullOrEmpty(_settings.AiApiKey))
        { Services.ToastService.Show("Set AI API key in Settings first", Services.ToastType.Warning); return; }
        ShowProgress("AI analyzing repository...", "");
        try
        {
            string repoPath = _git.RepoPath ?? "";
            var sb = new System.Text.StringBuilder();
            // Only the names of the first 20 top-level folders and 20 top-level files are sent.
            // Folders get a folder icon and a trailing slash, and files are indented.
            foreach (var dir in Directory.GetDirectories(repoPath).Take(20)) sb.AppendLine($"📁 {Path.GetFileName(dir)}/");
            foreach (var file in Directory.GetFiles(repoPath).Take(20)) sb.AppendLine($"  {Path.GetFileName(file)}");
            string readme = "";
            // The first root file matching README* is read whole. A read failure leaves readme
            // empty rather than stopping the overview.
            var readmeFile = Directory.GetFiles(repoPath, "README*").FirstOrDefault();
            if (readmeFile != null) try { readme = File.ReadAllText(readmeFile); } catch { }
            var commits = _git.GetCommits(15);
            // Each commit line holds the short message, the author name, and the date as a month
            // abbreviation and two-digit day.
            string commitList = string.Join("\n", commits.Select(c => $"- {c.MessageShort} ({c.AuthorName}, {c.AuthorDate:MMM dd})"));
            string result = await Services.AiService.ExplainRepo(sb.ToString(), readme, commitList, _settings.AiApiKey, _settings.AiProvider);
            HideProgress();
            ShowAiResult("AI Repo Overview", result);
        }
        catch (Exception ex) { HideProgress(); Services.ToastService.Show("AI error: " + ex.Message, Services.ToastType.Error); }
    }

    /// <summary>
    /// Builds the result dialog in code. The window has no system chrome and a transparent
    /// background, so the rounded Border is the visible frame, and a custom title bar handles
    /// dragging and closing. Colours use resource references, so they follow the theme resources.
    /// ShowDialog blocks until the dialog closes.
    /// </summary>
    private void ShowAiResult(string title, string content, bool copyable = false)
    {
        var win = new Window { Title = title, Width = 620, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, Owner = this };
        var border = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(NR),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Surface");
        border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Border");
        border.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 0, Opacity = 0.5 };
        var grid = new System.Windows.Controls.Grid();
        // The rows are a fixed 36-pixel title bar, the content taking all remaining height, and
        // the button row sized to its content.
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(36) });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        // Title bar (draggable)
        var titleBar = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(NR, NR, 0, 0),
            Padding = new Thickness(14, 0, 8, 0)
        };
        titleBar.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Card");
        // DragMove is called only while the left button is pressed, because WPF throws from
        // DragMove otherwise.
        titleBar.MouseLeftButtonDown += (s, ev) => { if (ev.LeftButton == System.Windows.Input.MouseButtonState.Pressed) win.DragMove(); };
        var titleGrid = new System.Windows.Controls.Grid();
        var titleText = new System.Windows.Controls.TextBlock { Text = $"🤖 {title}", FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        titleText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimary");
        titleGrid.Children.Add(titleText);
        // The close glyph shares the title's grid cell and is right-aligned over it.
        var closeBtn = new System.Windows.Controls.TextBlock { Text = "✕", FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        closeBtn.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextDim");
        closeBtn.MouseLeftButtonDown += (_, _) => win.Close();
        titleGrid.Children.Add(closeBtn);
        titleBar.Child = titleGrid;
        System.Windows.Controls.Grid.SetRow(titleBar, 0);
        grid.Children.Add(titleBar);
        // Content
        var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Padding = new Thickness(16, 12, 16, 12) };
        var text = new System.Windows.Controls.TextBlock { Text = content, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 12, LineHeight = 20 };
        text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimary");
        scroll.Content = text;
        System.Windows.Controls.Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        // Buttons
        var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12, 8, 12, 12) };
        // Copy puts the unformatted content argument on the clipboard and confirms with a toast.
        if (copyable) { var copyBtn = new System.Windows.Controls.Button { Content = "📋 Copy", Padding = new Thickness(14, 6, 14, 6), Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0,0,8,0) }; copyBtn.Click += (_, _) => { System.Windows.Clipboard.SetText(content); ToastService.Show("Copied!", ToastType.Success); }; btnPanel.Children.Add(copyBtn); }
        var closeButton = new System.Windows.Controls.Button { Content = "Done", Padding = new Thickness(20, 6, 20, 6), Cursor = System.Windows.Input.Cursors.Hand };
        closeButton.Click += (_, _) => win.Close(); btnPanel.Children.Add(closeButton);
        System.Windows.Controls.Grid.SetRow(btnPanel, 2);
        grid.Children.Add(btnPanel);
        border.Child = grid;
        win.Content = border;
        win.ShowDialog();
    }

    // ── Workspaces ──
    private void ManageWorkspaces()
    {
        // The selector is redrawn only after the modal dialog closes.
        new WorkspaceWindow(_settings) { Owner = this }.ShowDialog();
        UpdateWsSelector();
        _welcome?.Refresh();
    }

    /// <summary>
    /// The menu is rebuilt on every click from the current settings and open tabs. It holds the
    /// "All Repositories" entry, each workspace in SortOrder with its repositories indented beneath
    /// it, and the manage entry.
    /// </summary>
    void WsCombo_Click(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        var menu = new System.Windows.Controls.ContextMenu();

        System.Windows.Controls.MenuItem MakeItem(string header, RoutedEventHandler click)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header, FontSize = 11 };
            item.Click += click;
            return item;
        }

        // "All Repositories" option
        var allItem = MakeItem("📋  All Repositories", (_, _) =>
        {
            // Choosing "All Repositories" while already in it does nothing, so open tabs are not
            // cleared.
            if (_activeWorkspace != null) SwitchWorkspace(null);
        });
        if (_activeWorkspace == null) allItem.FontWeight = FontWeights.Bold;
        menu.Items.Add(allItem);
        menu.Items.Add(new Separator());

        // Each workspace as a header + its repos nested
        foreach (var ws in _settings.Workspaces.OrderBy(w => w.SortOrder))
        {
            var captured = ws;
            bool isActive = ws == _activeWorkspace;
            // Color dot + name header
            var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // A colour string the converter cannot parse throws, so the dot is left out while the
            // name is still shown.
            try { var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ws.Color); headerPanel.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = new System.Windows.Media.SolidColorBrush(col), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }); } catch { }
            headerPanel.Children.Add(new TextBlock { Text = $"{ws.Icon}  {ws.Name}  ({ws.Repos.Count})", VerticalAlignment = VerticalAlignment.Center, FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold });
            var wsItem = new System.Windows.Controls.MenuItem { Header = headerPanel, FontSize = 11 };
            wsItem.Click += (_, _) => { if (captured != _activeWorkspace) SwitchWorkspace(captured); };
            menu.Items.Add(wsItem);

            // Repos inside this workspace
            foreach (var rp in ws.Repos)
            {
                var capturedRp = rp;
                string repoName = Path.GetFileName(rp.TrimEnd(Path.DirectorySeparatorChar));
                // A repository is marked open when any tab path matches it case-insensitively.
                bool isOpen = _tabs.Any(t => t.Path.Equals(rp, StringComparison.OrdinalIgnoreCase));
                var rPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 0, 0) };
                rPanel.Children.Add(new TextBlock { Text = isOpen ? "● " : "   ", FontSize = 8, VerticalAlignment = VerticalAlignment.Center, Foreground = FindBrush("Accent") });
                rPanel.Children.Add(new TextBlock { Text = repoName, VerticalAlignment = VerticalAlignment.Center, Foreground = FindBrush("TextSecondary") });
                var rItem = new System.Windows.Controls.MenuItem { Header = rPanel, FontSize = 10 };
                // Picking a repository from another workspace switches without restoring that
                // workspace's saved tabs, then loads the chosen path. Within the active workspace
                // it only loads.
                rItem.Click += (_, _) => { if (captured != _activeWorkspace) SwitchWorkspace(captured, false); Load(capturedRp); };
                menu.Items.Add(rItem);
            }
        }

        // With no workspaces, a disabled placeholder keeps the menu from jumping straight to the
        // separator.
        if (_settings.Workspaces.Count == 0)
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "(no workspaces yet)", IsEnabled = false, FontSize = 10 });

        menu.Items.Add(new Separator());
        menu.Items.Add(MakeItem("⚙  Manage Workspaces...", (_, _) => ManageWorkspaces()));

        // The menu is placed under the selector and is at least as wide as it. Marking the event
        // handled keeps the click from being processed further.
        menu.PlacementTarget = btnWsCombo; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.MinWidth = btnWsCombo.ActualWidth;
        menu.IsOpen = true; e.Handled = true;
    }

    /// <summary>
    /// With a workspace active, the label takes the workspace colour and the button border takes it
    /// at 40% opacity. If the colour cannot be parsed, only the text falls back to TextPrimary.
    /// </summary>
    private void RefreshWsCombo()
    {
        if (_activeWorkspace != null)
        {
            txtWsCombo.Text = $"{_activeWorkspace.Icon} {_activeWorkspace.Name}";
            try { var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_activeWorkspace.Color); txtWsCombo.Foreground = new System.Windows.Media.SolidColorBrush(c); txtWsCombo.FontWeight = FontWeights.SemiBold; btnWsCombo.BorderBrush = new System.Windows.Media.SolidColorBrush(c) { Opacity = 0.4 }; }
            catch { txtWsCombo.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary"); }
        }
        else
        {
            // "All Repositories" mode restores the themed text colour, normal weight and themed
            // border.
            txtWsCombo.Text = "📋 All Repositories"; txtWsCombo.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            txtWsCombo.FontWeight = FontWeights.Normal; btnWsCombo.SetResourceReference(Border.BorderBrushProperty, "Border");
        }
    }

    private void SwitchWorkspace(Workspace? ws, bool restoreTabs = true)
    {
        // Save current workspace's open tabs before switching
        if (_activeWorkspace != null)
        {
            // Only tabs tagged with this workspace's id are saved. The active path is saved only
            // if the active tab belongs to this workspace, otherwise null.
            _activeWorkspace.OpenTabs = _tabs.Where(t => t.WorkspaceId == _activeWorkspace.Id).Select(t => t.Path).ToList();
            _activeWorkspace.ActiveTabPath = _activeTab?.WorkspaceId == _activeWorkspace.Id ? _activeTab?.Path : null;
        }

        // Clear all tabs
        foreach (var tab in _tabs.ToList()) { tab.Git.Dispose(); pnlTabs.Children.Remove(tab.TabElement); }
        // The tabs were disposed and removed from pnlTabs by iterating a copy, so the list itself
        // is cleared only afterwards.
        _tabs.Clear(); _activeTab = null;
        UpdateWelcome();

        _activeWorkspace = ws;
        // The new active id, null for "All Repositories", is saved before any tabs are reopened.
        _settings.ActiveWorkspaceId = ws?.Id;
        _settings.Save();
        UpdateWsSelector();

        // Restore tabs from the target workspace
        if (!restoreTabs || ws == null) return;
        // When restoring is off or the target is "All Repositories", the method stops after
        // clearing. Otherwise saved paths whose folders are gone are skipped, and AddTab failures
        // are ignored.
        if (ws.OpenTabs.Count > 0)
        {
            foreach (string tabPath in ws.OpenTabs)
            {
                if (Directory.Exists(tabPath))
                {
                    try { AddTab(tabPath); } catch { }
                }
            }
            // Restore active tab
            if (!string.IsNullOrEmpty(ws.ActiveTabPath))
            {
                // The saved active path is matched case-insensitively, and only a match is
                // switched to.
                var active = _tabs.FirstOrDefault(t => t.Path.Equals(ws.ActiveTabPath, StringComparison.OrdinalIgnoreCase));
                if (active != null) { SwitchTab(active); return; }
            }
        }
        else if (ws.Repos.Count > 0 && Directory.Exists(ws.Repos[0]))
        {
            // With no saved tabs, only the workspace's first repository is opened, and only if its
            // folder exists.
            try { AddTab(ws.Repos[0]); } catch { }
        }
    }

    /// <summary>
    /// The status bar shows the workspace dot and name in the workspace colour. An unparsable
    /// colour leaves the status bar as it was, and "All Repositories" mode hides both.
    /// </summary>
    private void UpdateWsSelector()
    {
        RefreshWsCombo();
        if (_activeWorkspace != null)
        {
            try { var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_activeWorkspace.Color); statusWsDot.Fill = new System.Windows.Media.SolidColorBrush(c); statusWsDot.Visibility = Visibility.Visible; txtStatusWs.Text = _activeWorkspace.Name; txtStatusWs.Foreground = new System.Windows.Media.SolidColorBrush(c); txtStatusWs.Visibility = Visibility.Visible; }
            catch { }
        }
        else { statusWsDot.Visibility = Visibility.Collapsed; txtStatusWs.Visibility = Visibility.Collapsed; }
    }
}
