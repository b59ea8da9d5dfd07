using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelviVo.Services;

/// <summary>
/// Puts the theme's brushes under the SystemColors keys that WPF's default styles read, and implicit
/// styles for the controls whose system faces stay light (black text on those, the theme's colours on
/// the rest), in the application's resources, so every open window and every later dialog follows.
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
        var (windowBrush, textBrush) = (Brush(window), Brush(text));
        var resources = Application.Current.Resources;
        resources[SystemColors.WindowBrushKey] = windowBrush;
        resources[SystemColors.WindowTextBrushKey] = textBrush;
        resources[SystemColors.ControlBrushKey] = Brush(control);
        resources[SystemColors.ControlTextBrushKey] = Brush(controlText);
        resources[typeof(Button)] = Style(typeof(Button), Control.ForegroundProperty, Brushes.Black);
        resources[typeof(ComboBox)] = Style(typeof(ComboBox), Control.ForegroundProperty, Brushes.Black);
        resources[typeof(DataGridColumnHeader)] = Style(typeof(DataGridColumnHeader), Control.ForegroundProperty, Brushes.Black);
        resources[typeof(ComboBoxItem)] = Style(typeof(ComboBoxItem), Control.ForegroundProperty, textBrush);
        resources[typeof(ListBox)] = Style(typeof(ListBox), Control.BackgroundProperty, windowBrush);
        resources[typeof(DatePicker)] = Style(typeof(DatePicker), Control.ForegroundProperty, textBrush);
    }

    private static Style Style(Type type, DependencyProperty property, Brush value)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(property, value));
        style.Seal();
        return style;
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
