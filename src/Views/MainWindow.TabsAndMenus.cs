/*
 * Drives the main window's actions: switching and closing repository tabs, undo and redo, merge,
 * rebase and gitflow operations, context menus for branches, commits and changed files, settings,
 * and error reporting. Nearly every repository operation runs inside Do, which catches any
 * exception, logs it and hands it to ShowErrorToast. After a successful operation the code calls
 * Refresh, RefreshStaging or Load to redraw the window. All methods share the `_git` service, the
 * `_tabs` and `_utilityTabs` collections, `_activeTab` and `_settings`. SwitchTab is what rebinds
 * the window to a different repository, so `_activeTab` and the displayed repository always change
 * together.
 */
using Microsoft.Win32;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;

namespace NeuroGit.Views;

public partial class MainWindow : Window
{
    // ── Tab Switching ────────────────────────────────────────────────────

    private void SwitchTab(RepoTab tab)
    {
        // Opening a repository tab hides any utility tab's content. Clearing `_activeUtilityTabId`
        // records that no utility tab is selected.
        _activeTab = tab;
        utilityHost.Content = null;
        utilityHost.Visibility = Visibility.Collapsed;
        _activeUtilityTabId = null;

        // Every utility tab header is restyled as inactive, with a Card background and a 1px top
        // border, because a repository tab now owns the view.
        foreach (var u in _utilityTabs)
        {
            u.Value.header.SetResourceReference(Border.BackgroundProperty, "Card");
            u.Value.header.BorderThickness = new Thickness(1, 1, 1, 0);
        }

        foreach (var t in _tabs)
        {
            // The chosen tab gets a Surface background and a 2px top border. Its text colour
            // changes only if the header is a StackPanel whose first child is a TextBlock; any
            // other layout skips just the colour step.
            if (t == tab)
            {
                t.TabElement.SetResourceReference(Border.BackgroundProperty, "Surface");
                t.TabElement.BorderThickness = new Thickness(1, 2, 1, 0);
                // Active tab: accent text via DynamicResource
                if (t.TabElement.Child is StackPanel sp2 && sp2.Children.Count > 0 &&
                    sp2.Children[0] is TextBlock ttb)
                    ttb.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            }
            else
            {
                t.TabElement.SetResourceReference(Border.BackgroundProperty, "Card");
                t.TabElement.BorderThickness = new Thickness(1, 1, 1, 0);
                // Inactive: text via DynamicResource → adapts to theme
                if (t.TabElement.Child is StackPanel sp2 && sp2.Children.Count > 0 &&
                    sp2.Children[0] is TextBlock ttb)
                    ttb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            }
        }

        // The current branch is taken from the branch flagged IsCurrent. It falls back to "main"
        // when no branch carries that flag, and is an empty string when the repository is not
        // open.
        var repo = new RepoModel { Name = tab.Name, Path = tab.Path,
            CurrentBranch = tab.Git.IsOpen ? (tab.Git.GetBranches().FirstOrDefault(b => b.IsCurrent)?.FriendlyName ?? "main") : "" };
        // OnLoad is called before the watcher starts, and the watcher then points at the new tab's
        // path.
        OnLoad(repo);
        StartFileWatcher(tab.Path);
    }

    private void CloseTab(RepoTab tab)
    {
        // The last remaining tab can never be closed, which guarantees that `_tabs[^1]` below has
        // an element.
        if (_tabs.Count <= 1) return;
        // The tab's Git service is disposed before the tab leaves the list, so a closed tab holds
        // no open repository.
        tab.Git.Dispose();
        _tabs.Remove(tab);
        pnlTabs.Children.Remove(tab.TabElement);
        // Only closing the active tab triggers a switch, to the tab that is now last. Closing a
        // background tab leaves the current view untouched.
        if (_activeTab == tab)
        {
            var last = _tabs[^1];
            SwitchTab(last);
        }
    }

    // ── Undo/Redo ────────────────────────────────────────────────────────

