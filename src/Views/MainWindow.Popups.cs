/*
 * Adds the main window's handlers for listing and adding worktrees, tracking large-file patterns,
 * toggling commit signing, filtering history by author, per-hunk staging menus, themed popup
 * construction and the command palette. Each Git action first returns early unless _git.IsOpen is
 * true. It then builds a text summary from _git's queries, asks for confirmation through
 * ThemedDialog.Confirm and collects input with Ask, where a null answer stops the flow. Results
 * are reported through ToastService. Hunk actions run through Do and then call RefreshStaging so
 * the staging view shows the change, while the palette exposes existing click handlers and view
 * methods as PaletteCommand entries.
 */
using LibGit2Sharp;
using Microsoft.Win32;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;

namespace NeuroGit.Views;
public partial class MainWindow : Window
{
    #region Git Ops

    /// <summary>
    /// Shows every worktree as "• branch → path" inside the confirm text, so the listing and the
    /// question "Add a new worktree?" appear in one dialog; only a yes leads to the prompts.
    /// </summary>
    private void ShowWorktrees()
    {
        if (!_git.IsOpen) return;
        var wts = _git.GetWorktrees();
        var sb = new StringBuilder("Current worktrees:\n\n");
        foreach (var wt in wts) sb.AppendLine($"• {wt.Branch} → {wt.Path}");
        sb.AppendLine("\nAdd a new worktree?");
        if (ThemedDialog.Confirm(sb.ToString(), "Worktrees"))
        {
            // The branch is asked for before the path, and cancelling either prompt returns before
            // AddWorktree is called, so nothing is created from half an answer.
            var branch = Ask("Branch for worktree:", "Add Worktree");
            if (branch == null) return;
            var path = Ask("Directory path:", "Worktree Path");
            if (path == null) return;
            // Only AddWorktree and the success reporting are inside the try, so a failure skips
            // both the success toast and the log entry; the error toast uses FriendlyGitError's
            // text and stays up for 5000 ms.
            try
            {
                _git.AddWorktree(path, branch);
                ToastService.Show("Worktree created: " + branch, ToastType.Success);
                LogService.UserAction("Add worktree", branch + " → " + path);
            }
            catch (System.Exception ex)
            {
                ToastService.Show(FriendlyGitError(ex), ToastType.Error, 5000);
            }
        }
    }

    private void ShowLfsStatus()
    {
        if (!_git.IsOpen) return;
        // The install check comes first so LfsStatus and LfsTrackedPatterns only run when LFS is
        // available; otherwise the warning toast stays for 5000 ms and nothing else happens.
        if (!_git.IsLfsInstalled()) { ToastService.Show("Git LFS not installed. Run: git lfs install", ToastType.Warning, 5000); return; }
        var status = _git.LfsStatus();
        var tracked = _git.LfsTrackedPatterns();
        var sb = new StringBuilder("LFS Status:\n\n");
        sb.AppendLine(status);
        sb.AppendLine("\nTracked patterns:");
        // Each pattern is indented by two spaces; an empty pattern list leaves the "Tracked
        // patterns:" heading with nothing under it before the question.
        foreach (var pat in tracked) sb.AppendLine($"  {pat}");
        sb.AppendLine("\nTrack a new pattern? (e.g. *.psd)");
        if (ThemedDialog.Confirm(sb.ToString(), "Git LFS"))
        {
            var pat = Ask("Pattern to track (e.g. *.psd, *.zip):", "LFS Track");
            // LfsTrack and the success toast run only for a non-null answer, so cancelling the
            // prompt leaves tracking unchanged.
            if (pat != null) { _git.LfsTrack(pat); ToastService.Show("LFS tracking: " + pat, ToastType.Success); }
        }
    }

    private void ToggleGpg()
    {
        if (!_git.IsOpen) return;
        // Works as a toggle: when signing is on, a single call turns it off and the method returns
        // without any prompt.
        if (_git.IsGpgSigningEnabled()) { _git.DisableGpgSigning(); ToastService.Show("GPG signing disabled"); return; }
        // The prompt is prefilled with the current key ID, or with an empty string when
        // GetGpgKeyId returns null, so re-enabling can reuse the previous key.
        var keyId = Ask("GPG key ID:", "Enable GPG Signing", _git.GetGpgKeyId() ?? "");
        if (keyId == null) return;
        _git.EnableGpgSigning(keyId);
        ToastService.Show("GPG signing enabled: " + keyId, ToastType.Success);
    }

