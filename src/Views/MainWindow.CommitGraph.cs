/*
 * Builds the main window's commit list, lane graph, staging panel and commit detail view from data
 * read through _git. RefreshCommits asks _git for the MaxCommits setting's number of commits (300
 * by default) and runs AssignLanes to give each one a GraphColumn. It then builds one grid row per
 * commit holding branch and tag chips, a graph canvas that RenderGraph draws once it loads, the
 * message and the date. Branch chips are both drag sources and drop targets, and a drop passes
 * the two branch names to ShowDragDropMenu.
 * RefreshStaging rebuilds the file rows from the status on every call, and clicking a row stages
 * or unstages its file and then refreshes again. Selecting a commit row reads the CommitModel kept
 * in its Tag to fill the detail fields.
 */
using System;
using System.Linq;

namespace NeuroGit.Views {
    
    public partial class MainWindow : System.Windows.Window {
        
        /// <summary>
        /// Rebuilds every commit row from scratch on each call. AssignLanes must run before the
        /// width is computed and before any graph canvas loads, because both read GraphColumn.
        /// </summary>
        private void RefreshCommits() {
            // Get commits and assign their graph columns
            _commits = _git.GetCommits(_settings.MaxCommits);
            AssignLanes(_commits);
            
            // Old rows are dropped so that repeated refreshes do not stack duplicates.
            lvCommits.Items.Clear();
            
            // Calculate dynamic width based on max graph column
            int maxCol = _commits.Count > 0 ? _commits.Max(c => c.GraphColumn) + 1 : 1;
            // The graph column gets 20 pixels on each side plus LaneWidth per lane, clamped to
            // 80–350. For example, three lanes give 40 + 3*LaneWidth before the clamp. With no
            // commits, one lane is assumed, so the column never collapses.
            double dynamicWidth = Math.Clamp(20 + (maxCol * (LaneWidth)) + 20, 80, 350);
            colHdrGraph.Width = new System.Windows.GridLength(dynamicWidth);
            
            // This is the current branch's name, or empty when none is flagged current. It is
            // compared to each chip's name so that only the checked-out branch's chip gets a glow.
            var cur = _git.GetBranches().FirstOrDefault(b => b.IsCurrent)?.FriendlyName ?? "";
            for (int i = 0; i < _commits.Count; i++) {
                var c = _commits[i];
                // The height of 38 matches the fallback height RenderGraph uses before the canvas
                // has a real size.
                var row = new System.Windows.Controls.Grid { Height = 38 };
                var cdBranch = new System.Windows.Controls.ColumnDefinition();
                // The branch, graph and date widths are bound one-way to the header columns, so
                // resizing a header resizes the same column in every row. The message column takes
                // the remaining star space.
                cdBranch.SetBinding(System.Windows.Controls.ColumnDefinition.WidthProperty, new System.Windows.Data.Binding("Width") { Source = colHdrBranch, Mode = System.Windows.Data.BindingMode.OneWay });
                var cdGraph = new System.Windows.Controls.ColumnDefinition();
                cdGraph.SetBinding(System.Windows.Controls.ColumnDefinition.WidthProperty, new System.Windows.Data.Binding("Width") { Source = colHdrGraph, Mode = System.Windows.Data.BindingMode.OneWay });
                var cdDate = new System.Windows.Controls.ColumnDefinition();
                cdDate.SetBinding(System.Windows.Controls.ColumnDefinition.WidthProperty, new System.Windows.Data.Binding("Width") { Source = colHdrDate, Mode = System.Windows.Data.BindingMode.OneWay });
                row.ColumnDefinitions.Add(cdBranch);
                // The row grid has seven columns. Index 0 holds the branches, 2 the graph, 4 the
                // message and 6 the date, with 3-pixel gaps at 1, 3 and 5. The SetColumn calls
                // below rely on this order.
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(3) });
                row.ColumnDefinitions.Add(cdGraph);
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(3) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(3) });
                row.ColumnDefinitions.Add(cdDate);
                
                // ── Branch column ──
                var bp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(4, 0, 0, 0) };
                foreach (var bn in c.Branches) {
                    // The branch kind comes from its name prefix, tested in order. For example,
                    // "bugfix/login" becomes "fix", "hotfix/x" becomes "hotfix", and "develop"
                    // becomes "main". Any name not matched becomes "other".
                    var bt = bn.StartsWith("feature/") ? "feature" : bn.StartsWith("fix/") || bn.StartsWith("bugfix/") ? "fix" : bn.StartsWith("hotfix/") ? "hotfix" : bn.StartsWith("release/") ? "release" : bn is "main"or"master"or"develop" ? "main" : "other";
                    var bc = BranchColor(bt);
                    var icon = bt switch { "main" => "✓ ", "feature" => "⑂ ", "fix"or"hotfix" => "⚡", "release" => "🏷 ", _ => "⑂ " };
                    bool isCur = bn == cur;
                    var chip = new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(bc), CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(7, 2, 7, 2), Margin = new System.Windows.Thickness(0, 0, 4, 0), Cursor = System.Windows.Input.Cursors.Hand, AllowDrop = true, Tag = bn, ToolTip = $"Drag to merge/rebase '{bn}'" };
                    if (isCur) chip.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = bc, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.6 };
                    // The chip's content ignores hit tests, so mouse and drag events land on the
                    // Border that carries the Tag and the handlers.
                    var chipContent = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, IsHitTestVisible = false };
                    chipContent.Children.Add(new System.Windows.Controls.TextBlock { Text = icon, FontSize = 9, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center, Opacity = 0.9 });
                    // Names longer than 18 characters keep their first 15 plus "...". A
                    // 20-character name is therefore shown as 18 characters, and one of exactly 18
                    // is left whole.
                    var shortName = bn.Length > 18 ? bn[..15] + "..." : bn;
                    chipContent.Children.Add(new System.Windows.Controls.TextBlock { Text = shortName, FontSize = NR, Foreground = System.Windows.Media.Brushes.White, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                    chipContent.Children.Add(new System.Windows.Controls.TextBlock { Text = " 🖥", FontSize = 7, Foreground = System.Windows.Media.Brushes.White, Opacity = 0.6, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                    chip.Child = chipContent;
                    // Drag: pick up this branch as source
                    var brName = bn;
                    chip.MouseMove += (s, me) => {
                        if (me.LeftButton == System.Windows.Input.MouseButtonState.Pressed) {
                            // A press-and-move on a chip starts a drag whose data is the plain
                            // branch name string. The Drop handler reads the same string back.
                            System.Windows.DragDrop.DoDragDrop(chip, brName, System.Windows.DragDropEffects.Move);
                        }
                    };
                    // Drop: show context menu on another branch
                    chip.DragEnter += (s, de) => { de.Effects = System.Windows.DragDropEffects.Move; chip.Opacity = 0.6; de.Handled = true; };
                    chip.DragLeave += (s, de) => { chip.Opacity = 1.0; };
                    chip.Drop += (s, de) => {
                        chip.Opacity = 1.0;
                        var src = de.Data.GetData(typeof(string)) as string;
                        var target = brName;
                        // A drop that carries no string, or a branch dropped on itself, opens no
                        // menu.
                        if (src != null && src != target) {
                            ShowDragDropMenu(src, target);
                        }
                        de.Handled = true;
                    };
                    bp.Children.Add(chip);
                }
                foreach (var tg in c.Tags) {
                    // Tag chips get no drag handlers, so they can neither start nor accept a merge
                    // or rebase drag.
                    var chip = new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xBE, 0x0B)), CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(7, 2, 7, 2), Margin = new System.Windows.Thickness(0, 0, 4, 0) };
                    var tt = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    tt.Children.Add(new System.Windows.Controls.TextBlock { Text = "🏷 ", FontSize = 8, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0x22, 0x22)), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                    tt.Children.Add(new System.Windows.Controls.TextBlock { Text = tg, FontSize = NR, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0x22, 0x22)), FontWeight = System.Windows.FontWeights.SemiBold });
                    chip.Child = tt;
                    bp.Children.Add(chip);
                }
                System.Windows.Controls.Grid.SetColumn(bp, 0); row.Children.Add(bp);
                
                // ── Graph column ──
                var graph = new System.Windows.Controls.Canvas { ClipToBounds = true, Margin = new System.Windows.Thickness(6, 0, 0, 0) };
                // RenderGraph gets the row index so it can look at neighbouring commits in
                // _commits to find lanes and parents.
                RenderGraph(graph, c, i);
                System.Windows.Controls.Grid.SetColumn(graph, 2); row.Children.Add(graph);
                
                // ── Message column ──
                var msgTxt = new System.Windows.Controls.TextBlock { Text = c.MessageShort, FontSize = 11.5, Foreground = FindBrush("TextPrimary"), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(4, 0, 4, 0) };
                System.Windows.Controls.Grid.SetColumn(msgTxt, 4); row.Children.Add(msgTxt);
                
                // ── Date column ──
                var dateTxt = new System.Windows.Controls.TextBlock { Text = c.RelativeDate, FontSize = 9.5, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("TextSecondary"), VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 0, 6, 0) };
                System.Windows.Controls.Grid.SetColumn(dateTxt, 6); row.Children.Add(dateTxt);
                
                // Keeping the CommitModel in Tag lets Commit_Selected recover the commit from the
                // selected row.
                var item = new System.Windows.Controls.ListViewItem { Content = row, Tag = c, Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(0) };
                // Odd rows get a faint translucent background, giving the list alternating
                // stripes.
                if (i % 2 == 1) row.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(12, 0x80, 0x80, 0x8C));
                item.ContextMenu = MakeCommitMenu(c);
                lvCommits.Items.Add(item);
            }
            // The count shown is the number of commits actually returned, not the requested
            // MaxCommits.
            txtViewing.Text = _commits.Count.ToString();
        }
        
        /// <summary>
        /// Walks the commits from first to last and keeps an "active" list in which each slot holds
        /// the SHA that is expected next in that column, or null when the slot is free. A commit
        /// takes the slot that already waits for it, or else the first free slot, or else a new
        /// slot. Its parents are then reserved in slots. Trailing free slots are trimmed after each
        /// commit so the graph stays narrow. For example, M with parents A and B gets column 0, A
        /// is reserved in 0 and B in a new slot 1, so A later lands in column 0 and B in column 1.
        /// </summary>
        private void AssignLanes(System.Collections.ObjectModel.ObservableCollection<NeuroGit.Models.CommitModel> commits) {
            var active = new System.Collections.Generic.List<string?>();
            for (int i = 0; i < commits.Count; i++) {
                var c = commits[i];
                int col = active.IndexOf(c.Sha);
                // A commit that no earlier child reserved, such as a branch tip, reuses the first
                // free slot or appends a new one.
                if (col < 0) { col = active.IndexOf(null); if (col < 0) { col = active.Count; active.Add(null); } }
                c.GraphColumn = col;
                
                // Pop this column's reservation (C is consumed), and any other slot that also waited
                // for C, as when two tips share a first parent
                for (int k = 0; k < active.Count; k++) if (active[k] == c.Sha) active[k] = null;
                active[col] = null;
                
                if (c.ParentShas.Count > 0) {
                    // Check if first parent needs a column (reuse if free)
                    if (active[col] == null) { 
                        // The commit's own slot was cleared just above, so its first parent takes
                        // over that same column. A chain of first parents therefore stays in one
                        // vertical lane.
                        active[col] = c.ParentShas[0]; 
                    } else {
                        int p0 = active.IndexOf(null);
                        if (p0 < 0) { p0 = active.Count; active.Add(null); }
                        active[p0] = c.ParentShas[0];
                    }
                    
                    // Additional parents (merge commit) get new columns
                    for (int p = 1; p < c.ParentShas.Count; p++) {
                        // A merge parent that is already reserved in some slot is not reserved
                        // again. Two children that share a parent therefore point at a single
                        // slot.
                        if (!active.Contains(c.ParentShas[p])) {
                            int np = active.IndexOf(null);
                            if (np < 0) { np = active.Count; active.Add(null); }
                            active[np] = c.ParentShas[p];
                        }
                    }
                }
                // Clean up any trailing nulls to shrink horizontal width
                while (active.Count > 0 && active[^1] == null) active.RemoveAt(active.Count - 1);
            }
        }

        /// <summary>
        /// Drawing is deferred to the canvas's Loaded event so that ActualHeight is known. The
        /// canvas is cleared first, so a repeated Loaded does not draw twice. Lane x positions are
        /// 12 + column * LaneWidth, and colours cycle through LaneColors by column.
        /// </summary>
        private void RenderGraph(System.Windows.Controls.Canvas cv, NeuroGit.Models.CommitModel c, int idx) {
            cv.Loaded += (_, _) => {
                cv.Children.Clear();
                // Until layout gives a height, the 38-pixel row height is assumed, and mid is the
                // vertical centre where the dot sits.
                double ch = cv.ActualHeight > 0 ? cv.ActualHeight : 38, mid = ch / 2;
                int myCol = c.GraphColumn;
                double cx = 12 + myCol * LaneWidth;
                var cc = LaneColors[myCol % LaneColors.Length];
                
                // 1. Render ALL vertical lanes active in this row
                var activeLanes = new System.Collections.Generic.HashSet<int>();
                activeLanes.Add(myCol);
                // A lane passes through this row when some child at or above it has a parent at or
                // below it. The child's column is then marked active. Parents are only searched
                // within the next 59 rows, so a parent farther below its child draws no lane here.
                for (int i = 0; i < Math.Min(_commits.Count, idx + 50); i++) {
                    var other = _commits[i];
                    // If other commit expects this one as a parent, the lane is active
                    foreach (var parentSha in other.ParentShas) {
                        // Find parent in list to see if it's BELOW or ABOVE
                        for (int p = i + 1; p < Math.Min(_commits.Count, i + 60); p++) {
                            if (_commits[p].Sha == parentSha) {
                                // If this commit is BETWEEN the child and the parent, the lane is active
                                if (i <= idx && p >= idx) {
                                    activeLanes.Add(other.GraphColumn);
                                }
                                break;
                            }
                        }
                    }
                }
                
                foreach (int lane in activeLanes.OrderBy(x => x)) {
                    double lx = 12 + lane * LaneWidth;
                    var lc = LaneColors[lane % LaneColors.Length];
                    // The commit's own lane is drawn fully opaque, and lanes that only pass
                    // through are drawn at 0.55 opacity.
                    var line = new System.Windows.Shapes.Line { X1 = lx, Y1 = 0, X2 = lx, Y2 = ch, StrokeThickness = 2.5, Opacity = lane == myCol ? 1 : 0.55, Stroke = new System.Windows.Media.SolidColorBrush(lc), StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
                    cv.Children.Add(line);
                }
                
                // 2. Render lines to parent (if parent is in a DIFFERENT column)
                for (int p = 0; p < c.ParentShas.Count; p++) {
                    int pc = -1;
                    // The parent is found only within the next 59 rows. When it is not found, pc
                    // stays -1 and no connector is drawn.
                    for (int j = idx + 1; j < Math.Min(_commits.Count, idx + 60); j++)
                        { if (_commits[j].Sha == c.ParentShas[p]) { pc = _commits[j].GraphColumn; break; } }
                    if (pc >= 0 && pc != myCol) {
                        // This is a cross-lane connection (merge or branch split)
                        double px = 12 + pc * LaneWidth;
                        var parentColor = LaneColors[pc % LaneColors.Length];
                        var path = new System.Windows.Shapes.Path { Stroke = new System.Windows.Media.SolidColorBrush(parentColor), StrokeThickness = 2.5, Opacity = 0.8, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
                        var pg = new System.Windows.Media.PathGeometry();
                        var pf = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(cx, mid) };
                        // The curve runs from the dot centre down to the bottom edge of the row in
                        // the parent's column. With ch = 38 it starts at (cx, 19), has control
                        // points (cx, 38) and (px, 19), and ends at (px, 38).
                        pf.Segments.Add(new System.Windows.Media.BezierSegment(new System.Windows.Point(cx, mid + ch * 0.5), new System.Windows.Point(px, ch - ch * .5), new System.Windows.Point(px, ch), true));
                        pg.Figures.Add(pf); path.Data = pg; cv.Children.Add(path);
                    }
                }
                
                // 3. Render the circle (Avatar style)
                var sz = c.IsMergeCommit ? 24 : 20;
                // Merge commits get a 24-pixel dot instead of 20 pixels. Both sizes are even, so
                // the integer halving used to centre the dot is exact.
                var dot = new System.Windows.Shapes.Ellipse { Width = sz, Height = sz, Fill = new System.Windows.Media.SolidColorBrush(cc) };
                dot.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = cc, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.5 };
                System.Windows.Controls.Canvas.SetLeft(dot, cx - sz / 2); System.Windows.Controls.Canvas.SetTop(dot, mid - sz / 2); cv.Children.Add(dot);
                // The initials come from the first letters of the first and last words, so "Jane Q
                // Doe" gives "JD". A single word of two or more letters gives its first two
                // letters, so "jane" gives "JA". An empty name gives "?".
                var parts = c.AuthorName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string initial;
                if (parts.Length >= 2) {
                    initial = (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpper();
                } else if (parts.Length == 1 && parts[0].Length >= 2) {
                    initial = parts[0].Substring(0, 2).ToUpper();
                } else {
                    initial = c.AuthorName.Length > 0 ? c.AuthorName.Substring(0, 1).ToUpper() : "?";
                }
                // The text is larger when the dot's diameter exceeds LaneWidth.
                var initialText = new System.Windows.Controls.TextBlock { Text = initial, FontSize = sz > LaneWidth ? 9 : 7.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, TextAlignment = System.Windows.TextAlignment.Center };
                // The text is measured by hand so that DesiredSize is known before layout, which
                // lets the initials be centred on the dot.
                initialText.Measure(new System.Windows.Size(30, 30));
                System.Windows.Controls.Canvas.SetLeft(initialText, cx - initialText.DesiredSize.Width / 2); System.Windows.Controls.Canvas.SetTop(initialText, mid - initialText.DesiredSize.Height / 2); cv.Children.Add(initialText);
                // The merge ring is 6 pixels wider than the dot and has a transparent fill, so it
                // outlines the dot without covering the initials.
                if (c.IsMergeCommit) { var ring = new System.Windows.Shapes.Ellipse { Width = sz + 6, Height = sz + 6, Stroke = new System.Windows.Media.SolidColorBrush(cc), StrokeThickness = 1.5, Fill = System.Windows.Media.Brushes.Transparent, Opacity = .5 }; System.Windows.Controls.Canvas.SetLeft(ring, cx - (sz + 6) / 2); System.Windows.Controls.Canvas.SetTop(ring, mid - (sz + 6) / 2); cv.Children.Add(ring); }
            };
        }

        /// <summary>
        /// Rebuilds the whole panel on every call. Staged files come first and unstaged files
        /// second, and each group's header appears only when the group is not empty. An empty
        /// status therefore leaves the panel blank.
        /// </summary>
        private void RefreshStaging() {
            pnlStaging.Children.Clear();
            var status = _git.GetStatus();
            var staged = status.Where(f => f.IsStaged).ToList();
            var unstaged = status.Where(f => !f.IsStaged).ToList();
            if (staged.Any()) { pnlStaging.Children.Add(new System.Windows.Controls.TextBlock { Text = $"STAGED ({staged.Count})", FontSize = 8.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = FindBrush("Green"), Margin = new System.Windows.Thickness(8, 4, 0, 2) }); }
            foreach (var f in staged) { AddStagingRow(f); }
            if (unstaged.Any()) { pnlStaging.Children.Add(new System.Windows.Controls.TextBlock { Text = $"UNSTAGED ({unstaged.Count})", FontSize = 8.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = FindBrush("Yellow"), Margin = new System.Windows.Thickness(8, 6, 0, 2) }); }
            foreach (var f in unstaged) { AddStagingRow(f); }
        }
        private void AddStagingRow(NeuroGit.Models.FileStatusModel f) {
            // The marker colour follows the change type. Added and Untracked share one colour, and
            // any type not listed falls back to the last one.
            var col = f.ChangeType switch { NeuroGit.Models.FileChangeType.Modified => System.Windows.Media.Color.FromRgb(0xFF, 0xBE, 0x0B), NeuroGit.Models.FileChangeType.Added or NeuroGit.Models.FileChangeType.Untracked => System.Windows.Media.Color.FromRgb(0x06, 0xD6, 0xA0), NeuroGit.Models.FileChangeType.Deleted => System.Windows.Media.Color.FromRgb(0xEF, 0x47, 0x6F), _ => System.Windows.Media.Color.FromRgb(0xB8, 0xB8, 0xFF) };
            var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = "● ", FontSize = NR, Foreground = new System.Windows.Media.SolidColorBrush(col) });
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = f.FileName, FontSize = 10.5, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = FindBrush("TextPrimary") });
            if (f.IsStaged) content.Children.Add(new System.Windows.Controls.TextBlock { Text = " [staged]", FontSize = 7, Foreground = FindBrush("Green") });
            var row = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(8, 2, 8, 2), Cursor = System.Windows.Input.Cursors.Hand, Child = content };
            row.MouseEnter += (_, _) => row.Background = FindBrush("RowHover");
            row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
            // Single click anywhere on row toggles staged/unstage
            var fp = f.FilePath;
            // The path and the staged flag are captured when the row is built. A click therefore
            // acts on the state the row was drawn with, and the refresh that follows rebuilds
            // every row from the new status.
            var staged = f.IsStaged;
            row.MouseLeftButtonDown += (_, e) => {
                // The toggle and the refresh are passed together to Do, so the panel is rebuilt
                // only after the stage or unstage call. Only the first click of a sequence toggles.
                if (e.ClickCount == 1) Do(() => { if (staged) _git.Unstage(fp); else _git.Stage(fp); RefreshStaging(); });
            };
            // Right-click context menu for File Popup
            row.ContextMenu = MakeStagingMenu(f);
            // Double-click: its first click has already toggled the file, and the rows were rebuilt
            // since, so the second click only marks the event handled and toggles nothing again.
            row.MouseLeftButtonDown += (_, e) => {
                if (e.ClickCount == 2) e.Handled = true;
            };
            pnlStaging.Children.Add(row);
        }
        private void Commit_Selected(object s, System.Windows.Controls.SelectionChangedEventArgs e) {
            try {
                // The method returns quietly when nothing is selected or when the selected row's
                // Tag holds no CommitModel.
                if (((System.Windows.Controls.Primitives.Selector)lvCommits).SelectedItem is not System.Windows.Controls.ListViewItem lvi || lvi.Tag is not NeuroGit.Models.CommitModel c) { return; }
                _sel = c;
                txtSha.Text = c.Sha;
                // The message is split at the first newline only. For example, "Fix
                // crash\n\nDetails" gives the subject "Fix crash" and, after trimming, the body
                // "Details". A single-line message leaves the body empty.
                var msgParts = c.Message.Split('\n', 2);
                txtMsg.Text = msgParts[0].Trim(); txtMsgBody.Text = msgParts.Length > 1 ? msgParts[1].Trim() : "";
                txtAuthor.Text = c.AuthorName;
                txtDate.Text = $"authored {c.AuthorDate:yyyy/MM/dd} @ {c.AuthorDate:HH:mm}";
                // Each parent SHA is cut to at most 7 characters. Math.Min keeps a shorter string
                // from throwing.
                txtParent.Text = c.ParentShas.Count > 0 ? string.Join(", ", c.ParentShas.Select(p => p[..Math.Min(7, p.Length)])) : "";
                // Any exception raised while filling the fields or loading files is logged under
                // "Commit_Selected" and not rethrown, so the selection change itself never fails.
                LoadFiles();
            }
            catch (Exception ex) { NeuroGit.Services.LogService.Error(ex, "Commit_Selected"); }
        }
    }
}