    private void Undo_Click(object s, RoutedEventArgs e)
    {
        // The short 1500 ms info toast means nothing happened. A null description still produces a
        // toast reading "Undo: " and is logged as an empty string.
        if (!_git.CanUndo) { ToastService.Show("Nothing to undo", ToastType.Info, 1500); return; }
        var desc = _git.Undo();
        ToastService.Show($"Undo: {desc}", ToastType.Info, 2000);
        LogService.UserAction("Undo", desc ?? "");
        Refresh();
    }

    private void Redo_Click(object s, RoutedEventArgs e)
    {
        // Mirrors Undo_Click, using CanRedo and Redo on the same service.
        if (!_git.CanRedo) { ToastService.Show("Nothing to redo", ToastType.Info, 1500); return; }
        var desc = _git.Redo();
        ToastService.Show($"Redo: {desc}", ToastType.Info, 2000);
        LogService.UserAction("Redo", desc ?? "");
        Refresh();
    }

    // ── Drag-drop Context Menu ───────────────────────────────────────────

    private void ShowDragDropMenu(string source, string target)
    {
        // `source` is the branch that was dragged and `target` is the branch it was dropped on.
        // The first item is a disabled header naming both.
        var ctx = new ContextMenu();
        MenuItem M(string h, RoutedEventHandler c) { var i = new MenuItem(); i.Header = h; i.Click += c; return i; }

        ctx.Items.Add(new MenuItem { Header = $"'{source}' → '{target}'", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        ctx.Items.Add(new Separator());
        // Target is checked out first so the merge lands on it. A result with Conflicts opens the
        // conflict dialog before the final refresh.
        ctx.Items.Add(M($"🔀 Merge '{source}' into '{target}'", (_, _) => Do(() => {
            _git.Checkout(target); if (_git.Merge(source).Status == LibGit2Sharp.MergeStatus.Conflicts) ShowConflicts(); Refresh();
        })));
        ctx.Items.Add(M($"⤴ Rebase '{source}' onto '{target}'", (_, _) => ShowRebase(target)));
        ctx.Items.Add(new Separator());
        // Runs the same Checkout-then-Merge sequence as the merge item, but ignores the Merge
        // result.
        ctx.Items.Add(M($"⏩ Fast-forward '{target}' to '{source}'", (_, _) => Do(() => {
            _git.Checkout(target); _git.Merge(source); Refresh();
        })));
        ctx.Items.Add(new Separator());
        // The empty handler only lets the click close the menu.
        ctx.Items.Add(M("Cancel", (_, _) => { }));
        // The menu has no PlacementTarget, so WPF's default MousePoint placement opens it at the
        // cursor.
        ctx.IsOpen = true;
    }

    private void ShowConflicts()
    {
        // The dialog opens only when the service reports conflicts. It is modal, so Refresh runs
        // after the user closes it, and callers refresh once more afterwards.
        if (_git.HasConflicts)
        {
            new ConflictWindow(_git, _settings) { Owner = this }.ShowDialog();
            Refresh();
        }
    }

    // ── Merge / Rebase ──────────────────────────────────────────────────

    private void Merge_Click(string branchName)
    {
        // Unlike the drag-drop merge, this path records an undo entry named "Merge <branch>"
        // before merging, which Undo_Click can later reverse.
        Do(() => { _git.RecordUndo("Merge " + branchName); var r = _git.Merge(branchName); if (r.Status == LibGit2Sharp.MergeStatus.Conflicts) ShowConflicts(); else if (r.Status != LibGit2Sharp.MergeStatus.UpToDate) GamificationService.RecordMerge(_settings); Refresh(); });
    }

    private void ShowRebase(string onto = "")
    {
        // The dialog is modal. The view refreshes only if the window reports that a rebase was
        // started.
        var w = new RebaseWindow(_git, onto) { Owner = this };
        w.ShowDialog();
        if (w.Started) Refresh();
    }

    // ── Gitflow ──────────────────────────────────────────────────────────

    private void GitflowInit()
    {
        Do(() => {
            // `develop` is created only when no branch of that exact name exists, yet the status
            // text reports success either way.
            if (!_git.GetBranches().Any(b => b.FriendlyName == "develop"))
                _git.CreateBranch("develop");
            txtStatus.Text = "Gitflow initialized";
            Refresh();
        });
    }

    private void GitflowStartFeature()
    {
        // Ask returns null on cancel. A given name becomes `feature/<name>`, branched from develop
        // and then checked out.
        var n = Ask("Feature name:", "Start Feature", "");
        if (n != null) Do(() => { _git.CreateBranch("feature/" + n, "develop"); _git.Checkout("feature/" + n); Refresh(); });
    }
    private void GitflowFinishFeature()
    {
        var cur = _git.GetBranches().FirstOrDefault(b => b.IsCurrent);
        // Finishing requires the current branch to start with "feature/". Otherwise an alert is
        // shown and nothing runs.
        if (cur == null || !cur.FriendlyName.StartsWith("feature/")) { ThemedDialog.Alert("Not on a feature branch", "Info"); return; }
        // The steps run in order inside Do. If Checkout or Merge throws, or the merge conflicts,
        // the later steps are skipped, so the feature branch is deleted only after a clean merge.
        Do(() => { _git.Checkout("develop"); if (MergeConflicted(cur.FriendlyName)) return; _git.DeleteBranch(cur.FriendlyName); Refresh(); });
    }

    /// <summary>Merges the branch; on conflicts opens the conflict window, as Merge_Click does, and returns true so a finish stops.</summary>
    private bool MergeConflicted(string branch)
    {
        if (_git.Merge(branch).Status != LibGit2Sharp.MergeStatus.Conflicts) return false;
        ShowConflicts();
        return true;
    }

    private void GitflowStartRelease()
    {
        var v = Ask("Version:", "Start Release", "");
        // Release branches come from develop and are named by version, for example `release/1.4`.
        if (v != null) Do(() => { _git.CreateBranch("release/" + v, "develop"); _git.Checkout("release/" + v); Refresh(); });
    }
    private void GitflowFinishRelease()
    {
        var cur = _git.GetBranches().FirstOrDefault(b => b.IsCurrent);
        if (cur == null || !cur.FriendlyName.StartsWith("release/")) { ThemedDialog.Alert("Not on a release branch", "Info"); return; }
        // Merges into main and tags it, then merges into develop and deletes the branch. For
        // `release/1.4` the tag is `v1.4`. A throw or a conflict at any step stops the remaining
        // steps.
        Do(() => { _git.Checkout("main"); if (MergeConflicted(cur.FriendlyName)) return; _git.CreateTag("v" + cur.FriendlyName.Replace("release/", "")); _git.Checkout("develop"); if (MergeConflicted(cur.FriendlyName)) return; _git.DeleteBranch(cur.FriendlyName); Refresh(); });
    }

    private void GitflowStartHotfix()
    {
        var n = Ask("Hotfix name:", "Start Hotfix", "");
        // Hotfix branches start from main rather than develop.
        if (n != null) Do(() => { _git.CreateBranch("hotfix/" + n, "main"); _git.Checkout("hotfix/" + n); Refresh(); });
    }
    private void GitflowFinishHotfix()
    {
        var cur = _git.GetBranches().FirstOrDefault(b => b.IsCurrent);
        if (cur == null || !cur.FriendlyName.StartsWith("hotfix/")) { ThemedDialog.Alert("Not on a hotfix branch", "Info"); return; }
        // Same sequence as finishing a release. For example, `hotfix/2.0.1` yields tag `v2.0.1`
        // and is merged into both main and develop before deletion.
        Do(() => { _git.Checkout("main"); if (MergeConflicted(cur.FriendlyName)) return; _git.CreateTag("v" + cur.FriendlyName.Replace("hotfix/", "")); _git.Checkout("develop"); if (MergeConflicted(cur.FriendlyName)) return; _git.DeleteBranch(cur.FriendlyName); Refresh(); });
    }

    /// <summary>
    /// Both toolbar buttons prompt for a branch name and do nothing when the prompt is cancelled.
    /// </summary>
    private void MergeBtn_Click(object s, RoutedEventArgs e) { var n = Ask("Branch to merge:", "Merge", ""); if (n != null) Merge_Click(n); }
    private void RebaseBtn_Click(object s, RoutedEventArgs e) { var n = Ask("Rebase onto:", "Interactive Rebase", ""); if (n != null) ShowRebase(n); }

    // ── Context Menus ────────────────────────────────────────────────────

    private ContextMenu MakeBranchMenu(BranchModel b)
    {
        // Items depend on the branch's flags. A remote branch gets only the separator, and the
        // current local branch gets only Rename.
        var menu = new ContextMenu();
        MenuItem M(string h, RoutedEventHandler c) { var i = new MenuItem(); i.Header = h; i.Click += c; return i; }

        // Checkout reloads the whole repository via Load rather than Refresh. It relies on
        // RepoPath being set, since the path is dereferenced with `!`.
        if (!b.IsCurrent && !b.IsRemote) menu.Items.Add(M($"Checkout '{b.FriendlyName}'", (_, _) => Do(() => { _git.Checkout(b.FriendlyName); Load(_git.RepoPath!); })));
        if (!b.IsCurrent && !b.IsRemote) menu.Items.Add(M($"Merge '{b.FriendlyName}' into current", (_, _) => Merge_Click(b.FriendlyName)));
        if (!b.IsCurrent && !b.IsRemote) menu.Items.Add(M($"Rebase onto '{b.FriendlyName}'", (_, _) => ShowRebase(b.FriendlyName)));
        menu.Items.Add(new Separator());
        // The prompt is prefilled with the current name, so the user edits rather than retypes it.
        if (!b.IsRemote) menu.Items.Add(M($"Rename '{b.FriendlyName}'", (_, _) => { var n = Ask("New name:", "Rename Branch", b.FriendlyName); if (n != null) Do(() => { _git.RenameBranch(b.FriendlyName, n); Refresh(); }); }));
        if (!b.IsCurrent && !b.IsRemote) menu.Items.Add(M($"Delete '{b.FriendlyName}'", (_, _) => { if (ThemedDialog.Confirm($"Delete branch '{b.FriendlyName}'?", "Delete")) Do(() => { _git.DeleteBranch(b.FriendlyName); Refresh(); }); }));

        return menu;
    }

    private ContextMenu MakeCommitMenu(CommitModel c)
    {
        var menu = new ContextMenu();
        MenuItem M(string h, RoutedEventHandler handler) { var i = new MenuItem(); i.Header = h; i.Click += handler; return i; }

        // Each repository-changing commit action records an undo entry before acting. For example,
        // "Reset hard to abc1234" later appears in the undo toast.
        menu.Items.Add(M("Checkout (detached HEAD)", (_, _) => { if (ThemedDialog.Confirm($"Checkout {c.ShortSha}? This will detach HEAD.", "Checkout")) Do(() => { _git.RecordUndo("Checkout " + c.ShortSha); _git.CheckoutCommit(c.Sha); Refresh(); }); }));
        // The copy items only fill the clipboard; they neither touch the repository nor refresh.
        menu.Items.Add(M("Copy SHA", (_, _) => { Clipboard.SetText(c.Sha); }));
        menu.Items.Add(M("Copy Short SHA", (_, _) => { Clipboard.SetText(c.ShortSha); }));
        menu.Items.Add(M("Copy Message", (_, _) => { Clipboard.SetText(c.MessageShort); }));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Cherry-Pick", (_, _) => { if (ThemedDialog.Confirm($"Cherry-pick {c.ShortSha}?", "Cherry-Pick")) Do(() => { _git.RecordUndo("Cherry-pick " + c.ShortSha); _git.CherryPick(c.Sha); Refresh(); }); }));
        menu.Items.Add(M("Revert", (_, _) => { if (ThemedDialog.Confirm($"Revert {c.ShortSha}?", "Revert")) Do(() => { _git.RecordUndo("Revert " + c.ShortSha); _git.RevertCommit(c.Sha); Refresh(); }); }));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Create Branch Here", (_, _) => { var n = Ask("Branch name:", "Branch from " + c.ShortSha, ""); if (n != null) Do(() => { _git.CreateBranchFromCommit(n, c.Sha); Refresh(); }); }));
        menu.Items.Add(M("Create Tag Here", (_, _) => { var n = Ask("Tag name:", "Tag " + c.ShortSha, ""); if (n != null) Do(() => { _git.CreateTag(n, c.Sha); Refresh(); }); }));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Reset → Soft (keep changes staged)", (_, _) => { if (ThemedDialog.Confirm($"Soft reset to {c.ShortSha}?", "Reset")) Do(() => { _git.RecordUndo("Reset soft to " + c.ShortSha); _git.ResetSoft(c.Sha); Refresh(); }); }));
        menu.Items.Add(M("Reset → Mixed (unstage changes)", (_, _) => { if (ThemedDialog.Confirm($"Mixed reset to {c.ShortSha}?", "Reset")) Do(() => { _git.RecordUndo("Reset mixed to " + c.ShortSha); _git.ResetMixed(c.Sha); Refresh(); }); }));
        // The hard reset alone uses the "danger" dialog style and warns that uncommitted changes
        // are lost.
        menu.Items.Add(M("Reset → Hard (discard everything)", (_, _) => { if (ThemedDialog.Confirm($"⚠ HARD reset to {c.ShortSha}?\nThis will DISCARD all uncommitted changes!", "Reset Hard", "danger")) Do(() => { _git.RecordUndo("Reset hard to " + c.ShortSha); _git.ResetHard(c.Sha); Refresh(); }); }));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Interactive Rebase from Here", (_, _) => ShowRebase(c.Sha)));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Compare with HEAD", (_, _) => ShowBranchCompare(c.Sha, "HEAD")));
        menu.Items.Add(new Separator());
        // The bookmark label is fixed when the menu is built, so it reflects the toggle only once
        // the menu is rebuilt.
        menu.Items.Add(M(_settings.BookmarkedCommits.Contains(c.Sha) ? "★ Remove Bookmark" : "☆ Bookmark Commit", (_, _) => ToggleBookmark(c.Sha)));
        menu.Items.Add(M("📝 Git Notes...", (_, _) => ShowGitNotes(c.Sha)));
        // A small menu of the commit's changed files; the chosen one opens in the file history.
        menu.Items.Add(M("View in File History", (_, _) => Do(() =>
        {
            var files = new ContextMenu();
            foreach (var f in _git.GetCommitChangedFiles(c.Sha)) { var p = f.FilePath; files.Items.Add(M(p, (_, _) => ShowFileHistory(p))); }
            files.IsOpen = true;
        })));

        return menu;
    }

