/*
 * Dialog that edits a shared AppConfig. The constructor fills the controls from it. Save_Click
 * validates, writes the fields back into that same object, persists it and applies the theme,
 * while Cancel_Click closes without touching it. TestApi_Click checks the typed URL and key
 * against the API without saving them.
 */
using System;
using System.Windows;
using TelviVo.Models;
using TelviVo.Services;
using System.Threading.Tasks;

namespace TelviVo
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The caller's object, changed in place on save, so the caller sees the new values as soon
        /// as the dialog returns true.
        /// </summary>
        private readonly AppConfig _config;
        private async void TestApi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A throwaway config holding only the unsaved URL and key; the key is protected so
                // it goes through the same Credentials path as a saved one.
                var probe = new AppConfig
                {
                    AuditApiUrl = ApiUrlBox.Text.Trim(),
                    AuditApiKeyProtected = SecretService.Protect(ApiKeyBox.Password.Trim())
                };
                // TestConnection blocks on the network, so it runs on a worker thread and the
                // window stays responsive; any exception comes back to this handler and is shown.
                var client = await Task.Run(() => AuditService.TestConnection(probe));
                MessageBox.Show(this, "Conexión correcta con el hosting. Equipo autorizado: " + client,
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo conectar al historial: " + ex.Message,
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public SettingsWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;
            OperatorNameBox.Text = config.OperatorName;
            ApiUrlBox.Text = config.AuditApiUrl;
            // A key that cannot be decrypted under this Windows account shows as empty, so saving
            // the dialog replaces it.
            try { ApiKeyBox.Password = SecretService.Unprotect(config.AuditApiKeyProtected); }
            catch { ApiKeyBox.Password = ""; }
            MachineNameText.Text        = Environment.MachineName;

            // Selects the item whose text matches the configured theme exactly; if none matches,
            // the selection is left as it was.
            foreach (System.Windows.Controls.ComboBoxItem item in ThemeCombo.Items)
                if (string.Equals(item.Content?.ToString(), config.Theme, StringComparison.Ordinal))
                { ThemeCombo.SelectedItem = item; break; }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var operatorName = OperatorNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(operatorName))
            {
                MessageBox.Show(this, "Ingresá un nombre para identificar quién realizó los trabajos.",
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var apiUrl = ApiUrlBox.Text.Trim();
            // An empty URL is accepted and turns off the web history, because IsConfigured then
            // returns false; a non-empty one must pass the same HTTPS and no-user-info rule that
            // Credentials applies.
            if (apiUrl.Length > 0 &&
                (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var u) ||
                 u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0))
            {
                MessageBox.Show(this, "La URL del historial debe ser HTTPS (https://...).",
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Protection runs before any other field is assigned, so on failure _config keeps its
            // old URL, key, operator and theme.
            try { _config.AuditApiKeyProtected = SecretService.Protect(ApiKeyBox.Password.Trim()); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo proteger la clave con Windows: " + ex.Message,
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _config.AuditApiUrl = apiUrl;
            _config.OperatorName = operatorName;
            // Falls back to Claro when nothing is selected.
            _config.Theme        = (ThemeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Claro";
            ConfigService.Save(_config);
            ThemeService.Apply(_config.Theme);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)  => DialogResult = false;
    }
}
