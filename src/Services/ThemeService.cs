/*
 * Fills the application's resources with one of three themes: MidnightEmber (the default), Dark
 * and Light. Every brush key the windows look up (DynamicResource, FindResource,
 * SetResourceReference) is a SolidColorBrush, and BtnAccent, BtnDanger and BtnSuccess are flat
 * Button styles in the theme's accent, red and green. Elements bound with DynamicResource follow
 * a change at once; code that copied a brush with FindResource picks it up on its next refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NeuroGit.Services;

public static class ThemeService
{
    private static readonly string[] Names = { "MidnightEmber", "Dark", "Light" };

    /// <summary>Key → colour per theme, in the order of Names.</summary>
    private static readonly Dictionary<string, string[]> Palette = new()
    {
        ["Bg"] = new[] { "#1a1a2e", "#1e1e2e", "#f5f5f5" },
        ["Surface"] = new[] { "#20203a", "#25253a", "#ffffff" },
        ["Surface2"] = new[] { "#29294a", "#2d2d45", "#ececf2" },
        ["Card"] = new[] { "#262644", "#2a2a40", "#fafafc" },
        ["Border"] = new[] { "#3a3a5e", "#3c3c55", "#d4d4de" },
        ["TextPrimary"] = new[] { "#e4e2ec", "#e0e0ea", "#1e1e28" },
        ["TextSecondary"] = new[] { "#a9a6bd", "#a0a0b8", "#4a4a5a" },
        ["TextDim"] = new[] { "#6e6b85", "#6c6c84", "#8a8a99" },
        ["Accent"] = new[] { "#ff6b35", "#00b4d8", "#6c63ff" },
        ["Green"] = new[] { "#06d6a0", "#2ecc71", "#1a9e5c" },
        ["Red"] = new[] { "#ef476f", "#e74c3c", "#d63a4e" },
        ["Orange"] = new[] { "#ff9f1c", "#f39c12", "#e07b00" },
        ["Yellow"] = new[] { "#ffbe0b", "#f1c40f", "#b58900" },
        ["Purple"] = new[] { "#b388ff", "#9b59b6", "#7e57c2" },
        ["Blue"] = new[] { "#4ea8de", "#3498db", "#1e6fd9" },
        ["Cyan"] = new[] { "#4cc9f0", "#1abc9c", "#0097a7" },
        ["RowHover"] = new[] { "#2d2d50", "#32324a", "#e6e6f0" },
        ["RowSelected"] = new[] { "#3d2a3a", "#1f3a4a", "#dcdaff" },
        ["ToolTipYellow"] = new[] { "#ffe08a", "#f9e79f", "#8a6d00" },
    };

    public static string Current { get; private set; } = Names[0];

    /// <summary>Applies a theme by name; an unknown name gives MidnightEmber.</summary>
    public static void Apply(string name)
    {
        var i = Math.Max(0, Array.IndexOf(Names, name));
        var res = Application.Current.Resources;
        foreach (var (key, colors) in Palette)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
            brush.Freeze();
            res[key] = brush;
        }
        res["BtnAccent"] = ButtonStyle((Brush)res["Accent"]);
        res["BtnDanger"] = ButtonStyle((Brush)res["Red"]);
        res["BtnSuccess"] = ButtonStyle((Brush)res["Green"]);
        Current = Names[i];
    }

    /// <summary>Steps to the next theme: MidnightEmber → Dark → Light → MidnightEmber.</summary>
    public static void Cycle() => Apply(Names[(Array.IndexOf(Names, Current) + 1) % Names.Length]);

    /// <summary>A flat button: the colour as background, white text, rounded corners, dimmed on hover.</summary>
    private static Style ButtonStyle(Brush background)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        style.Triggers.Add(hover);
        return style;
    }
}
