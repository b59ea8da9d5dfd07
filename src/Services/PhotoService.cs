/*
 * Plans and carries out copies and moves of the images directly in a source folder, keyed by the
 * product code in each file name. Scan lists what the root holds, and BuildOrganizationPlan turns
 * each root image into a job aimed at its code's subfolder. FindConflicts then records the size,
 * time and SHA-256 of every destination that already exists. The caller sets ReplaceExisting on
 * each conflict, and ExecutePlan runs the same job list, looking each conflict up by its job. A
 * destination that changed since it was reviewed is skipped, and every copy goes through a
 * temporary file.
 */
using System.IO;
using System.Security.Cryptography;
using TelviVo.Models;

namespace TelviVo.Services;

public static class PhotoService
{
    /// <summary>
    /// Extensions match case-insensitively, so ".JPG" counts; a file with no extension gives "" and
    /// is never an image.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp"
    };

    /// <summary>
    /// Only the last extension counts: "AB1.backup.jpg" is an image, while "foto.jpg.txt" is not.
    /// </summary>
    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Returns the full path of an existing folder; an empty or missing one throws with the text
    /// that MainWindow logs.
    /// </summary>
    internal static string RequireFolder(string path, string label)
    {
        // A blank path is rejected before the existence check, so it throws
        // InvalidOperationException rather than DirectoryNotFoundException; the tests expect each
        // type.
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException($"Elegí la carpeta de {label}.");
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException($"No existe la carpeta de {label}: {path}");
        // Relative input becomes absolute here, so every destination path combined from it is
        // absolute too.
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Sorting makes plans and listings independent of file-system order: "AB1-2.jpg" comes before
    /// "CD3.PNG", and "AB1-2" before "AB1.jpg" because '-' sorts before '.'.
    /// </summary>
    internal static IEnumerable<string> Images(string folder, SearchOption option = SearchOption.TopDirectoryOnly) =>
        Directory.EnumerateFiles(folder, "*", option).Where(IsImage).Order(StringComparer.OrdinalIgnoreCase);

    public static SourceSnapshot Scan(string source, CancellationToken token)
    {
        var root = RequireFolder(source, "origen");
        // Only root-level images are listed, by name without extension; other files are left out.
        var names = Images(root).Select(x => Path.GetFileNameWithoutExtension(x)).ToList();
        var folders = new List<FolderEntry>();
        // Only immediate subfolders are listed, but each one's count includes images at any depth;
        // a folder without images is still listed, with 0.
        foreach (var folder in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation is checked once per folder, not while a folder's images are being
            // counted.
            token.ThrowIfCancellationRequested();
            folders.Add(new FolderEntry
            {
                Name = Path.GetFileName(folder),
                FullPath = folder,
                ImageCount = Images(folder, SearchOption.AllDirectories).Count()
            });
        }
        return new SourceSnapshot(names, folders);
    }

    /// <summary>
    /// Each top-level image goes to the folder of its code. A name with a hyphen (AB1-2.jpg) is
    /// moved; the main image (AB1.jpg) is copied and its original stays in the root.
    /// </summary>
    public static List<FileJob> BuildOrganizationPlan(string source, CancellationToken token)
    {
        var root = RequireFolder(source, "origen");
        var jobs = new List<FileJob>();
        foreach (var file in Images(root))
        {
            token.ThrowIfCancellationRequested();
            var code = AuditEntry.GetCode(file);
            // A name that starts with a hyphen has no code, and its destination would be itself.
            if (code.Length == 0) continue;
            // For AB1-2.jpg the job targets root\AB1\AB1-2.jpg, as the tests expect. The hyphen
            // test looks only at the name without its extension.
            jobs.Add(new FileJob(file, Path.Combine(root, code, Path.GetFileName(file)),
                Path.GetFileNameWithoutExtension(file).Contains('-')));
        }
        return jobs;
    }

    private static byte[] Hash(string path)
    {
        // The file is read whole with FileShare.Read, so opening it fails while another process
        // holds it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return SHA256.HashData(stream);
    }

    public static List<FileConflict> FindConflicts(List<FileJob> jobs, CancellationToken token)
    {
        var conflicts = new List<FileConflict>();
        foreach (var job in jobs)
        {
            token.ThrowIfCancellationRequested();
            // A job whose destination is missing gets no conflict, and ExecutePlan treats it as a
            // new file.
            if (!File.Exists(job.DestinationFile)) continue;
            try
            {
                var source = new FileInfo(job.SourceFile);
                var destination = new FileInfo(job.DestinationFile);
                // The destination is hashed every time, because StillAsReviewed needs that hash
                // later. The source is hashed only when the lengths match, since && skips the
                // second hash otherwise.
                var destinationHash = Hash(destination.FullName);
                var same = source.Length == destination.Length && Hash(source.FullName).SequenceEqual(destinationHash);
                conflicts.Add(new FileConflict(job, same, source.Length, source.LastWriteTimeUtc,
                    destination.Length, destination.LastWriteTimeUtc, destinationHash, null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Without a hash the destination can't be checked again, so ExecutePlan never
                // replaces it.
                conflicts.Add(new FileConflict(job, false, 0, default, 0, default, null, ex.Message));
            }
        }
        // Conflicts come out in the same order as the jobs.
        return conflicts;
    }

    /// <summary>
    /// True while the destination still has the size, time and hash seen when it was reviewed.
    /// </summary>
    private static bool StillAsReviewed(FileConflict conflict)
    {
        var destination = new FileInfo(conflict.DestinationFile);
        // The cheap checks run before the hash. A destination that is deleted, resized or
        // re-stamped after the review fails the check, so it is neither replaced nor recreated.
        return conflict.DestinationHash is not null && destination.Exists &&
               destination.Length == conflict.DestinationSize &&
               destination.LastWriteTimeUtc == conflict.DestinationModifiedUtc &&
               Hash(destination.FullName).SequenceEqual(conflict.DestinationHash);
    }

    public static OperationReport ExecutePlan(List<FileJob> jobs, List<FileConflict> conflicts,
        IProgress<WorkProgress>? progress, CancellationToken token, Action<FileJob, bool>? onDone = null)
    {
        var report = new OperationReport();
        // Two conflicts for the same job make ToDictionary throw before any file is touched.
        var decisions = conflicts.ToDictionary(x => x.Job);
        for (var i = 0; i < jobs.Count; i++)
        {
            // The token is checked only between jobs, so a job already running always finishes.
            token.ThrowIfCancellationRequested();
            var job = jobs[i];
            var name = Path.GetFileName(job.SourceFile);
            decisions.TryGetValue(job, out var conflict);
            var temp = "";
            try
            {
                if (conflict is { ReplaceExisting: false })
                {
                    // A declined conflict is counted as skipped but adds no message.
                    report.Skipped++;
                }
                else if (conflict is not null && !StillAsReviewed(conflict))
                {
                    report.Skipped++;
                    report.Messages.Add($"No se reemplazó {job.DestinationFile}: cambió después de la comparación.");
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(job.DestinationFile)!);
                    // The copy lands in a temporary file first, so the destination is never left
                    // half-written; without a conflict the move refuses a file that appeared
                    // meanwhile.
                    temp = job.DestinationFile + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                    File.Copy(job.SourceFile, temp);
                    // Overwriting is allowed only for an approved conflict that passed
                    // StillAsReviewed. Without a conflict, a file that appeared at the destination
                    // makes Move throw IOException; the job then counts as failed, and the catch
                    // deletes the temporary file.
                    File.Move(temp, job.DestinationFile, overwrite: conflict is not null);
                    // Clearing the name stops the catch from deleting a temporary file that has
                    // already been renamed.
                    temp = "";
                    if (job.RemoveSourceAfterCopy)
                    {
                        // After a mismatch the destination copy stays in place and only the source
                        // is kept; the job counts as failed.
                        if (!Hash(job.SourceFile).SequenceEqual(Hash(job.DestinationFile)))
                            throw new IOException("La copia no coincide con el original; el original se conservó.");
                        File.Delete(job.SourceFile);
                    }
                    report.Completed++;
                    if (conflict is null) report.NewFiles++; else report.Replaced++;
                    // The callback runs after the file is in place. If it throws, the job counts
                    // as both Completed and Failed, and the report gets an URGENTE message.
                    try { onDone?.Invoke(job, conflict is not null); }
                    catch (Exception ex)
                    {
                        report.Failed++;
                        report.Messages.Add("URGENTE: se copió " + job.DestinationFile + " pero falló el historial local: " + ex.Message);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught here; any other exception, including
                // cancellation, leaves ExecutePlan.
                report.Failed++;
                report.Messages.Add($"ERROR con {name}: {ex.Message}");
                if (temp.Length > 0) try { File.Delete(temp); } catch (IOException) { }
            }
            // Progress is reported once for each job, whether it was done, skipped or failed, but
            // not for a job that was cancelled.
            progress?.Report(new WorkProgress(i + 1, jobs.Count, name));
        }
        return report;
    }
}
