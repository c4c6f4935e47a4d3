/*
 * Runs the main window's toolbar, commit-panel and tab actions against the repository held in
 * `_git`, reading options and credentials from `_settings`. Fetch, pull and push share one
 * pattern. Each shows the progress overlay, runs the network call through `Task.Run`, hides the
 * overlay in `finally`, then refreshes. The three AI actions build a plain text diff, with one
 * header per file and a `+`, `-` or space before each line, and send it to `AiService`. A commit
 * can stage everything first, records an undo entry, and may push afterwards. `AddTab` gives each
 * opened folder its own `GitService` and a clickable header in `pnlTabs`.
 */
using System.IO;
using LibGit2Sharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using NeuroGit.Views.Controls;
using NeuroGit.Services;

using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The two try levels split the error handling. The inner catch turns git failures into a
    /// friendly toast and a status message. The outer catch covers credential lookup, showing
    /// progress and anything else, so nothing escapes this async void handler onto the dispatcher.
    /// </summary>
    private async void Fetch_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var (u, p) = GetCreds();
            // This returns early only when `GetCreds` gives a null user and no token is stored. A
            // null user with a saved token still proceeds, and null values are passed along with
            // the SSH key path.
            if (u == null && string.IsNullOrEmpty(_settings.GitToken)) return;
            ShowProgress("Fetching from remote...", "Contacting server");
            txtStatus.Text = "Fetching...";
            try
            {
                // The network work runs on a pool thread. The await resumes on the UI thread, so
                // the status text and toast below can touch controls directly.
                await Task.Run(() => _git.SmartFetch(u, p, _settings.SshKeyPath));
                txtStatus.Text = "Fetch complete";
                ToastService.Show("Fetch complete", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastService.Show(FriendlyGitError(ex), ToastType.Error, 5000);
                txtStatus.Text = "Fetch failed";
                LogService.Error(ex, "Fetch.Inner");
            }
            finally { HideProgress(); }
            // The refresh runs whether the fetch succeeded or failed. Its exceptions are swallowed
            // so that a failed refresh cannot report a finished fetch as an error.
            try { Refresh(); } catch { }
        }
        catch (Exception ex)
        {
            // Each call is wrapped on its own, so a failure while logging or showing the toast
            // still lets `HideProgress` run on the next line.
            try { LogService.Error(ex, "Fetch"); ToastService.Show("Fetch error: " + ex.Message, ToastType.Error); } catch { }
            try { HideProgress(); } catch { }
        }
    }

    private async void Pull_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var (u, p) = GetCreds();
            if (u == null && string.IsNullOrEmpty(_settings.GitToken)) return;
            ShowProgress("Pulling from remote...", "Downloading changes");
            txtStatus.Text = "Pulling...";
            // `r` stays null when `SmartPull` throws, and the status then reads "Pull: " with
            // nothing after it.
            MergeResult? r = null;
            try
            {
                r = await Task.Run(() => _git.SmartPull(u, p, _settings.SshKeyPath));
                // The conflict view opens only for a `Conflicts` merge status. Other outcomes only
                // show their status name.
                if (r != null && r.Status == MergeStatus.Conflicts) ShowConflicts();
                txtStatus.Text = $"Pull: {r?.Status}";
            }
            catch (Exception ex)
            {
                ToastService.Show(FriendlyGitError(ex), ToastType.Error, 5000);
                txtStatus.Text = "Pull failed";
                LogService.Error(ex, "Pull.Inner");
            }
            finally { HideProgress(); }
            try { Refresh(); } catch { }
        }
        catch (Exception ex)
        {
            try { LogService.Error(ex, "Pull"); ToastService.Show("Pull error: " + ex.Message, ToastType.Error); } catch { }
            try { HideProgress(); } catch { }
        }
    }

    private async void Push_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var (u, p) = GetCreds();
            if (u == null && string.IsNullOrEmpty(_settings.GitToken)) return;
            ShowProgress("Pushing to remote...", "Uploading commits");
            txtStatus.Text = "Pushing...";
            try
            {
                await Task.Run(() => _git.SmartPush(u, p, _settings.SshKeyPath));
                txtStatus.Text = "Push complete";
                ToastService.Show("Push complete", ToastType.Success);
                // The user action is logged only after `SmartPush` has returned without throwing.
                LogService.UserAction("Push", _git.RepoPath);
            }
            catch (Exception ex)
            {
                ToastService.Show(FriendlyGitError(ex), ToastType.Error, 5000);
                txtStatus.Text = "Push failed";
                LogService.Error(ex, "Push.Inner");
            }
            finally { HideProgress(); }
            try { Refresh(); } catch { }
        }
        catch (Exception ex)
        {
            try { LogService.Error(ex, "Push"); ToastService.Show("Push error: " + ex.Message, ToastType.Error); } catch { }
            try { HideProgress(); } catch { }
        }
    }

    /// <summary>
    /// The `[..8]` range needs a SHA of at least eight characters. The full SHA goes to the
    /// clipboard, while the status and toast show only its first eight characters.
    /// </summary>
    private void Sha_Click(object s, MouseButtonEventArgs e)
    { if (_sel != null) { Clipboard.SetText(_sel.Sha); txtStatus.Text = "Copied SHA: " + _sel.Sha[..8]; ToastService.Show("SHA copied: " + _sel.Sha[..8], ToastType.Info, 2000); } }
    private async void AiCommit_Click(object s, RoutedEventArgs e)
    {
        // The license and API key checks both return before the progress overlay is shown, so no
        // early return leaves the overlay on screen.
        if (!LicenseService.HasFeature("ai")) { new LicenseWindow { Owner = this }.ShowDialog(); return; }
        if (string.IsNullOrEmpty(_settings.AiApiKey)) { ThemedDialog.Alert("Set your AI API key in Settings first.", "NeuroGit"); return; }
        ShowProgress("AI generating commit message...", "Analyzing staged changes");
        try
        {
            var files = _git.GetStatus();
            var sb = new System.Text.StringBuilder();
            // Only the first ten staged files are sent, each diffed from the index. Their hunk
            // lines are joined into one text block.
            foreach (var f in files.Where(f => f.IsStaged).Take(10))
            {
                var diff = _git.GetDiff(f.FilePath, staged: true);
                sb.AppendLine($"--- {f.FilePath} ---");
                foreach (var h in diff.Hunks) foreach (var l in h.Lines) sb.AppendLine($"{(l.Type == DiffLineType.Add ? "+" : l.Type == DiffLineType.Delete ? "-" : " ")}{l.Content}");
            }
            // `sb` is still empty only when no file is staged. Every staged file writes at least
            // its header, even with an empty diff. In that case the first ten files are diffed
            // from the working tree instead.
            if (sb.Length == 0) { foreach (var f in files.Take(10)) { var diff = _git.GetDiff(f.FilePath, staged: false); sb.AppendLine($"--- {f.FilePath} ---"); foreach (var h in diff.Hunks) foreach (var l in h.Lines) sb.AppendLine($"{(l.Type == DiffLineType.Add ? "+" : l.Type == DiffLineType.Delete ? "-" : " ")}{l.Content}"); } }
            // The null-forgiving `!` relies on the empty-key check at the top of the handler.
            var msg = await AiService.GenerateCommitMessage(sb.ToString(), _settings.AiApiKey!, _settings.AiProvider);
            // The trimmed AI text replaces whatever was already typed in the message box.
            txtCommitMsg.Text = msg.Trim();
            txtStatus.Text = "AI commit message generated";
            ToastService.Show("AI generated commit message", ToastType.Success);
        }
        catch (Exception ex) { ThemedDialog.Alert("AI error: " + ex.Message, "NeuroGit"); }
        finally { HideProgress(); }
    }
    private async void AiReview_Click(object s, RoutedEventArgs e)
    {
        if (!LicenseService.HasFeature("ai")) { new LicenseWindow { Owner = this }.ShowDialog(); return; }
        if (string.IsNullOrEmpty(_settings.AiApiKey)) { ThemedDialog.Alert("Set your AI API key in Settings first.", "NeuroGit"); return; }
        ShowProgress("AI reviewing changes...", "Analyzing code");
        try
        {
            var files = _git.GetStatus();
            var sb = new System.Text.StringBuilder();
            foreach (var f in files.Take(15))
            {
                // Up to fifteen files of any state are included. Each is diffed from the side that
                // matches its `IsStaged` flag.
                var diff = _git.GetDiff(f.FilePath, staged: f.IsStaged);
                sb.AppendLine($"--- {f.FilePath} ---");
                foreach (var h in diff.Hunks) foreach (var l in h.Lines) sb.AppendLine($"{(l.Type == DiffLineType.Add ? "+" : l.Type == DiffLineType.Delete ? "-" : " ")}{l.Content}");
            }
            var review = await AiService.ReviewChanges(sb.ToString(), _settings.AiApiKey!, _settings.AiProvider);
            // The result window is built in code. The brushes are looked up by key through
            // `FindBrush` and cast to `SolidColorBrush`, which requires those resources to be
            // solid brushes. `ShowDialog` blocks, so the progress overlay stays until this window
            // closes.
            var win = new Window { Title = "AI Code Review", Width = 600, Height = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = FindBrush("Surface") };
            win.Content = new ScrollViewer { Padding = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = review, FontSize = 12, Foreground = FindBrush("TextPrimary"), TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI") } };
            win.ShowDialog(); txtStatus.Text = "AI review complete";
        }
        catch (Exception ex) { ThemedDialog.Alert("AI error: " + ex.Message, "NeuroGit"); }
        finally { HideProgress(); }
    }
    private async void AiExplain_Click(object s, RoutedEventArgs e)
    {
        // Without a selected commit the handler returns silently, before the license gate.
        if (_sel == null) return;
        if (!LicenseService.HasFeature("ai")) { new LicenseWindow { Owner = this }.ShowDialog(); return; }
        if (string.IsNullOrEmpty(_settings.AiApiKey)) { ThemedDialog.Alert("Set your AI API key in Settings first.", "NeuroGit"); return; }
        ShowProgress("AI explaining commit...", "");
        try
        {
            // The diffs come from the selected commit rather than the working tree, limited to its
            // first ten changed files. The commit message is sent along with them.
            var files = _git.GetCommitChangedFiles(_sel.Sha);
            var sb = new System.Text.StringBuilder();
            foreach (var f in files.Take(10))
            {
                var diff = _git.GetCommitFileDiff(_sel.Sha, f.FilePath);
                sb.AppendLine($"--- {f.FilePath} ---");
                foreach (var h in diff.Hunks) foreach (var l in h.Lines) sb.AppendLine($"{(l.Type == DiffLineType.Add ? "+" : l.Type == DiffLineType.Delete ? "-" : " ")}{l.Content}");
            }
            var explanation = await AiService.ExplainCommit(sb.ToString(), _sel.Message, _settings.AiApiKey!, _settings.AiProvider);
            var win = new Window { Title = "AI Commit Explanation", Width = 560, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = FindBrush("Surface") };
            win.Content = new ScrollViewer { Padding = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = explanation, FontSize = 12, Foreground = FindBrush("TextPrimary"), TextWrapping = TextWrapping.Wrap } };
            win.ShowDialog();
        }
        catch (Exception ex) { ThemedDialog.Alert("AI error: " + ex.Message, "NeuroGit"); }
        finally { HideProgress(); }
    }
    /// <summary>
    /// The menu is rebuilt on every click from `_settings.CommitTemplates`. Choosing an entry puts
    /// the template in front of the current text. For example, template "feat: " and text "add
    /// login" give "feat: add login".
    /// </summary>
    private void CommitTemplate_Click(object s, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        foreach (var tmpl in _settings.CommitTemplates)
        {
            // `TrimEnd` affects only the menu label. The text inserted into the message keeps its
            // trailing space.
            var item = new MenuItem { Header = tmpl.TrimEnd(), FontSize = 11, FontFamily = new FontFamily("Consolas") };
            item.Click += (_, _) => { txtCommitMsg.Text = tmpl + txtCommitMsg.Text; txtCommitMsg.CaretIndex = txtCommitMsg.Text.Length; txtCommitMsg.Focus(); };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var custom = new MenuItem { Header = "Custom prefix..." };
        // `Ask` returning null means the dialog was cancelled. An empty string is accepted and
        // changes nothing.
        custom.Click += (_, _) => { var p = Ask("Enter commit prefix:", "Custom Prefix", ""); if (p != null) { txtCommitMsg.Text = p + txtCommitMsg.Text; txtCommitMsg.CaretIndex = txtCommitMsg.Text.Length; txtCommitMsg.Focus(); } };
        menu.Items.Add(custom);
        var edit = new MenuItem { Header = "✏ Edit templates..." };
        // Templates are joined with line breaks for editing and split back with
        // `RemoveEmptyEntries` and `TrimEntries`. Blank lines are dropped and trailing spaces are
        // trimmed, so "feat: " is saved as "feat:". The settings are saved at once.
        edit.Click += (_, _) => { var curr = string.Join("\n", _settings.CommitTemplates); var newVal = Ask("One template per line:", "Edit Commit Templates", curr); if (newVal != null) { _settings.CommitTemplates = newVal.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); _settings.Save(); ToastService.Show("Templates updated", ToastType.Success); } };
        menu.Items.Add(edit);
        // Anchoring the menu to the clicked control opens it beside that control. The cast
        // requires the sender to be a `UIElement`.
        menu.PlacementTarget = (UIElement)s; menu.IsOpen = true;
    }

    private async void Commit_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtCommitMsg.Text)) return;
        // The amend flag and the trimmed message are captured before the box and checkbox are
        // cleared further down.
        bool am = chkAmend.IsChecked == true; var msg = txtCommitMsg.Text.Trim();
        // The finally block runs after a successful commit, after either early return and after an
        // exception. Each time it hides progress and refreshes; only once the commit is made does it
        // record gamification counts (the push only once pushed) and achievements, play a sound and
        // notify webhooks.
        bool committed = false, pushed = false;
        try
        {
            // Auto-stage all modified files before committing
            if (_settings.AutoStageBeforeCommit) _git.StageAll();

            // The undo entry is recorded before `Commit`, labelled with the message it is about to
            // commit.
            _git.RecordUndo("Commit: " + msg);
            _git.Commit(msg, am);
            committed = true;
            LogService.Info("Committed: " + msg, "Git", "Commit_Click", 2628);
            txtCommitMsg.Clear(); chkAmend.IsChecked = false;
            txtStatus.Text = "Committed — pushing...";
            Refresh();
            // Credentials kept in memory take precedence over the stored settings. Auto-push here
            // needs both a user and a token to be non-empty, which is stricter than the fetch,
            // pull and push buttons.
            var u = _savedUser ?? _settings.GitUser; var p = _savedPass ?? _settings.GitToken;
            if (_settings.AutoPush && !string.IsNullOrEmpty(u) && !string.IsNullOrEmpty(p))
            {
                ShowProgress("Pushing after commit...", msg);
                await Task.Run(() => _git.SmartPush(u, p, _settings.SshKeyPath));
                pushed = true;
                txtStatus.Text = "Committed & pushed";
                ToastService.Show("Committed & pushed ✓", ToastType.Success);
                LogService.UserAction("Commit+Push", msg);
                // Returning here still runs the finally block.
                return;
            }
            // With auto-push on but credentials missing, only the status text reports the skipped
            // push. No toast is shown.
            if (_settings.AutoPush)
            {
                txtStatus.Text = "Committed (no credentials — push skipped)";
                return;
            }
            txtStatus.Text = "Committed";
            ToastService.Show("Committed", ToastType.Success);
            LogService.UserAction("Commit", msg);
        }
        catch (Exception ex) { ToastService.Show(FriendlyGitError(ex), ToastType.Error, 5000); txtStatus.Text = "Error"; }
        finally { HideProgress(); Refresh(); if (committed) { GamificationService.RecordCommit(_settings); if (pushed) GamificationService.RecordPush(_settings); var achieved = GamificationService.CheckNewAchievement(_settings); if (achieved != null) ToastService.Show(achieved, ToastType.Success, 5000); PlaySound("commit"); WebhookService.NotifyAll(_settings, "✅ Committed: " + msg); } }
    }
    /// <summary>
    /// HEAD's commit message fills the box, so the amend keeps that text unless the user edits it.
    /// </summary>
    private void Amend_Checked(object s, RoutedEventArgs e) { using var repo = _git.OpenRepo(); if (repo?.Head.Tip != null) txtCommitMsg.Text = repo.Head.Tip.Message.TrimEnd(); }
    private void Amend_Unchecked(object s, RoutedEventArgs e) => txtCommitMsg.Clear();

    private void StageAll_Click(object s, RoutedEventArgs e) { Do(() => { _git.StageAll(); RefreshStaging(); }); }
    /// <summary>
    /// Staged files are taken from one status snapshot and unstaged one call at a time.
    /// </summary>
    private void UnstageAll_Click(object s, RoutedEventArgs e) { Do(() => { foreach (var f in _git.GetStatus().Where(f => f.IsStaged)) _git.Unstage(f.FilePath); RefreshStaging(); }); }

    /// <summary>
    /// The new branch is created and then checked out, so work continues on it straight away.
    /// </summary>
    private void Branch_Click(object s, RoutedEventArgs e)
    { var n = Ask("Branch name:", "New Branch"); if (n != null) Do(() => { _git.CreateBranch(n); _git.Checkout(n); Refresh(); }); }
    private void Stash_Click(object s, RoutedEventArgs e)
    { var m = Ask("Message:", "Stash", "WIP"); if (m != null) Do(() => { _git.StashSave(m); Refresh(); }); }
    private void Pop_Click(object s, RoutedEventArgs e) => Do(() => { _git.StashPop(); Refresh(); });
    private void Tag_Click(object s, RoutedEventArgs e)
    { var n = Ask("Tag name:", "New Tag"); if (n != null) Do(() => { _git.CreateTag(n); Refresh(); }); }
    /// <summary>
    /// When the active workspace lists any repos, a menu of them is offered, and a folder picker is
    /// offered otherwise.
    /// </summary>
    private void NewTab_Click(object s, RoutedEventArgs e)
    {
        if (_activeWorkspace != null && _activeWorkspace.Repos.Count > 0)
        {
            var menu = new ContextMenu();
            Func<string, RoutedEventHandler, MenuItem> item = (h, c) => { var m = new MenuItem { Header = h }; m.Click += c; return m; };
            menu.Items.Add(new MenuItem { Header = _activeWorkspace.Icon + " " + _activeWorkspace.Name + " repos:", IsEnabled = false });
            foreach (var repo in _activeWorkspace.Repos)
            {
                // `p` copies the loop variable for the lambda. The name is the last path segment
                // after the trailing separator is trimmed, for example "C:\src\app\" gives "app".
                var p = repo; var name = System.IO.Path.GetFileName(p.TrimEnd(System.IO.Path.DirectorySeparatorChar));
                // Paths are compared without regard to case. Repos already open in a tab get a "●
                // " marker, and choosing any entry passes its path to `Load`.
                var already = _tabs.Any(t => t.Path.Equals(p, StringComparison.OrdinalIgnoreCase));
                menu.Items.Add(item((already ? "● " : "  ") + name, (_, _) => { Load(p); }));
            }
            menu.Items.Add(new Separator());
            // The browse entry, like the picker in the else branch, opens the chosen folder as a
            // new tab through `AddTab`.
            menu.Items.Add(item("📂 Browse for folder...", (_, _) => { var d = new FolderBrowserDialog { Description = "Select Git Repository" }; if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) AddTab(d.SelectedPath); }));
            menu.PlacementTarget = (UIElement)s; menu.IsOpen = true;
        }
        else
        {
            var dlg = new FolderBrowserDialog { Description = "Select Git Repository" };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                AddTab(dlg.SelectedPath);
        }
    }

    /// <summary>
    /// Each tab owns its own `GitService`. If opening fails, an alert is shown and the method
    /// returns before any tab state or UI changes.
    /// </summary>
    private void AddTab(string repoPath)
    {
        var git = new GitService();
        try { git.Open(repoPath); }
        catch (Exception ex) { ThemedDialog.Alert("Cannot open repository:\n" + ex.Message, "NeuroGit"); return; }
        // Both separator kinds are trimmed, so "D:/work/site/" yields "site".
        var name = System.IO.Path.GetFileName(repoPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        // `WorkspaceId` is null when no workspace is active.
        var tab = new RepoTab { Path = repoPath, Name = name, Git = git, WorkspaceId = _activeWorkspace?.Id };

        var border = new Border
        {
            Padding = new Thickness(NR, 4, 4, 4), Margin = new Thickness(0, 2, 2, 0),
            CornerRadius = new CornerRadius(4, 4, 0, 0),
            BorderThickness = new Thickness(1, 1, 1, 0),
            Cursor = Cursors.Hand
        };
        // Resource references rather than fixed brushes let the header follow theme changes while
        // it is alive.
        border.SetResourceReference(Border.BackgroundProperty, "Card");
        border.SetResourceReference(Border.BorderBrushProperty, "Border");

        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        // Long repository names are cut off with an ellipsis beyond a width of 140.
        var tb = new TextBlock { Text = name, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 140, TextTrimming = TextTrimming.CharacterEllipsis };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        sp.Children.Add(tb);
        var close = new TextBlock { Text = " ✕", FontSize = 9, Cursor = Cursors.Hand, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        close.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        sp.Children.Add(close);
        border.Child = sp;

        // Use explicit flag to prevent accidental tab switch on close button click.
        bool closingTab = false;
        // Marking the event handled stops the routed `MouseLeftButtonDown` event from bubbling up
        // to the header border after the tab is closed.
        close.MouseLeftButtonDown += (_, ev) => { closingTab = true; CloseTab(tab); ev.Handled = true; };
        border.MouseLeftButtonDown += (_, ev) =>
        {
            // Resetting the flag lets the next click on the header switch tabs normally.
            if (closingTab) { closingTab = false; return; } // close button was just clicked
            SwitchTab(tab);
        };

        // The header is stored on the tab and both are registered before `SwitchTab`, so the new
        // tab becomes active once it is fully set up.
        tab.TabElement = border;
        _tabs.Add(tab);
        pnlTabs.Children.Add(border);
        SwitchTab(tab);
    }
}
