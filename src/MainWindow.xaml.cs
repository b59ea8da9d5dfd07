/*
 * Main window of a photo-organizing tool: it scans a source folder, moves or copies photos into
 * per-code folders, copies selected folders to a destination root, and records an audit event for
 * each processed file. Every long task goes through BeginOperation and EndOperation, which share
 * the _busy flag and the _activeOperation token source and lock the controls, so only one task
 * runs at a time. Organize and upload build a job list on a worker thread, then pass it to
 * ReviewAndExecuteAsync. That method shows a conflict review, runs the plan, and then syncs
 * pending audit events. An update check can run next to these tasks; _checkingUpdates and _busy
 * decide which of them may use the update button.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Linq;
using TelviVo.Models;
using TelviVo.Services;
using Velopack;

namespace TelviVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Top-level image names from the latest scan, bound to ImageNamesList and copied by
    /// CopyNames_Click.
    /// </summary>
    private readonly ObservableCollection<string> _imageNames = [];
    /// <summary>
    /// Scanned folders bound to FolderList; their IsSelected flags decide which folders an upload
    /// includes.
    /// </summary>
    private readonly ObservableCollection<FolderEntry> _folders = [];
    /// <summary>
    /// Timestamped log lines bound to LogList; AddLog caps the list at 250 entries.
    /// </summary>
    private readonly ObservableCollection<string> _logs = [];
    /// <summary>
    /// Non-null only between BeginOperation and EndOperation; Cancel_Click signals it and workers
    /// read its token.
    /// </summary>
    private CancellationTokenSource? _activeOperation;
    /// <summary>
    /// Set by BeginOperation and cleared by EndOperation; every entry point checks it so two
    /// operations never overlap.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Keeps a second update check from starting while one is awaiting, and tells EndOperation to
    /// leave the update button disabled.
    /// </summary>
    private bool _checkingUpdates;
    /// <summary>
    /// Single shared settings instance; SaveConfiguration writes the path boxes into it, and the
    /// settings and history dialogs receive this same object.
    /// </summary>
    private readonly AppConfig _config;

    /// <summary>
    /// Loads the settings, fills the path boxes, and binds the lists before the window is shown.
    /// Scanning, audit sync and the silent update check wait for Loaded so they run on a visible
    /// window. Closing saves the current paths.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _config = ConfigService.Load();
        SourcePathBox.Text = _config.SourcePath;
        DestinationPathBox.Text = _config.DestinationPath;
        AppVersionText.Text = "v" + (typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        UpdateOperatorHeader();
        ImageNamesList.ItemsSource = _imageNames;
        FolderList.ItemsSource = _folders;
        LogList.ItemsSource = _logs;
        // The audit sync is started but not awaited, so the automatic update check does not wait
        // for network calls to the audit service.
        Loaded += async (_, _) => { await RefreshAllAsync(); _ = SyncAuditInBackgroundAsync(); await CheckForUpdatesAsync(false); };
        Closing += (_, _) => SaveConfiguration();
    }

    /// <summary>
    /// Shows the operator name from _config next to the machine name; it is called again after the
    /// settings dialog closes, because that dialog can change the name.
    /// </summary>
    private void UpdateOperatorHeader()
    {
        OperatorText.Text = $"{_config.OperatorName}  ·  {Environment.MachineName}";
    }

    /// <summary>
    /// Chooses one of three status texts: not configured (with the pending count), fully synced
    /// when the count is 0, or the number still pending. Any exception from the audit service is
    /// shown in the status line instead of being thrown.
    /// </summary>
    private void RefreshAuditStatus()
    {
        try
        {
            var pending = AuditService.CountPending();
            AuditStatusText.Text = !AuditService.IsConfigured(_config)
                ? $"Historial web sin configurar · {pending} eventos pendientes"
                : pending == 0
                    ? "Historial web al día"
                    : $"{pending} registros pendientes de sincronizar";
        }
        catch (Exception ex) { AuditStatusText.Text = "Auditoría local: " + ex.Message; }
    }

    private async Task SyncAuditInBackgroundAsync()
    {
        try
        {
            // The worker gets a copy of the access values, so a Settings save made meanwhile
            // cannot pair a new URL with the old key.
            var config = new AppConfig { AuditApiUrl = _config.AuditApiUrl, AuditApiKeyProtected = _config.AuditApiKeyProtected };
            // The sync runs on a worker thread; AddLog and RefreshAuditStatus below run on the UI
            // thread again after the await.
            var result = await Task.Run(() => AuditService.SyncPending(config));
            if (result.Sent > 0) AddLog($"Se enviaron {result.Sent} registros pendientes al hosting.");
            if (result.Pending > 0) AddLog($"Hay {result.Pending} registros pendientes. Revisá la conexión al historial web.");
        }
        catch (Exception ex) { AddLog("Sincronización de auditoría: " + ex.Message); }
        RefreshAuditStatus();
    }

    private async void Updates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(true);

    /// <summary>
    /// The manual flag decides whether the "not installed", "up to date" and error results open
    /// message boxes; the automatic check at startup only writes to the log.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        // Skipped while an operation runs or another check is in progress, so two checks never run
        // together.
        if (_busy || _checkingUpdates)
        {
            return;
        }

        _checkingUpdates = true;
        UpdateButton.IsEnabled = false;
        try
        {
            var manager = UpdateService.CreateManager();
            if (!manager.IsInstalled)
            {
                if (manual)
                    System.Windows.MessageBox.Show(
                        this,
                        "Para usar las actualizaciones, primero instalá CA Fotos con el Setup de Velopack. Cuando ejecutás dotnet run, esta opción no está disponible.",
                        "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                if (manual) System.Windows.MessageBox.Show(this, "CA Fotos ya tiene la versión más reciente.", "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // _busy is checked again because an operation may have started while the update check
            // was awaiting.
            if (_busy)
            {
                AddLog("Hay una actualización disponible. Podés instalarla al terminar la operación.");
                return;
            }
            var answer = System.Windows.MessageBox.Show(
                this,
                $"Hay una actualización disponible: {update.TargetFullRelease.Version}.\n\n" +
                "¿Descargarla e instalarla ahora? CA Fotos se reiniciará. Se conservarán las preferencias y el historial local.",
                "Actualizar CA Fotos", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            // Reuses the normal operation lock, so the Cancel button can stop the download and the
            // other commands are disabled during it.
            if (!BeginOperation("Descargando actualización de CA Fotos...")) return;
            try
            {
                var token = _activeOperation!.Token;
                // Progress<int> is built on the UI thread, so these control updates run there even
                // when the download reports from another thread.
                var progress = new Progress<int>(percent =>
                {
                    ProgressIndicator.Value = percent;
                    PercentText.Text = $"{percent}%";
                    StatusText.Text = $"Descargando actualización... {percent}%";
                });
                // The cast is needed because Progress<T> implements Report only as an explicit
                // IProgress<T> member.
                await manager.DownloadUpdatesAsync(update, p => ((IProgress<int>)progress).Report(p), token);
                // A cancel that arrives just as the download finishes still stops the install.
                token.ThrowIfCancellationRequested();
                // Saves the current paths before ApplyUpdatesAndRestart ends this process.
                SaveConfiguration();
                StatusText.Text = "Instalando actualización y reiniciando...";
                manager.ApplyUpdatesAndRestart(update);
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Actualización cancelada.";
                AddLog(StatusText.Text);
            }
            finally
            {
                // The inner finally runs while _checkingUpdates is still true, so EndOperation
                // leaves the update button disabled; the outer finally enables it again.
                EndOperation();
            }
        }
        catch (Exception ex)
        {
            AddLog("Error de actualización: " + ex.Message);
            if (manual) System.Windows.MessageBox.Show(this, "No se pudo comprobar o aplicar la actualización:\n" + ex.Message, "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _checkingUpdates = false;
            // If a different operation holds the lock, its own EndOperation enables the button
            // later.
            if (!_busy) UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ignored during an operation. The paths are saved first so the dialog gets current values in
    /// the shared _config. The header and log are refreshed only if the dialog returns true.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SaveConfiguration();
        var dialog = new SettingsWindow(_config) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            UpdateOperatorHeader();
            AddLog($"Configuración guardada. Operador: {_config.OperatorName}, tema: {_config.Theme}.");
        }
    }

    /// <summary>
    /// Saves before opening the history dialog, which receives the same config object, and
    /// refreshes the audit status afterwards because the dialog may have changed the pending
    /// events.
    /// </summary>
    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SaveConfiguration();
        new HistoryWindow(_config) { Owner = this }.ShowDialog();
        RefreshAuditStatus();
    }

    /// <summary>
    /// Adds a line with the time and drops the oldest lines past 250, so a long session keeps at
    /// most the 250 newest lines, and scrolls to the newest one.
    /// </summary>
    private void AddLog(string message)
    {
        _logs.Add($"{DateTime.Now:HH:mm:ss}  {message}");
        while (_logs.Count > 250) _logs.RemoveAt(0);
        if (_logs.Count > 0) LogList.ScrollIntoView(_logs[^1]);
    }

    /// <summary>
    /// Writes the trimmed path boxes into _config and persists it. A failure is logged, not thrown,
    /// because this runs from Closing, BeginOperation and the dialogs.
    /// </summary>
    private void SaveConfiguration()
    {
        try
        {
            _config.SourcePath = SourcePathBox.Text.Trim();
            _config.DestinationPath = DestinationPathBox.Text.Trim();
            ConfigService.Save(_config);
        }
        catch (Exception ex) { AddLog("No se guardó la configuración: " + ex.Message); }
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e) => BrowseInto(SourcePathBox);
    private void BrowseDestination_Click(object sender, RoutedEventArgs e) => BrowseInto(DestinationPathBox);

    /// <summary>
    /// Runs the write test on a worker thread under the operation lock. The service returns the
    /// folder it actually tested, which the log and the message box show. A cancel and any other
    /// failure each get their own status text.
    /// </summary>
    private async void TestDestination_Click(object sender, RoutedEventArgs e)
    {
        if (!BeginOperation("Probando lectura y escritura en la carpeta compartida...")) return;
        try
        {
            var root = DestinationPathBox.Text.Trim();
            var tested = await Task.Run(() => FileTransferService.TestDestinationWrite(root, _activeOperation!.Token));
            StatusText.Text = "Acceso de escritura confirmado.";
            AddLog($"ESCRITURA CONFIRMADA en {tested}");
            System.Windows.MessageBox.Show(this,
                "Windows permitió CREAR, LEER y BORRAR un archivo temporal en:\n\n" + tested +
                "\n\nEsto confirma acceso de escritura a la carpeta raíz. Las fotos se guardan dentro de la subcarpeta de cada código.",
                "CA Fotos · Prueba de servidor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Prueba de escritura cancelada."; AddLog(StatusText.Text);
        }
        catch (Exception ex)
        {
            StatusText.Text = "No se pudo escribir en la carpeta de destino.";
            AddLog("FALLÓ LA PRUEBA DE ESCRITURA en " + DestinationPathBox.Text.Trim() + ": " + ex.Message);
            System.Windows.MessageBox.Show(this,
                "El destino puede verse pero Windows no confirmó permiso de escritura.\n\n" +
                $"Carpeta: {DestinationPathBox.Text.Trim()}\nError: {ex.Message}",
                "CA Fotos · Sin escritura confirmada", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Uses the WinForms folder picker and starts it at the box's current path only if that folder
    /// exists. Choosing a folder saves it right away.
    /// </summary>
    private void BrowseInto(System.Windows.Controls.TextBox box)
    {
        using var dialog = new FolderBrowserDialog { Description = "Elegí una carpeta", UseDescriptionForTitle = true };
        if (Directory.Exists(box.Text)) dialog.SelectedPath = box.Text;
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) { box.Text = dialog.SelectedPath; SaveConfiguration(); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();

    /// <summary>
    /// Returns false if an operation is already running; callers must return without calling
    /// EndOperation in that case. Otherwise it creates a new token source, resets the progress
    /// display, disables commands, and makes the path boxes read-only so the paths cannot change
    /// mid-run.
    /// </summary>
    private bool BeginOperation(string message)
    {
        if (_busy) return false;
        _busy = true;
        _activeOperation = new CancellationTokenSource();
        StatusText.Text = message;
        ProgressIndicator.Value = 0;
        PercentText.Text = "0%";
        RefreshButton.IsEnabled = OrganizeButton.IsEnabled = UploadButton.IsEnabled = false;
        BrowseSourceButton.IsEnabled = BrowseDestinationButton.IsEnabled = TestDestinationButton.IsEnabled = false;
        SourcePathBox.IsReadOnly = DestinationPathBox.IsReadOnly = true;
        CancelButton.IsEnabled = true;
        UpdateButton.IsEnabled = false;
        SaveConfiguration();
        return true;
    }

    /// <summary>
    /// Must be called once, in a finally block, for each BeginOperation that returned true. It
    /// disposes the token source and sets it to null, so a later Cancel_Click does nothing. The
    /// update button stays disabled while a check is still running.
    /// </summary>
    private void EndOperation()
    {
        _busy = false;
        _activeOperation?.Dispose();
        _activeOperation = null;
        RefreshButton.IsEnabled = OrganizeButton.IsEnabled = UploadButton.IsEnabled = true;
        BrowseSourceButton.IsEnabled = BrowseDestinationButton.IsEnabled = TestDestinationButton.IsEnabled = true;
        SourcePathBox.IsReadOnly = DestinationPathBox.IsReadOnly = false;
        CancelButton.IsEnabled = false;
        UpdateButton.IsEnabled = !_checkingUpdates;
        RefreshAuditStatus();
    }

    /// <summary>
    /// Built on the UI thread by ReviewAndExecuteAsync, so reports from PhotoService.ExecutePlan's
    /// worker update the controls on the UI thread.
    /// </summary>
    private IProgress<WorkProgress> CreateProgress() => new Progress<WorkProgress>(p =>
    {
        ProgressIndicator.Value = p.Percent;
        PercentText.Text = $"{p.Percent}%";
        StatusText.Text = $"{p.Done}/{p.Total}: {p.FileName}";
    });

    /// <summary>
    /// Rescans the source folder and rebuilds both lists while keeping the user's unchecked
    /// folders. The deselected paths are collected before the scan and compared without case. For
    /// example, if D:\Fotos\A12 was unchecked, a rescanned d:\fotos\a12 stays unchecked, while a
    /// folder that is new in the scan starts checked.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (!BeginOperation("Leyendo fotografías y carpetas...")) return;
        try
        {
            var source = SourcePathBox.Text.Trim();
            var previouslyDeselected = _folders.Where(x => !x.IsSelected).Select(x => x.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var snapshot = await Task.Run(() => PhotoService.Scan(source, _activeOperation!.Token));
            _imageNames.Clear(); foreach (var name in snapshot.TopLevelImageNames) _imageNames.Add(name);
            _folders.Clear(); foreach (var folder in snapshot.Folders) { folder.IsSelected = !previouslyDeselected.Contains(folder.FullPath); _folders.Add(folder); }
            ImageCountText.Text = $"{_imageNames.Count} imágenes principales / raíz";
            FolderCountText.Text = $"{_folders.Count} carpetas encontradas";
            ProgressIndicator.Value = 100; PercentText.Text = "100%";
            StatusText.Text = "Listado actualizado.";
            AddLog($"Escaneo listo: {_imageNames.Count} archivos en raíz y {_folders.Count} carpetas.");
        }
        catch (OperationCanceledException) { StatusText.Text = "Lectura cancelada."; AddLog("Lectura cancelada."); }
        catch (Exception ex) { StatusText.Text = "No se pudo leer la carpeta."; AddLog("Error: " + ex.Message); }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Copies the scanned image names to the clipboard, one per line. Clipboard errors are logged,
    /// not thrown.
    /// </summary>
    private void CopyNames_Click(object sender, RoutedEventArgs e)
    {
        if (_imageNames.Count == 0) { AddLog("No hay nombres de archivos para copiar."); return; }
        try { System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, _imageNames)); AddLog($"Copiados {_imageNames.Count} nombres (sin extensión) al portapapeles."); }
        catch (Exception ex) { AddLog("Error al copiar: " + ex.Message); }
    }

    /// <summary>
    /// Shared second half of organize and upload. It finds conflicts, lets the user review them,
    /// optionally creates folders, runs the jobs on a worker thread, and then syncs the audit.
    /// Cancelling the review returns before any folder is created or any file is touched.
    /// prepareFolders is null for organize and set for upload.
    /// </summary>
    private async Task ReviewAndExecuteAsync(
        List<FileJob> jobs,
        string action,
        CancellationToken token,
        Func<CancellationToken, Task<int>>? prepareFolders = null)
    {
        // An upload with no new files still continues, because its prepareFolders step can create
        // an empty folder structure on the server.
        if (jobs.Count == 0 && prepareFolders is null)
        {
            StatusText.Text = "No hay fotografías nuevas para procesar.";
            AddLog(StatusText.Text);
            return;
        }

        StatusText.Text = $"Buscando conflictos entre {jobs.Count} fotografías...";
        // The conflict list is also passed to ExecutePlan, so the decisions made in ConflictWindow
        // apply to those files.
        var conflicts = await Task.Run(() => PhotoService.FindConflicts(jobs, token));
        token.ThrowIfCancellationRequested();

        if (conflicts.Count > 0)
        {
            AddLog($"Se encontraron {conflicts.Count} fotografías existentes. Abriendo comparación...");
            var review = new ConflictWindow(conflicts) { Owner = this };
            if (review.ShowDialog() != true)
            {
                StatusText.Text = "Operación cancelada antes de copiar o reemplazar.";
                AddLog(StatusText.Text);
                return;
            }
        }

        token.ThrowIfCancellationRequested();
        if (prepareFolders is not null)
        {
            StatusText.Text = "Preparando carpetas en el servidor...";
            var createdFolders = await prepareFolders(token);
            AddLog($"Carpetas creadas en el servidor: {createdFolders}. Las existentes se conservaron.");
        }

        token.ThrowIfCancellationRequested();
        StatusText.Text = "Procesando archivos y aplicando decisiones...";
        var progress = CreateProgress();
        // The audit label comes from the action text: "Organización finalizada" gives
        // "Organización"; any other text, such as "Transferencia finalizada", gives "Subida".
        var auditAction = action.StartsWith("Organización", StringComparison.Ordinal) ? "Organización" : "Subida";
        if (auditAction == "Subida")
        {
            AddLog("Destino raíz elegido: " + DestinationPathBox.Text.Trim());
            if (jobs.Count > 0)
                AddLog("Ubicación exacta del primer archivo previsto: " + jobs[0].DestinationFile);
        }
        // The worker's audit callback gets a copy of the settings, so a settings change made
        // during the run cannot reach events that are already being written.
        var auditConfig = new AppConfig
        {
            SourcePath = _config.SourcePath,
            DestinationPath = _config.DestinationPath,
            OperatorName = _config.OperatorName,
            Theme = _config.Theme,
            AuditApiUrl = _config.AuditApiUrl,
            AuditApiKeyProtected = _config.AuditApiKeyProtected
        };

        // ExecutePlan calls the callback for each job with a replaced flag, and every event is
        // stored through AuditService.Record before the sync below.
        var result = await Task.Run(() => PhotoService.ExecutePlan(
            jobs,
            conflicts,
            progress,
            token,
            (job, replaced) => AuditService.Record(AuditService.Create(job, replaced, auditAction, auditConfig))));

        // A failed sync does not fail the operation, because the files are already processed. The
        // pending count falls back to a local count, and if that fails too, the error is ignored.
        try
        {
            var sync = await Task.Run(() => AuditService.SyncPending(auditConfig));
            result.AuditPending = sync.Pending;
            if (sync.Sent > 0) AddLog($"Historial: {sync.Sent} eventos enviados al hosting.");
            if (sync.Pending > 0)
                AddLog($"Historial: {sync.Pending} eventos pendientes de sincronización.");
        }
        catch (Exception ex)
        {
            AddLog("Las fotos se procesaron, pero falló la sincronización del historial: " + ex.Message);
            try { result.AuditPending = AuditService.CountPending(); }
            catch { }
        }

        StatusText.Text = result.Summary(action);
        // With no jobs, ExecutePlan has nothing to report, so the progress bar is set to 100 here.
        if (jobs.Count == 0)
        {
            ProgressIndicator.Value = 100;
            PercentText.Text = "100%";
        }
        AddLog(StatusText.Text);
        foreach (var message in result.Messages) AddLog(message);
        RefreshAuditStatus();
    }

    /// <summary>
    /// Asks for confirmation and builds the organization plan on a worker thread. The plan runs
    /// under the operation lock.
    /// </summary>
    private async void Organize_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var answer = System.Windows.MessageBox.Show(this,
            "Las fotos con guion (-) se MOVERÁN a su carpeta. Las fotos sin guion se COPIARÁN y el original quedará en la raíz. Si ya existen, podrás comparar las dos versiones y decidir. ¿Organizar ahora?",
            "Organizar fotografías", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        if (!BeginOperation("Preparando organización...")) return;
        try
        {
            var source = SourcePathBox.Text.Trim();
            var token = _activeOperation!.Token;
            var plan = await Task.Run(() => PhotoService.BuildOrganizationPlan(source, token));
            await ReviewAndExecuteAsync(plan, "Organización finalizada", token);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Organización cancelada.";
            AddLog(StatusText.Text);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error al organizar.";
            AddLog(ex.Message);
        }
        finally
        {
            EndOperation();
        }
        // Runs after EndOperation has released the lock, so the rescan can start; it also runs
        // after a cancel or an error, so the lists match the disk.
        await RefreshAllAsync();
    }
    /// <summary>
    /// Takes the checked folders and the destination before the confirmation dialog, so the
    /// confirmed values are the ones the plan uses.
    /// </summary>
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var selected = _folders.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "Seleccioná al menos una carpeta para subir.", "CA Fotos", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var destination = DestinationPathBox.Text.Trim();
        var answer = System.Windows.MessageBox.Show(
            this,
            $"¿Copiar {selected.Count} carpetas completas (estructura e imágenes) a:\n{destination}?\n\n" +
            "También se copiarán las imágenes principales que quedan sueltas en la raíz, si corresponden a los códigos seleccionados.\n\n" +
            "Antes de reemplazar archivos existentes se abrirá una comparación visual. Las fotografías locales no se borrarán.",
            "Confirmar transferencia", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        if (!BeginOperation("Preparando transferencia al servidor...")) return;
        try
        {
            var source = SourcePathBox.Text.Trim();
            var token = _activeOperation!.Token;
            var plan = await Task.Run(() => FileTransferService.BuildUploadPlan(source, destination, selected, token));
            // Counts jobs whose source file sits directly in the source root, comparing without
            // case and ignoring a trailing separator. For example, with source D:\Fotos\, the file
            // D:\Fotos\A1.jpg counts as a root photo, but D:\Fotos\A1\x.jpg does not.
            var rootCount = plan.Count(x => string.Equals(
                Path.GetDirectoryName(x.SourceFile)?.TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase));
            AddLog($"Plan: {selected.Count} carpetas, {plan.Count - rootCount} fotografías internas " +
                   $"y {rootCount} fotografías principales sueltas.");
            AddLog("Raíz del servidor: " + destination);
            await ReviewAndExecuteAsync(
                plan,
                "Transferencia finalizada",
                token,
                ct => Task.Run(() => FileTransferService.EnsureSelectedFolderStructure(source, destination, selected, ct), ct));
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Transferencia cancelada.";
            AddLog(StatusText.Text);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error de transferencia.";
            AddLog(ex.Message);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Only signals the token; the running worker stops where it checks the token, and EndOperation
    /// then resets the controls.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _activeOperation?.Cancel();
        StatusText.Text = "Cancelando después del archivo actual...";
    }

    /// <summary>
    /// Ignored during an operation, so the checked folders cannot change while a scan rebuilds the
    /// list or an upload runs.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        foreach (var folder in _folders) folder.IsSelected = true;
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        foreach (var folder in _folders) folder.IsSelected = false;
    }
}
