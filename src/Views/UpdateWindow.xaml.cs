/*
 * Offers a newer release: it shows the installed and the new version, the release notes, the
 * current features and the download size. Güncelle runs UpdateService's download, check and backup
 * steps, starts the installer and shuts the program down so the installer can replace it. Daha
 * Sonra closes the window; for a mandatory update, closing the window ends the program.
 */
using System.Windows;
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Views;

public partial class UpdateWindow : Window
{
    private readonly DesktopUpdateInfo _info;
    private bool _installing;

    public UpdateWindow(DesktopUpdateInfo info, string current)
    {
        InitializeComponent();
        _info = info;
        VersionText.Text = $"Kurulu sürüm: v{current} • Yeni sürüm: v{info.Version}";
        SizeText.Text = info.SizeBytes > 0 ? $"İndirme boyutu: {info.SizeBytes / 1048576.0:N1} MB" : "İndirme boyutu bilinmiyor";
        ReleaseNotesBox.Text = info.ReleaseNotes;
        CurrentFeaturesBox.Text = info.CurrentFeatures;
        MandatoryText.Visibility = info.Mandatory ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = LaterButton.IsEnabled = false;
        UpdateButton.Content = "İndiriliyor...";
        try
        {
            var file = await UpdateService.PrepareAsync(_info);
            UpdateService.StartInstaller(_info, file);
            _installing = true;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Güncelleme kurulamadı.\n\n" + ex.Message, "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateButton.Content = "Güncelle";
            UpdateButton.IsEnabled = LaterButton.IsEnabled = true;
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A mandatory update left uninstalled ends the program.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (_info.Mandatory && !_installing) Application.Current.Shutdown();
    }
}
