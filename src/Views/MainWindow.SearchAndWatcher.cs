/*
 * Renders the main window's diff view, sidebar filter, search and command palette, CI/CD and
 * pull-request lookups, live staging list, folder drops and licence badge. These members share the
 * window's fields, such as _git, _settings, _sel and _savedPass. Diff rows and search results are
 * built as WPF elements in code, with colours pulled from window resources by key. A
 * FileSystemWatcher restarts a 400 ms DispatcherTimer whose tick runs RefreshStagingAsync; that
 * method reads status off the UI thread and then rebuilds pnlStaging. Licence checks gate the PR
 * and CI/CD features, and UpdateTrialBadge rereads LicenseService.Current on every call.
 */
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;
using LibGit2Sharp;
using Microsoft.Win32;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Appends one file to pnlDiff: a header line, then for each hunk its header and rows of two
    /// columns, old on the left and new on the right, split by a 2-pixel divider. Rows are only
    /// added here, never removed, so clearing pnlDiff is up to the caller.
    /// </summary>
    private void RenderSideBySideDiff(DiffModel d)
    {
        var fileHdr = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
        fileHdr.Children.Add(new TextBlock { Text = d.FilePath, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = FindBrush("TextPrimary") });
        pnlDiff.Children.Add(fileHdr);

        foreach (var hunk in d.Hunks)
        {
            pnlDiff.Children.Add(new TextBlock { Text = hunk.Header, FontSize = 10, Foreground = FindBrush("Blue"), Margin = new Thickness(4, 4, 0, 1), FontFamily = new System.Windows.Media.FontFamily("Consolas") });

            var oldLines = new List<(string text, DiffLineType type)>();
            var newLines = new List<(string text, DiffLineType type)>();

            // Deletes queue on the left and Adds on the right. A Context line first pads the
            // shorter side with blanks so both sides line up, then goes on both. Example: Context
            // A, Delete B, Delete C, Add D, Context E gives left A,B,C and right A,D, so E pads
            // right with one blank and the rows read A|A, B|D, C|blank, E|E.
            foreach (var l in hunk.Lines)
            {
                if (l.Type == DiffLineType.Delete) { oldLines.Add((l.Content, l.Type)); }
                else if (l.Type == DiffLineType.Add) { newLines.Add((l.Content, l.Type)); }
                else
                {
                    while (oldLines.Count < newLines.Count) oldLines.Add(("", DiffLineType.Context));
                    while (newLines.Count < oldLines.Count) newLines.Add(("", DiffLineType.Context));
                    oldLines.Add((l.Content, l.Type));
                    newLines.Add((l.Content, l.Type));
                }
            }
            while (oldLines.Count < newLines.Count) oldLines.Add(("", DiffLineType.Context));
            while (newLines.Count < oldLines.Count) newLines.Add(("", DiffLineType.Context));

            for (int i = 0; i < oldLines.Count; i++)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Only a Delete on the left or an Add on the right gets a faint tint (alpha 25 of
                // 255); padding blanks carry Context and stay transparent.
                var oldC = oldLines[i].type == DiffLineType.Delete ? System.Windows.Media.Color.FromArgb(25, 239, 71, 111) : System.Windows.Media.Colors.Transparent;
                var newC = newLines[i].type == DiffLineType.Add ? System.Windows.Media.Color.FromArgb(25, 6, 214, 160) : System.Windows.Media.Colors.Transparent;

                var oldTb = new TextBlock { FontSize = 10, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("TextPrimary"), Background = new System.Windows.Media.SolidColorBrush(oldC), Padding = new Thickness(6, 0, 2, 0) };
                foreach (var i0 in SyntaxHighlighter.HighlightLine(oldLines[i].text, _diffLanguage)) oldTb.Inlines.Add(i0);

                var divider = new Border { Background = FindBrush("Border"), Width = 2 };

                var newTb = new TextBlock { FontSize = 10, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("TextPrimary"), Background = new System.Windows.Media.SolidColorBrush(newC), Padding = new Thickness(6, 0, 2, 0) };
                foreach (var i0 in SyntaxHighlighter.HighlightLine(newLines[i].text, _diffLanguage)) newTb.Inlines.Add(i0);

                // oldTb keeps the default column 0, so only divider and newTb need an explicit
                // column.
                Grid.SetColumn(divider, 1);
                Grid.SetColumn(newTb, 2);
                grid.Children.Add(oldTb);
                grid.Children.Add(divider);
                grid.Children.Add(newTb);

                pnlDiff.Children.Add(grid);
            }
        }
    }

    /// <summary>
    /// Shows or hides sidebar entries by a case-insensitive substring match against the trimmed
    /// filter text; an empty filter makes every Border and StackPanel visible again.
    /// </summary>
    private void FilterSidebar()
    {
        var filter = txtFilter.Text.Trim().ToLower();
        foreach (var child in pnlSidebar.Children)
        {
            if (child is Border b)
            {
                if (string.IsNullOrEmpty(filter)) { b.Visibility = Visibility.Visible; continue; }
                var text = "";
                // A Border is matched only through a direct StackPanel child, whose TextBlock
                // texts are joined with spaces: "main" and "origin" become "main origin ", so the
                // filter "in or" matches across both. A Border with any other child has no text
                // and is hidden by any non-empty filter.
                if (b.Child is StackPanel sp)
                    foreach (var c in sp.Children) if (c is TextBlock tb) text += tb.Text + " ";
                b.Visibility = text.ToLower().Contains(filter) ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (child is DockPanel dp) dp.Visibility = Visibility.Visible;
            else if (child is StackPanel sp2)
            {
                if (string.IsNullOrEmpty(filter)) { sp2.Visibility = Visibility.Visible; continue; }
                var t = "";
                foreach (var c in sp2.Children) if (c is TextBlock tb) t += tb.Text + " ";
                sp2.Visibility = t.ToLower().Contains(filter) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Opens a modal search window with two modes: text starting with "&gt;" lists matching palette
    /// commands, and other text searches commits and branches. A result acts on double-click or
    /// Enter.
    /// </summary>
    private void ShowSearch()
    {
        // The window has no chrome and a transparent background, so the rounded Border is its only
        // visible frame; Owner lets CenterOwner place it over this window.
        var w = new Window { Width = 500, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Owner = this, Background = System.Windows.Media.Brushes.Transparent };
        var border = new Border { Background = FindBrush("Surface"), CornerRadius = new CornerRadius(8), BorderBrush = FindBrush("Accent"), BorderThickness = new Thickness(1), Padding = new Thickness(12) };
        var panel = new StackPanel();
        var txtSearch = new TextBox { FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Background = FindBrush("Bg"), Foreground = FindBrush("TextPrimary"), CaretBrush = FindBrush("Accent"), BorderThickness = new Thickness(0), Padding = new Thickness(8, 6, 8, 6) };
        var lblHint = new TextBlock { Text = "Type to search commits, branches, or commands...", FontSize = 9, Foreground = FindBrush("TextSecondary"), Margin = new Thickness(2, 4, 0, 4) };
        var lstResults = new ListBox { MaxHeight = 300, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = FindBrush("TextPrimary") };

        // Command palette commands
        var commands = new List<(string Name, string Category, Action Action)>
        {
            ("Commit", "Command", () => { w.Close(); Commit_Click(this, new RoutedEventArgs()); }),
            ("Push", "Command", () => { w.Close(); Push_Click(this, new RoutedEventArgs()); }),
            ("Pull", "Command", () => { w.Close(); Pull_Click(this, new RoutedEventArgs()); }),
            ("Fetch", "Command", () => { w.Close(); Fetch_Click(this, new RoutedEventArgs()); }),
            ("New Branch", "Command", () => { w.Close(); Branch_Click(this, new RoutedEventArgs()); }),
            ("Stash", "Command", () => { w.Close(); Stash_Click(this, new RoutedEventArgs()); }),
            ("Pop Stash", "Command", () => { w.Close(); Pop_Click(this, new RoutedEventArgs()); }),
            ("Squash Commits...", "Command", () => { w.Close(); SquashCommits(); }),
            ("Manage Worktrees...", "Command", () => { w.Close(); ShowWorktrees(); }),
            ("LFS Status", "Command", () => { w.Close(); ShowLfsStatus(); }),
            ("Toggle GPG Signing", "Command", () => { w.Close(); ToggleGpg(); }),
            ("Open in Terminal", "Command", () => { w.Close(); OpenTerminalTab(); }),
            ("Open in Editor", "Command", () => { w.Close(); if (_git.RepoPath != null) ExternalTools.OpenInIde(_git.RepoPath); }),
            ("Settings", "Command", () => { w.Close(); Settings_Click(this, new RoutedEventArgs()); }),
            ("Filter by Author...", "Command", () => { w.Close(); FilterByAuthor(); }),
        };

        // Rebuilds the result list from scratch on every keystroke. The query is trimmed and
        // lowercased before the ">" test and before all matching.
        txtSearch.TextChanged += (s, _) =>
        {
            var q = txtSearch.Text.Trim().ToLower();
            lstResults.Items.Clear();

            if (q.StartsWith(">"))
            {
                // Command palette mode
                var cmdQ = q.TrimStart('>').Trim();
                // Command mode matches names by substring against the text after ">": "> pu"
                // becomes "pu", which matches Push and Pull, and a bare ">" lists every command.
                foreach (var cmd in commands)
                {
                    if (string.IsNullOrEmpty(cmdQ) || cmd.Name.ToLower().Contains(cmdQ))
                    {
                        var sp = new StackPanel { Orientation = Orientation.Horizontal };
                        sp.Children.Add(new TextBlock { Text = "⚡ ", FontSize = 10, Foreground = FindBrush("Orange") });
                        sp.Children.Add(new TextBlock { Text = cmd.Name, FontSize = 11, Foreground = FindBrush("TextPrimary"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                        // The "CMD:" prefix on Tag lets the double-click handler tell a command
                        // row apart from commit and branch rows, whose Tags hold the model
                        // objects.
                        var item = new ListBoxItem { Content = sp, Padding = new Thickness(6, 4, 6, 4), Tag = "CMD:" + cmd.Name };
                        lstResults.Items.Add(item);
                    }
                }
                // Returning here keeps command mode from also searching commits and branches.
                return;
            }

            // Normal search: commits + branches
            if (string.IsNullOrEmpty(q)) return; // don't flood with all commits

            // GetCommits is called again on each keystroke and scanned in order. A commit matches
            // on its subject, author name, full SHA or short SHA.
            foreach (var c in _git.GetCommits())
            {
                if (c.MessageShort.ToLower().Contains(q) || c.AuthorName.ToLower().Contains(q) || c.Sha.ToLower().Contains(q) || c.ShortSha.ToLower().Contains(q))
                {
                    var ib = new ItemsBorder(c);
                    var item = new ListBoxItem { Content = ib, Padding = new Thickness(4, 2, 4, 2), Tag = c };
                    // Hover to select
                    item.MouseEnter += (_, _) => ib.IsSelected = true;
                    item.MouseLeave += (_, _) => ib.IsSelected = false;
                    lstResults.Items.Add(item);
                    // The check runs after the add, so at most 16 commits are listed: the
                    // sixteenth add makes Count 16, which is over 15. Branch rows below are not
                    // capped.
                    if (lstResults.Items.Count > 15) break;
                }
            }
            // Also show branches
            foreach (var b in _git.GetBranches())
            {
                if (b.FriendlyName.ToLower().Contains(q))
                {
                    var bsp = new StackPanel { Orientation = Orientation.Horizontal };
                    bsp.Children.Add(new TextBlock { Text = b.IsCurrent ? "★ " : "🔀 ", FontSize = 9 });
                    bsp.Children.Add(new TextBlock { Text = b.FriendlyName, FontSize = 10, Foreground = FindBrush(b.IsCurrent ? "Orange" : "TextPrimary"), FontWeight = FontWeights.SemiBold });
                    var bdr = new Border { Padding = new Thickness(6, 3, 6, 3) };
                    bdr.Child = bsp;
                    var item = new ListBoxItem { Content = bdr, Tag = b };
                    // Hover to select
                    item.MouseEnter += (_, _) => { bdr.Background = FindBrush("Surface2"); };
                    item.MouseLeave += (_, _) => { bdr.Background = System.Windows.Media.Brushes.Transparent; };
                    lstResults.Items.Add(item);
                }
            }
            // Deduplicate: remove duplicate branch entries by name
            var seenBranches = new HashSet<string>();
            // The same FriendlyName can appear more than once; the first row for each name is kept
            // and later ones removed. Rows are collected in toRemove first because Items can't
            // change while it is being enumerated.
            var toRemove = new List<ListBoxItem>();
            foreach (var item in lstResults.Items)
            {
                if (item is ListBoxItem lbi && lbi.Tag is BranchModel bm)
                {
                    if (!seenBranches.Add(bm.FriendlyName)) toRemove.Add(lbi);
                }
            }
            foreach (var remove in toRemove) lstResults.Items.Remove(remove);
        };

        lstResults.MouseDoubleClick += (_, _) =>
        {
            if (lstResults.SelectedItem is ListBoxItem lbi)
            {
                if (lbi.Tag is string tag && tag.StartsWith("CMD:"))
                {
                    // Command palette action
                    var cmdName = tag[4..];
                    // tag[4..] strips "CMD:". An unknown name makes FirstOrDefault return the
                    // default tuple, whose Action is null, so ?.Invoke does nothing. Every action
                    // closes w before calling its handler, so any dialog the handler opens appears
                    // after the palette is gone.
                    var cmd = commands.FirstOrDefault(c => c.Name == cmdName);
                    cmd.Action?.Invoke();
                }
                else if (lbi.Tag is CommitModel c)
                {
                    w.Close();
                    txtStatus.Text = $"Selected {c.ShortSha}";
                    // _sel is set before SelectCommitWithFilter, so other code that reads _sel,
                    // such as ShowCiCdStatus, sees the chosen commit.
                    _sel = c;
                    SelectCommitWithFilter(c.Sha);
                }
                else if (lbi.Tag is BranchModel b)
                {
                    w.Close();
                    Checkout_BranchName(b.FriendlyName);
                }
            }
        };

        // Enter raises a synthetic MouseDoubleClick on the list, so Enter and double-click go
        // through the same handler and act on SelectedItem identically.
        lstResults.KeyDown += (_, e) => { if (e.Key == Key.Enter && lstResults.SelectedItem is not null) lstResults.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = System.Windows.Controls.Control.MouseDoubleClickEvent }); };
        // The Down arrow selects the first result and moves focus from the text box into the list,
        // so results can be reached without the mouse.
        txtSearch.KeyDown += (_, e) => { if (e.Key == Key.Down && lstResults.Items.Count > 0) { lstResults.SelectedIndex = 0; lstResults.Focus(); } };

        panel.Children.Add(txtSearch);
        panel.Children.Add(lblHint);
        panel.Children.Add(lstResults);
        border.Child = panel;
        w.Content = border;
        txtSearch.Focus();
        // ShowDialog blocks here until an action calls w.Close.
        w.ShowDialog();
    }

    /// <summary>
    /// Blame and file-history windows are modal and owned by this window, so each call blocks until
    /// that window closes.
    /// </summary>
    private void ShowBlame(string filePath) => new BlameWindow(_git, filePath) { Owner = this }.ShowDialog();
    private void ShowFileHistory(string filePath) => new FileHistoryWindow(_git, filePath) { Owner = this }.ShowDialog();

    private void DiscardAll_Click(object s, RoutedEventArgs e)
    {
        // Nothing runs unless the user confirms. Refresh follows DiscardAll inside the same Do
        // callback.
        if (ThemedDialog.Confirm("Discard ALL changes? This cannot be undone!", "Discard All", "danger"))
            Do(() => { _git.DiscardAll(); Refresh(); });
    }

    private void OpenPrWindow()
    {
        // Without the "pr" feature the licence window opens instead, and the PR window is never
        // shown.
        if (!LicenseService.HasFeature("pr")) { new LicenseWindow { Owner = this }.ShowDialog(); return; }
        // Only the first configured remote is used.
        var remote = _git.GetRemotes().FirstOrDefault(); if (remote == null) { ThemedDialog.Alert("No remote configured.", type: "info"); return; }
        var parsed = CiCdService.ParseRemote(remote.Url); if (parsed == null) { ThemedDialog.Alert("Only GitHub remotes are supported for PRs.", type: "info"); return; }
        // The token is _savedPass if set, then _settings.GitToken, then an empty string, so the PR
        // window never receives null.
        var token = _savedPass ?? _settings.GitToken ?? "";
        // The head is the current branch's name, or "main" when no branch is marked current.
        var head = _git.GetBranches().FirstOrDefault(b => b.IsCurrent)?.FriendlyName ?? "main";
        new PullRequestWindow(parsed.Value.Owner, parsed.Value.Repo, token, head, _settings.DefaultBranch) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Requires the "cicd" feature and a selected commit. Unlike OpenPrWindow, a missing or
    /// unparsable remote returns silently, without a message.
    /// </summary>
    private async Task ShowCiCdStatus()
    {
        if (!LicenseService.HasFeature("cicd")) { new LicenseWindow { Owner = this }.ShowDialog(); return; }
        if (_sel == null) { txtStatus.Text = "Select a commit first"; return; }
        var remote = _git.GetRemotes().FirstOrDefault(); if (remote == null) return;
        var parsed = CiCdService.ParseRemote(remote.Url); if (parsed == null) return;
        var token = _savedPass ?? _settings.GitToken ?? "";

        txtStatus.Text = "Checking CI/CD...";
        // The Actions status for _sel.Sha is tried first; the commit-status lookup runs only when
        // that returns null.
        var status = await CiCdService.GetActionsStatus(parsed.Value.Owner, parsed.Value.Repo, _sel.Sha, token);
        status ??= await CiCdService.GetCommitStatus(parsed.Value.Owner, parsed.Value.Repo, _sel.Sha, token);
        if (status != null)
        {
            // "success" or "completed" map to ✅, "failure" to ❌, and "pending", "in_progress" or
            // "queued" to 🔄. Any other state gets ⚪; for example, "cancelled" shows ⚪.
            var icon = status.State switch { "success" or "completed" => "✅", "failure" => "❌", "pending" or "in_progress" or "queued" => "🔄", _ => "⚪" };
            txtStatus.Text = $"CI/CD: {icon} {status.State} — {status.Context}";
            // The browser prompt appears only when TargetUrl is set. UseShellExecute hands the URL
            // to the operating system's default handler.
            if (!string.IsNullOrEmpty(status.TargetUrl))
                if (ThemedDialog.Confirm($"{icon} {status.State}: {status.Context}\n\n{status.Description}\n\nOpen in browser?", "CI/CD Status", "question"))
                    Process.Start(new ProcessStartInfo(status.TargetUrl) { UseShellExecute = true });
        }
        else txtStatus.Text = "No CI/CD status found for this commit";
    }

    /// <summary>
    /// Opens the licence window modally; unlike TrialBadge_Click, it does not refresh the badge
    /// afterwards.
    /// </summary>
    private void License_Click(object s, RoutedEventArgs e) => new LicenseWindow { Owner = this }.ShowDialog();

    // ── File System Watcher & Drag-Drop ─────────────────────────

    private void StartFileWatcher(string repoPath)
    {
        // The previous watcher is disposed first, so reopening a repository does not leave two
        // watchers raising events.
        _fsWatcher?.Dispose();

        // Watching covers subdirectories and name, size and last-write changes. Setting
        // EnableRaisingEvents in the initializer starts watching at once.
        _fsWatcher = new System.IO.FileSystemWatcher(repoPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter  = System.IO.NotifyFilters.FileName
                          | System.IO.NotifyFilters.DirectoryName
                          | System.IO.NotifyFilters.Size
                          | System.IO.NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };

        _stagingDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        // The tick stops the timer so it fires only once per burst, and it skips the refresh if no
        // repository is open by then. The refresh task is discarded, not awaited.
        _stagingDebounce.Tick += (_, _) =>
        {
            _stagingDebounce.Stop();
            if (_git.IsOpen) _ = RefreshStagingAsync();
        };

        // Every change that OnFsChanged does not filter out (.git internals other than the index
        // and HEAD, build output, node_modules, temporary files) restarts the 400 ms window, so a
        // burst of rapid changes results in exactly one async refresh after it goes quiet.
        _fsWatcher.Changed += OnFsChanged;
        _fsWatcher.Created += OnFsChanged;
        _fsWatcher.Deleted += OnFsChanged;
        // Renamed takes a RenamedEventHandler, a different delegate type, so a lambda forwards to
        // OnFsChanged instead of attaching it directly.
        _fsWatcher.Renamed += (s, e) => OnFsChanged(s, e);
    }

    private void StopFileWatcher()
    {
        // The timer is stopped first so a pending tick cannot start a refresh after the watcher is
        // gone.
        _stagingDebounce?.Stop();
        _fsWatcher?.Dispose();
        _fsWatcher = null;
    }

    /// <summary>
    /// Async version of RefreshStaging — runs GetStatus() on a background
    /// thread and only touches the UI thread for the actual Panel updates.
    /// This prevents the UI from freezing on large repos.
    /// </summary>
    private async Task RefreshStagingAsync()
    {
        // Any exception from reading status or building rows is swallowed, so a refresh started by
        // the watcher never shows an error to the user.
        try
        {
            // Fetch status on background thread (no LibGit2Sharp UI dependency — safe)
            var files = await Task.Run(() => _git.GetStatus());
            // Files are split by IsStaged into two lists, each keeping the order GetStatus
            // returned.
            var staged   = files.Where(f =>  f.IsStaged).ToList();
            var unstaged = files.Where(f => !f.IsStaged).ToList();

            // All UI work stays on the dispatcher thread
            pnlStaging.Children.Clear();

            // The staged group comes before the unstaged one, and a group with no files gets no
            // header. Each header shows its count; for example, three staged files give "STAGED
            // (3)".
            if (staged.Any())
                pnlStaging.Children.Add(new TextBlock
                {
                    Text = $"STAGED ({staged.Count})", FontSize = 8.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = FindBrush("Green"),
                    Margin = new Thickness(8, 4, 0, 2),
                });
            foreach (var f in staged) AddStagingRow(f);

            if (unstaged.Any())
                pnlStaging.Children.Add(new TextBlock
                {
                    Text = $"UNSTAGED ({unstaged.Count})", FontSize = 8.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = FindBrush("Yellow"),
                    Margin = new Thickness(8, 6, 0, 2),
                });
            foreach (var f in unstaged) AddStagingRow(f);
        }
        catch { /* ignore transient watcher errors */ }
    }

    // Drag-drop: open dropped folder as a git repository
    private void MainWindow_DragOver(object sender, DragEventArgs e)
    {
        // Link is offered for any file drop, whether files or folders; Drop sorts them out later.
        // Handled stops later handlers from replacing the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Link
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void MainWindow_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // FileDrop data is an array of paths, and each path is handled in turn.
        var paths = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        foreach (var path in paths)
        {
            if (!System.IO.Directory.Exists(path)) continue;
            // A folder counts as a repository only if it contains a .git directory; plain files
            // are skipped above.
            if (System.IO.Directory.Exists(System.IO.Path.Combine(path, ".git")))
            {
                Load(path);
                ToastService.Show($"Opened: {System.IO.Path.GetFileName(path)}", ToastType.Success);
            }
            else
            {
                // For any other folder the user is asked first; Init and Load then run inside one
                // Do callback.
                if (ThemedDialog.Confirm($"'{System.IO.Path.GetFileName(path)}' is not a Git repository.\n\nInitialize it as a new repo?", "NeuroGit", "question"))
                {
                    Do(() => { Repository.Init(path); Load(path); });
                    ToastService.Show($"Initialized: {System.IO.Path.GetFileName(path)}", ToastType.Success);
                }
            }
        }
    }

    // ── Trial Badge ───────────────────────────────────────────

    private void UpdateTrialBadge()
    {
        // The checks run in order and each matching case returns: active trial, expired trial,
        // then paid tier. Only a Free tier whose trial was never started reaches the collapse at
        // the end.
        var lic = LicenseService.Current;

        // Trial users
        if (lic.Tier == LicenseTier.Free && lic.IsTrialActive)
        {
            int daysLeft = lic.TrialDaysLeft;
            pnlTrialBadge.Visibility = Visibility.Visible;
            // For example, 5 gives "TRIAL — 5 days left", 1 gives "TRIAL — Last day!", and 0 or
            // less gives "TRIAL EXPIRED".
            txtTrialBadge.Text = daysLeft > 1 ? $"TRIAL — {daysLeft} days left" :
                                 daysLeft == 1 ? "TRIAL — Last day!" : "TRIAL EXPIRED";

            // At 3 days or fewer the badge turns red; above that the background is left as it
            // already was.
            if (daysLeft <= 3)
            {
                // Urgent red gradient when expiring soon
                pnlTrialBadge.Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(220, 38, 38),
                    System.Windows.Media.Color.FromRgb(185, 28, 28),
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            }
            return;
        }

        // Expired trial — show upgrade prompt
        if (lic.Tier == LicenseTier.Free && !lic.IsTrialActive && lic.TrialStarted != DateTime.MinValue)
        {
            pnlTrialBadge.Visibility = Visibility.Visible;
            txtTrialBadge.Text = "TRIAL EXPIRED — Upgrade";
            pnlTrialBadge.Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(220, 38, 38),
                System.Windows.Media.Color.FromRgb(185, 28, 28),
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            return;
        }

        // Paid users — show PRO badge
        if (lic.Tier != LicenseTier.Free)
        {
            // TimeSpan.Days truncates toward zero, so 30 days and 23 hours count as 30 and get the
            // yellow badge.
            int daysRemaining = (lic.ExpiresAt - DateTime.Now).Days;
            if (daysRemaining <= 30)
            {
                pnlTrialBadge.Visibility = Visibility.Visible;
                // Within 30 days the label shows the tier name in upper case; beyond that, the
                // label always reads "PRO".
                txtTrialBadge.Text = $"{lic.Tier.ToString().ToUpper()} — {daysRemaining}d remaining";
                // Yellow/orange gradient for PRO
                pnlTrialBadge.Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(245, 158, 11),
                    System.Windows.Media.Color.FromRgb(217, 119, 6),
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            }
            else
            {
                pnlTrialBadge.Visibility = Visibility.Visible;
                txtTrialBadge.Text = $"PRO — {daysRemaining}d remaining";
                // Green gradient for healthy PRO
                pnlTrialBadge.Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(16, 185, 129),
                    System.Windows.Media.Color.FromRgb(5, 150, 105),
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
            }
            return;
        }

        pnlTrialBadge.Visibility = Visibility.Collapsed;
    }

    private void TrialBadge_Click(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        new LicenseWindow { Owner = this }.ShowDialog();
        // The badge is recomputed after the licence window closes, because the licence may have
        // changed while it was open.
        UpdateTrialBadge();
    }
}