    private ContextMenu MakeStagingMenu(FileStatusModel f)
    {
        var menu = new ContextMenu();
        MenuItem M(string h, RoutedEventHandler handler) { var i = new MenuItem(); i.Header = h; i.Click += handler; return i; }

        // Stage and Unstage are mutually exclusive based on IsStaged. Both redraw only the staging
        // area rather than the whole window.
        if (f.IsStaged)
            menu.Items.Add(M("Unstage", (_, _) => Do(() => { _git.Unstage(f.FilePath); RefreshStaging(); })));
        else
            menu.Items.Add(M("Stage", (_, _) => Do(() => { _git.Stage(f.FilePath); RefreshStaging(); })));
        // IsStaged picks which diff to fetch; the commit selection is cleared so RenderDiff offers
        // the hunk actions. Failures here are swallowed instead of going through Do.
        menu.Items.Add(M("View Diff", (_, _) => { try { _sel = null; lvCommits.SelectedItem = null; RenderDiff(_git.GetDiff(f.FilePath, f.IsStaged), f.IsStaged); } catch { } }));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Discard Changes", (_, _) => { if (ThemedDialog.Confirm($"Discard changes to {f.FileName}?", "Discard")) Do(() => { _git.DiscardChanges(f.FilePath); RefreshStaging(); }); }));
        menu.Items.Add(new Separator());
        menu.Items.Add(M("Blame", (_, _) => ShowBlame(f.FilePath)));
        menu.Items.Add(M("File History", (_, _) => ShowFileHistory(f.FilePath)));
        menu.Items.Add(new Separator());
        // The path is resolved against the repository root and opened with the shell's associated
        // program, only if the file still exists.
        menu.Items.Add(M("Open in Editor", (_, _) => { var full = Path.Combine(_git.RepoPath ?? "", f.FilePath); if (File.Exists(full)) Process.Start(new ProcessStartInfo(full) { UseShellExecute = true }); }));
        // Explorer's `/select,` argument opens the folder with the file highlighted. The quotes
        // keep paths with spaces intact.
        menu.Items.Add(M("Open Containing Folder", (_, _) => { var full = Path.Combine(_git.RepoPath ?? "", f.FilePath); var dir = Path.GetDirectoryName(full); if (dir != null && Directory.Exists(dir)) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{full}\"") { UseShellExecute = true }); }));

        return menu;
    }

    // ── Settings ─────────────────────────────────────────────────────────

    private void Settings_Click(object s, RoutedEventArgs e)
    {
        // The dialog is modal. OnOpenRepo lets it load another repository directly through Load.
        var win = new SettingsWindow(_settings) { Owner = this, OnOpenRepo = path => Load(path) };
        win.ShowDialog();
        // A sign-out in the dialog drops the credentials this window holds, as the palette's does.
        if (win.SignedOut) { _savedUser = null; _savedPass = null; UpdateAuthStatus(); }
        if (win.Saved)
        {
            txtTheme.Text = _settings.Theme;
            // Stored credentials are replaced only when a user name is set; an empty name leaves
            // the previous values in place.
            if (!string.IsNullOrEmpty(_settings.GitUser)) { _savedUser = _settings.GitUser; _savedPass = _settings.GitToken; }
            Refresh();
            _welcome?.Refresh();
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private void Do(Action a) { try { a(); } catch (Exception ex) { LogService.Error(ex); ShowErrorToast(ex); } }

    /// <summary>
    /// Receives exceptions from Do, which has already logged the original. This method logs the
    /// innermost exception again by type name.
    /// </summary>
    private void ShowErrorToast(Exception ex)
    {
        // Unwraps to the innermost exception, so a wrapper's generic message is replaced by the
        // underlying cause.
        var root = ex; while (root.InnerException != null) root = root.InnerException;
        var msg = root.Message;
        LogService.Error(msg, root.GetType().Name);
        ToastService.Show($"Error: {msg}", ToastType.Error, 3500);
        var stack = root.StackTrace ?? "";
        // Only the first three stack lines appear in the dialog, while the copied text includes
        // the full trace.
        var stackShort = string.Join("\n", stack.Split('\n').Take(3));
        if (ThemedDialog.Confirm($"{root.GetType().Name}: {msg}\n\n{stackShort}\n\nCopy full error?", "NeuroGit Error", "danger"))
        {
            // A clipboard failure is ignored, so the error report cannot itself raise a second
            // error.
            try { Clipboard.SetText($"{root.GetType().Name}: {msg}\n\n{stack}"); } catch { }
        }
    }

    /// <summary>
    /// Matches the whole string exactly. Any other value, including null, falls through to the
    /// default colour.
    /// </summary>
    private static Color BranchColor(string t) => t switch { "main" => Color.FromRgb(0, 180, 216), "feature" => Color.FromRgb(232, 85, 160), "fix" => Color.FromRgb(6, 214, 160), "hotfix" => Color.FromRgb(239, 71, 111), "release" => Color.FromRgb(255, 190, 11), _ => Color.FromRgb(184, 184, 255) };

    internal void ResetOnError(string msg)
    {
        // Clears the progress display and puts the message in the status bar without showing a
        // dialog.
        HideProgress();
        txtStatus.Text = msg;
    }

    async Task CheckForUpdates()
    {
        // Any failure of the update check is swallowed, so it never interrupts the window.
        try { await UpdateService.CheckForUpdates(true); }
        catch { }
    }
}
