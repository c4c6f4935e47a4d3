/*
 * A WPF window that works through a repository's merge conflicts one file at a time. For the
 * selected file it asks the git service for the ours, theirs and base texts and cuts them into a
 * list of chunks, where each chunk is either identical on all three sides or a differing stretch
 * that is classified. That chunk list in `_chunks` is the shared state: the three panes are drawn
 * from it, the result text is rebuilt from it, and accept, navigation and scrolling all index into
 * it. Choices are stored on each chunk's Resolution. Saving hands the result text to the git
 * service and drops the file from the list.
 */
using Microsoft.Win32;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Views.Controls;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NeuroGit.Views;

public partial class ConflictWindow : Window
{
    private readonly GitService _git;
    /// <summary>The main window's settings, whose resolved-conflict counter each saved file raises.</summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Fetched once in the constructor; resolved entries are removed from this list, and the list
    /// box is rebuilt from it.
    /// </summary>
    private readonly List<ConflictInfo> _conflicts;
    /// <summary>
    /// File whose merge view is showing; null until a list item is selected.
    /// </summary>
    private ConflictInfo? _current;
    /// <summary>
    /// Set while one pane's scroll offset is being copied to the others, so the handler skips any
    /// call that arrives in the meantime.
    /// </summary>
    private bool _syncingScroll;

    /// <summary>
    /// Rebuilt from scratch on every file load, so per-block choices made for one file are lost
    /// when another file is selected.
    /// </summary>
    private List<MergeChunk> _chunks = new();
    /// <summary>
    /// Position within the list of conflict chunks only, not within `_chunks`; -1 means no block
    /// has been visited yet.
    /// </summary>
    private int _currentChunkIndex = -1;
    /// <summary>The current file's line ending, CRLF when ours has one, with which the result is joined.</summary>
    private string _newline = "\n";

    /// <summary>
    /// Low alpha values keep the tinted row backgrounds faint enough for the text on top to stay
    /// readable.
    /// </summary>
    private static readonly Brush AddedBg = new SolidColorBrush(Color.FromArgb(30, 76, 175, 80));
    private static readonly Brush DeletedBg = new SolidColorBrush(Color.FromArgb(30, 244, 67, 54));
    private static readonly Brush ConflictBg = new SolidColorBrush(Color.FromArgb(40, 255, 152, 0));
    private static readonly Brush SameBg = Brushes.Transparent;

    public ConflictWindow(GitService git, AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        _git = git;
        // The conflict list is read only here; conflicts that appear later are not picked up while
        // the window stays open.
        _conflicts = git.GetConflicts();
        LoadConflictList();
    }

