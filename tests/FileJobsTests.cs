/*
 * Runs the file services against real files in a temporary folder that xUnit creates for each test
 * instance and Dispose deletes. The tests cover scanning, organizing with review decisions,
 * uploading with empty folders, the write probe, the saved configuration, destinations that change
 * after the review, and cancellation. Files are written with distinct contents, so each assertion
 * can tell which version ended up where. The organizing test also reads the shared pending audit
 * file, which it clears first.
 */
using System.Text.Json;
using TelviVo.Models;
using TelviVo.Services;
using Xunit;

// The jobs share config.json and the pending audit file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviVo.Tests;

public sealed class FileJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each Fact, so every test gets its own empty folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("cafotos").FullName;
    private readonly CancellationToken _none = CancellationToken.None;

    public void Dispose() => Directory.Delete(_root, true);

    private string PathOf(string relative) => Path.Combine(_root, relative);

    /// <summary>
    /// Parent folders are created as needed; the content marks the version, defaulting to "foto".
    /// </summary>
    private string Write(string relative, string content = "foto")
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Removes lines left by earlier tests, so the file holds only what this test records.
    /// </summary>
    internal static void ClearPending()
    {
        if (File.Exists(AuditService.PendingFile)) File.Delete(AuditService.PendingFile);
    }

    [Fact]
    public void ActualizarListado_ListsRootImagesAndEachFolder()
    {
        // notas.txt and leeme.txt are not images; AB1 holds two images, counting the nested webp,
        // and Vacia holds none.
        Write("src/CD3.PNG"); Write("src/AB1-2.jpg"); Write("src/notas.txt");
        Write("src/AB1/AB1-3.jpg"); Write("src/AB1/detalle/AB1-4.webp"); Write("src/AB1/leeme.txt");
        Directory.CreateDirectory(PathOf("src/Vacia"));

        var snapshot = PhotoService.Scan(PathOf("src"), _none);

        // Names are ordered case-insensitively and lose their extensions.
        Assert.Equal(["AB1-2", "CD3"], snapshot.TopLevelImageNames);
        Assert.Equal([("AB1", 2), ("Vacia", 0)], snapshot.Folders.Select(x => (x.Name, x.ImageCount)));
        Assert.Throws<DirectoryNotFoundException>(() => PhotoService.Scan(PathOf("falta"), _none));
        Assert.Throws<InvalidOperationException>(() => PhotoService.Scan(" ", _none));
    }

    [Fact]
    public void Organizar_MovesSecondariesCopiesMainImagesAndFollowsTheReview()
    {
        // AB1.jpg is a main image, so it is copied; AB1-2.jpg is moved into a new AB1 folder. Both
        // CD3 files collide with older versions.
        Write("src/AB1.jpg", "principal"); Write("src/AB1-2.jpg", "secundaria");
        Write("src/CD3-1.jpg", "nueva 1"); Write("src/CD3/CD3-1.jpg", "vieja 1");
        Write("src/CD3-2.jpg", "nueva 2"); Write("src/CD3/CD3-2.jpg", "vieja 2");
        ClearPending();
        var config = new AppConfig { OperatorName = "Ana", DestinationPath = PathOf("src") };

        var plan = PhotoService.BuildOrganizationPlan(PathOf("src"), _none);
        var conflicts = PhotoService.FindConflicts(plan, _none);
        Assert.Equal(["CD3-1.jpg", "CD3-2.jpg"], conflicts.Select(x => x.FileName));
        Assert.All(conflicts, x => Assert.False(x.SameContent));
        // Only CD3-2 is approved. That gives 3 completed (AB1-2, AB1, CD3-2), 2 new, 1 replaced
        // and 1 skipped (CD3-1).
        conflicts[1].ReplaceExisting = true;
        var report = PhotoService.ExecutePlan(plan, conflicts, null, _none,
            (job, replaced) => AuditService.Record(AuditService.Create(job, replaced, "Organización", config)));

        Assert.Equal((3, 2, 1, 1, 0), (report.Completed, report.NewFiles, report.Replaced, report.Skipped, report.Failed));
        Assert.Equal("principal", File.ReadAllText(PathOf("src/AB1.jpg")));
        Assert.Equal("principal", File.ReadAllText(PathOf("src/AB1/AB1.jpg")));
        Assert.False(File.Exists(PathOf("src/AB1-2.jpg")));
        Assert.Equal("secundaria", File.ReadAllText(PathOf("src/AB1/AB1-2.jpg")));
        Assert.Equal("nueva 1", File.ReadAllText(PathOf("src/CD3-1.jpg")));
        Assert.Equal("vieja 1", File.ReadAllText(PathOf("src/CD3/CD3-1.jpg")));
        Assert.False(File.Exists(PathOf("src/CD3-2.jpg")));
        Assert.Equal("nueva 2", File.ReadAllText(PathOf("src/CD3/CD3-2.jpg")));
        var recorded = File.ReadAllLines(AuditService.PendingFile).Select(x => JsonSerializer.Deserialize<AuditEntry>(x)!).ToList();
        // AB1-2.jpg is recorded before AB1.jpg because '-' sorts before '.'; the declined CD3-1
        // leaves no line.
        Assert.Equal(["AB1 AB1-2.jpg Nueva", "AB1 AB1.jpg Nueva", "CD3 CD3-2.jpg Reemplazo"],
            recorded.Select(x => $"{x.ProductCode} {x.FileName} {x.Change}"));
        Assert.All(recorded, x => Assert.Equal(("Organización", "Ana"), (x.Action, x.OperatorName)));
    }

    [Fact]
    public void SubirAlServidor_CopiesSelectedFoldersTheirLooseMainImagesAndEmptyFolders()
    {
        Write("src/AB1/AB1-1.jpg"); Write("src/AB1/detalle/AB1-2.jpg");
        Directory.CreateDirectory(PathOf("src/AB1/vacia"));
        Write("src/CD3/CD3-1.jpg");
        // AB1.jpg matches the selected folder's name whatever the case; ab1-9.png does not,
        // because "ab1-9" is not a folder name, and CD3.jpg belongs to a folder that is not
        // selected.
        Write("src/AB1.jpg"); Write("src/ab1-9.png"); Write("src/CD3.jpg");
        Directory.CreateDirectory(PathOf("server"));
        var selected = PhotoService.Scan(PathOf("src"), _none).Folders.Where(x => x.Name == "AB1").ToList();

        var plan = FileTransferService.BuildUploadPlan(PathOf("src"), PathOf("server"), selected, _none);
        // The three folders created are server\AB1, AB1\detalle and AB1\vacia. Running ExecutePlan
        // first would create the first two and leave a count of 1.
        Assert.Equal(3, FileTransferService.EnsureSelectedFolderStructure(PathOf("src"), PathOf("server"), selected, _none));
        var report = PhotoService.ExecutePlan(plan, PhotoService.FindConflicts(plan, _none), null, _none);

        // Jobs from the folders come first, then the loose main images from the root.
        Assert.Equal(["AB1/AB1-1.jpg", "AB1/detalle/AB1-2.jpg", "AB1.jpg"],
            plan.Select(x => Path.GetRelativePath(PathOf("server"), x.DestinationFile)));
        Assert.Equal((3, 0), (report.NewFiles, report.Failed));
        Assert.True(Directory.Exists(PathOf("server/AB1/vacia")));
        Assert.False(Directory.Exists(PathOf("server/CD3")));
        // Both ends must exist, so the upload left every source in place.
        Assert.All(plan, x => Assert.True(File.Exists(x.SourceFile) && File.Exists(x.DestinationFile)));
        Assert.Throws<DirectoryNotFoundException>(() =>
            FileTransferService.BuildUploadPlan(PathOf("src"), PathOf("falta"), selected, _none));
    }

    [Fact]
    public void ProbarEscritura_WritesReadsAndDeletesAProbeInTheRoot()
    {
        var tested = FileTransferService.TestDestinationWrite(_root, _none);

        // The probe sat in the root itself, and it was deleted, leaving the folder empty.
        Assert.Equal(_root, Path.GetDirectoryName(tested));
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
        // An empty path fails RequireFolder's blank check.
        Assert.Throws<InvalidOperationException>(() => FileTransferService.TestDestinationWrite("", _none));
    }

    [Fact]
    public void Configuracion_SavesAndLoadsAndFallsBackToClaro()
    {
        var config = new AppConfig { SourcePath = PathOf("src"), OperatorName = "Ana", Theme = "Oscuro" };
        ConfigService.Save(config);
        var loaded = ConfigService.Load();
        Assert.Equal(("Ana", "Oscuro", PathOf("src")), (loaded.OperatorName, loaded.Theme, loaded.SourcePath));

        config.Theme = "Azul";
        config.OperatorName = " ";
        ConfigService.Save(config);
        loaded = ConfigService.Load();
        // The test expects an unknown theme to load as "Claro" and a blank operator as the Windows
        // user name.
        Assert.Equal(("Claro", Environment.UserName), (loaded.Theme, loaded.OperatorName));
    }

    [Fact]
    public void ExecutePlan_NeverWritesOverWhatChangedAfterTheReview()
    {
        Write("src/AB1-1.jpg", "nueva"); Write("src/AB1/AB1-1.jpg", "vieja");
        Write("src/AB1-2.jpg", "nueva");
        var plan = PhotoService.BuildOrganizationPlan(PathOf("src"), _none);
        var conflicts = PhotoService.FindConflicts(plan, _none);
        conflicts.Single().ReplaceExisting = true;
        // These writes come after the review. AB1-1 then fails StillAsReviewed and is skipped with
        // a message, while AB1-2, which has no conflict, meets an existing file; the move refuses
        // it, and it counts as failed with a message.
        Write("src/AB1/AB1-1.jpg", "retocada");
        Write("src/AB1/AB1-2.jpg", "apareció");

        var report = PhotoService.ExecutePlan(plan, conflicts, null, _none);

        Assert.Equal((0, 1, 1), (report.Completed, report.Skipped, report.Failed));
        Assert.Equal(2, report.Messages.Count);
        Assert.Equal("retocada", File.ReadAllText(PathOf("src/AB1/AB1-1.jpg")));
        Assert.Equal("apareció", File.ReadAllText(PathOf("src/AB1/AB1-2.jpg")));
        Assert.True(File.Exists(PathOf("src/AB1-1.jpg")) && File.Exists(PathOf("src/AB1-2.jpg")));
        // No temporary copy was left behind next to the two files.
        Assert.Equal(["AB1-1.jpg", "AB1-2.jpg"], Directory.GetFiles(PathOf("src/AB1")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ExecutePlan_StopsAfterTheCurrentFileWhenCancelled()
    {
        Write("src/AB1-1.jpg"); Write("src/AB1-2.jpg");
        var plan = PhotoService.BuildOrganizationPlan(PathOf("src"), _none);
        using var cancel = new CancellationTokenSource();

        // The callback cancels after the first job, so the token check before the second job
        // throws OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() =>
            PhotoService.ExecutePlan(plan, [], null, cancel.Token, (_, _) => cancel.Cancel()));

        Assert.True(File.Exists(PathOf("src/AB1/AB1-1.jpg")));
        Assert.True(File.Exists(PathOf("src/AB1-2.jpg")) && !File.Exists(PathOf("src/AB1/AB1-2.jpg")));
    }
}
