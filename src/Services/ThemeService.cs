using System.Windows;
using System.Windows.Media;

namespace TelviVo.Services;

/// <summary>
/// Puts the theme's brushes under the SystemColors keys that WPF's default styles read, in the
/// application's resources, so every open window and every later dialog follows.
/// </summary>
public static class ThemeService
{
    public static void Apply(string name)
    {
        var (window, text, control, controlText) = name switch
        {
            "Oscuro" => ("#1E1E1E", "#F0F0F0", "#2D2D30", "#F0F0F0"),
            "Femenino" => ("#FFF5F8", "#4A2040", "#F8D7E3", "#4A2040"),
            _ => ("#FFFFFF", "#000000", "#F0F0F0", "#000000")
        };
        var resources = Application.Current.Resources;
        resources[SystemColors.WindowBrushKey] = Brush(window);
        resources[SystemColors.WindowTextBrushKey] = Brush(text);
        resources[SystemColors.ControlBrushKey] = Brush(control);
        resources[SystemColors.ControlTextBrushKey] = Brush(controlText);
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