    private void Drag(object s, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object s, RoutedEventArgs e) => Close();
    private void Max_Click(object s, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    // ── Conflict list ───────────────────────
    private void LoadConflictList()
    {
        lstConflicts.Items.Clear();
        foreach (var c in _conflicts)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = "⚡ ", FontSize = 10, Foreground = (Brush)FindResource("Red") });
            panel.Children.Add(new TextBlock { Text = Path.GetFileName(c.Path), FontSize = 10, FontFamily = new FontFamily("Consolas"), Foreground = (Brush)FindResource("TextPrimary") });
            lstConflicts.Items.Add(new ListBoxItem { Content = panel, Tag = c });
        }
        txtConflictStatus.Text = $"{_conflicts.Count} conflict(s) remaining";
        // Selecting the first entry raises a selection change, which is how the first file gets
        // loaded without a click.
        if (_conflicts.Count > 0) lstConflicts.SelectedIndex = 0;
    }

    private void Conflict_Selected(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes that leave nothing selected, such as the clear when the list
        // is rebuilt.
        if (lstConflicts.SelectedItem is not ListBoxItem item || item.Tag is not ConflictInfo c) return;
        _current = c;
        txtFileName.Text = c.Path;
        LoadMergeView();
    }

    // ── Merge view loading ──────────────────
    private void LoadMergeView()
    {
        if (_current == null) return;
        try
        {
            var (oursContent, theirsContent, baseContent) = _git.GetConflictContent(_current.Path);
            var oursLines = SplitLines(oursContent);
            var theirsLines = SplitLines(theirsContent);
            var baseLines = SplitLines(baseContent);
            _newline = oursContent.Contains("\r\n") ? "\r\n" : "\n";

            // Align lines by computing chunks using base as reference
            _chunks = ComputeMergeChunks(baseLines, oursLines, theirsLines);
            // Reset so the automatic jump below lands on the first conflict block, because moving
            // forward from -1 gives 0.
            _currentChunkIndex = -1;

            // Render each pane with aligned chunks
            RenderPane(pnlBase, baseLines, "base");
            RenderPane(pnlOurs, oursLines, "ours");
            RenderPane(pnlTheirs, theirsLines, "theirs");

            // Build result
            BuildResult();

            var conflictCount = _chunks.Count(c => c.Type == ChunkType.Conflict);
            // Counts only blocks that changed differently on both sides; single-side and identical
            // changes are merged without asking.
            txtConflictsLeft.Text = conflictCount > 0 ? $"⚠ {conflictCount} conflict block(s) to resolve" : "✓ Auto-merged — review and save";
            UpdateChunkNav();

            if (conflictCount > 0) NextChunk_Click(this, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            // A failure leaves its message in the result box instead of a merge, and it is also
            // logged. No file is current and no chunks are left, so neither the message nor the
            // previous file's merge can be saved or accepted into this file.
            _current = null; _chunks = new();
            txtResult.Text = "Error loading conflict: " + ex.Message;
            LogService.Error(ex, "Merge");
        }
    }

    /// <summary>
    /// 3-way merge chunk algorithm (like Meld/Beyond Compare):
    /// Compare base vs ours, base vs theirs. Find matching blocks.
    /// Non-matching blocks = conflicts or single-side changes.
    /// </summary>
    private List<MergeChunk> ComputeMergeChunks(string[] baseLines, string[] oursLines, string[] theirsLines)
    {
        // Walks three cursors (bi, oi, ti) through the three texts and emits chunks in order, so
        // each chunk starts where the previous one ended on every side.
        var chunks = new List<MergeChunk>();
        int bi = 0, oi = 0, ti = 0;

        while (bi < baseLines.Length || oi < oursLines.Length || ti < theirsLines.Length)
        {
            // Find matching lines across all three
            if (bi < baseLines.Length && oi < oursLines.Length && ti < theirsLines.Length
                && baseLines[bi] == oursLines[oi] && baseLines[bi] == theirsLines[ti])
            {
                // Same chunk
                int start = bi;
                // Extends the run while all three sides keep agreeing; the run stops at the first
                // mismatch or at the end of any one text.
                while (bi < baseLines.Length && oi < oursLines.Length && ti < theirsLines.Length
                    && baseLines[bi] == oursLines[oi] && baseLines[bi] == theirsLines[ti])
                { bi++; oi++; ti++; }

                chunks.Add(new MergeChunk
                {
                    Type = ChunkType.Same,
                    BaseStart = start, BaseEnd = bi,
                    OursStart = start == 0 ? 0 : oi - (bi - start), OursEnd = oi,
                    TheirsStart = start == 0 ? 0 : ti - (bi - start), TheirsEnd = ti,
                    BaseLines = baseLines[start..bi],
                    OursLines = oursLines[(oi - (bi - start))..oi],
                    TheirsLines = theirsLines[(ti - (bi - start))..ti],
                });
            }
            else
            {
                // Find next sync point — look ahead for matching lines
                int bEnd = bi, oEnd = oi, tEnd = ti;
                bool found = false;

                // Searches for the nearest line that all three texts share again, within 199
                // lines. Base is offset by tryBase and the larger of the ours and theirs offsets
                // is lookAhead - tryBase. The first pass keeps ours and theirs at the same offset;
                // only when that finds nothing does the second let them differ, as when one side
                // replaced a line by two. Example with base [a,b,c], ours [a,x,c], theirs [a,b,c]
                // at bi=oi=ti=1: lookAhead 1 finds nothing, and at lookAhead 2 with tryBase 1 all
                // three have "c" at index 2.
                for (int pass = 0; pass < 2 && !found; pass++)
                for (int lookAhead = 1; lookAhead < 200 && !found; lookAhead++)
                {
                    for (int tryBase = 0; tryBase <= lookAhead && !found; tryBase++)
                    {
                        // k walks the pairs whose larger offset is rest: ours at rest with theirs
                        // 0..rest, then theirs at rest with ours 0..rest-1.
                        int rest = lookAhead - tryBase;
                        for (int k = pass == 0 ? rest : 0; k <= (pass == 0 ? rest : 2 * rest) && !found; k++)
                        {
                            int tryOurs = k <= rest ? rest : k - rest - 1;
                            int tryTheirs = k <= rest ? k : rest;

                            if (bi + tryBase < baseLines.Length && oi + tryOurs < oursLines.Length
                                && ti + tryTheirs < theirsLines.Length
                                && baseLines[bi + tryBase] == oursLines[oi + tryOurs]
                                && baseLines[bi + tryBase] == theirsLines[ti + tryTheirs])
                            {
                                bEnd = bi + tryBase;
                                oEnd = oi + tryOurs;
                                tEnd = ti + tryTheirs;
                                found = true;
                            }
                        }
                    }
                }

                // With no shared line in range, everything left on each side becomes one final
                // chunk, and the outer loop then ends.
                if (!found) { bEnd = baseLines.Length; oEnd = oursLines.Length; tEnd = theirsLines.Length; }

                var bLines = bi < bEnd ? baseLines[bi..bEnd] : Array.Empty<string>();
                var oLines = oi < oEnd ? oursLines[oi..oEnd] : Array.Empty<string>();
                var tLines = ti < tEnd ? theirsLines[ti..tEnd] : Array.Empty<string>();

                // Determine chunk type
                ChunkType type;
                // The order of tests matters: equal ours and theirs count as BothChanged even
                // where both deleted the same base lines. In the example above, oLines [x], tLines
                // [b] and bLines [b] reach the third test and become OursOnly.
                if (oLines.SequenceEqual(tLines)) type = ChunkType.BothChanged;
                else if (oLines.SequenceEqual(bLines)) type = ChunkType.TheirsOnly;
                else if (tLines.SequenceEqual(bLines)) type = ChunkType.OursOnly;
                else type = ChunkType.Conflict;

                chunks.Add(new MergeChunk
                {
                    Type = type,
                    BaseStart = bi, BaseEnd = bEnd,
                    OursStart = oi, OursEnd = oEnd,
                    TheirsStart = ti, TheirsEnd = tEnd,
                    BaseLines = bLines, OursLines = oLines, TheirsLines = tLines,
                });

                // Moving every cursor to its sync point means the next pass starts on the shared
                // line and opens a Same chunk.
                bi = bEnd; oi = oEnd; ti = tEnd;
            }
        }

        return chunks;
    }

    /// <summary>
    /// Draws one pane from `_chunks` in chunk order, taking that side's lines from each chunk. Row
    /// numbers count rows drawn for this side.
    /// </summary>
    private void RenderPane(StackPanel panel, string[] lines, string side)
    {
        panel.Children.Clear();
        int lineNum = 0;

        foreach (var chunk in _chunks)
        {
            // The side string selects which of the chunk's three line arrays this pane shows.
            string[] chunkLines = side switch { "base" => chunk.BaseLines, "ours" => chunk.OursLines, "theirs" => chunk.TheirsLines, _ => chunk.BaseLines };

            // Color based on chunk type
            Brush bg = chunk.Type switch
            {
                ChunkType.Conflict => ConflictBg,
                ChunkType.OursOnly => side == "ours" ? AddedBg : side == "theirs" ? SameBg : DeletedBg,
                ChunkType.TheirsOnly => side == "theirs" ? AddedBg : side == "ours" ? SameBg : DeletedBg,
                ChunkType.BothChanged => AddedBg,
                _ => SameBg
            };

            // Chunk header for conflicts
            if (chunk.Type == ChunkType.Conflict && side != "base")
            {
                // Only conflict chunks get a header, and only on ours and theirs, since base
                // cannot be accepted.
                var headerBar = new DockPanel { Background = new SolidColorBrush(Color.FromArgb(50, 255, 152, 0)) };
                var acceptBtn = new System.Windows.Controls.Button
                {
                    Content = side == "ours" ? "✓ Accept This" : "✓ Accept This",
                    FontSize = 9, Padding = new Thickness(6, 1, 6, 1), Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0), Foreground = side == "ours" ? (Brush)FindResource("Green") : (Brush)FindResource("Blue"),
                    Cursor = System.Windows.Input.Cursors.Hand, Tag = (_chunks.IndexOf(chunk), side),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                };
                acceptBtn.Click += AcceptChunk_Click;
                DockPanel.SetDock(acceptBtn, Dock.Right);
                headerBar.Children.Add(acceptBtn);
                headerBar.Children.Add(new TextBlock
                {
                    Text = "◆ Conflict block — lines differ",
                    FontSize = 8, Foreground = (Brush)FindResource("Orange"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                });
                panel.Children.Add(headerBar);
            }

            foreach (var line in chunkLines)
            {
                lineNum++;
                var rowPanel = new DockPanel { Background = bg };
                var numText = new TextBlock
                {
                    Text = lineNum.ToString().PadLeft(4),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(85, 83, 106)),
                    MinWidth = 36,
                    Padding = new Thickness(4, 1, 6, 1),
                    Background = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
                };
                DockPanel.SetDock(numText, Dock.Left);
                rowPanel.Children.Add(numText);
                rowPanel.Children.Add(new TextBlock
                {
                    Text = line,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10,
                    Foreground = (Brush)FindResource("TextPrimary"),
                    Padding = new Thickness(4, 1, 4, 1),
                });
                panel.Children.Add(rowPanel);
            }

            // If chunk is empty from this side, show empty gap
            if (chunkLines.Length == 0 && chunk.Type != ChunkType.Same)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "  (no changes on this side)",
                    FontFamily = new FontFamily("Consolas"), FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(85, 83, 106)),
                    FontStyle = FontStyles.Italic,
                    Padding = new Thickness(40, 2, 4, 2),
                    Background = DeletedBg,
                });
            }
        }
    }

    // Build result from chunks (accepting resolved chunks)
    private void BuildResult()
    {
        // Rebuilds the whole result from `_chunks` on every call, so any manual edits in the
        // result box are replaced.
        var resultLines = new List<string>();
        foreach (var chunk in _chunks)
        {
            switch (chunk.Type)
            {
                case ChunkType.Same:
                    resultLines.AddRange(chunk.BaseLines);
                    break;
                case ChunkType.OursOnly:
                    resultLines.AddRange(chunk.OursLines);
                    break;
                case ChunkType.TheirsOnly:
                    resultLines.AddRange(chunk.TheirsLines);
                    break;
                // Both sides made the same change here, so ours and theirs are interchangeable.
                case ChunkType.BothChanged:
                    resultLines.AddRange(chunk.OursLines);
                    break;
                case ChunkType.Conflict:
                    if (chunk.Resolution != null)
                        resultLines.AddRange(chunk.Resolution);
                    else
                    {
                        // An unresolved block is written with conflict markers. Resolve_Click
                        // looks for this exact "<<<<<<< OURS" text to warn before saving.
                        resultLines.Add("<<<<<<< OURS (Current Branch)");
                        resultLines.AddRange(chunk.OursLines);
                        resultLines.Add("=======");
                        resultLines.AddRange(chunk.TheirsLines);
                        resultLines.Add(">>>>>>> THEIRS (Incoming)");
                    }
                    break;
            }
        }
        // SplitLines has turned every CRLF and CR into LF, so the lines are joined with the file's
        // own line ending again.
        txtResult.Text = string.Join(_newline, resultLines);
    }

    private void AcceptChunk_Click(object sender, RoutedEventArgs e)
    {
        // Accepts only a button whose Tag is the (index, side) tuple set in RenderPane; anything
        // else is ignored.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not (int chunkIndex, string side)) return;
        if (chunkIndex < 0 || chunkIndex >= _chunks.Count) return;
        var chunk = _chunks[chunkIndex];
        // Accepting again replaces the earlier choice for this block, and any other value than
        // "ours" takes theirs.
        chunk.Resolution = side == "ours" ? chunk.OursLines : chunk.TheirsLines;
        BuildResult();
        var unresolved = _chunks.Count(c => c.Type == ChunkType.Conflict && c.Resolution == null);
        txtConflictsLeft.Text = unresolved > 0 ? $"⚠ {unresolved} conflict block(s) to resolve" : "✓ All conflicts resolved — review and save";
        ToastService.Show("Accepted " + side + " for conflict block", ToastType.Info, 1500);
        UpdateChunkNav();
    }

    private void UseOurs_Click(object s, RoutedEventArgs e)
    {
        // Overwrites every conflict block, including ones already accepted one at a time.
        foreach (var chunk in _chunks.Where(c => c.Type == ChunkType.Conflict))
        {
            chunk.Resolution = chunk.OursLines;
        }
        BuildResult();
        txtConflictsLeft.Text = "✓ All conflicts resolved (ours) — review and save";
        ToastService.Show("Accepted all ours", ToastType.Info, 1500);
    }

    private void UseTheirs_Click(object s, RoutedEventArgs e)
    {
        foreach (var chunk in _chunks.Where(c => c.Type == ChunkType.Conflict))
        {
            chunk.Resolution = chunk.TheirsLines;
        }
        BuildResult();
        txtConflictsLeft.Text = "✓ All conflicts resolved (theirs) — review and save";
        ToastService.Show("Accepted all theirs", ToastType.Info, 1500);
    }

    // ── Chunk navigation ────────────────────
    private void PrevChunk_Click(object s, RoutedEventArgs e)
    {
        // Maps positions in the conflict list to chunk indices. Example: conflicts at chunks 1, 3
        // and 5 give [1, 3, 5], and position 0 scrolls to chunk 1.
        var conflictIndices = _chunks.Select((c, i) => (c, i)).Where(x => x.c.Type == ChunkType.Conflict).Select(x => x.i).ToList();
        if (conflictIndices.Count == 0) return;
        // Clamped at the first conflict, so pressing it there stays put.
        _currentChunkIndex = Math.Max(0, _currentChunkIndex - 1);
        if (_currentChunkIndex < conflictIndices.Count) ScrollToChunk(conflictIndices[_currentChunkIndex]);
        UpdateChunkNav();
    }

    private void NextChunk_Click(object s, RoutedEventArgs e)
    {
        var conflictIndices = _chunks.Select((c, i) => (c, i)).Where(x => x.c.Type == ChunkType.Conflict).Select(x => x.i).ToList();
        if (conflictIndices.Count == 0) return;
        // Clamped at the last conflict; from the initial -1 the first press goes to position 0.
        _currentChunkIndex = Math.Min(conflictIndices.Count - 1, _currentChunkIndex + 1);
        if (_currentChunkIndex < conflictIndices.Count) ScrollToChunk(conflictIndices[_currentChunkIndex]);
        UpdateChunkNav();
    }

    /// <summary>
    /// Estimates the block's position in pixels, not by measuring the drawn rows.
    /// </summary>
    private void ScrollToChunk(int chunkIndex)
    {
        // Sum lines before the chunk
        int lineOffset = 0;
        for (int i = 0; i < chunkIndex && i < _chunks.Count; i++)
            lineOffset += Math.Max(_chunks[i].OursLines.Length, 1);
        // Assumes 16 pixels per row, so 9 lines scroll to 144.
        double px = lineOffset * 16.0;
        // The same offset goes to all three panes, which keeps them together even where their row
        // counts differ.
        scrollOurs.ScrollToVerticalOffset(px);
        scrollBase.ScrollToVerticalOffset(px);
        scrollTheirs.ScrollToVerticalOffset(px);
    }

    private void UpdateChunkNav()
    {
        int conflictCount = _chunks.Count(c => c.Type == ChunkType.Conflict);
        if (conflictCount == 0) { txtChunkNav.Text = "No conflicts"; return; }
        // Shows at least 1 even before any block has been visited, when the index is still -1.
        txtChunkNav.Text = $"{Math.Max(1, _currentChunkIndex + 1)} / {conflictCount}";
    }

    // Scroll sync: all panes scroll together
    private void SyncScroll_Source(object sender, ScrollChangedEventArgs e)
    {
        // Setting offsets on the other viewers raises their own scroll events; the flag makes
        // those calls return at once.
        if (_syncingScroll) return;
        _syncingScroll = true;
        var source = sender as ScrollViewer;
        // Sync all scrollviewers to the same vertical offset
        if (sender as ScrollViewer != scrollOurs) scrollOurs.ScrollToVerticalOffset(e.VerticalOffset);
        if (source != scrollBase) scrollBase.ScrollToVerticalOffset(e.VerticalOffset);
        if (source != scrollTheirs) scrollTheirs.ScrollToVerticalOffset(e.VerticalOffset);
        _syncingScroll = false;
    }

    private void Resolve_Click(object s, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Unresolved blocks are allowed through only after the user confirms.
        if (txtResult.Text.Contains("<<<<<<< OURS") && !Controls.ThemedDialog.Confirm("Result still contains conflict markers (<<<<<<). Save anyway?", "Unresolved Conflicts", "warning"))
            return;
        try
        {
            // The file is dropped from the list only after the service call returns, so a failed
            // write keeps it listed.
            _git.ResolveConflict(_current.Path, txtResult.Text);
            _conflicts.Remove(_current);
            LogService.UserAction("Resolve conflict", _current.Path);
            GamificationService.RecordConflictResolved(_settings);
            // Rebuilding the list selects the next remaining file, which loads its merge view.
            LoadConflictList();
            if (_conflicts.Count == 0)
            {
                // Replaces the count message that LoadConflictList just wrote.
                txtConflictStatus.Text = "All conflicts resolved! You can now commit.";
                ToastService.Show("All conflicts resolved ✓", ToastType.Success);
                Controls.ThemedDialog.Alert("All conflicts resolved! Close this window and commit.", "Resolved", "info");
            }
            else ToastService.Show($"Resolved — {_conflicts.Count} remaining", ToastType.Success, 2000);
        }
        catch (Exception ex) { Controls.ThemedDialog.Alert(ex.Message, "Error", "danger"); LogService.Error(ex, "Merge"); }
    }

    private void ExtDiff_Click(object s, RoutedEventArgs e)
    {
        if (_current == null) return;
        var repoPath = _git.RepoPath;
        if (repoPath == null) return;
        string filePath = Path.Combine(repoPath, _current.Path);
        // Tried in order by command name, each given the same "--diff" argument; the first one
        // that starts ends the method. The diff tool chosen in Settings comes first.
        string[] tools = { "code", "meld", "kdiff3", "p4merge", "winmerge", "bc" };
        var chosen = AppSettings.Load().ExternalDiffTool;
        if (!string.IsNullOrWhiteSpace(chosen)) tools = tools.Prepend(chosen.Trim()).ToArray();
        foreach (var tool in tools)
        {
            try { Process.Start(new System.Diagnostics.ProcessStartInfo(tool, $"--diff \"{filePath}\"") { UseShellExecute = true }); return; }
            catch { continue; }
        }
        // Fallback: open with default app
        try { Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true }); }
        catch { ToastService.Show("No diff tool found", ToastType.Warning); }
    }

    private void Abort_Click(object s, RoutedEventArgs e)
    {
        if (!Controls.ThemedDialog.Confirm("Abort the merge? All conflict resolutions will be lost.", "Abort", "question"))
            return;

        try
        {
            // Aborting is done as a hard reset to HEAD through the git service, after the confirm
            // above.
            _git.ResetHard("HEAD");
            LogService.UserAction("Abort merge", "");
            Close();
        }
        catch (Exception ex) { Controls.ThemedDialog.Alert(ex.Message, "Info", "info"); }
    }

    /// <summary>
    /// Null or empty text gives an empty array, so a side with no content contributes no lines to
    /// any chunk.
    /// </summary>
    private static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        // Line endings are unified first, so the same text with CRLF and LF endings compares equal
        // line by line. A trailing newline leaves a final empty element: "a\r\nb\n" gives ["a",
        // "b", ""].
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
    }
}
