/*
 * Holds the results of a product-code scan and of a trash move. A snapshot lists matching loose
 * image files and the contents of the product folder. A result counts what was archived or failed
 * and collects the messages.
 */
namespace TelviVo.Models;

public sealed record ServerFile(string FullPath, string RelativePath, long Size, DateTime ModifiedUtc)
{
  public string DisplayName => RelativePath;
  /// <summary>
  /// Size is divided by 1024.0, so the text is fractional kilobytes with one decimal: 1536 bytes
  /// gives 1.5 KB.
  /// </summary>
  public string SizeText => $"{Size / 1024.0:N1} KB";
  public bool IsImage => Services.PhotoService.IsImage(FullPath);
}

public sealed class DeletionSnapshot
{
  public required string Root { get; init; }
  public required string Code { get; init; }
  public required string ProductFolder { get; init; }
  public bool FolderExists { get; init; }
  public required List<ServerFile> LooseFiles { get; init; }
  public required List<ServerFile> FolderFiles { get; init; }
  public required List<string> FolderDirectories { get; init; }
  public IReadOnlyList<ServerFile> AllFiles => LooseFiles.Concat(FolderFiles).ToList();
  /// <summary>
  /// True when there are loose matches or the folder exists, even if that folder is empty.
  /// </summary>
  public bool HasAny => LooseFiles.Count > 0 || FolderExists;
}

public sealed class DeletionResult
{
  public int FilesArchived { get; set; }
  public int LooseFilesArchived { get; set; }
  public int FolderFilesArchived { get; set; }
  public bool FolderArchived { get; set; }
  public int Failed { get; set; }
  public string TrashLocation { get; set; } = "";
  public List<string> Messages { get; } = new();
}
