/*
 * Keeps a local audit trail of file jobs and sends it to a web history API. Create builds an entry
 * from a finished job and the config, and Record appends it as one JSON line to a per-user pending
 * file. SyncPending later drains that file in batches and rewrites it with whatever was not
 * accepted. Every access to the pending file goes through PendingLock. TestConnection, ReadDay,
 * ReadRange and SearchCode all get the URL and decrypted key through Credentials, then build
 * bearer-authenticated GET requests with Request.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TelviVo.Models;

namespace TelviVo.Services;

public static partial class AuditService
{
    /// <summary>
    /// Entries per request during sync; with 23 valid entries the loop sends batches at offsets 0,
    /// 10 and 20.
    /// </summary>
    private const int SyncBatchSize = 10;
    private const int MaxAttempts = 3;
    /// <summary>
    /// Pause after each batch except the last, so the 23-entry example sleeps twice, after offsets
    /// 0 and 10.
    /// </summary>
    private const int DelayBetweenBatchesMs = 150;

    /// <summary>
    /// One JSON object per line under the user's local application data folder; entries accumulate
    /// here until a sync accepts them.
    /// </summary>
    internal static readonly string PendingFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelviVo", "registros_pendientes.jsonl");
    /// <summary>
    /// Serializes Record, CountPending and SyncPending, so an append cannot land between a sync's
    /// read of the file and its rewrite.
    /// </summary>
    private static readonly object PendingLock = new();
    /// <summary>
    /// Shared for writing and reading entries; case-insensitive matching lets property names in
    /// server responses differ in case from AuditEntry.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One client for all requests; a request that takes longer than 20 seconds fails with an
    /// exception.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Cleared at the start of each SyncPending and, when anything went wrong, set to
    /// newline-separated messages for display.
    /// </summary>
    public static string LastSyncError { get; private set; } = "";

    /// <summary>
    /// How SyncPending reacts to a send: Accepted counts the entries as sent, InvalidBatch triggers
    /// resending one entry at a time to isolate rejected ones, and Failed stops the sync and keeps
    /// everything not yet sent.
    /// </summary>
    private enum SendStatus
    {
        Accepted = 0,
        InvalidBatch = 1,
        Failed = 2
    }

    /// <summary>
    /// OperatorName falls back to the Windows user name when the configured one is blank. Bytes
    /// reads the length of the destination file, so that file must already exist or FileInfo.Length
    /// throws.
    /// </summary>
    public static AuditEntry Create(FileJob job, bool replaced, string action, AppConfig config) => new(){
        Timestamp = DateTimeOffset.Now,
        OperatorName = string.IsNullOrWhiteSpace(config.OperatorName) ? Environment.UserName : config.OperatorName.Trim(),
        WindowsUser = Environment.UserName,
        ComputerName = Environment.MachineName,
        Action = action,
        Change = replaced ? "Reemplazo" : "Nueva",
        ProductCode = AuditEntry.GetCode(job.SourceFile),
        FileName = Path.GetFileName(job.SourceFile),
        DestinationFile = job.DestinationFile,
        ServerRoot = config.DestinationPath,
        Bytes = new FileInfo(job.DestinationFile).Length
    };

    public static bool Record(AuditEntry entry)
    {
        lock (PendingLock)
        {
            // Creates the TelviVo folder on first use; AppendAllText creates the file itself.
            Directory.CreateDirectory(Path.GetDirectoryName(PendingFile)!);
            // Compact serialized JSON contains no raw newlines, so the appended newline keeps
            // exactly one entry per line.
            var line = JsonSerializer.Serialize(entry, JsonOptions) + "\n";
            // UTF-8 without a BOM, so no marker bytes end up in the middle of the file on later
            // appends.
            File.AppendAllText(PendingFile, line, new UTF8Encoding(false));
        }
        return false;
    }

    private static string[] PendingLines()
    {
        if (!File.Exists(PendingFile)) return Array.Empty<string>();
        // Blank lines are dropped, so they are neither counted as pending nor written back after a
        // sync.
        return File.ReadAllLines(PendingFile).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
    }

    public static int CountPending() { lock (PendingLock) return PendingLines().Length; }

    public static bool IsConfigured(AppConfig config) =>
        !string.IsNullOrWhiteSpace(config.AuditApiUrl) &&
        !string.IsNullOrWhiteSpace(config.AuditApiKeyProtected);

    /// <summary>
    /// Validates in order: presence, an absolute HTTPS URL without user info, then decryption of
    /// the stored key, which must give a non-blank value. Every failure surfaces as
    /// InvalidOperationException with a user-facing message, so callers can show ex.Message
    /// directly.
    /// </summary>
    private static (Uri Url, string Key) Credentials(AppConfig config)
    {
        if (!IsConfigured(config))
            throw new InvalidOperationException("Configurá la URL y la clave del historial web en Configuración.");
        if (!Uri.TryCreate(config.AuditApiUrl.Trim(), UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length > 0)
            throw new InvalidOperationException("La URL del historial debe ser HTTPS y no contener usuario ni contraseña.");
        string key;
        try { key = SecretService.Unprotect(config.AuditApiKeyProtected); }
        catch (Exception ex)
        { throw new InvalidOperationException("La clave guardada no se pudo abrir en esta cuenta de Windows. Volvé a configurarla.", ex); }
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Falta la clave del historial web.");
        return (url, key);
    }

    private static HttpRequestMessage Request(HttpMethod method, Uri baseUrl, string key, string actionAndArgs)
    {
        var separator = baseUrl.Query.Length > 0 ? "&" : "?";
        var requestUri = baseUrl + separator + actionAndArgs;
        return new HttpRequestMessage(method, new Uri(requestUri))
        {
            Headers = {
                Authorization = new AuthenticationHeaderValue("Bearer", key),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };
    }

    public static string TestConnection(AppConfig config)
    {
        var (url, key) = Credentials(config);
        using var request = Request(HttpMethod.Get, url, key, "action=ping");
        // Synchronous Send blocks the calling thread, which is why the settings window runs this
        // through Task.Run.
        using var response = Client.Send(request);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // Requires a JSON body with a boolean ok; a missing property makes GetProperty throw
        // KeyNotFoundException.
        if (!doc.RootElement.GetProperty("ok").GetBoolean())
            throw new IOException("La API no confirmó la conexión.");
        // Returns the client name the server reports, or "Equipo" when it is null.
        return doc.RootElement.GetProperty("client").GetString() ?? "Equipo";
    }

    // Returns (rows sent, rows still pending). Malformed JSONL lines are preserved
    // in the pending file for inspection.
    public static (int Sent, int Pending) SyncPending(AppConfig config)
    {
        lock (PendingLock)
        {
            LastSyncError = "";
            // The whole pending file is read at once; everything after this decides which of these
            // raw lines survive the rewrite.
            var lines = PendingLines().ToList();
            if (lines.Count == 0) return (0, 0);
            // Without configuration or readable credentials the file is left untouched and every
            // line is reported as pending.
            if (!IsConfigured(config)) {
                LastSyncError = "Esta PC no tiene configurada la API o la clave de acceso.";
                return (0, lines.Count);
            }
            Uri apiUrl; string key;
            try { (apiUrl, key) = Credentials(config); }
            catch (Exception ex) { LastSyncError = "No se pudo leer la configuración de acceso: " + ex.Message; return (0, lines.Count); }

            var sent = 0;
            var valid = new List<(string Raw, AuditEntry Entry)>();
            var malformed = new List<string>();
            // Lines that fail to parse, or that deserialize to null, go to malformed and are
            // written back ahead of any unsent valid lines.
            foreach (var raw in lines)
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<AuditEntry>(raw, JsonOptions);
                    if (entry is null) malformed.Add(raw);
                    else valid.Add((raw, entry));
                }
                catch (JsonException) { malformed.Add(raw); }
            }
            var remaining = new List<string>(malformed);
            var errors = new List<string>();
            var aborted = false;
            // aborted ends the loop after a Failed status; on that path all unsent valid lines
            // have already been copied into remaining.
            for (var offset = 0; offset < valid.Count && !aborted; offset += SyncBatchSize)
            {
                var batch = valid.Skip(offset).Take(SyncBatchSize).ToList();
                var status = SendEntries(apiUrl, key, batch.Select(x => x.Entry).ToArray());
                if (status.Status == SendStatus.Accepted) {
                    sent += batch.Count;
                } else if (status.Status == SendStatus.InvalidBatch) {
                    // A rejected batch is retried one entry at a time, so a single bad entry does
                    // not hold back the other nine.
                    for (var i = 0; i < batch.Count; i++) {
                        var item = batch[i];
                        var single = SendEntries(apiUrl, key, new[] { item.Entry });
                        if (single.Status == SendStatus.Accepted) {
                            sent++;
                        } else if (single.Status == SendStatus.InvalidBatch) {
                            remaining.Add(item.Raw);
                            // Only the first five rejections are described; later ones stay in the
                            // file without a message. offset + i + 1 is the 1-based position among
                            // valid entries, so offset 10 and i 3 give Registro 14.
                            if (errors.Count < 5)
                                errors.Add($"Registro {offset + i + 1} rechazado: {single.Message}");
                        } else {
                            // A failure during the one-by-one retry keeps the current entry, the
                            // rest of this batch and every later batch.
                            remaining.AddRange(batch.Skip(i).Select(x => x.Raw));
                            remaining.AddRange(valid.Skip(offset + batch.Count).Select(x => x.Raw));
                            errors.Add("Sincronización interrumpida: " + single.Message);
                            aborted = true;
                            break;
                        }
                    }
                } else {
                    // Keeps this batch and everything after it, since none of it was accepted.
                    remaining.AddRange(valid.Skip(offset).Select(x => x.Raw));
                    // Batch numbers are 1-based: offset 20 reports Lote 3.
                    errors.Add($"Lote {offset / SyncBatchSize + 1} falló: {status.Message}");
                    aborted = true;
                }
                if (!aborted && offset + SyncBatchSize < valid.Count)
                    Thread.Sleep(DelayBetweenBatchesMs);
            }
            if (malformed.Count > 0) errors.Add($"{malformed.Count} línea(s) ilegibles conservadas en pendientes.");
            if (errors.Count > 0) LastSyncError = string.Join("\n", errors);
            // The temporary file is moved over the original, so an interrupted write leaves the
            // previous pending file in place; when nothing remains the file is emptied, not
            // deleted.
            var tmp = PendingFile + ".tmp";
            File.WriteAllLines(tmp, remaining, new UTF8Encoding(false));
            File.Move(tmp, PendingFile, overwrite: true);
            return (sent, remaining.Count);
        }
    }

    private static List<AuditEntry> GetEntries(AppConfig config, string actionAndArgs)
    {
        var (url, key) = Credentials(config);
        using var request = Request(HttpMethod.Get, url, key, actionAndArgs);
        using var response = Client.Send(request);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // A truncated response is refused rather than returned, so results built from it are never
        // silently partial.
        if (doc.RootElement.TryGetProperty("truncated", out var truncated) && truncated.GetBoolean())
            throw new InvalidOperationException(
                "Hay más de 5000 resultados. Acotá la consulta; se evita mostrar estadísticas incompletas.");
        // A missing entries property throws; a JSON null yields an empty list.
        return doc.RootElement.GetProperty("entries").Deserialize<List<AuditEntry>>(JsonOptions) ?? new();
    }

    public static List<AuditEntry> ReadDay(AppConfig config, DateTime day) =>
        GetEntries(config, "action=day&date=" + Uri.EscapeDataString(day.ToString("yyyy-MM-dd")));

    public static List<AuditEntry> ReadRange(AppConfig config, DateTime fromInclusive, DateTime toExclusive)
    {
        // Compares dates only: 1 Jan to 1 Jan is rejected as zero days, 1 Jan to 2 Jan is one day,
        // and more than 366 days apart is rejected.
        if (fromInclusive.Date >= toExclusive.Date || (toExclusive.Date - fromInclusive.Date).TotalDays > 366)
            throw new ArgumentOutOfRangeException(nameof(toExclusive), "El período debe tener de 1 a 366 días.");

        var result = new List<AuditEntry>();
        var offset = 0;
        // The yyyy-MM-dd format drops any time of day; end is sent as the exclusive bound.
        var query = "&start=" + Uri.EscapeDataString(fromInclusive.ToString("yyyy-MM-dd")) +
                    "&end=" + Uri.EscapeDataString(toExclusive.ToString("yyyy-MM-dd"));

        while (true)
        {
            // Credentials are read again for each page, so a configuration error can surface on
            // any page.
            var (url, key) = Credentials(config);
            using var request = Request(HttpMethod.Get, url, key,
                $"action=range{query}&limit=500&offset={offset}");
            using var response = Client.Send(request);
            if (!response.IsSuccessStatusCode)
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // At most the first 250 characters of the response body go into the message.
                throw new IOException($"No se pudo consultar el período (HTTP {(int)response.StatusCode}): {(body.Length > 250 ? body[..250] : body)}");
            }
            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var page = doc.RootElement.GetProperty("entries").Deserialize<List<AuditEntry>>(JsonOptions) ?? new();
            // Checked before adding, so result never exceeds 100,000 rows; the whole call fails
            // instead of returning part of the period.
            if (result.Count + page.Count > 100_000)
                throw new InvalidOperationException("El período contiene más de 100.000 operaciones. Acotá las fechas para evitar estadísticas incompletas.");
            result.AddRange(page);
            if (!doc.RootElement.GetProperty("has_more").GetBoolean()) break;
            // Stops an endless loop when has_more stays true but no rows arrive.
            if (page.Count == 0) throw new IOException("La API informó más registros, pero devolvió una página vacía.");
            offset += page.Count;
        }
        return result;
    }

    public static List<AuditEntry> SearchCode(AppConfig config, string code) =>
        GetEntries(config, "action=search&code=" + Uri.EscapeDataString(code));
}
