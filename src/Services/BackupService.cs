/*
 * Backs up and restores the local database with SQLite's online backup, so pages still in the
 * write-ahead log are part of the copy. A restore first checks that the file is a PelneVel
 * database, keeps a safety copy of the current data under the data directory, copies the backup
 * over the live database, brings it to the current schema as a start does, and signs its customers
 * again for this computer where the free limit allows it.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace PelneVel.Desktop.Services;

public sealed class BackupService
{
    /// <summary>
    /// Replaces a file at the path. A .ytbackup and a .db are the same SQLite file.
    /// </summary>
    public void CreateBackup(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        using var source = new SqliteConnection(DatabaseService.ConnectionString);
        source.Open();
        using var target = new SqliteConnection(FileConnectionString(path, SqliteOpenMode.ReadWriteCreate));
        target.Open();
        source.BackupDatabase(target);
    }

    /// <summary>
    /// Throws InvalidOperationException before touching the live data when the file does not open
    /// as SQLite or has no customers table.
    /// </summary>
    public void RestoreBackup(string path)
    {
        using var backup = new SqliteConnection(FileConnectionString(path, SqliteOpenMode.ReadOnly));
        try
        {
            backup.Open();
            using var check = backup.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='customers';";
            if (Convert.ToInt32(check.ExecuteScalar()) != 1) throw new InvalidDataException();
        }
        catch (Exception ex) when (ex is SqliteException or InvalidDataException)
        {
            throw new InvalidOperationException("Seçilen dosya geçerli bir PelneVel yedeği değil. Mevcut verileriniz değiştirilmedi.");
        }

        CreateBackup(Path.Combine(AppPaths.DataDirectory, $"geri_yukleme_oncesi_{DateTime.Now:yyyyMMdd_HHmmss}.ytbackup"));

        using (var live = new SqliteConnection(DatabaseService.ConnectionString))
        {
            live.Open();
            backup.BackupDatabase(live);
        }

        DatabaseService.Initialize();
        CustomerIntegrityService.Initialize();
        CustomerIntegrityService.RebuildAfterTrustedRestore();
    }

    /// <summary>
    /// Pooling is off so no idle connection keeps the backup file open once the call returns.
    /// </summary>
    private static string FileConnectionString(string path, SqliteOpenMode mode) => new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = mode,
        Pooling = false
    }.ToString();
}
