/*
 * Moves a product's photos from one authorized server root into a trash folder under that root
 * instead of deleting them. Scan validates the root and the code, then snapshots two things: the
 * top-level images whose name is the code or starts with the code plus a hyphen, and the folder
 * named after the code. MoveToTrash takes that snapshot as a preview, locks the code, rescans and
 * refuses if the selection changed. It then checks that every selected file can be opened
 * exclusively and writes a manifest. Only after that does it move the files and folder, audit each
 * archived file, and rescan to report anything left behind.
 */
using System.IO;
using System.Text;
using TelviVo.Models;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelviVo.Services;

public static class DeletionService
{
  /// <summary>
  /// ValidateRoot accepts only this root, compared case-insensitively after full-path normalization
  /// and trailing-separator trimming.
  /// </summary>
  private const string AuthorizedRoot = @"\\nas01.example\Fotos";
  /// <summary>
  /// ValidateCode also rejects a code equal to this name, so the product folder path can never be
  /// the trash folder.
  /// </summary>
  private const string TrashName = "_CA_Fotos_Papelera";
  /// <summary>
  /// A code has 1 to 64 characters: first a letter or digit, then letters, digits, underscore or
  /// hyphen. With no separators or dots it stays a single path segment, so Path.Combine(root, code)
  /// stays directly under the root.
  /// </summary>
  private static readonly Regex ValidCode = new(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

  public static string ValidateRoot(string selectedRoot)
  {
    if (string.IsNullOrWhiteSpace(selectedRoot)) throw new InvalidOperationException("No hay carpeta de servidor configurada.");
    // GetFullPath resolves relative segments and the trailing separators are stripped, so a root
    // written with a trailing backslash still matches.
    var normalized = Path.GetFullPath(selectedRoot).TrimEnd('\\', '/');
    if (!string.Equals(normalized, AuthorizedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Por seguridad, la eliminación solo está habilitada para {AuthorizedRoot}. Destino actual: {normalized}. Revisá la configuración.");
    if (!Directory.Exists(normalized)) throw new DirectoryNotFoundException("No se puede acceder al servidor: " + normalized);
    return normalized;
  }

  private static void ValidateCode(string code)
  {
    if (!ValidCode.IsMatch(code) || code.Equals(TrashName, StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("Código inválido. Escribí solo el código del producto (letras, números, _ o -). ");
  }

  private static void RejectLink(string path)
  {
    // Reparse points such as symbolic links and junctions are refused, so nothing reached through
    // a link is ever listed or moved; GetAttributes throws if the path no longer exists.
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Se detectó un enlace/reparse point. No se permite moverlo: " + path);
  }

  /// <summary>
  /// RelativePath is relative to the server root, not the product folder, so folder files read like
  /// code\sub\file.jpg.
  /// </summary>
  private static ServerFile InspectFile(string root, string path)
  {
    RejectLink(path);
    var info = new FileInfo(path);
    return new ServerFile(path, Path.GetRelativePath(root, path), info.Length, info.LastWriteTimeUtc);
  }

  public static DeletionSnapshot Scan(string rootPath, string productCode, CancellationToken token)
  {
    var root = ValidateRoot(rootPath);
    // Trimmed before validation, so surrounding spaces are tolerated but inner spaces fail the
    // pattern.
    var code = productCode.Trim();
    ValidateCode(code);
    token.ThrowIfCancellationRequested();
    var loose = new List<ServerFile>();
    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
    {
      token.ThrowIfCancellationRequested();
      // Matching is case-insensitive on the name without extension: for code AB12, AB12.jpg and
      // ab12-2.png match, while AB123.jpg and AB12_x.jpg do not.
      if (!PhotoService.IsImage(file)) continue;
      var stem = Path.GetFileNameWithoutExtension(file);
      if (stem.Equals(code, StringComparison.OrdinalIgnoreCase) || stem.StartsWith(code + "-", StringComparison.OrdinalIgnoreCase)) loose.Add(InspectFile(root, file));
    }
    var folder = Path.Combine(root, code);
    var exists = Directory.Exists(folder);
    var folderFiles = new List<ServerFile>();
    var directories = new List<string>();
    if (exists)
    {
      RejectLink(folder);
      // Iterative depth-first walk with an explicit stack; each entry is link-checked before it is
      // classified, so linked subfolders are never descended into.
      var pending = new Stack<string>();
      pending.Push(folder);
      while (pending.Count > 0)
      {
        token.ThrowIfCancellationRequested();
        foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop()))
        {
          token.ThrowIfCancellationRequested();
          RejectLink(path);
          if (Directory.Exists(path))
          {
            // Directory paths are relative to the product folder, unlike file paths, which are
            // relative to the root.
            directories.Add(Path.GetRelativePath(folder, path));
            pending.Push(path);
          }
          else if (File.Exists(path)) folderFiles.Add(InspectFile(root, path));
          // The limit counts the files plus directories found so far and aborts the whole scan as
          // soon as the total exceeds 5000.
          if (folderFiles.Count + directories.Count > 5000) throw new IOException("La carpeta contiene más de 5000 elementos. Revisala manualmente antes de eliminar.");
        }
      }
    }
    // All three lists are sorted case-insensitively, so a later snapshot can be compared with this
    // one entry by entry.
    return new DeletionSnapshot { Root = root, Code = code, ProductFolder = folder, FolderExists = exists, LooseFiles = loose.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList(), FolderFiles = folderFiles.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList(), FolderDirectories = directories.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() };
  }

  /// <summary>
  /// The count is checked first because Zip stops at the shorter list. After sorting by path, each
  /// pair must have the same path, size and last-write time; for example, a file re-saved at the
  /// same size still differs by its timestamp.
  /// </summary>
  private static bool SameFiles(IReadOnlyList<ServerFile> a, IReadOnlyList<ServerFile> b) => a.Count == b.Count && a.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).Zip(b.OrderBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase)).All(pair => string.Equals(pair.First.RelativePath, pair.Second.RelativePath, StringComparison.OrdinalIgnoreCase) && pair.First.Size == pair.Second.Size && pair.First.ModifiedUtc == pair.Second.ModifiedUtc);

  /// <summary>
  /// Opening with FileShare.None fails while another process holds the file open. There are four
  /// attempts 350 ms apart, about one second in all, and then the last IOException is wrapped; the
  /// file is only opened and closed.
  /// </summary>
  private static void CheckFileAvailable(string file, CancellationToken token)
  {
    IOException? failure = null;
    for (var attempt = 1; attempt <= 4; attempt++)
    {
      token.ThrowIfCancellationRequested();
      try { using var _ = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None); return; }
      catch (IOException e) { failure = e; if (attempt < 4) Thread.Sleep(350); }
    }
    throw new IOException("No se eliminó ningún archivo. Windows tiene una fotografía en uso: " + file + ". Cerrá las vistas previas, Explorador de archivos, Lightroom u otros programas que estén usando esta imagen y volvé a intentar. Detalle: " + failure?.Message, failure);
  }

