/*
 * One commit row of the search window: short SHA, subject, author and age on a single line,
 * highlighted with the Surface2 brush while IsSelected is set (the search sets it on hover).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NeuroGit.Models;

namespace NeuroGit.Views;

public class ItemsBorder : Border
{
    public ItemsBorder(CommitModel c)
    {
        Padding = new Thickness(6, 3, 6, 3);
        CornerRadius = new CornerRadius(3);
        var row = new DockPanel();
        TextBlock Part(string text, string brush, double size, Dock? dock = null)
        {
            var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            if (dock != null) DockPanel.SetDock(t, dock.Value);
            row.Children.Add(t);
            return t;
        }
        Part(c.ShortSha, "Accent", 10, Dock.Left).FontFamily = new FontFamily("Consolas");
        Part(c.RelativeDate, "TextDim", 9, Dock.Right);
        Part(c.AuthorName, "TextSecondary", 9, Dock.Right);
        Part(c.MessageShort, "TextPrimary", 11).FontWeight = FontWeights.SemiBold;
        Child = row;
        Background = Brushes.Transparent;
    }

    public bool IsSelected
    {
        set { if (value) SetResourceReference(BackgroundProperty, "Surface2"); else Background = Brushes.Transparent; }
    }
}
