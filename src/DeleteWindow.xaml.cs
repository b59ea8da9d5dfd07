/*
 * Looks up a code on the server, lists and previews the files found, and moves the loose files,
 * the code's folder or both to a trash location. Search runs DeletionService.Scan off the UI
 * thread and keeps the returned snapshot, which drives the list, the checkboxes and the Delete
 * button. Delete hands that same snapshot to DeletionService.MoveToTrash once ConfirmDeleteWindow
 * approves. Each selection change starts a size-bounded, downscaled preview load and cancels the
 * previous one through a shared token source. SetBusy and _working keep scans, moves and closing
 * from overlapping, and a move with no failures closes the window with Result set.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TelviVo.Models;
using TelviVo.Services;

namespace TelviVo;

public partial class DeleteWindow : Window
{
    private readonly string _serverRoot;
    private readonly AppConfig _config;
    private readonly ObservableCollection<ServerFile> _items = new();
    /// <summary>
    /// This holds the last successful scan. It is null before a search, while a search runs, after
    /// a failed search and after a partial move, and in each of those states Delete stays disabled.
    /// </summary>
    private DeletionSnapshot? _snapshot;
    /// <summary>
    /// This is the token source for the current preview load. It is replaced on every selection
    /// change and cancelled before a move and when the window closes.
    /// </summary>
    private CancellationTokenSource? _previewCancel;
    /// <summary>
    /// Set while a scan or move runs; Search, Close and Delete return early and the title bar
    /// cannot close the window, so two operations never overlap and no result is lost.
    /// </summary>
    private bool _working;

    /// <summary>
    /// This stays null unless MoveToTrash returned, so closing without a move, or after a move that
    /// threw, leaves it null.
    /// </summary>
    public DeletionResult? Result { get; private set; }

    public DeleteWindow(string serverRoot, AppConfig config)
    {
        InitializeComponent();
        _serverRoot = serverRoot;
        _config = config;
        FilesList.ItemsSource = _items;
        Closed += (_, _) => { _previewCancel?.Cancel(); _previewCancel?.Dispose(); };
        // A finished move closes through DialogResult while _working is still set.
        Closing += (_, e) => e.Cancel = _working && DialogResult is null;
    }

    private void SetBusy(bool busy)
    {
        _working = busy;
        SearchButton.IsEnabled = !busy;
        CodeBox.IsReadOnly = busy;
        // With no snapshot, the null-conditional comparisons give false: null > 0 and null == true
        // are both false, so both checkboxes and Delete stay disabled.
        LooseCheck.IsEnabled = !busy && _snapshot?.LooseFiles.Count > 0;
        FolderCheck.IsEnabled = !busy && _snapshot?.FolderExists == true;
        DeleteButton.IsEnabled = !busy && _snapshot?.HasAny == true;
        CloseButton.IsEnabled = !busy;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_working) return;
        // Clears the previous scan before awaiting, so a search that throws leaves no stale
        // snapshot for Delete to act on.
        _snapshot = null;
        _items.Clear();
        LooseCheck.IsChecked = false;
        FolderCheck.IsChecked = false;
        DeleteButton.IsEnabled = false;
        PreviewImage.Source = null;
        PreviewHint.Text = "Buscando fotografías...";
        SetBusy(true);
        try
        {
            var code = CodeBox.Text.Trim();
            ServerStatus.Text = "Consultando el servidor...";
            // The scan runs on a pool thread without cancellation, and the await resumes on the UI
            // thread, where _items may be changed.
            var snap = await Task.Run(() => DeletionService.Scan(_serverRoot, code, CancellationToken.None));
            _snapshot = snap;
            // Loose files are added before folder files, so the item selected at index 0 below is
            // a loose file whenever any exist.
            foreach (var file in snap.LooseFiles.Concat(snap.FolderFiles))
            {
                _items.Add(file);
            }

            LooseCheck.IsChecked = snap.LooseFiles.Count > 0;
            // The folder box is checked from FolderExists alone, so an empty folder is still
            // offered for removal.
            FolderCheck.IsChecked = snap.FolderExists;
            LooseCheck.Content = $"Imágenes sueltas: {snap.LooseFiles.Count} (foto principal y secundarias sin carpeta)";
            FolderCheck.Content = $"Carpeta «{snap.Code}» completa: {snap.FolderFiles.Count} archivos" +
                (snap.FolderFiles.Count == 0 && snap.FolderExists ? " (vacía)" : "");
            ServerStatus.Text = snap.HasAny
                ? $"Código {snap.Code}: {snap.LooseFiles.Count} foto(s) suelta(s) EN LA RAÍZ, " +
                  $"{snap.FolderFiles.Count} archivo(s) DENTRO DE LA CARPETA. " +
                  (snap.LooseFiles.Count == 0
                      ? "ATENCIÓN: no se encontró ninguna foto suelta en la raíz del servidor. "
                      : string.Empty) +
                  "La lista muestra rutas relativas al servidor."
                : $"No se encontraron fotografías ni carpeta del código {snap.Code}.";
            ActionHint.Text = snap.HasAny
                ? (snap.LooseFiles.Count == 0
                    ? "No hay imagen principal en la raíz del servidor para retirar. Revisá si fue subida."
                    : "Las fotos sueltas y la carpeta se retiran por separado; confirmá escribiendo el código.")
                : "No hay elementos que retirar.";
            // Selecting the first item raises FilesList_SelectionChanged, which starts its
            // preview.
            if (_items.Count > 0) FilesList.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only I/O, access, argument and invalid-operation errors are reported here; any other
            // exception leaves the handler.
            ServerStatus.Text = "Error de búsqueda: " + ex.Message;
            ActionHint.Text = "No se modificó ningún archivo.";
        }
        finally
        {
            // Controls are re-enabled from the new _snapshot, which is still null after an error.
            SetBusy(false);
        }
    }

    private async void FilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cancelling and replacing the token means only the latest selection's load may reach
        // PreviewImage.
        _previewCancel?.Cancel();
        _previewCancel?.Dispose();
        _previewCancel = new CancellationTokenSource();
        var token = _previewCancel.Token;
        PreviewImage.Source = null;
        PreviewHint.Visibility = Visibility.Visible;

        // The selection is also null after Search clears _items and after Delete clears the
        // selection.
        var selected = FilesList.SelectedItem as ServerFile;
        if (selected is null)
        {
            SelectedFileText.Text = "Vista previa";
            PreviewHint.Text = "Seleccioná una fotografía.";
            return;
        }

        SelectedFileText.Text = selected.DisplayName;
        PreviewInfo.Text = $"{selected.SizeText} · {selected.ModifiedUtc.ToLocalTime():dd/MM/yyyy HH:mm}\n{selected.FullPath}";
        if (!selected.IsImage)
        {
            PreviewHint.Text = "Este archivo no es una imagen; se incluye en la carpeta completa.";
            return;
        }

        PreviewHint.Text = "Cargando imagen desde el servidor...";
        try
        {
            // Reads the whole file off the UI thread. ReadWrite and Delete sharing let other
            // handles write, delete or move the file while it is open.
            var bytes = await Task.Run(async () =>
            {
                await using var stream = new FileStream(selected.FullPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 80 * 1024, FileOptions.Asynchronous);
                // Files larger than 125,829,120 bytes (120 MiB) return null instead of being read.
                if (stream.Length > 120L * 1024 * 1024) return null;
                await using var memory = new MemoryStream();
                await stream.CopyToAsync(memory, token);
                return memory.ToArray();
            }, token);
            // A newer selection may have cancelled this token or changed the selected item during
            // the await, and either way this result is dropped.
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(FilesList.SelectedItem, selected)) return;
            if (bytes is null)
            {
                PreviewHint.Text = "Imagen mayor a 120 MB. No se carga la miniatura.";
                return;
            }

            // Intento WIC y fallback System.Drawing.
            try
            {
                // OnLoad caching decodes everything during EndInit, so the memory stream can be
                // disposed afterwards. DecodePixelWidth 560 keeps the aspect ratio, and Freeze
                // makes the bitmap immutable.
                using var ms = new MemoryStream(bytes, writable: false);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.DecodePixelWidth = 560;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                PreviewImage.Source = bitmap;
            }
            catch
            {
                using var ms = new MemoryStream(bytes, writable: false);
                using var src = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
                // Fits the image in 560×480 without enlarging it. A 2800×1400 image gives min(0.2,
                // 0.343) = 0.2, so 560×280; a 300×200 image gives a scale above 1, which is capped
                // at 1, so it stays 300×200.
                double scale = Math.Min(560.0 / src.Width, 480.0 / src.Height);
                int w = Math.Max(1, (int)Math.Round(src.Width * Math.Min(scale, 1.0)));
                int h = Math.Max(1, (int)Math.Round(src.Height * Math.Min(scale, 1.0)));
                using var canvas = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(canvas))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, w, h);
                }

                using var png = new MemoryStream();
                canvas.Save(png, ImageFormat.Png);
                png.Position = 0;
                // Re-encoding as PNG lets WPF load the GDI+ result, and OnLoad copies the pixels
                // before png is disposed. An exception thrown in this fallback reaches the outer
                // catch.
                var frame = BitmapFrame.Create(png, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
                frame.Freeze();
                PreviewImage.Source = frame;
            }
            PreviewHint.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures of a cancelled load are not shown, so they cannot overwrite the hint of a
            // newer selection.
            if (!token.IsCancellationRequested) PreviewHint.Text = "No se pudo mostrar: " + ex.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_working) DialogResult = false;
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_working || _snapshot is null || !_snapshot.HasAny) return;

        var loose = LooseCheck.IsChecked == true;
        var folder = FolderCheck.IsChecked == true;
        if (!loose && !folder)
        {
            MessageBox.Show(this, "Marcá la imagen suelta, la carpeta o ambas.", "CA Fotos");
            return;
        }

        // The file count is only displayed. For example, 3 loose files and 10 folder files with
        // only the folder checked shows 10.
        var confirm = new ConfirmDeleteWindow(_snapshot.Code,
            (loose ? _snapshot.LooseFiles.Count : 0) + (folder ? _snapshot.FolderFiles.Count : 0),
            loose, folder)
        {
            Owner = this
        };
        if (confirm.ShowDialog() != true) return;

        // Cancels any preview read, then clears the image and the selection, so no preview is
        // loading while files are moved.
        _previewCancel?.Cancel();
        PreviewImage.Source = null;
        FilesList.SelectedItem = null;
        PreviewHint.Text = "Liberando vista previa para retirar archivos...";
        PreviewHint.Visibility = Visibility.Visible;
        SetBusy(true);
        try
        {
            ServerStatus.Text = "Trasladando las fotografías seleccionadas a la papelera...";
            // MoveToTrash receives the snapshot from the last search, not a fresh scan, together
            // with the two choices.
            var result = await Task.Run(() => DeletionService.MoveToTrash(
                _snapshot,
                loose,
                folder,
                _config,
                CancellationToken.None));
            Result = result;
            ServerStatus.Text = $"Fotos sueltas retiradas: {result.LooseFilesArchived}; " +
                $"archivos en carpeta: {result.FolderFilesArchived}; " +
                $"carpeta: {(result.FolderArchived ? "retirada" : "no retirada")}; " +
                $"incidencias: {result.Failed}.";
            MessageBox.Show(this,
                $"FOTOS SUELTAS retiradas: {result.LooseFilesArchived}\n" +
                $"CARPETA retirada: {(result.FolderArchived ? "Sí" : "No")}\n" +
                $"Archivos dentro de carpeta: {result.FolderFilesArchived}\n" +
                $"Incidencias: {result.Failed}\n\n" +
                $"Papelera:\n{result.TrashLocation}\n\n" +
                (result.Messages.Count == 0 ? string.Empty : "DETALLES:\n" + string.Join("\n", result.Messages.Take(25))) +
                (result.Failed > 0 ? "\n\nATENCIÓN: retirada parcial o verificación fallida." : "\n\nRetiro verificado. Recuperable desde la papelera."),
                "CA Fotos · Resultado", MessageBoxButton.OK,
                result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // Only a move with zero failures closes the window, returning true with Result set.
            if (result.Failed == 0)
            {
                DialogResult = true;
                return;
            }

            // After a partial move the snapshot is dropped, so Delete stays disabled until the
            // user searches again, while Result keeps the partial counts.
            _snapshot = null;
            LooseCheck.IsChecked = false;
            FolderCheck.IsChecked = false;
            DeleteButton.IsEnabled = false;
            ActionHint.Text = "Retiro parcial: volvé a buscar el código y revisá los elementos restantes.";
        }
        catch (Exception ex)
        {
            // If the move throws, Result is not set and the window stays open.
            ServerStatus.Text = "No se pudo completar la retirada: " + ex.Message;
            MessageBox.Show(this,
                "No se confirmó la eliminación. Revisá los archivos en el servidor.\n\n" + ex.Message,
                "CA Fotos · Eliminación detenida", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Controls are reset only while the window is still loaded; after a successful move
            // the window is closing.
            if (IsLoaded) SetBusy(false);
        }
    }
}
