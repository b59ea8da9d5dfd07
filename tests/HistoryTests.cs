/*
 * Integration tests that drive AuditService against a live history API whose address and key come
 * from environment variables. Each test instance gets its own temp folder for fake photo files and
 * an AppConfig holding the protected key, and the constructor calls FileJobsTests.ClearPending so
 * the pending counts asserted below start from a known state. Entries are built with Create,
 * queued with Record, sent with SyncPending, then read back by day, by date range or by product
 * code; Post seeds the API directly when bulk data is needed.
 */
using System.Text;
using System.Text.Json;
using TelviVo.Models;
using TelviVo.Services;
using Xunit;

namespace TelviVo.Tests;

/// <summary>
/// Runs against the history API stand-in that tests/run.sh starts, through AUDIT_API_URL and
/// AUDIT_API_KEY.
/// </summary>
public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// An unset variable becomes an empty string rather than null, so the tests fail against the
    /// API instead of skipping.
    /// </summary>
    private static readonly string Url = Environment.GetEnvironmentVariable("AUDIT_API_URL") ?? "";
    private static readonly string Key = Environment.GetEnvironmentVariable("AUDIT_API_KEY") ?? "";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cafotos").FullName;
    private readonly AppConfig _config = Config(Key);

    public HistoryTests() => FileJobsTests.ClearPending();

    public void Dispose() => Directory.Delete(_root, true);

    private static AppConfig Config(string key, string? url = null) =>
        new() { OperatorName = "Ana", AuditApiUrl = url ?? Url, AuditApiKeyProtected = SecretService.Protect(key) };

    /// <summary>
    /// "T" plus eight uppercase hex characters from a new GUID, so filtering by the code isolates
    /// one test's entries on the shared API.
    /// </summary>
    private static string NewCode() => "T" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    private AuditEntry Uploaded(string code)
    {
        // The random suffix lets two uploads with the same code get distinct files, and the 4-byte
        // content "foto" is the Bytes value of 4 asserted later.
        var file = Path.Combine(_root, code + "-" + Guid.NewGuid().ToString("N")[..4] + ".jpg");
        File.WriteAllText(file, "foto");
        return AuditService.Create(new FileJob(file, file), false, "Subida", _config);
    }

    private static void Post(IEnumerable<AuditEntry> entries)
    {
        using var client = new HttpClient();
        // Bypasses AuditService by sending {"entries":[...]} to ?action=insert with the bearer
        // key, and a non-2xx status throws.
        using var request = new HttpRequestMessage(HttpMethod.Post, Url + "?action=insert")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { entries }), Encoding.UTF8, "application/json"),
            Headers = { Authorization = new("Bearer", Key) }
        };
        client.Send(request).EnsureSuccessStatusCode();
    }

    [Fact]
    public void ProbarConexion_ReturnsTheClientAndRefusesAWrongKeyOrHttp()
    {
        Assert.Equal(Environment.GetEnvironmentVariable("AUDIT_API_CLIENT"), AuditService.TestConnection(_config));
        Assert.Throws<HttpRequestException>(() => AuditService.TestConnection(Config("otra clave")));
        Assert.Throws<InvalidOperationException>(() =>
            AuditService.TestConnection(Config(Key, new UriBuilder(Url) { Scheme = "http" }.Uri.ToString())));
    }

    [Fact]
    public void Sincronizar_SendsTheRecordedEntriesAndReadDayFindsThem()
    {
        var code = NewCode();
        AuditService.Record(Uploaded(code));
        AuditService.Record(Uploaded(code));

        // The tuple is (sent, still pending); both recorded entries go out and the queue empties.
        Assert.Equal((2, 0), AuditService.SyncPending(_config));
        Assert.Equal(0, AuditService.CountPending());
        var day = AuditService.ReadDay(_config, DateTime.Today).Where(x => x.ProductCode == code).ToList();
        Assert.Equal(2, day.Count);
        Assert.All(day, x => Assert.Equal(("Subida", "Nueva", "Ana", 4L), (x.Action, x.Change, x.OperatorName, x.Bytes)));
    }

    [Fact]
    public void Sincronizar_KeepsRejectedAndMalformedLinesPendingAndSendsNothingUnconfigured()
    {
        var code = NewCode();
        var invalid = Uploaded(code);
        invalid.ProductCode = "";
        AuditService.Record(Uploaded(code));
        AuditService.Record(invalid);
        AuditService.Record(Uploaded(code));
        File.AppendAllText(AuditService.PendingFile, "{no es json\n");

        // An empty key sends nothing and keeps all four lines: three records plus the malformed
        // one.
        Assert.Equal((0, 4), AuditService.SyncPending(Config("")));
        Assert.NotEmpty(AuditService.LastSyncError);
        // The entry with an empty ProductCode (the second record) is rejected and stays queued
        // with the unparsable line, which is kept verbatim.
        Assert.Equal((2, 2), AuditService.SyncPending(_config));
        Assert.Contains("Registro 2 rechazado", AuditService.LastSyncError);
        Assert.Contains("{no es json", File.ReadAllLines(AuditService.PendingFile));
        Assert.Equal(2, AuditService.SearchCode(_config, code).Count);
    }

    [Fact]
    public void Historial_ReadsEveryPageOfAPeriodAndSearchesACodeOverAllDates()
    {
        var code = NewCode();
        // 520 entries, 13 minutes apart, span about 4.7 days inside February 2001.
        var start = new DateTimeOffset(2001, 2, 1, 9, 0, 0, TimeSpan.FromHours(-3));
        Post(Enumerable.Range(0, 520).Select(i =>
            new AuditEntry { Timestamp = start.AddMinutes(i * 13), ProductCode = code, FileName = $"{code}-{i}.jpg", Action = "Subida", OperatorName = "Ana" }));
        Post(Enumerable.Range(0, 5001).Select(i =>
            new AuditEntry { Timestamp = start.AddYears(1), ProductCode = "MUCHOS", FileName = "MUCHOS.jpg", Action = "Subida", OperatorName = "Ana" }));

        var period = AuditService.ReadRange(_config, new DateTime(2001, 2, 1), new DateTime(2001, 3, 1));
        Assert.Equal(520, period.Select(x => x.FileName).Distinct().Count());
        // The lowercased code still finds all 520 entries, so the search ignores case.
        Assert.Equal(520, AuditService.SearchCode(_config, code.ToLowerInvariant()).Count);
        Assert.Throws<InvalidOperationException>(() => AuditService.SearchCode(_config, "MUCHOS"));
        // A range whose start equals its end is refused, and so is a span of just over a year.
        Assert.Throws<ArgumentOutOfRangeException>(() => AuditService.ReadRange(_config, new DateTime(2001, 2, 1), new DateTime(2001, 2, 1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => AuditService.ReadRange(_config, new DateTime(2001, 1, 1), new DateTime(2002, 1, 3)));
    }
}
