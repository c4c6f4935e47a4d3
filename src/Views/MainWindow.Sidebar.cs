/*
 * Rebuilds the repository sidebar from scratch each time it is refreshed, stacking one flat list
 * of section headers and rows into pnlSidebar. RefreshSidebar queries the git service for each
 * kind of data, then calls AddSection, whose content callback appends that section's rows straight
 * after its header. Rows come from MakeLeafRow or AddBranchRowTo, and their click, context-menu
 * and drop handlers call git commands and then refresh the window. Branches and tags are read
 * outside any try block, so a failure there escapes the refresh. Submodules, stashes, workflow
 * actions and worktrees are each guarded, so one failing section is logged and the rest still
 * render.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibGit2Sharp;
using NeuroGit.Services;

namespace NeuroGit.Views;

public partial class MainWindow
{
    /// <summary>
    /// Sections appear in a fixed order (local, remote, tags, submodules, stashes, workflow,
    /// worktrees) because each AddSection call appends to the same flat panel in sequence.
    /// </summary>
    private void RefreshSidebar()
    {
        // Clearing first drops every old row together with its event handlers, so repeated
        // refreshes never duplicate sections.
        pnlSidebar.Children.Clear();
        
        // The branch list is read once and reused for both counts and both branch sections, so the
        // badges always match the rows drawn.
        var branches = _git.GetBranches();
        
        // Local
        var localCount = branches.Count(b => !b.IsRemote);
        // The count is computed before the section is built so the header badge can show it, for
        // example 3 local branches gives a badge reading 3.
        AddSection("LOCAL", () =>
        {
            foreach (var b in branches) { if (!b.IsRemote) AddBranchRow(b); }
            // A null answer from Ask means the prompt was cancelled, so no branch is created.
            AddSubRow("+ new branch...", false, 20, () => { var n = Ask("Branch name:", "New Branch"); if (n != null) Do(() => { _git.CreateBranch(n); Refresh(); }); });
        }, localCount);
        
        // Remote, unless the Show Remote Branches setting is off
        var remoteCount = branches.Count(b => b.IsRemote);
        if (_settings.ShowRemoteBranches)
        {
            AddSection("REMOTE", () =>
            {
                foreach (var b in branches) { if (b.IsRemote) AddBranchRow(b); }
            }, remoteCount);
        }
        
        // Tags
        var tags = _git.GetTags();
        AddSection("TAGS", () =>
        {
            foreach (var tag in tags)
            {
                // The tag is copied into a local that the popup's button handlers capture.
                var t = tag;
                var row = MakeLeafRow($"{tag.Name}", FindBrush("Yellow"), 20);
                // The popup is built on every click, so its details are read from the repository
                // at that moment rather than cached.
                row.MouseLeftButtonDown += (_, _) =>
                {
                    // The repository handle is disposed only when this handler returns, which is
                    // after ShowDialog closes, so it stays open while the popup is shown.
                    using var repo = _git.OpenRepo();
                    // LibGit2Sharp's Lookup returns null when the SHA does not resolve to a
                    // commit; the null-conditional also covers OpenRepo returning null, and either
                    // way no popup opens.
                    var commit = repo?.Lookup<LibGit2Sharp.Commit>(t.Sha);
                    if (commit == null) return;
                    
                    var popup = new Window { Title = $"Tag: {t.Name}", Width = 450, Height = 350, WindowStyle = WindowStyle.ToolWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize, Background = FindBrush("Bg") };
                    var panel = new StackPanel { Margin = new Thickness(12) };
                    
                    panel.Children.Add(new TextBlock { Text = $"Tag: {t.Name}", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = FindBrush("Orange"), Margin = new Thickness(0, 0, 0, 4) });
                    // Min keeps the slice in range, so a full 40-character SHA shows its first 7
                    // characters and a shorter string is shown whole.
                    panel.Children.Add(new TextBlock { Text = $"SHA: {t.Sha[..Math.Min(7, t.Sha.Length)]}", FontSize = 9, Foreground = FindBrush("ToolTipYellow"), FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0, 0, 0, 2) });
                    // Author, date and message are all read from the commit the tag's SHA resolves
                    // to.
                    panel.Children.Add(new TextBlock { Text = $"Tagger: {commit.Author.Name} <{commit.Author.Email}>", FontSize = 10, Foreground = FindBrush("ToolTipYellow"), Margin = new Thickness(0, 0, 0, 2) });
                    panel.Children.Add(new TextBlock { Text = $"Date: {commit.Author.When:yyyy-MM-dd HH:mm:ss}", FontSize = 9, Foreground = FindBrush("TextDim"), Margin = new Thickness(0, 0, 0, 8) });
                    
                    // Annotation message
                    var tagMessage = commit.Message;
                    // An empty or null message is replaced so the read-only box never appears
                    // blank.
                    if (string.IsNullOrEmpty(tagMessage)) tagMessage = "(no annotation message)";
                    
                    var msgBox = new TextBox { Text = tagMessage, IsReadOnly = true, FontSize = 11, Foreground = FindBrush("TextPrimary"), Background = FindBrush("Card"),
                        BorderThickness = new Thickness(0), TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Padding = new Thickness(8), MinHeight = 140, Margin = new Thickness(0, 0, 0, 8) };
                    panel.Children.Add(msgBox);
                    
                    // Push to remote / Delete
                    var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                    var pushBtn = new Button { Content = "Push to Remote", FontSize = 11, Style = FindResource("BtnSuccess") as Style, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0) };
                    pushBtn.Click += (_, _) =>
                    {
                        // The push is attempted only when git remote lists at least one line; with
                        // no remotes a warning toast is shown instead. It goes to origin, or else to
                        // the first remote, and a refused push is reported by Do, not as success.
                        var remotes = _git.Run("remote").OutputLines;
                        if (remotes.Length > 0)
                        {
                            var remote = remotes.Contains("origin") ? "origin" : remotes[0];
                            Do(() => { _git.Run($"push {remote} {t.Name}"); ToastService.Show($"Pushed tag '{t.Name}' to {remote}", ToastType.Success, 3500); });
                        }
                        else ToastService.Show("No remotes configured", ToastType.Warning, 3500);
                    };
                    var delBtn = new Button { Content = "Delete Tag", FontSize = 11, Style = FindResource("BtnDanger") as Style, Padding = new Thickness(12, 5, 12, 5) };
                    delBtn.Click += (_, _) =>
                    {
                        // Returning early on a declined confirmation leaves the tag, the popup and
                        // the sidebar untouched.
                        if (!Views.Controls.ThemedDialog.Confirm($"Delete tag '{t.Name}'?", "Delete Tag", "question", this)) return;
                        _git.DeleteTag(t.Name);
                        ToastService.Show($"Deleted tag '{t.Name}'", ToastType.Warning, 3000);
                        // The popup is closed before Refresh so the rebuilt sidebar no longer
                        // shows the deleted tag.
                        popup.Close();
                        Refresh();
                    };
                    btnPanel.Children.Add(pushBtn);
                    btnPanel.Children.Add(delBtn);
                    panel.Children.Add(btnPanel);
                    
                    // Filter by Tag button — show only the commits between this tag and HEAD
                    var filterBtn = new Button { Content = $"Filter commits on {t.Name}", FontSize = 11, Style = FindResource("BtnAccent") as Style, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 6, 0, 0) };
                    filterBtn.Click += (_, _) => { FilterByCommitRange(t.Sha, "HEAD", t.Name); popup.Close(); };
                    panel.Children.Add(filterBtn);
                    
                    popup.Content = panel;
                    // ShowDialog blocks this click handler until the popup closes.
                    popup.ShowDialog();
                };
                pnlSidebar.Children.Add(row);
            }
        }, tags.Count);
        
        // Submodules
        try
        {
            // Fetched outside the section callback, so a failure here is logged by the catch below
            // before any header is added.
            var subs = _git.GetSubmodules();
            AddSection("SUBMODULES", () =>
            {
                foreach (var m in subs)
                {
                    var row = MakeLeafRow($"{m.Name} @{m.Sha[..Math.Min(7, m.Sha.Length)]}", FindBrush("Cyan"), 20);
                    _refUpdater?.Register($"sub-{m.Name}", row);
                    // Sound and flash failures are swallowed separately so one cannot stop the
                    // other.
                    row.MouseLeftButtonDown += (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); } catch {} try { _refUpdater?.FlashNode($"sub-{m.Name}", 8); } catch {} };
                    row.ContextMenu = new ContextMenu();
                    // Relative submodule paths are resolved against the repository root, so
                    // "libs/core" opens RepoPath\libs\core, while rooted paths are used as they
                    // are.
                    row.ContextMenu.Items.Add(MakeMenuItem("Open in Explorer", (_, _) => { var p = Path.IsPathRooted(m.Path) ? m.Path : Path.Combine(_git.RepoPath, m.Path); ExternalTools.ExploreTo(p); }));
                    row.ContextMenu.Items.Add(MakeMenuItem("Checkout commit", (_, _) => { Do(() => _git.Run($"submodule update --remote --checkout {m.Path}")); }));
                    // The deinit runs for any button result other than Cancel.
                    row.ContextMenu.Items.Add(MakeMenuItem("Force delete", (_, _) => { if (MessageBox.Show($"Force-delete submodule '{m.Name}'?", "Delete", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.Cancel) Do(() => _git.Run($"submodule deinit --force {m.Path}")); }));
                    pnlSidebar.Children.Add(row);
                }
            }, subs.Count);
        }
        catch (Exception ex) { LogService.Error(ex, "Sidebar.Submodules"); }
        
        // Stashes (apply / pop / drop)
        try
        {
            var stashes = _git.GetStashes();
            AddSection("STASHES", () =>
            {
                foreach (var s in stashes)
                {
                    // The index is copied so each menu closure keeps this row's stash number.
                    var stashIdx = s.Index;
                    // The tripled braces escape to literal braces around the value, so index 2 is
                    // labelled "stash@{2}: message".
                    var row = MakeLeafRow($"stash@{{{s.Index}}}: {s.Message}", FindBrush("Purple"), 20);
                    row.ContextMenu = new ContextMenu();
                    // The bare index is passed to git stash, and Refresh follows inside Do so the
                    // sidebar reflects the changed stash list.
                    row.ContextMenu.Items.Add(MakeMenuItem("Apply", (_, _) => { Do(() => { _git.Run($"stash apply {stashIdx}"); ToastService.Show($"Applied stash@{{{stashIdx}}}", ToastType.Success, 3500); Refresh(); }); }));
                    row.ContextMenu.Items.Add(MakeMenuItem("Pop (apply + drop)", (_, _) => { Do(() => { _git.Run($"stash pop {stashIdx}"); ToastService.Show($"Popped stash@{{{stashIdx}}}", ToastType.Success, 3500); Refresh(); }); }));
                    row.ContextMenu.Items.Add(new Separator());
                    // The drop runs only after confirmation; apply and pop run without one.
                    row.ContextMenu.Items.Add(MakeMenuItem("Drop", (_, _) => { if (NeuroGit.Views.Controls.ThemedDialog.Confirm($"Drop stash@{{{stashIdx}}}?", "Drop", "question", null)) Do(() => { _git.Run($"stash drop {stashIdx}"); ToastService.Show($"Dropped stash@{{{stashIdx}}}", ToastType.Info, 3000); Refresh(); }); }));
                    row.MouseLeftButtonDown += (_, _) =>
                    {
                        // Left-click: show the stash diff
                        Do(() => { CloseDiffPanel(); var sv = this.FindName("stashViewer") as StashViewerControl; if (sv != null) sv.Tag = null; ShowStashDiff(stashIdx); });
                    };
                    pnlSidebar.Children.Add(row);
                }
            }, stashes.Count);
        }
        catch (Exception ex) { LogService.Error(ex, "Sidebar.Stashes"); }

        // Git Flow actions — init + git workflow shortcuts
        try
        {
            // No count is passed, so this header shows no badge.
            AddSection("GITFLOW", () =>
            {
                var initRow = MakeLeafRow("Init GitFlow…", FindBrush("Cyan"), 20);
                // Each action's Refresh runs in Do with the action, so a throwing action skips the
                // refresh and Do logs and shows its error.
                initRow.MouseLeftButtonDown += (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); } catch {} Do(() => { _gitFlow?.Init(); Refresh(); }); };
                pnlSidebar.Children.Add(initRow);

                var backupRow = MakeLeafRow("Save Backup…", FindBrush("Green"), 20);
                backupRow.MouseLeftButtonDown += (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); } catch {} Do(() => { _branchTools?.CreateBackupBranch(); Refresh(); }); };
                pnlSidebar.Children.Add(backupRow);

                var squashRow = MakeLeafRow("Squash Current Branch", FindBrush("Orange"), 20);
                squashRow.MouseLeftButtonDown += (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); } catch {} Do(() => { _gitFlow?.SquashCurrentBranch(); ToastService.Show("Squashed to 1 commit", ToastType.Success, 3500); Refresh(); }); };
                pnlSidebar.Children.Add(squashRow);

                var mergeParoRow = MakeLeafRow("Paro Link Merge…", FindBrush("Purple"), 20);
                mergeParoRow.MouseLeftButtonDown += (_, _) => {
                    // The suggested source depends on the current branch: "develop" is offered
                    // unless the current branch is already "develop".
                    var s = Ask("Source branch (the one to resolve into the current branch):", "Paro Link Merge", _git.GetCurrentBranch() == "develop" ? "feature/LIE-2026" : "develop");
                    if (s == null) return;
                    var t = Ask("Target branch:", "Paro Link Merge", _git.GetCurrentBranch());
                    if (t == null) return;
                    try { _audioEngine?.Play(SoundEvent.Panel); } catch {}
                    // The merge runs on a worker thread, and Dispatcher.Invoke brings the toast
                    // and Refresh back to the UI thread, because WPF elements may only be touched
                    // there. A null result, for example when _branchTools is null, is shown as
                    // "Done"; a merge that throws is logged and shown the same way as Do's errors.
                    Task.Run(() => { try { var r = _branchTools?.MergeLinkParo(s, t); Dispatcher.Invoke(() => { ToastService.Show(r?.ToString() ?? "Done", ToastType.Info, 4000); Refresh(); }); } catch (Exception ex) { Dispatcher.Invoke(() => { LogService.Error(ex); ShowErrorToast(ex); Refresh(); }); } });
                };
                pnlSidebar.Children.Add(mergeParoRow);
            });
        }
        catch (Exception ex) { LogService.Error(ex, "Sidebar.GitFlow"); }

        // Worktrees
        try
        {
            var worktrees = _git.GetWorktrees();
            // Unlike the other sections, which are drawn with an empty list, the worktree header
            // is omitted entirely when there are none.
            if (worktrees.Count > 0)
            {
                AddSection("WORKTREES", () =>
                {
                    foreach (var w in worktrees)
                    {
                        var wd = w;
                        // A worktree with no branch name is labelled "(detached)".
                        var branchText = string.IsNullOrEmpty(w.Branch) ? "(detached)" : w.Branch;
                        // The current worktree is drawn in the accent colour so it stands out from
                        // the others.
                        var row = MakeLeafRow($"{branchText}", FindBrush(w.IsCurrent ? "Accent" : "TextPrimary"), 20);
                        row.MouseLeftButtonDown += (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); ExternalTools.ExploreTo(wd.Path); } catch {} };
                        row.ContextMenu = new ContextMenu();
                        row.ContextMenu.Items.Add(MakeMenuItem("Open in Explorer", (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); ExternalTools.ExploreTo(wd.Path); } catch {} }));
                        row.ContextMenu.Items.Add(MakeMenuItem("Open in IDE", (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); ExternalTools.OpenInIde(wd.Path); } catch {} }));
                        row.ContextMenu.Items.Add(new Separator());
                        row.ContextMenu.Items.Add(MakeMenuItem($"Remove worktree @ {wd.Path}", (_, _) => { try { _audioEngine?.Play(SoundEvent.Panel); } catch {} if (NeuroGit.Views.Controls.ThemedDialog.Confirm($"Remove worktree '{wd.Path}'?", "Remove", "question", null)) Do(() => { _git.RunGitCmd($"worktree remove \"{wd.Path}\""); Refresh(); }); }));
                        row.ContextMenu.Items.Add(MakeMenuItem("Prune worktree metadata", (_, _) => { try { _audioEngine?.Play(SoundEvent.Click); Do(() => { _git.Run("worktree prune"); ToastService.Show("Pruned stale worktree metadata", ToastType.Success, 3500); Refresh(); }); } catch {} }));
                        pnlSidebar.Children.Add(row);
                    }
                }, worktrees.Count);
            }
        }
        catch (Exception ex2) { LogService.Error(ex2, "Sidebar.Worktrees"); }
        
        // Shows the loaded commit count, formatted culture-invariantly; any failure is ignored so
        // the refresh still completes.
        try { txtViewing.Text = _commits.Count.ToString(CultureInfo.InvariantCulture); } catch {}
    }
    
    /// <summary>
    /// Runs content synchronously right after adding the header, so rows written to pnlSidebar land
    /// directly beneath their own header; a null count leaves the badge out.
    /// </summary>
    private void AddSection(string title, Action content, int? count = null)
    {
        var header = new DockPanel { Margin = new Thickness(8, 6, 8, 2), Cursor = Cursors.Hand };
        header.Children.Add(new TextBlock { Text = "▾ ", Foreground = FindBrush("TextDim"), FontSize = NR });
        header.Children.Add(new TextBlock { Text = title, FontSize = NR, FontWeight = FontWeights.SemiBold, Foreground = FindBrush("TextSecondary") });
        if (count.HasValue)
        {
            var badge = new Border { Background = FindBrush("Card"), CornerRadius = new CornerRadius(7), Padding = new Thickness(5, 0, 5, 0), HorizontalAlignment = HorizontalAlignment.Right };
            badge.Child = new TextBlock { Text = count.Value.ToString(), FontSize = 9, Foreground = FindBrush("TextSecondary"), FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            DockPanel.SetDock(badge, Dock.Right);
            // Inserting the badge at index 0 matters because a DockPanel lays children out in
            // order and the last child fills what is left; docked first, the badge claims the
            // right edge before the arrow and title take the remaining width.
            header.Children.Insert(0, badge);
        }
        pnlSidebar.Children.Add(header);
        content();
    }
    
    /// <summary>
    /// Default placement in the sidebar; AddBranchRowTo accepts any panel so the same row can be
    /// built elsewhere.
    /// </summary>
    private void AddBranchRow(NeuroGit.Models.BranchModel b, double indent = 14) => AddBranchRowTo(pnlSidebar, b, indent);

    private void AddBranchRowTo(Panel container, NeuroGit.Models.BranchModel b, double indent = 14)
    {
        var row = new Border
        {
            Padding = new Thickness(indent, 2, 6, 2),
            Cursor = Cursors.Hand, CornerRadius = new CornerRadius(2),
            AllowDrop = true
        };
        // The current branch keeps the selected background permanently; the hover handlers below
        // only change the background of the other rows.
        if (b.IsCurrent) row.Background = FindBrush("RowSelected");
        row.MouseEnter += (_, _) => { if (!b.IsCurrent) row.Background = FindBrush("RowHover"); };
        row.MouseLeave += (_, _) => { if (!b.IsCurrent) row.Background = System.Windows.Media.Brushes.Transparent; };
        
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // The dot colour comes from the branch type, and the current branch also gets a glow in
        // that same colour.
        var dotColor = BranchColor(b.BranchType);
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 7, Height = 7, Fill = new System.Windows.Media.SolidColorBrush(dotColor),
            Margin = new Thickness(0, 0, 6, 0)
        };
        if (b.IsCurrent) dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = dotColor, BlurRadius = 5, ShadowDepth = 0, Opacity = 0.6
        };
        stack.Children.Add(dot);
        if (b.IsCurrent)
            stack.Children.Add(new TextBlock { Text = "✓ ", FontSize = NR, Foreground = FindBrush("Accent"), FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock { Text = b.FriendlyName, FontSize = 11, Foreground = b.IsCurrent ? FindBrush("Accent") : FindBrush("TextSecondary"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 140 });
        // Ahead and behind counts appear only when positive, so a branch in sync with its upstream
        // shows neither arrow.
        if (b.AheadBy > 0)
            stack.Children.Add(new TextBlock { Text = $" {b.AheadBy}↑", FontSize = 9, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("Green") });
        if (b.BehindBy > 0)
            stack.Children.Add(new TextBlock { Text = $"{b.BehindBy}↓", FontSize = 9, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("Red") });
        row.Child = stack;

        // Click to checkout
        var branchName = b.FriendlyName;
        // Snapshots of the model's values taken now, so the handlers keep the state as it was when
        // the row was built.
        var isCurrent = b.IsCurrent;
        var isRemote = b.IsRemote;
        row.MouseLeftButtonDown += (_, _) =>
        {
            // Left-click checks out only local branches that are not already current; remote
            // branches can be checked out only through the context menu.
            if (!isCurrent && !isRemote)
                Do(() => { _git.Checkout(branchName); Load(_git.RepoPath); });
        };

        // Drag & drop: drop a branch onto another branch
        row.DragEnter += (_, de) =>
        {
            // Marking the event handled with a Move effect lets the drop proceed and shows the row
            // as a drop target.
            de.Effects = DragDropEffects.Move;
            row.Background = FindBrush("RowSelected");
            row.BorderBrush = FindBrush("Accent");
            row.BorderThickness = new Thickness(1);
            de.Handled = true;
        };
        row.DragLeave += (_, _) =>
        {
            // Restores the same base background the row had before the drag, selected for the
            // current branch and transparent otherwise.
            row.Background = isCurrent ? FindBrush("RowSelected") : System.Windows.Media.Brushes.Transparent;
            row.BorderThickness = new Thickness(0);
        };
        row.Drop += (_, de) =>
        {
            row.Background = isCurrent ? FindBrush("RowSelected") : System.Windows.Media.Brushes.Transparent;
            row.BorderThickness = new Thickness(0);
            // Only string drag data is accepted, and dropping a branch onto itself is ignored.
            if (de.Data.GetData(typeof(string)) is string src && src != branchName)
                ShowDragDropMenu(src, branchName);
            de.Handled = true;
        };

        var menu = new ContextMenu();
        menu.Items.Add(MakeMenuItem($"Checkout '{branchName}'", (_, _) => { Do(() => { _git.Checkout(branchName); Load(_git.RepoPath); }); }));
        // Rename, delete, merge and rebase are offered only for local branches, and delete is also
        // withheld from the current branch.
        if (!isRemote)
        {
            menu.Items.Add(MakeMenuItem($"Rename...", (_, _) => { var nn = Ask("New name:", "Rename Branch", branchName); if (nn != null) Do(() => { _git.RenameBranch(branchName, nn); Refresh(); }); }));
            if (!isCurrent)
                menu.Items.Add(MakeMenuItem($"Delete...", (_, _) => { if (NeuroGit.Views.Controls.ThemedDialog.Confirm($"Delete branch '{branchName}'?", "Delete", "question", null)) Do(() => { _git.DeleteBranch(branchName); Refresh(); }); }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MakeMenuItem("Merge into current", (_, _) => Merge_Click(branchName)));
            menu.Items.Add(MakeMenuItem("Rebase current onto this", (_, _) => { Do(() => { _git.Rebase(branchName); Refresh(); }); }));
        }
        menu.Items.Add(new Separator());
        // The branch list is read again when clicked, and "HEAD" is used when no branch is marked
        // current.
        menu.Items.Add(MakeMenuItem("Compare with current...", (_, _) => { ShowBranchCompare(branchName, _git.GetBranches().FirstOrDefault(br => br.IsCurrent)?.Name ?? "HEAD"); }));
        menu.Items.Add(MakeMenuItem("Copy branch name", (_, _) => { System.Windows.Clipboard.SetText(branchName); ToastService.Show("Copied", ToastType.Info, 3500); }));
        row.ContextMenu = menu;

        container.Children.Add(row);
    }
    
    /// <summary>
    /// Adds one indented text line with a "▸" marker straight to the sidebar, with no hover
    /// handling. With onClick, a left click on the row (hit-testable through its transparent
    /// background) runs it.
    /// </summary>
    private void AddSubRow(string text, bool isCurrent, double indent, Action? onClick = null)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(indent, 2, 6, 2) };
        s.Children.Add(new TextBlock { Text = "▸ ", FontSize = NR, Foreground = FindBrush("TextDim") });
        s.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = FindBrush("TextPrimary") });
        if (onClick != null)
        {
            s.Cursor = Cursors.Hand;
            s.Background = System.Windows.Media.Brushes.Transparent;
            s.MouseLeftButtonDown += (_, _) => onClick();
        }
        pnlSidebar.Children.Add(s);
    }
    
    /// <summary>
    /// Returns the row without adding it, so callers can attach handlers and a context menu before
    /// placing it. Hover toggles the background between RowHover and transparent.
    /// </summary>
    private Border MakeLeafRow(string text, System.Windows.Media.Brush color, double indent)
    {
        var bd = new Border { Padding = new Thickness(indent, 1, 6, 1), Cursor = Cursors.Hand, CornerRadius = new CornerRadius(2) };
        bd.MouseEnter += (_, _) => bd.Background = FindBrush("RowHover");
        bd.MouseLeave += (_, _) => bd.Background = System.Windows.Media.Brushes.Transparent;
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        s.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = color, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(new TextBlock { Text = text, FontSize = 10.5, Foreground = FindBrush("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 });
        bd.Child = s;
        return bd;
    }
    
    /// <summary>
    /// Unlike MakeLeafRow, this adds a smaller-dotted row straight to the sidebar, with no hover
    /// effect and nothing returned to attach handlers to.
    /// </summary>
    private void AddLeafRow(string text, System.Windows.Media.Brush color, double indent)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(indent, 1, 6, 1) };
        s.Children.Add(new System.Windows.Shapes.Ellipse { Width = 5, Height = 5, Fill = color, Margin = new Thickness(0, 0, 5, 0) });
        s.Children.Add(new TextBlock { Text = text, FontSize = 10.5, Foreground = FindBrush("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 160 });
        pnlSidebar.Children.Add(s);
    }
    
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// Brush, so every key used here must exist in the resources.
    /// </summary>
    private System.Windows.Media.Brush FindBrush(string k) => (System.Windows.Media.Brush)FindResource(k);
}
