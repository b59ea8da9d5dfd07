using System.IO;
using System.Text;
using TelviVo.Models;

namespace TelviVo.Services;

public static class FileTransferService
{
    /// <summary>
    /// Creates, reads back and deletes a probe file in the root, and returns its full path.
    /// </summary>
    public static string TestDestinationWrite(string root, CancellationToken token)
    {
        var folder = PhotoService.RequireFolder(root, "destino");
        token.ThrowIfCancellationRequested();
        var probe = Path.Combine(folder, $"_prueba_escritura_{Environment.MachineName}_{Guid.NewGuid():N}.tmp");
        var text = $"CA Fotos {Environment.UserName} {DateTimeOffset.Now:O}";
        File.WriteAllText(probe, text, new UTF8Encoding(false));
        try
        {
            if (File.ReadAllText(probe) != text)
                throw new IOException("El archivo de prueba no se leyó igual a como se escribió.");
        }
        finally { File.Delete(probe); }
        return probe;
    }

    /// <summary>
    /// Every image of each selected folder, subfolders included, keeps its relative path under
    /// destination\FolderName; a loose main image in the root (its name without extension is a
    /// selected folder's name) goes to the destination root. Nothing local is removed.
    /// </summary>
    public static List<FileJob> BuildUploadPlan(string source, string destination, List<FolderEntry> selected, CancellationToken token)
    {
        var root = PhotoService.RequireFolder(source, "origen");
        var target = PhotoService.RequireFolder(destination, "destino");
        var jobs = new List<FileJob>();
        foreach (var folder in selected)
        {
            foreach (var file in PhotoService.Images(folder.FullPath, SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                jobs.Add(new FileJob(file, Path.Combine(target, folder.Name, Path.GetRelativePath(folder.FullPath, file))));
            }
        }
        var codes = selected.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in PhotoService.Images(root))
        {
            token.ThrowIfCancellationRequested();
            if (codes.Contains(Path.GetFileNameWithoutExtension(file)))
                jobs.Add(new FileJob(file, Path.Combine(target, Path.GetFileName(file))));
        }
        return jobs;
    }

    /// <summary>
    /// Creates destination\FolderName and each of its subfolders, empty ones too; returns how many
    /// did not exist before.
    /// </summary>
    public static int EnsureSelectedFolderStructure(string source, string destination, List<FolderEntry> selected, CancellationToken token)
    {
        PhotoService.RequireFolder(source, "origen");
        var target = PhotoService.RequireFolder(destination, "destino");
        var created = 0;
        foreach (var folder in selected)
        {
            var folders = Directory.EnumerateDirectories(folder.FullPath, "*", SearchOption.AllDirectories)
                .Select(x => Path.Combine(target, folder.Name, Path.GetRelativePath(folder.FullPath, x)))
                .Prepend(Path.Combine(target, folder.Name));
            foreach (var path in folders)
            {
                token.ThrowIfCancellationRequested();
                if (Directory.Exists(path)) continue;
                Directory.CreateDirectory(path);
                created++;
            }
        }
        return created;
    }
}
