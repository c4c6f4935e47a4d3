/*
 * Scans a repository folder into a tree of records, then draws that tree on the canvas as
 * positioned boxes joined by curves, and finally sizes the canvas to fit. ScanDir runs first and
 * drops listed folders, dotfiles and empty folders. LayoutDir then walks the tree depth-first and
 * passes an x coordinate by reference, so each subtree is placed to the right of the one before
 * it. Each folder's color comes from the fixed palette, using an index built from its parent's
 * index and its position among its siblings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NeuroGit.Views
{
    public partial class CodeMapPanel : UserControl
    {
        private readonly string _repoPath;
        /// <summary>
        /// Always indexed modulo its length, so any non-negative index wraps around the eight
        /// colors.
        /// </summary>
        private static readonly Color[] FolderColors =
        [
            Color.FromRgb(0xE8, 0x55, 0xA0),
            Color.FromRgb(0x06, 0xD6, 0xA0),
            Color.FromRgb(0x00, 0xB4, 0xD8),
            Color.FromRgb(0xFF, 0xBE, 0x0B),
            Color.FromRgb(0x9B, 0x59, 0xB6),
            Color.FromRgb(0xFF, 0x6B, 0x35),
            Color.FromRgb(0x45, 0xB7, 0xD1),
            Color.FromRgb(0xEF, 0x47, 0x6F),
        ];

        public CodeMapPanel(string repoPath)
        {
            InitializeComponent();
            _repoPath = repoPath;
            // Loaded can fire again when the control re-enters the visual tree, so BuildMap clears
            // the canvas before drawing.
            Loaded += (_, _) => BuildMap();
        }

        private void BuildMap()
        {
            mapCanvas.Children.Clear();
            // Depth 0 is the root and the limit is 3, so folders down to three levels below the
            // root are kept. The root is null when its own name is in the skip set or nothing
            // visible is found.
            var root = ScanDir(_repoPath, 0, 3);
            if (root == null) return;

            double startX = 30, startY = 30;
            LayoutDir(root, ref startX, ref startY, 0);

            // Compute total size
            double maxRight = 0, maxBottom = 0;
            // Connector paths have no Width, Height, Left or Top set, so their sums are NaN, which
            // fails both comparisons; only the boxes set the extent.
            foreach (UIElement child in mapCanvas.Children)
            {
                double x = Canvas.GetLeft(child);
                double right = x + ((child as FrameworkElement)?.Width ?? 100);
                double y = Canvas.GetTop(child);
                double bottom = y + ((child as FrameworkElement)?.Height ?? 50);
                if (right > maxRight) maxRight = right;
                if (bottom > maxBottom) maxBottom = bottom;
            }
            // Adds a 60-pixel margin beyond the furthest box and never shrinks below 800 by 600.
            mapCanvas.Width = Math.Max(maxRight + 60, 800);
            mapCanvas.Height = Math.Max(maxBottom + 60, 600);
        }

        /// <summary>
        /// Files is already cut to at most eight names, while Dirs is never capped.
        /// </summary>
        private record DirNode(string Name, string FullPath, List<DirNode> Dirs, List<string> Files, int Depth);

        private DirNode? ScanDir(string path, int depth, int maxDepth)
        {
            if (depth > maxDepth)
                return null;

            string name = Path.GetFileName(path);
            // A path ending in a separator has an empty file name, so the name is taken from the
            // directory part: "C:\repo\" gives "repo".
            if (string.IsNullOrEmpty(name))
                name = Path.GetFileName(Path.GetDirectoryName(path) ?? path);

            // Skip noise dirs
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".git", ".vs", ".vscode", "bin", "obj", "node_modules",
                ".idea", "packages", "TestResults", ".svn", "dist", "build",
                "__pycache__", ".next"
            };
            // The check is case-insensitive and also applies to the root.
            if (skip.Contains(name)) return null;

            var dirs = new List<DirNode>();
            var files = new List<string>();

            try
            {
                // Subfolders at depth 4 come back null, so a depth-3 folder that holds only
                // subfolders counts as empty and is dropped.
                foreach (var d in Directory.GetDirectories(path))
                {
                    var node = ScanDir(d, depth + 1, maxDepth);
                    if (node != null) dirs.Add(node);
                }
                foreach (var f in Directory.GetFiles(path))
                {
                    string fn = Path.GetFileName(f);
                    if (!fn.StartsWith(".") && !fn.EndsWith(".user"))
                        files.Add(fn);
                }
            }
            catch { /* skip inaccessible dirs */ }

            // Don't show empty leaf dirs
            if (dirs.Count == 0 && files.Count == 0) return null;

            // The emptiness test counts all files, and the cap of eight comes after it, taking the
            // first eight in the order they were listed.
            return new DirNode(name, path, dirs, files.Take(8).ToList(), depth);
        }

        /// <summary>
        /// Places this folder's box at (x, y) and its subfolders in a row 30 pixels below it. On
        /// return x is past the whole subtree: at least the box's right edge plus 24. The method
        /// never assigns y. Child i gets color index colorIdx + i + 1.
        /// </summary>
        private void LayoutDir(DirNode dir, ref double x, ref double y, int colorIdx)
        {
            Color color = FolderColors[colorIdx % FolderColors.Length];
            var dimBrush = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B));
            var borderBrush = new SolidColorBrush(Color.FromArgb(120, color.R, color.G, color.B));

            // Box width based on content
            double boxWidth = Math.Max(180, Math.Min(280, (dir.Files.Count + dir.Dirs.Count) * 30 + 100));
            // The width allows 30 pixels per entry plus 100, clamped to 180 to 280, and the height
            // allows 32 plus 22 per file plus 24 if there are subfolders, clamped to 60 to 300.
            // For 3 files and 1 subfolder that gives 220 by 122. Because of the eight-file cap,
            // the height never goes above 232.
            double boxHeight = Math.Max(60, Math.Min(300, 32 + dir.Files.Count * 22 + (dir.Dirs.Count > 0 ? 24 : 0)));

            // Folder box
            var box = new Border
            {
                Width = boxWidth,
                Height = boxHeight,
                Background = dimBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
            };

            var fullBrush = new SolidColorBrush(color);
            // Hovering brightens the border and fill, and leaving puts back the same dim brush
            // objects.
            box.MouseEnter += (_, _) => {
                box.BorderBrush = fullBrush;
                box.Background = new SolidColorBrush(Color.FromArgb(60, color.R, color.G, color.B));
            };
            box.MouseLeave += (_, _) => {
                box.BorderBrush = borderBrush;
                box.Background = dimBrush;
            };

            var panel = new StackPanel();

            // Folder header
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            header.Children.Add(new TextBlock
            {
                Text = "▾ ",
                FontSize = 10, Foreground = Brushes.White, Opacity = 0.6
            });
            header.Children.Add(new TextBlock
            {
                Text = dir.Name + "/",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White
            });
            panel.Children.Add(header);

            // Files
            foreach (var f in dir.Files)
            {
                Color fileColor = GetFileColor(f);
                var fileRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 1, 0, 1) };
                fileRow.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 6, Height = 6, Fill = new SolidColorBrush(fileColor),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                fileRow.Children.Add(new TextBlock
                {
                    Text = f, FontSize = 10.5, Foreground = Brushes.White, Opacity = 0.85,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = boxWidth - 40
                });
                panel.Children.Add(fileRow);
            }

            box.Child = panel;
            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, y);
            mapCanvas.Children.Add(box);

            double boxCenterX = x + boxWidth / 2;
            double boxBottomY = y + boxHeight;
            double nextX = x;
            double childY = boxBottomY + 30;

            // Layout children
            int childIdx = 0;
            foreach (var child in dir.Dirs)
            {
                // The child's top-left corner is saved first because the recursive call moves
                // nextX past the child's subtree.
                double childStartX = nextX, childStartY = childY;
                LayoutDir(child, ref nextX, ref childY, colorIdx + childIdx + 1);

                // Connector line
                var line = new System.Windows.Shapes.Path
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                    StrokeThickness = 1.5,
                    StrokeDashArray = [4, 3],
                    Data = new PathGeometry([
                            new PathFigure(new Point(boxCenterX, boxBottomY), [
                                new BezierSegment(
                                    new Point(boxCenterX, boxBottomY + 15),
                                    new Point(childStartX + 90, childStartY - 15),
                                    new Point(childStartX + 90, childStartY),
                                    true)
                            ], false)
                        ])
                };
                // The connectors are added after the boxes they join, so they are drawn on top of
                // them.
                mapCanvas.Children.Add(line);

                // Together with the 24 pixels the child adds itself, neighboring sibling boxes are
                // at least 44 pixels apart.
                nextX += 20;
                childIdx++;
            }

            // Push right edge to at least just after this dir
            x = Math.Max(x + boxWidth + 24, nextX);
        }

        private static Color GetFileColor(string fileName)
        {
            // Lowercasing makes the match case-insensitive. Names with no extension give an empty
            // string and fall through to the gray default.
            var ext = Path.GetExtension(fileName).ToLower();
            return ext switch
            {
                ".cs" => Color.FromRgb(0x06, 0xD6, 0xA0),
                ".xaml" => Color.FromRgb(0x00, 0xB4, 0xD8),
                ".json" or ".yaml" or ".xml" or ".yml" => Color.FromRgb(0xFF, 0xBE, 0x0B),
                ".js" or ".ts" or ".jsx" or ".tsx" => Color.FromRgb(0xFF, 0xBE, 0x0B),
                ".scss" or ".css" => Color.FromRgb(0xE8, 0x55, 0xA0),
                ".html" or ".htm" => Color.FromRgb(0xEF, 0x47, 0x6F),
                ".py" => Color.FromRgb(0x45, 0xB7, 0xD1),
                ".md" or ".txt" => Color.FromRgb(0xB8, 0xB8, 0xFF),
                ".sln" or ".csproj" => Color.FromRgb(0x9B, 0x59, 0xB6),
                _ => Color.FromRgb(0x88, 0x88, 0x99),
            };
        }
    }
}
