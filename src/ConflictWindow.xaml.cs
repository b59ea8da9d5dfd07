using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TelviVo.Models;

namespace TelviVo;

public partial class ConflictWindow : Window
{
    /// <summary>
    /// The decisions are written straight into each conflict's ReplaceExisting through the check
    /// boxes; the caller reads them after DialogResult true.
    /// </summary>
    public ConflictWindow(List<FileConflict> conflicts)
    {
        InitializeComponent();
        ConflictGrid.ItemsSource = conflicts;
        if (conflicts.Count > 0) ConflictGrid.SelectedIndex = 0;
    }

    private void ConflictGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var conflict = ConflictGrid.SelectedItem as FileConflict;
        SourceImage.Source = conflict is null ? null : LoadImage(conflict.SourceFile);
        DestinationImage.Source = conflict is null ? null : LoadImage(conflict.DestinationFile);
        SourceInfo.Text = conflict is null ? "" : Describe(conflict.SourceFile, conflict.SourceSize, conflict.SourceModifiedUtc);
        DestinationInfo.Text = conflict is null ? "" : Describe(conflict.DestinationFile, conflict.DestinationSize, conflict.DestinationModifiedUtc);
    }

    private static string Describe(string path, long size, DateTime modifiedUtc) =>
        $"{size / 1024.0:N1} KB · {modifiedUtc.ToLocalTime():dd/MM/yyyy HH:mm}\n{path}";

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so no photo stays open while it is shown; an
    /// unreadable one leaves its side empty.
    /// </summary>
    private static BitmapImage? LoadImage(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.DecodePixelWidth = 560;
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