    private void FilterByAuthor()
    {
        if (!_git.IsOpen) return;
        var filter = Ask("Filter by author name or email:", "Filter Commits");
        if (filter == null) return;
        // Only the author text is passed, with null for the three other arguments, and the result
        // is capped at _settings.MaxCommits.
        var commits = _git.FilterCommits(filter, null, null, null, _settings.MaxCommits);
        // Clearing first makes the filtered result replace the shown history instead of being
        // appended to it; each row keeps its CommitModel in Tag, which the palette's Copy Current
        // SHA reads back.
        lvCommits.Items.Clear();
        foreach (var c in commits)
        {
            var item = new ListViewItem { Tag = c, Height = 28, Cursor = Cursors.Hand };
            var grid = new Grid();
            // Four columns: 100 px for the author, 40 px left empty because nothing is placed in
            // column 1, a star column for the message that takes the remaining width, and 80 px
            // for the date.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            var author = new TextBlock { Text = c.AuthorName, FontSize = 9, Foreground = FindBrush("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 0, 0) };
            Grid.SetColumn(author, 0);
            grid.Children.Add(author);
            // The message sits in the star column and is trimmed with an ellipsis, so long
            // subjects never push the date out of its 80 px column.
            var msg = new TextBlock { Text = c.MessageShort, FontSize = NR, Foreground = FindBrush("TextPrimary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(msg, 2);
            grid.Children.Add(msg);
            // The format gives short month and day plus 24-hour time, for example "Mar 05 14:30",
            // with the month name taken from the current culture.
            var date = new TextBlock { Text = c.AuthorDate.ToString("MMM dd HH:mm"), FontSize = 8, Foreground = FindBrush("TextDim"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(date, 3);
            grid.Children.Add(date);
            item.Content = grid;
            lvCommits.Items.Add(item);
        }
        // Status bar and toast both report the count; 12 matches for "dev" give "Filtered: 12
        // commits by 'dev'".
        txtStatus.Text = $"Filtered: {commits.Count} commits by '{filter}'";
        ToastService.Show($"{commits.Count} commits by {filter}");
    }
    #endregion

    #region HUNK CONTEXT MENU
    /// <summary>
    /// The menu items depend on isStaged: an unstaged hunk can be staged or discarded, and a staged
    /// hunk can only be unstaged. The lambdas capture filePath and hunk, so each border's menu acts
    /// on its own hunk. Each action calls RefreshStaging after the Git call and shows a 1500 ms
    /// toast.
    /// </summary>
    private void AddHunkContextMenu(Border hunkBorder, string filePath, DiffHunkModel hunk, bool isStaged)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // mk creates a MenuItem with the given header and wires its Click handler, so each menu
        // entry fits on one line.
        Func<string, System.Windows.RoutedEventHandler, MenuItem> mk = (text, handler) =>
        {
            var mi = new MenuItem { Header = text };
            mi.Click += handler;
            return mi;
        };
        if (!isStaged)
        {
            menu.Items.Add(mk("Stage This Hunk", (_, _) => Do(() => { _git.StageHunk(filePath, hunk); RefreshStaging(); ToastService.Show("Hunk staged", ToastType.Success, 1500); })));
            // Discard asks for confirmation before anything runs, and Do is only reached when the
            // user agrees; staging and unstaging act at once.
            menu.Items.Add(mk("Discard This Hunk", (_, _) => { if (ThemedDialog.Confirm("Discard this hunk? This cannot be undone.", "Discard")) Do(() => { _git.DiscardHunk(filePath, hunk); RefreshStaging(); ToastService.Show("Hunk discarded", ToastType.Info, 1500); }); }));
        }
        else
        {
            menu.Items.Add(mk("Unstage This Hunk", (_, _) => Do(() => { _git.UnstageHunk(filePath, hunk); RefreshStaging(); ToastService.Show("Hunk unstaged", ToastType.Info, 1500); })));
        }
        hunkBorder.ContextMenu = menu;
    }

    #endregion

    #region POPUP MANAGER
    /// <summary>Safe wrapper — catches exceptions in UI actions so the app never crashes.</summary>
    private void Safe(Action action, [CallerMemberName] string caller = "")
    {
        // Any exception from action is logged together with the caller's member name, which
        // CallerMemberName fills in automatically, and is then shown as an error toast containing
        // the exception message.
        try { action(); }
        catch (System.Exception ex) { LogService.Error(ex, caller); ToastService.Show("Error: " + ex.Message, ToastType.Error); }
    }
    /// <summary>
    /// Builds a borderless, transparent window that is centred on and owned by the main window and
    /// kept out of the taskbar, 500 by 400 by default. The title bar is already added, and the
    /// inner DockPanel is returned through Tag so that callers can add the body beneath it.
    /// </summary>
    private Window MakePopup(string title, double width = 500, double height = 400)
    {
        // WPF only allows AllowsTransparency together with WindowStyle.None; the transparent
        // background lets the shell's rounded corners and drop shadow show against the desktop.
        var popup = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Owner = this,
            ShowInTaskbar = false,
        };

        // Outer shell with drop shadow + themed border
        var shell = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = FindBrush("Surface"),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 20, ShadowDepth = 0, Opacity = 0.5
            },
        };
        // SetResourceReference keeps the border tracking theme changes while the popup is open,
        // whereas the Background taken with FindResource is read once when the popup is built.
        shell.SetResourceReference(Border.BorderBrushProperty, "Border");

        var content = new DockPanel { Margin = new Thickness(16) };

        // Title bar — custom chrome with close button
        var titlePanel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var titleText = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Bold };
        // Binding the foreground by resource key lets the title text recolour when the theme is
        // applied again.
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        titlePanel.Children.Add(titleText);
        var cls = new TextBlock { Text = "✕", FontSize = 14, Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Close (Esc)" };
        cls.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        // Hovering swaps the close glyph to the "Red" resource, and leaving restores "TextDim";
        // both stay resource references, so they follow the theme.
        cls.MouseEnter += (_, _) => cls.SetResourceReference(TextBlock.ForegroundProperty, "Red");
        cls.MouseLeave += (_, _) => cls.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        cls.MouseLeftButtonDown += (_, _) => popup.Close();
        DockPanel.SetDock(cls, Dock.Right);
        titlePanel.Children.Add(cls);
        DockPanel.SetDock(titlePanel, Dock.Top);
        content.Children.Add(titlePanel);

        shell.Child = content;
        popup.Content = shell;

        // ESC closes popup
        popup.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Escape) popup.Close(); };

        // Drag the popup from anywhere on its background
        popup.MouseLeftButtonDown += (_, _) => { try { popup.DragMove(); } catch { } };

        // Callers read Tag as the DockPanel; because the title panel is docked to the top, content
        // they add later is laid out below it.
        popup.Tag = content;
        return popup;
    }
    #endregion

    #region COMMAND PALETTE
    /// <summary>
    /// Builds the full command list on every call. Each entry holds an icon, a label, shortcut
    /// text, a category and an action. Existing click handlers are reused by passing null as both
    /// sender and event args. The shortcut strings are only display text, since no key binding is
    /// created here.
    /// </summary>
    private void ShowCommandPalette()
    {
        // Theme entries apply the theme, store the name in _settings and save it, then refresh an
        // open repository so that rows built with brushes from FindBrush are created again with
        // the new theme's colours.
        var commands = new List<PaletteCommand>
        {
            // File
            new("⏎", "Open Repository", "Ctrl+O", "File", () => { Open_Click(null, null); }),
            new("📥", "Clone Repository", "", "File", () => { Clone_Click(null, null); }),
            new("✨", "Init Repository", "", "File", () => { Init_Click(null, null); }),
            new("⚙", "Settings", "Ctrl+,", "File", () => { Settings_Click(null, null); }),
            // Git
            new("↓", "Pull", "Ctrl+Shift+L", "Git", () => { Pull_Click(null, null); }),
            new("↑", "Push", "Ctrl+Shift+P", "Git", () => { Push_Click(null, null); }),
            new("⟳", "Fetch", "Ctrl+Shift+F", "Git", () => { Fetch_Click(null, null); }),
            new("⑂", "New Branch", "Ctrl+Shift+B", "Git", () => { Branch_Click(null, null); }),
            new("⇄", "Merge Branch", "", "Git", () => { MergeBtn_Click(null, null); }),
            new("⊟", "Stash", "Ctrl+Shift+T", "Git", () => { Stash_Click(null, null); }),
            new("⊞", "Pop Stash", "", "Git", () => { Pop_Click(null, null); }),
            new("↺", "Undo", "Ctrl+Z", "Git", () => { Undo_Click(null, null); }),
            new("↻", "Redo", "Ctrl+Y", "Git", () => { Redo_Click(null, null); }),
            // View
            new("⌨", "Toggle Terminal", "Ctrl+`", "View", () => { OpenTerminalTab(); }),
            new("🗺", "CodeMap", "", "View", () => { if (_git.RepoPath != null) OpenCodeMapTab(); }),
            new("≡", "Unified Diff", "", "View", () => { _sideBySideDiff = false; if (_git.IsOpen) Refresh(); }),
            new("⫼", "Side-by-Side Diff", "", "View", () => { _sideBySideDiff = true; if (_git.IsOpen) Refresh(); }),
            new("🔄", "Refresh", "F5", "View", () => { if (_git.IsOpen) Refresh(); }),
            // AI
            new("🤖", "AI: Explain Repo", "", "AI", () => { AiExplainRepo(); }),
            new("🔍", "AI: Code Review", "", "AI", () => { AiInlineReview(); }),
            new("📝", "AI: PR Description", "", "AI", () => { AiGeneratePrDescription(); }),
            // Theme
            new("🌙", "Theme: MidnightEmber", "", "Theme", () => { ThemeService.Apply("MidnightEmber"); _settings.Theme = "MidnightEmber"; _settings.Save(); if (_git.IsOpen) Refresh(); }),
            new("🌑", "Theme: Dark", "", "Theme", () => { ThemeService.Apply("Dark"); _settings.Theme = "Dark"; _settings.Save(); if (_git.IsOpen) Refresh(); }),
            new("☀", "Theme: Light", "", "Theme", () => { ThemeService.Apply("Light"); _settings.Theme = "Light"; _settings.Save(); if (_git.IsOpen) Refresh(); }),
            // Util
            new("📋", "Copy Current SHA", "", "Util", () => { if (lvCommits.SelectedItem is ListViewItem { Tag: CommitModel c }) Clipboard.SetText(c.Sha); }),
            // Undo History
            new("🕓", "Undo History", "Ctrl+Shift+Z", "Git", () => { ShowUndoHistory(); }),
            // Commit Search
            new("🔎", "Search Commits", "Ctrl+Shift+H", "Search", () => { ShowCommitSearch(); }),
            // GitFlow
            new("⑂", "GitFlow: Start Feature", "", "GitFlow", () => { GitFlowAction("feature", "start"); }),
            new("⑂", "GitFlow: Finish Feature", "", "GitFlow", () => { GitFlowAction("feature", "finish"); }),
            new("🏷", "GitFlow: Start Release", "", "GitFlow", () => { GitFlowAction("release", "start"); }),
            new("🏷", "GitFlow: Finish Release", "", "GitFlow", () => { GitFlowAction("release", "finish"); }),
            new("⚡", "GitFlow: Start Hotfix", "", "GitFlow", () => { GitFlowAction("hotfix", "start"); }),
            new("⚡", "GitFlow: Finish Hotfix", "", "GitFlow", () => { GitFlowAction("hotfix", "finish"); }),
            // Bisect
            new("🐛", "Git Bisect", "", "Advanced", () => { ShowBisect(); }),
            // Notifications
            new("🔔", "Notification Center", "", "View", () => { ShowNotifications(); }),
            // .gitignore
            new("📝", "Edit .gitignore", "", "Repository", () => { ShowGitignoreEditor(); }),
            // Git LFS
            new("📦", "Git LFS Manager", "", "Repository", () => { ShowLfsManager(); }),
            // GPG
            new("🔐", "GPG Commit Signing", "", "Repository", () => { ShowGpgSettings(); }),
            // Branch Compare
            new("🔀", "Compare Branches", "", "Repository", () => { var from = Ask("From:", "Compare"); if (from != null) { var to = Ask("To:", "Compare"); if (to != null) ShowBranchCompare(from, to); } }),
            // PR Viewer
            new("📋", "View Pull Requests (GitHub)", "", "Repository", () => { ShowPrViewer(); }),
            // Account
            new("🚪", "Sign Out", "", "Account", () => { SignOut_Click(null, null); }),
            // Analytics
            new("🎯", "Repo Health Score", "", "Analytics", () => { ShowRepoHealth(); }),
            new("📊", "Repository Statistics", "", "Analytics", () => { ShowRepoStatistics(); }),
            new("🔥", "Achievements & Streaks", "", "Analytics", () => { ShowAchievements(); }),
            // Features
            new("⚠", "Conflict Predictor", "", "Repository", () => { ShowConflictPredictor(); }),
            new("🪝", "Git Hooks Manager", "", "Repository", () => { ShowHooksManager(); }),
            new("📋", "GitHub Issues", "", "Repository", () => { ShowGitHubIssues(); }),
            new("📝", "Create Gist", "", "Repository", () => { ShowGistCreate(null); }),
            new("📤", "Export Commit Log", "", "Repository", () => { ShowExportLog(); }),
            new("📌", "Snippet Library", "", "Tools", () => { ShowSnippetLibrary(); }),
            new("⭐", "Bookmarked Commits", "", "Tools", () => { ShowBookmarks(); }),
            new("🔔", "Webhook Settings", "", "Tools", () => { ShowWebhookSettings(); }),
            new("🎧", "Focus Mode", "", "View", () => { ToggleFocusMode(); }),
            // Help
            new("ℹ", "About NeuroGit", "", "Help", () => { About_Click(null, null); }),
            new("🔑", "License", "", "Help", () => { License_Click(null, null); }),
        };
        // Setting Owner keeps the palette above the main window, and Show opens it without
        // blocking, so this method returns while the palette is still open.
        var palette = new CommandPalette(commands);
        palette.Owner = this;
        palette.Show();
    }
    #endregion

}
