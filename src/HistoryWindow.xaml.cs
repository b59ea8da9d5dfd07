/*
 * Shows audit history from a central service: entries for one day, a week, a month or a rolling 7
 * or 30 days, or every entry for one product code, summarized as totals, per-operator statistics
 * and a detail grid. LoadPeriodAsync and SearchAsync fetch through AuditService on a worker thread
 * and pass the list to ShowEntries. A shared request counter makes sure only the newest query's
 * result is painted. Sync pushes pending local records, then reruns whichever query the search box
 * implies.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelviVo.Models;
using TelviVo.Services;

namespace TelviVo
{
    public partial class HistoryWindow : Window
    {
        private readonly AppConfig _config;
        /// <summary>
        /// Each query takes the next number. Its result is shown only if the counter still holds
        /// that number, so a slow earlier reply cannot overwrite a newer one.
        /// </summary>
        private int _requestId;

        public HistoryWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;
            SourceCaption.Text = string.IsNullOrWhiteSpace(config.AuditApiUrl)
                ? "Historial web sin configurar"
                : "Historial web: " + config.AuditApiUrl;
            // Setting the date and period here may raise their change handlers, but those return
            // until IsLoaded is true. The first query runs from the Loaded handler.
            DayPicker.SelectedDate = DateTime.Today;
            CodeSearchBox.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter) await SearchAsync();
            };
            PeriodPicker.SelectedIndex = 0;
            Loaded += async (_, _) => await LoadPeriodAsync();
        }

        /// <summary>
        /// Groups entries by the operator and computer pair. Replacements are counted only among
        /// uploads, and distinct codes ignore case: uploads of "a1", "A1" and "b2" give Uploaded 3
        /// and DistinctCodes 2. Rows are sorted by uploads descending, then by operator name.
        /// </summary>
        private static List<UserDailyStat> BuildStats(IEnumerable<AuditEntry> entries)
        {
            return entries.GroupBy(x => new { x.OperatorName, x.ComputerName })
                .Select(g => new UserDailyStat
                {
                    OperatorName = g.Key.OperatorName,
                    ComputerName = g.Key.ComputerName,
                    Uploaded = g.Count(x => x.Action == "Subida"),
                    Organized = g.Count(x => x.Action == "Organización"),
                    Replaced = g.Count(x => x.Action == "Subida" && x.Change == "Reemplazo"),
                    DistinctCodes = g.Where(x => x.Action == "Subida")
                        .Select(x => x.ProductCode)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count()
                })
                .OrderByDescending(x => x.Uploaded)
                .ThenBy(x => x.OperatorName)
                .ToList();
        }

        /// <summary>
        /// Header totals use the same rules as BuildStats over the whole list. The latest upload is
        /// picked by Timestamp, and an empty list shows zeros and the no-uploads message.
        /// </summary>
        private void ShowEntries(List<AuditEntry> entries, string title)
        {
            var uploads = entries.Where(x => x.Action == "Subida").ToList();
            UploadCountText.Text = uploads.Count.ToString();
            CodeCountText.Text = uploads.Select(x => x.ProductCode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count().ToString();
            ReplacedCountText.Text = uploads.Count(x => x.Change == "Reemplazo").ToString();
            OrganizedCountText.Text = entries.Count(x => x.Action == "Organización").ToString();

            UserStatsGrid.ItemsSource = BuildStats(entries);
            RecordsGrid.ItemsSource = entries;
            RecordsTitle.Text = title;
            RecordsCount.Text = $"{entries.Count} registros";
            var latest = uploads.OrderByDescending(x => x.Timestamp).FirstOrDefault();
            LatestPublisherText.Text = latest == null
                ? "Última publicación: no hay subidas en esta selección."
                : $"Última publicación: {latest.ProductCode} · {latest.OperatorName} · {latest.ComputerName} · {latest.TimestampText} ({latest.Change})";
            FooterText.Text =
                "Se cuentan las fotografías efectivamente subidas y reemplazadas. Los códigos se cuentan sin repetir. " +
                "Los registros pendientes aparecen cuando se sincronizan con el hosting. Las retiradas históricas siguen " +
                "visibles en el detalle.";
        }

        /// <summary>
        /// End is exclusive, meaning the start of the next day or month. Week and month use the
        /// chosen day, while Last7 and Last30 ignore it and count back from today: Last7 covers
        /// today minus 6 days through today, seven days in all. Any other option means the chosen
        /// day.
        /// </summary>
        private static (DateTime Start, DateTime End, string Title) GetPeriod(DateTime chosen, string? option)
        {
            var day = chosen.Date;
            var today = DateTime.Today;
            return option switch
            {
                "Week" => GetWeek(day),
                "Month" => (new DateTime(day.Year, day.Month, 1),
                            new DateTime(day.Year, day.Month, 1).AddMonths(1),
                            "Mes de " + day.ToString("MMMM yyyy", new CultureInfo("es-PY"))),
                "Last7" => (today.AddDays(-6), today.AddDays(1), "Últimos 7 días (" + today.AddDays(-6).ToString("dd/MM") + "–" + today.ToString("dd/MM/yyyy") + ")"),
                "Last30" => (today.AddDays(-29), today.AddDays(1), "Últimos 30 días (" + today.AddDays(-29).ToString("dd/MM") + "–" + today.ToString("dd/MM/yyyy") + ")"),
                _ => (day, day.AddDays(1), "Actividad del " + day.ToString("dd/MM/yyyy"))
            };
        }

        private static (DateTime Start, DateTime End, string Title) GetWeek(DateTime day)
        {
            // DayOfWeek numbers Sunday as 0, so adding 6 modulo 7 makes Monday 0 and Sunday 6. For
            // a Wednesday (3) this gives 2, which steps back to Monday.
            int daysFromMonday = ((int)day.DayOfWeek + 6) % 7;
            var start = day.AddDays(-daysFromMonday);
            return (start, start.AddDays(7), $"Semana del {start:dd/MM/yyyy} al {start.AddDays(6):dd/MM/yyyy}");
        }

        private async Task LoadPeriodAsync()
        {
            var request = Interlocked.Increment(ref _requestId);
            var chosen = DayPicker.SelectedDate ?? DateTime.Today;
            // A selection without a Tag falls back to a single day.
            var option = (PeriodPicker.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Day";
            var period = GetPeriod(chosen, option);
            RecordsTitle.Text = $"Consultando {period.Title.ToLowerInvariant()}...";
            FooterText.Text = "Consultando el historial centralizado. Los períodos con muchas fotografías pueden tardar unos segundos.";
            try
            {
                // A single day is read with ReadDay from its start alone. Other periods use
                // ReadRange with the exclusive end.
                var loaded = await Task.Run(() => option == "Day"
                    ? AuditService.ReadDay(_config, period.Start)
                    : AuditService.ReadRange(_config, period.Start, period.End));
                // A newer query started while this one awaited, so this result is dropped.
                if (request != _requestId) return;
                ShowEntries(loaded, period.Title);
            }
            catch (Exception ex)
            {
                if (request != _requestId) return;
                // Clears every counter and grid, then replaces the footer text that ShowEntries
                // just wrote with the error.
                ShowEntries(new List<AuditEntry>(), "Consulta no disponible");
                FooterText.Text = "No fue posible consultar el período completo: " + ex.Message +
                    " (El servidor debe tener la API PHP v1.1.0 para consultar semanas y meses.)";
            }
        }

        private async Task SearchAsync()
        {
            var code = CodeSearchBox.Text.Trim();
            // An empty box returns to the period view instead of searching.
            if (code.Length == 0)
            {
                await LoadPeriodAsync();
                return;
            }
            // Taking a new number discards any period load still in flight.
            var request = Interlocked.Increment(ref _requestId);
            RecordsTitle.Text = "Buscando código en todo el historial...";
            try
            {
                var loaded = await Task.Run(() => AuditService.SearchCode(_config, code));
                if (request != _requestId) return;
                ShowEntries(loaded, "Historial del código: " + code + " (todas las fechas)");
            }
            catch (Exception ex)
            {
                if (request != _requestId) return;
                ShowEntries(new List<AuditEntry>(), "Búsqueda no disponible");
                FooterText.Text = "No se pudo consultar el historial: " + ex.Message;
            }
        }

        private async void DayPicker_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes raised while the window is still being built.
            if (!IsLoaded) return;
            await LoadPeriodAsync();
        }

        private async void PeriodPicker_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            await LoadPeriodAsync();
        }

        private async void Day_Click(object sender, RoutedEventArgs e)
        {
            await LoadPeriodAsync();
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            await SearchAsync();
        }

        private async void Sync_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sent and pending counts come from SyncPending. LastSyncError is read
                // afterward to add any failure detail.
                var (sent, pending) = await Task.Run(() => AuditService.SyncPending(_config));
                var detail = AuditService.LastSyncError;
                MessageBox.Show(this,
                    $"Registros enviados: {sent}\nPendientes en esta PC: {pending}" +
                    (string.IsNullOrWhiteSpace(detail) ? "" : "\n\nMOTIVO DEL ERROR:\n" + detail),
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Information);
                // Refreshes whichever view the search box currently implies.
                if (CodeSearchBox.Text.Trim().Length > 0) await SearchAsync();
                else await LoadPeriodAsync();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, "No se pudieron sincronizar los registros pendientes: " + ex.Message,
                    "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
