// Stand-in for the studio's web history API on its hosting, which can't be had here: own code,
// written from the calls that TelviVo's AuditService makes. It keeps the entries it receives in
// memory, in arrival order. AUDIT_API_KEY is the one access key and AUDIT_API_CLIENT the name
// that ping returns; HTTPS and its certificate come from --urls and Kestrel's settings.
using System.Globalization;
using System.Text.Json;

var key = Environment.GetEnvironmentVariable("AUDIT_API_KEY");
if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Set AUDIT_API_KEY.");
var client = Environment.GetEnvironmentVariable("AUDIT_API_CLIENT") ?? "Equipo de prueba";
const int MaxRows = 5000;
string[] required = ["ProductCode", "FileName", "Action", "OperatorName"];
var entries = new List<(DateTimeOffset Timestamp, JsonElement Json)>();

var app = WebApplication.CreateBuilder(args).Build();

app.Map("/{**path}", async (HttpContext context) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + key)
        return Results.Json(new { ok = false, error = "Clave de acceso inválida." }, statusCode: 401);
    var query = context.Request.Query;
    var isGet = HttpMethods.IsGet(context.Request.Method);
    switch ((string?)query["action"])
    {
        case "ping" when isGet:
            return Results.Json(new { ok = true, client });
        case "insert" when HttpMethods.IsPost(context.Request.Method):
            JsonElement batch;
            try { batch = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement.GetProperty("entries"); }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            { return BadRequest("El cuerpo debe ser {\"entries\":[...]}."); }
            if (batch.ValueKind != JsonValueKind.Array) return BadRequest("entries debe ser una lista.");
            var accepted = new List<(DateTimeOffset, JsonElement)>();
            var index = 0;
            foreach (var entry in batch.EnumerateArray())
            {
                index++;
                var missing = required.FirstOrDefault(name => entry.ValueKind != JsonValueKind.Object ||
                    !entry.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(value.GetString()));
                if (missing is null && (!entry.TryGetProperty("Timestamp", out var stamp) || !stamp.TryGetDateTimeOffset(out _)))
                    missing = "Timestamp";
                if (missing is not null)
                    return Results.Json(new { ok = false, error = $"Registro {index}: falta {missing}." }, statusCode: 422);
                accepted.Add((entry.GetProperty("Timestamp").GetDateTimeOffset(), entry.Clone()));
            }
            lock (entries) entries.AddRange(accepted);
            return Results.Json(new { ok = true, inserted = accepted.Count });
        case "day" when isGet:
            if (!TryDate(query["date"], out var day)) return BadRequest("Fecha inválida.");
            return Limited(x => DateOnly.FromDateTime(x.Timestamp.Date) == day);
        case "range" when isGet:
            if (!TryDate(query["start"], out var start) || !TryDate(query["end"], out var end) ||
                !int.TryParse(query["limit"], out var limit) || !int.TryParse(query["offset"], out var offset) ||
                limit < 1 || offset < 0)
                return BadRequest("Parámetros de período inválidos.");
            List<JsonElement> found;
            lock (entries)
                found = entries.Where(x => DateOnly.FromDateTime(x.Timestamp.Date) >= start && DateOnly.FromDateTime(x.Timestamp.Date) < end)
                    .OrderBy(x => x.Timestamp).Select(x => x.Json).ToList();
            return Results.Json(new { entries = found.Skip(offset).Take(limit), has_more = offset + limit < found.Count });
        case "search" when isGet:
            var code = (string?)query["code"] ?? "";
            return Limited(x => string.Equals(x.Json.GetProperty("ProductCode").GetString(), code, StringComparison.OrdinalIgnoreCase));
        default:
            return BadRequest("Acción desconocida.");
    }
});

app.Run();

IResult BadRequest(string error) => Results.Json(new { ok = false, error }, statusCode: 400);

static bool TryDate(string? text, out DateOnly date) =>
    DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

// At most MaxRows entries, in arrival order, with truncated set when more matched.
IResult Limited(Func<(DateTimeOffset Timestamp, JsonElement Json), bool> match)
{
    List<JsonElement> found;
    lock (entries) found = entries.Where(match).Select(x => x.Json).ToList();
    return Results.Json(new { entries = found.Take(MaxRows), truncated = found.Count > MaxRows });
}