  /// <summary>
  /// Runs before anything is moved, so one busy file stops the whole operation with the server
  /// untouched.
  /// </summary>
  private static void EnsureSelectionAvailable(DeletionSnapshot current, bool includeLoose, bool includeFolder, CancellationToken token)
  {
    foreach (var f in (includeLoose ? current.LooseFiles : Enumerable.Empty<ServerFile>()).Concat(includeFolder ? current.FolderFiles : Enumerable.Empty<ServerFile>()))
      CheckFileAvailable(f.FullPath, token);
  }

  /// <summary>
  /// Retries an IOException up to four attempts with 400 ms pauses; on the fourth attempt the
  /// filter is false, so the exception propagates. Other exception types are never retried.
  /// </summary>
  private static void MoveWithRetry(Action move, CancellationToken token)
  {
    for (var attempt = 1; ; attempt++)
    {
      token.ThrowIfCancellationRequested();
      try { move(); return; } catch (IOException) when (attempt < 4) { Thread.Sleep(400); }
    }
  }

  public static DeletionResult MoveToTrash(DeletionSnapshot preview, bool includeLoose, bool includeFolder, AppConfig config, CancellationToken token)
  {
    if (!includeLoose && !includeFolder) throw new InvalidOperationException("No seleccionaste fotografías para retirar.");
    // Both audit checks run before anything on the server changes.
    if (!AuditService.IsConfigured(config)) throw new InvalidOperationException("El historial web debe estar configurado para eliminar fotografías.");
    AuditService.CheckLocalRecordWritable();
    // The root is validated again here, so a snapshot built against any other root is refused.
    var root = ValidateRoot(preview.Root);
    var trash = Path.Combine(root, TrashName);
    Directory.CreateDirectory(trash);
    RejectLink(trash);
    var lockDir = Path.Combine(trash, "_bloqueos");
    Directory.CreateDirectory(lockDir);
    // One exclusive lock file per code, held open until the method returns. A concurrent move of
    // the same code fails to open it and throws, while different codes do not block each other;
    // the lock file itself is left on disk.
    using var moveLock = new FileStream(Path.Combine(lockDir, preview.Code + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    token.ThrowIfCancellationRequested();
    // Rescans under the lock and compares only the selected parts with the preview, so a change in
    // an unselected part does not block the move.
    var current = Scan(root, preview.Code, token);
    if ((includeLoose && !SameFiles(preview.LooseFiles, current.LooseFiles)) || (includeFolder && (preview.FolderExists != current.FolderExists || !SameFiles(preview.FolderFiles, current.FolderFiles) || !preview.FolderDirectories.SequenceEqual(current.FolderDirectories, StringComparer.OrdinalIgnoreCase)))) throw new IOException("El contenido del servidor cambió desde la vista previa. Volvé a buscar el código y revisá otra vez antes de eliminar.");
    // Matching snapshots can still leave nothing to do; for example, only the folder is selected
    // and it does not exist in either snapshot.
    if ((!includeLoose || current.LooseFiles.Count == 0) && (!includeFolder || !current.FolderExists)) throw new InvalidOperationException("No hay elementos existentes en la selección.");
    EnsureSelectionAvailable(current, includeLoose, includeFolder, token);
    var result = new DeletionResult();
    // The name combines a local timestamp, the code and the first eight hex digits of a new Guid,
    // so two moves in the same second still get different folders.
    var dest = Path.Combine(trash, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + preview.Code + "_" + Guid.NewGuid().ToString("N")[..8]);
    if (Directory.Exists(dest)) throw new IOException("Destino de papelera ya existe.");
    Directory.CreateDirectory(dest);
    result.TrashLocation = dest;
    // Lists the full original paths of the selected parts only; Contains uses record value
    // equality on ServerFile.
    var manifest = new { code = preview.Code, retiredAtLocal = DateTimeOffset.Now, @operator = config.OperatorName, computer = Environment.MachineName, originalRoot = root, includeLoose, includeFolder, files = current.AllFiles.Where(f => (includeLoose && current.LooseFiles.Contains(f)) || (includeFolder && current.FolderFiles.Contains(f))).Select(f => f.FullPath).ToArray() };
    // Written before any move, so the trash folder describes the whole selection even if later
    // moves fail; UTF8Encoding(false) writes no byte-order mark.
    File.WriteAllText(Path.Combine(dest, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    if (includeLoose)
    {
      // Reachable when both parts are selected and the folder exists but no loose image matches;
      // this counts as a failure while the folder move still proceeds.
      if (current.LooseFiles.Count == 0)
      {
        result.Failed++;
        result.Messages.Add("NO ENCONTRADA: no hay imagen principal ni fotos sueltas del código " + preview.Code + " en la raíz " + root + ". No puede retirarse lo que no existe.");
      }
      foreach (var file in current.LooseFiles)
      {
        token.ThrowIfCancellationRequested();
        try
        {
          var subDest = Path.Combine(dest, "sueltas");
          Directory.CreateDirectory(subDest);
          // Loose files keep their own names under the sueltas subfolder; they all come from one
          // directory, so the names cannot collide there.
          var target = Path.Combine(subDest, Path.GetFileName(file.FullPath));
          MoveWithRetry(() => File.Move(file.FullPath, target), token);
          // The move is checked by existence on both sides. A failure here, like any per-file I/O
          // or access error, is recorded and the loop continues with the next file.
          if (File.Exists(file.FullPath) || !File.Exists(target)) throw new IOException("No se pudo verificar el traslado del archivo.");
          result.FilesArchived++;
          result.LooseFilesArchived++;
          result.Messages.Add("FOTO SUELTA RETIRADA: " + file.FullPath + " → " + target);
          // The audit entry is written only after the move has been verified.
          WriteAudit(file);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
          result.Failed++;
          result.Messages.Add("ERROR con foto suelta " + file.FullPath + ": " + ex.Message);
        }
      }
    }
    if (includeFolder && current.FolderExists)
    {
      token.ThrowIfCancellationRequested();
      try
      {
        var folderDest = Path.Combine(dest, "carpeta");
        Directory.CreateDirectory(folderDest);
        var target = Path.Combine(folderDest, preview.Code);
        // The whole folder moves in one call, so its files are counted and audited from the
        // snapshot rather than checked one by one.
        MoveWithRetry(() => Directory.Move(current.ProductFolder, target), token);
        if (Directory.Exists(current.ProductFolder) || !Directory.Exists(target)) throw new IOException("No se pudo verificar el traslado de la carpeta.");
        result.FolderArchived = true;
        result.Messages.Add("CARPETA RETIRADA: " + current.ProductFolder + " → " + target);
        foreach (var file in current.FolderFiles) { result.FilesArchived++; result.FolderFilesArchived++; WriteAudit(file); }
        // An empty folder still gets one audit entry, built from a synthetic record with the code
        // plus a backslash and a size of zero.
        if (current.FolderFiles.Count == 0) { var folderSummary = new ServerFile(current.ProductFolder, preview.Code + "\\", 0, DateTime.UtcNow); WriteAudit(folderSummary); }
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
      {
        result.Failed++;
        result.Messages.Add("ERROR al retirar carpeta " + current.ProductFolder + ": " + ex.Message);
      }
    }
    try
    {
      // The final rescan reports anything still at the live location as pending. An I/O or access
      // error here is counted as a failure instead of being thrown, but cancellation still
      // propagates.
      var verify = Scan(root, preview.Code, token);
      if (includeLoose && verify.LooseFiles.Count > 0) { result.Failed++; result.Messages.Add("PENDIENTE: todavía hay " + verify.LooseFiles.Count + " foto(s) suelta(s) en " + root + ": " + string.Join(", ", verify.LooseFiles.Select(f => f.RelativePath))); }
      if (includeFolder && verify.FolderExists) { result.Failed++; result.Messages.Add("PENDIENTE: la carpeta sigue existiendo: " + verify.ProductFolder); }
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
      result.Failed++;
      result.Messages.Add("No se pudo verificar la ubicación activa después del retiro: " + ex.Message);
    }
    return result;

    // Captures config, preview, root and result. The operator name falls back to the Windows user
    // when it is blank. An audit failure does not undo the move; it increments Failed and adds an
    // urgent message.
    void WriteAudit(ServerFile file)
    {
      var entry = new AuditEntry { OperatorName = string.IsNullOrWhiteSpace(config.OperatorName) ? Environment.UserName : config.OperatorName.Trim(), WindowsUser = Environment.UserName, ComputerName = Environment.MachineName, Action = "Eliminación", Change = "Papelera", ProductCode = preview.Code, FileName = Path.GetFileName(file.FullPath), DestinationFile = file.FullPath, ServerRoot = root, Bytes = file.Size };
      try { AuditService.Record(entry); }
      catch (Exception ex) { result.Failed++; result.Messages.Add("URGENTE: se archivó " + file.FullPath + " pero falló el historial local: " + ex.Message); }
    }
  }
}
