/*
 * Scans the repository's folder tree when the window loads and draws it as coloured boxes on a
 * canvas that the user pans by dragging. ScanDir builds a pruned DirNode tree four levels deep.
 * LayoutDir turns that tree into boxes and dashed Bezier connectors, passing a running x position
 * by reference so each subtree sits to the right of the one before it. BuildMap then sizes the
 * canvas to fit the boxes. The pan handlers share _dragStart and _dragging and move only the
 * translate transform, never the boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;

namespace NeuroGit.Views;

public partial class CodeMapWindow : Window
{
    private readonly string _repoPath;

    public CodeMapWindow(string repoPath)
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        _repoPath = repoPath;
        // Scanning waits for Loaded. Because BuildMap clears the canvas first, a repeated Loaded
        // redraws the map instead of adding duplicate boxes.
        Loaded += (_, _) => BuildMap();
    }

    private void BuildMap()
    {
        mapCanvas.Children.Clear();
        var root = ScanDir(_repoPath, 0, maxDepth: 3);
        if (root == null) return;

        double x = 30, y = 30;
        LayoutDir(root, ref x, ref y, 0);

        // Resize canvas
        double maxX = 0, maxY = 0;
        // Connector paths never get Canvas.Left, Top or Width, so their sums are NaN and both
        // comparisons fail, which means only the boxes set the extent.
        foreach (UIElement child in mapCanvas.Children)
        {
            double cx = Canvas.GetLeft(child) + (child is FrameworkElement fe ? fe.Width : 100);
            double cy = Canvas.GetTop(child) + (child is FrameworkElement fe2 ? fe2.Height : 50);
            if (cx > maxX) maxX = cx;
            if (cy > maxY) maxY = cy;
        }
        mapCanvas.Width  = Math.Max(maxX + 60, 800);
        mapCanvas.Height = Math.Max(maxY + 60, 600);
    }

    private record DirNode(string Name, string FullPath, List<DirNode> Dirs, List<string> Files, int Depth);

    private DirNode? ScanDir(string path, int depth, int maxDepth)
    {
        // With maxDepth 3, depths 0 through 3 are kept, so four levels are shown in all.
        if (depth > maxDepth) return null;
        var name = System.IO.Path.GetFileName(path);
        // A trailing separator, as in C:\repo\, yields an empty name, so the name is taken from
        // the directory part C:\repo instead, giving repo.
        if (string.IsNullOrEmpty(name)) name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path) ?? path);

        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".git", ".vs", ".vscode", "bin", "obj", "node_modules", ".idea",
            "packages", "TestResults", ".svn", "dist", "build", "__pycache__", ".next"
        };
        // The root is checked against this list too, so a repository folder named build produces
        // no map.
        if (skip.Contains(name)) return null;

        var dirs = new List<DirNode>();
        var files = new List<string>();
        // If listing fails, whatever was collected before the failure is kept, possibly nothing,
        // and the folder is pruned below if it ended up empty.
        try
        {
            foreach (var d in Directory.GetDirectories(path))
            {
                var node = ScanDir(d, depth + 1, maxDepth);
                if (node != null) dirs.Add(node);
            }
            foreach (var f in Directory.GetFiles(path))
            {
                var fn = System.IO.Path.GetFileName(f);
                if (!fn.StartsWith(".") && !fn.EndsWith(".user"))
                    files.Add(fn);
            }
        }
        catch { }

        // An empty result removes the folder, so a chain of folders holding only skipped or empty
        // children disappears entirely.
        if (dirs.Count == 0 && files.Count == 0) return null;
        // Only the first eight files are kept for display, while subfolders have no cap.
        return new DirNode(name, path, dirs, files.Take(8).ToList(), depth);
    }

    private static readonly Color[] FolderColors =
    [
        Color.FromRgb(232, 85, 160), Color.FromRgb(6, 214, 160), Color.FromRgb(0, 180, 216),
        Color.FromRgb(255, 190, 11), Color.FromRgb(155, 89, 182), Color.FromRgb(255, 107, 53),
        Color.FromRgb(69, 183, 209), Color.FromRgb(239, 71, 111),
    ];

    private void LayoutDir(DirNode dir, ref double x, ref double y, int colorIdx)
    {
        // The index wraps through the eight colours, so index 9 reuses colour 1.
        var color  = FolderColors[colorIdx % FolderColors.Length];
        var brush  = new SolidColorBrush(color);
        var dimBrush = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B));
        var borderBrush = new SolidColorBrush(Color.FromArgb(120, color.R, color.G, color.B));

        // Box dimensions
        int itemCount = dir.Files.Count + dir.Dirs.Count;
        // Width grows 30 px per item from a base of 100 and is clamped to 180–280. For example, 3
        // files and 1 subfolder give 220, and six or more items give 280.
        double w = Math.Max(180, Math.Min(280, itemCount * 30 + 100));
        // Height is a 32 px header plus 22 px per file row, plus 24 when subfolders exist. Eight
        // files with subfolders give 232, and the result is clamped to 60–300.
        double h = 32 + dir.Files.Count * 22 + (dir.Dirs.Count > 0 ? 24 : 0);
        h = Math.Max(60, Math.Min(h, 300));

        // ── Directory box ──
        var box = new Border
        {
            Width = w, Height = h,
            Background = dimBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        box.MouseEnter += (_, _) => { box.BorderBrush = brush; box.Background = new SolidColorBrush(Color.FromArgb(60, color.R, color.G, color.B)); };
        box.MouseLeave += (_, _) => { box.BorderBrush = borderBrush; box.Background = dimBrush; };
        // Marking the press as handled stops it bubbling up to the canvas, so clicking a box does
        // not start a pan.
        box.MouseLeftButtonDown += (_, e) => { e.Handled = true; };

        var content = new StackPanel();

        // Folder name header
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,0,0,4) };
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "▾ ", FontSize = 10, Foreground = System.Windows.Media.Brushes.White, Opacity = 0.6
        });
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = dir.Name + "/", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White
        });
        content.Children.Add(header);

        // Files
        foreach (var file in dir.Files)
        {
            var ext = GetFileColor(file);
            var fp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8,1,0,1) };
            fp.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(ext), Margin = new Thickness(0,0,6,0), VerticalAlignment = VerticalAlignment.Center });
            fp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = file, FontSize = 10.5,
                Foreground = System.Windows.Media.Brushes.White, Opacity = 0.85,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = w - 40
            });
            content.Children.Add(fp);
        }

        box.Child = content;
        Canvas.SetLeft(box, x);
        Canvas.SetTop(box, y);
        mapCanvas.Children.Add(box);

        // This is the horizontal centre of the box, where connectors start.
        double boxRight  = x + w / 2;
        double boxBottom = y + h;

        // ── Recurse into sub-directories ──
        double subX = x;
        // Children start 30 px below this box at its left edge. LayoutDir only reads y, so all
        // children of one folder share this row.
        double subY = y + h + 30;
        int subIdx = 0;

        foreach (var sub in dir.Dirs)
        {
            // Connector line from this box to sub-dir
            double fromSub = subX;
            double fromSubY = subY;

            // The recursive call advances subX past the child's whole subtree, which sets where
            // the next sibling goes.
            LayoutDir(sub, ref subX, ref subY, colorIdx + subIdx + 1);

            // Draw connector
            var conn = new Path
            {
                Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                StrokeThickness = 1.5,
                StrokeDashArray = [4, 3]
            };
            var pg = new PathGeometry();
            var fig = new PathFigure { StartPoint = new Point(boxRight, boxBottom) };
            // The connector ends 90 px right of the child's left edge, which is the centre of a
            // box at its minimum width.
            double sboxCenter = fromSub + 90;
            fig.Segments.Add(new BezierSegment(
                new Point(boxRight, boxBottom + 15),
                new Point(sboxCenter, fromSubY - 15),
                new Point(sboxCenter, fromSubY), true));
            pg.Figures.Add(fig);
            conn.Data = pg;
            mapCanvas.Children.Add(conn);

            subX += 20; // slight horizontal offset for siblings
            subIdx++;
        }

        // This returns the right edge of the whole subtree: the larger of this box's right side
        // plus 24 and where its children ended. A 220 px leaf at 30 returns 274, and the parent
        // adds 20, so the next sibling starts at 294.
        x = Math.Max(x + w + 24, subX);
    }

    private Color GetFileColor(string fileName)
    {
        // Lowercasing makes the match case-insensitive. A name without an extension gives an empty
        // string and falls through to grey.
        var ext = System.IO.Path.GetExtension(fileName).ToLower();
        return ext switch
        {
            ".cs"               => Color.FromRgb(6, 214, 160),
            ".xaml"             => Color.FromRgb(0, 180, 216),
            ".json" or ".yaml" or ".xml" or ".yml" => Color.FromRgb(255, 190, 11),
            ".js" or ".ts" or ".jsx" or ".tsx"     => Color.FromRgb(255, 190, 11),
            ".scss" or ".css"   => Color.FromRgb(232, 85, 160),
            ".html" or ".htm"   => Color.FromRgb(239, 71, 111),
            ".py"               => Color.FromRgb(69, 183, 209),
            ".md" or ".txt"     => Color.FromRgb(184, 184, 255),
            ".sln" or ".csproj" => Color.FromRgb(155, 89, 182),
            _                   => Color.FromRgb(136, 136, 153)
        };
    }

    private void TitleBar_Drag(object s, System.Windows.Input.MouseButtonEventArgs e) { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object s, System.Windows.Input.MouseButtonEventArgs e) => Close();

    // Pan
    private Point _dragStart;
    private bool _dragging;
    /// <summary>
    /// Positions are measured against the window, not the canvas, because the canvas moves during
    /// the pan. Capturing the mouse keeps move and release events arriving after the pointer leaves
    /// the canvas.
    /// </summary>
    private void Canvas_MouseDown(object s, System.Windows.Input.MouseButtonEventArgs e) { _dragStart = e.GetPosition(this); _dragging = true; mapCanvas.CaptureMouse(); }
    private void Canvas_MouseMove(object s, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(this);
        mapTranslate.X += p.X - _dragStart.X;
        mapTranslate.Y += p.Y - _dragStart.Y;
        // Resetting the start point on each move makes every delta incremental.
        _dragStart = p;
    }
    private void Canvas_MouseUp(object s, System.Windows.Input.MouseButtonEventArgs e) { _dragging = false; mapCanvas.ReleaseMouseCapture(); }
}
