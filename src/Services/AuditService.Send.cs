using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TelviVo.Models;

namespace TelviVo.Services;

public static partial class AuditService
{
    /// <summary>
    /// Posts one batch. 400 or 422 means the server refused the content (InvalidBatch, with its
    /// text); any other answer or a transport error is tried again, up to MaxAttempts times.
    /// </summary>
    private static (SendStatus Status, string Message) SendEntries(Uri url, string key, AuditEntry[] entries)
    {
        var body = JsonSerializer.Serialize(new { entries }, JsonOptions);
        var message = "";
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                using var request = Request(HttpMethod.Post, url, key, "action=insert");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = Client.Send(request);
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode) return (SendStatus.Accepted, "");
                if ((int)response.StatusCode is 400 or 422) return (SendStatus.InvalidBatch, text);
                message = $"HTTP {(int)response.StatusCode}: {text}";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                message = ex.Message;
            }
        }
        return (SendStatus.Failed, message);
    }

    /// <summary>
    /// Throws unless the local queue can be opened for appending, so nothing moves that could not
    /// be recorded.
    /// </summary>
    public static void CheckLocalRecordWritable()
    {
        lock (PendingLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingFile)!);
            using var stream = new FileStream(PendingFile, FileMode.Append, FileAccess.Write, FileShare.Read);
        }
    }
}
