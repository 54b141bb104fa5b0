/*
 * Runs startup in a fixed order: licensing, then the local database, then customer integrity
 * checks and an optional password prompt, and then the main window. If opening the database
 * throws, it restores the backup named in a pointer file when that backup exists, shows an error
 * and shuts down.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Services;
using PelneVel.Desktop.Views;

namespace PelneVel.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LicenseService.Initialize();

        var restorePointer = Path.Combine(AppPaths.DataDirectory, "pending_update_restore.txt");
        try
        {
            DatabaseService.Initialize();
            // Removing the pointer after a successful open means a later failure cannot restore an
            // outdated backup.
            if (File.Exists(restorePointer)) File.Delete(restorePointer);
        }
        catch (Exception exception)
        {
            var restored = false;
            Exception? restoreError = null;
            try
            {
                if (File.Exists(restorePointer))
                {
                    var backup = File.ReadAllText(restorePointer).Trim();
                    if (File.Exists(backup))
                    {
                        // The failed open left pooled connections holding the database and its
                        // journal files open, which Windows would not let be deleted or replaced.
                        SqliteConnection.ClearAllPools();
                        // The backup is copied beside the database first, so a backup that can't
                        // be read fails before anything of the current data is touched.
                        var staged = AppPaths.DatabasePath + ".restore";
                        File.Copy(backup, staged, true);
                        // Stale WAL and shared-memory files are deleted before the copy takes the
                        // database's place so SQLite cannot apply leftover journal pages to it.
                        foreach (var suffix in new[] { "-wal", "-shm" })
                        {
                            var sidecar = AppPaths.DatabasePath + suffix;
                            if (File.Exists(sidecar)) File.Delete(sidecar);
                        }
                        File.Move(staged, AppPaths.DatabasePath, true);
                        restored = true;
                    }
                    // The pointer is removed even when its backup is missing, so a restore is
                    // tried only once.
                    File.Delete(restorePointer);
                }
            }
            catch (Exception error) { restoreError = error; }

            MessageBox.Show(restored
                ? "Güncelleme sırasında yerel veritabanı yükseltilemedi. Güncelleme öncesi yedeğiniz otomatik olarak geri yüklendi. Veri kaybını önlemek için program kapatılacak.\n\n" + exception.Message
                : restoreError != null
                ? "Yerel veritabanı başlatılamadı ve güncelleme öncesi yedeğiniz geri yüklenemedi. Program kapatılacak.\n\n" + exception.Message + "\n\n" + restoreError.Message
                : "Yerel veritabanı başlatılamadı. Verilerinizin üzerine yazılmadı. Program kapatılacak.\n\n" + exception.Message,
                "PelneVel Veritabanı", MessageBoxButton.OK, MessageBoxImage.Error);
            // The return keeps the integrity check and password prompt from running.
            Shutdown(); return;
        }
        CustomerIntegrityService.Initialize();
        if (AppSettingsService.HasAppPassword)
        {
            // While the dialog is the only window, closing it must not end the app on its own.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var unlock = new AppUnlockWindow();
            // A dialog result of false or null both end the app.
            if (unlock.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        // Opened here rather than through StartupUri, which WPF follows even after Shutdown().
        new MainWindow().Show();
    }
}
