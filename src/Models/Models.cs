/*
 * Defines the data shapes passed between copying, conflict review, folder selection, reporting and
 * the audit history. A FileJob pairs a resolved source with its destination, and a FileConflict
 * wraps a job whose destination already exists, adding sizes, UTC times, a comparison outcome and
 * the user's replace decision. FileConflict and FolderEntry raise change notifications only for
 * their editable flags, so bound views refresh when those flags flip; their other members are
 * fixed at construction or init. OperationReport collects counters and messages for one run, while
 * AuditEntry and UserDailyStat hold history and per-operator statistics rows.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TelviVo.Models;

/// <summary>Un par origen + destino resuelto.</summary>
public sealed record FileJob(string SourceFile, string DestinationFile,
                             bool RemoveSourceAfterCopy = false);

/// <summary>Dos archivos con el mismo nombre final.</summary>
public sealed class FileConflict : INotifyPropertyChanged {
    /// <summary>
    /// Starts false, so every new conflict keeps the existing destination until the user opts to
    /// replace it.
    /// </summary>
    private bool _replaceExisting;
    public FileJob Job { get; }
    public bool SameContent { get; }
    public string? ComparisonWarning { get; }
    public long SourceSize { get; }
    public DateTime SourceModifiedUtc { get; }
    public long DestinationSize { get; }
    public DateTime DestinationModifiedUtc { get; }
    public byte[]? DestinationHash { get; }

    /// <summary>
    /// Taken from the source path, so the name shown is the incoming file's even if the destination
    /// name differs.
    /// </summary>
    public string FileName => Path.GetFileName(Job.SourceFile);
    public string DestinationFile => Job.DestinationFile;
    public string SourceFile => Job.SourceFile;
    /// <summary>
    /// A comparison warning takes precedence, so SameContent is not reflected in the text whenever
    /// the comparison failed.
    /// </summary>
    public string ComparisonText => ComparisonWarning != null ? "No se pudo comparar el contenido" : SameContent
        ? "Contenido idéntico" : "Versiones diferentes";
    public string DecisionText => ReplaceExisting ? "Se reemplazará" : "Se conservará el existente";
    public bool ReplaceExisting {
        get => _replaceExisting;
        set {
            // Skipping equal values avoids raising notifications when a binding writes back the
            // same value.
            if (_replaceExisting == value) return;
            _replaceExisting = value;
            OnPropertyChanged();
            // DecisionText is derived from ReplaceExisting and has no setter of its own, so
            // without this notification a bound label would keep showing the old decision.
            OnPropertyChanged(nameof(DecisionText));
        }
    }
    public FileConflict(FileJob job, bool sameContent, long sourceSize, DateTime sourceModifiedUtc,
                        long destinationSize, DateTime destinationModifiedUtc, byte[]? destinationHash,
                        string? comparisonWarning) {
        Job = job;
        SameContent = sameContent;
        SourceSize = sourceSize;
        SourceModifiedUtc = sourceModifiedUtc;
        DestinationSize = destinationSize;
        DestinationModifiedUtc = destinationModifiedUtc;
        DestinationHash = destinationHash;
        ComparisonWarning = comparisonWarning;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Una subcarpeta del origen.
/// </summary>
public sealed class FolderEntry : INotifyPropertyChanged {
    /// <summary>
    /// Folders start selected, so each discovered subfolder is included unless the user clears it.
    /// </summary>
    private bool _isSelected = true;

    /// <summary>
    /// Required init members must be set in the object initializer, so an entry cannot be created
    /// without a name and path.
    /// </summary>
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public int ImageCount { get; init; }

    public bool IsSelected {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class OperationReport {
    public int Completed { get; set; }
    public int NewFiles { get; set; }
    public int Replaced { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int AuditPending { get; set; }
    public List<string> Messages { get; } = [];
    /// <summary>
    /// Completed and Messages are not part of this text; only the five counters appear, after the
    /// given action label.
    /// </summary>
    public string Summary(string action) => $"{action}: {NewFiles} nuevas, {Replaced} reemplazadas, {Skipped} conservadas/omitidas, {Failed} errores, {AuditPending} registros pendientes.";
}

/// <summary>
/// Progreso de copia.
/// </summary>
public sealed record WorkProgress(int Done, int Total, string FileName) {
    /// <summary>
    /// An empty run (Total 0) reports 100 instead of dividing by zero. For example, 2 of 3 gives
    /// 66.67, which rounds to 67. Math.Round uses banker's rounding by default, so 1 of 8 gives
    /// 12.5, which becomes 12.
    /// </summary>
    public int Percent => Total == 0 ? 100 : (int)Math.Round(Done * 100.0 / Total);
}

/// <summary>Fotografía de qué parecía el origen al completar la lectura.</summary>
public sealed record SourceSnapshot(List<string> TopLevelImageNames, List<FolderEntry> Folders);

/// <summary>Preferencias guardadas en config.json.</summary>
public sealed class AppConfig {
    /// <summary>
    /// Empty strings, not null, mark paths that have not been chosen yet.
    /// </summary>
    public string SourcePath { get; set; } = "";
    public string DestinationPath { get; set; } = "";
    /// <summary>
    /// A first start has no config.json, so the operator starts as the Windows user.
    /// </summary>
    public string OperatorName { get; set; } = Environment.UserName;
    public string Theme { get; set; } = "Claro";
    public string AuditApiUrl { get; set; } = "";
    public string AuditApiKeyProtected { get; set; } = "";
}

/// <summary>Un registro del historial web.</summary>
public sealed class AuditEntry {
    /// <summary>
    /// Defaults to now, since DeletionService builds entries without setting it.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string OperatorName { get; set; } = "";
    public string WindowsUser { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Change { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DestinationFile { get; set; } = "";
    public string ServerRoot { get; set; } = "";
    public long Bytes { get; set; }

    /// <summary>
    /// Kept out of JSON so only the Timestamp itself is serialized; this text is for display, in
    /// local time.
    /// </summary>
    [JsonIgnore]
    public string TimestampText => Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// The product code is the file name up to its first hyphen: AB1-2.jpg and AB1.jpg both give
    /// AB1.
    /// </summary>
    public static string GetCode(string path) {
        var stem = Path.GetFileNameWithoutExtension(path);
        // With no hyphen the whole stem is the code. A leading hyphen, as in "-1.jpg", yields an
        // empty code.
        var dash = stem.IndexOf('-');
        return dash < 0 ? stem : stem[..dash];
    }
}

/// <summary>Una fila de estadísticas por operador y equipo.</summary>
public sealed class UserDailyStat {
    public string OperatorName { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public int Uploaded { get; set; }
    public int DistinctCodes { get; set; }
    public int Replaced { get; set; }
    public int Organized { get; set; }
}
