/*
 * Shows a modal summary of a pending removal and enables approval only when the typed text, after
 * trimming, matches the code exactly and case-sensitively. Cancel sets DialogResult false, and
 * Approve sets it true only while the button is enabled.
 */
using System.Windows;

namespace TelviVo;

public partial class ConfirmDeleteWindow : Window
{
    private readonly string _code;

    public ConfirmDeleteWindow(string code, int files, bool loose, bool folder)
    {
        InitializeComponent();
        _code = code;
        Description.Text = $"Código: {code}\nArchivos previstos: {files}\n" +
            $"Fotos sueltas: {(loose ? "SÍ" : "NO")}\n" +
            $"Carpeta completa: {(folder ? "SÍ" : "NO")}\n\n" +
            "Esta acción retirará los elementos de la ubicación activa del servidor.";
        CodePrompt.Text = "Para confirmar, escribí exactamente: " + code;
        Loaded += (_, _) =>
        {
            ConfirmBox.Focus();
        };
    }

    private void ConfirmBox_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The null check skips the update while ApproveButton is not yet assigned, as can happen
        // while InitializeComponent is still loading the XAML.
        if (ApproveButton is not null)
        {
            ApproveButton.IsEnabled = string.Equals(ConfirmBox.Text.Trim(), _code, StringComparison.Ordinal);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Approve_Click(object sender, RoutedEventArgs e)
    {
        if (ApproveButton.IsEnabled)
        {
            DialogResult = true;
        }
    }
}
