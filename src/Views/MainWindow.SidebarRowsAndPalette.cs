/*
 * Builds the main window's sidebar rows for submodules, stashes and worktrees and drives the
 * quick-search palette. Each sidebar renderer appends one row per item to pnlSidebar, capturing
 * the item's path or index in a local so its context-menu and double-click handlers act on that
 * item later. The palette filter rebuilds its result list on each query, storing the Action to run
 * in each ListBoxItem's Tag. The key handlers then select an item and call RunPaletteSelection,
 * which invokes that Tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NeuroGit.Models;
using System.IO;
using NeuroGit.Services;
using NeuroGit.Views.Controls;

namespace NeuroGit.Views;

public partial class MainWindow
{
    // ── SIDEBAR RENDERERS ──────────────────────────────────────────────
    private void RenderSubmodules(ObservableCollection<SubmoduleModel> subs)
    {
        foreach (SubmoduleModel sub in subs)
        {
            Border row = MakeLeafRow(sub.Name, FindBrush("Green"), 14);
            // The path is copied into a local so both the menu handler and the double-click
            // handler use this row's submodule when they fire later.
            string subPath = sub.Path;
            row.ContextMenu = new ContextMenu();
            // Small factory for menu items, rebuilt on every loop pass; it only sets the header
            // and attaches the click handler.
            Func<string, RoutedEventHandler, MenuItem> item = (header, handler) =>
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = header;
                menuItem.Click += handler;
                return menuItem;
            };
            row.ContextMenu.Items.Add(item("Open submodule", (_, _) =>
            {
                // With no repo path, the empty fallback leaves subPath relative. If subPath is
                // rooted, Path.Combine returns it unchanged.
                string full = Path.Combine(_git.RepoPath ?? "", subPath);
                if (Directory.Exists(full)) Load(full);
            }));
            row.ContextMenu.Items.Add(item("Copy path", (_, _) => Clipboard.SetText(subPath)));
            // Double-click opens the submodule through the same Combine and Exists check as the
            // menu item. A single click does nothing here.
            row.MouseLeftButtonDown += (_, ev) =>
            {
                if (ev.ClickCount == 2)
                {
                    string full = Path.Combine(_git.RepoPath ?? "", subPath);
                    if (Directory.Exists(full)) Load(full);
                }
            };
            pnlSidebar.Children.Add(row);
        }
    }

    private void RenderStashes(ObservableCollection<StashModel> stashes)
    {
        foreach (StashModel stash in stashes)
        {
            // The tripled braces produce literal braces around the index, e.g. index 2 with
            // message "wip" shows "stash@{2}: wip".
            Border row = MakeLeafRow($"stash@{{{stash.Index}}}: {stash.Message}", FindBrush("Purple"), 14);
            int stIdx = stash.Index;
            row.ContextMenu = new ContextMenu();
            Func<string, RoutedEventHandler, MenuItem> item = (header, handler) =>
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = header;
                menuItem.Click += handler;
                return menuItem;
            };
            // The menu Apply and Pop and the row double-click act on this stash by the index it had
            // when the row was rendered, then call Refresh.
            row.ContextMenu.Items.Add(item("Apply stash", (_, _) => Do(() => { _git.StashApply(stIdx); Refresh(); })));
            row.ContextMenu.Items.Add(item("Pop stash", (_, _) => Do(() => { _git.StashPop(stIdx); Refresh(); })));
            row.ContextMenu.Items.Add(new Separator());
            // Dropping is the only stash action that asks for confirmation first; cancelling
            // leaves the stash untouched.
            row.ContextMenu.Items.Add(item("Drop stash", (_, _) =>
            {
                if (ThemedDialog.Confirm("Drop stash?", "Drop", "question", null))
                    Do(() => { _git.StashDrop(stIdx); Refresh(); });
            }));
            row.MouseLeftButtonDown += (_, ev) =>
            {
                if (ev.ClickCount == 2) Do(() => { _git.StashApply(stIdx); Refresh(); });
            };
            pnlSidebar.Children.Add(row);
        }
    }

    private Border MakeLeaf(string label, Brush color, double fontSize, string type, string action)
    {
        Border bd = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = new TextBlock { Text = label, FontSize = fontSize, Foreground = color }
        };
        bd.MouseEnter += (_, _) => bd.Background = FindBrush("RowHover");
        bd.MouseLeave += (_, _) => bd.Background = Brushes.Transparent;
        // Runs on any left press, not only double-clicks, passing type and action through to
        // GitFlowAction inside Safe.
        bd.MouseLeftButtonDown += (_, _) => Safe(() => GitFlowAction(type, action), "RefreshSidebar");
        return bd;
    }

    private void RenderWorktrees(List<WorktreeInfo> worktrees)
    {
        foreach (WorktreeInfo wt in worktrees)
        {
            // A worktree is marked current when it has no HeadSha or is the first list entry,
            // compared by reference. The loop body never runs for an empty list, so worktrees[0]
            // is only read when an element exists.
            bool isCurrent = string.IsNullOrEmpty(wt.HeadSha) || wt == worktrees[0];
            Border row = MakeLeafRow((isCurrent ? "● " : "○ ") + wt.Branch, FindBrush(isCurrent ? "Accent" : "TextSecondary"), 14);
            row.ToolTip = wt.Path;
            string wtPath = wt.Path;
            row.MouseLeftButtonDown += (_, ev) =>
            {
                if (ev.ClickCount == 2 && Directory.Exists(wtPath)) Load(wtPath);
            };
            pnlSidebar.Children.Add(row);
        }
    }

    // ── COMMAND PALETTE ────────────────────────────────────────────────
    private void FilterCommandPalette(Window w, TextBox txtSearch, ListBox lstResults, TextBlock lblHint, List<(string, string, Action)> commands)
    {
        // The list is cleared before the empty check, so a blank query leaves no stale results,
        // only the hint.
        string q = txtSearch.Text.Trim();
        lstResults.Items.Clear();
        if (string.IsNullOrEmpty(q))
        {
            lblHint.Text = "Type to search commits, branches, or commands...";
            return;
        }
        // Only the command name (Item1) is matched, case-insensitively. The second tuple value is
        // shown as right-aligned text, and the Action goes into Tag for RunPaletteSelection.
        foreach (var (name, category, action) in commands.Where(c => c.Item1.Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            ListBoxItem cmdItem = new ListBoxItem { Tag = action };
            DockPanel cmdRow = new DockPanel();
            cmdRow.Children.Add(new TextBlock { Text = "⚡ " + name, FontSize = 11, Foreground = FindBrush("Accent") });
            cmdRow.Children.Add(new TextBlock { Text = category, FontSize = 9, Foreground = FindBrush("TextSecondary"), HorizontalAlignment = HorizontalAlignment.Right });
            cmdItem.Content = cmdRow;
            lstResults.Items.Add(cmdItem);
        }
        // Branches and commits are searched only with an open repository. Results keep the order
        // commands, then up to 5 branches, then up to 10 commits.
        if (_git.IsOpen)
        {
            foreach (BranchModel b in _git.GetBranches().Where(br => br.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(5))
            {
                ListBoxItem branchItem = new ListBoxItem
                {
                    Tag = new Action(() =>
                    {
                        // The palette closes before the checkout so the Do call runs with the
                        // palette window already gone.
                        w.Close();
                        Do(() => { _git.Checkout(b.Name); Refresh(); });
                    })
                };
                DockPanel row = new DockPanel();
                row.Children.Add(new TextBlock { Text = "⑂ " + b.Name, FontSize = 11, Foreground = FindBrush("Green") });
                row.Children.Add(new TextBlock { Text = "Branch", FontSize = 9, Foreground = FindBrush("TextSecondary"), HorizontalAlignment = HorizontalAlignment.Right });
                branchItem.Content = row;
                lstResults.Items.Add(branchItem);
            }
            foreach (CommitModel c in _git.SearchCommits(q, 10))
            {
                ListBoxItem commitItem = new ListBoxItem
                {
                    Tag = new Action(() =>
                    {
                        w.Close();
                        // Selects the first loaded commit row whose Sha matches. If the commit is
                        // not among lvCommits' current items, the palette closes with no selection
                        // change.
                        for (int i = 0; i < lvCommits.Items.Count; i++)
                        {
                            if (lvCommits.Items[i] is ListViewItem item && item.Tag is CommitModel shown && shown.Sha == c.Sha)
                            {
                                lvCommits.SelectedIndex = i;
                                lvCommits.ScrollIntoView(item);
                                return;
                            }
                        }
                    })
                };
                DockPanel commitRow = new DockPanel();
                commitRow.Children.Add(new TextBlock { Text = "● " + c.ShortSha + " " + c.MessageShort, FontSize = 11, Foreground = FindBrush("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 380 });
                commitRow.Children.Add(new TextBlock { Text = c.AuthorName, FontSize = 9, Foreground = FindBrush("TextSecondary"), HorizontalAlignment = HorizontalAlignment.Right });
                commitItem.Content = commitRow;
                lstResults.Items.Add(commitItem);
            }
        }
        // Counts every kind of result, e.g. 2 commands, 5 branches and 3 commits give "10
        // results".
        lblHint.Text = $"{lstResults.Items.Count} results";
    }

    private static void RunPaletteSelection(ListBox lstResults)
    {
        // Items without an Action in Tag, or no selection at all, make this a no-op.
        if (lstResults.SelectedItem is ListBoxItem item && item.Tag is Action action)
            action();
    }

    private static void PaletteResults_KeyDown(ListBox lstResults, KeyEventArgs ke)
    {
        if (ke.Key == Key.Enter) RunPaletteSelection(lstResults);
    }

    private static void PaletteSearch_KeyDown(Window w, ListBox lstResults, KeyEventArgs ke)
    {
        if (ke.Key == Key.Escape)
        {
            w.Close();
            return;
        }
        // Down moves focus into the list and preselects the first result so arrow keys and Enter
        // continue there.
        if (ke.Key == Key.Down)
        {
            lstResults.Focus();
            if (lstResults.Items.Count > 0) lstResults.SelectedIndex = 0;
        }
        else if (ke.Key == Key.Enter && lstResults.Items.Count > 0)
        {
            // Enter in the search box always runs the top result, ignoring any earlier selection,
            // so a matching command wins over branches and commits.
            lstResults.SelectedIndex = 0;
            RunPaletteSelection(lstResults);
        }
    }
}
