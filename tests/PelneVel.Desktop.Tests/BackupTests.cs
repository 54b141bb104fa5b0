/*
 * Backup and restore through BackupService: a backup brings the earlier data back with a safety
 * copy of what it replaced, and a file that is not a PelneVel database is refused without touching
 * the data.
 */
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

/// <summary>
/// Each fact builds on helpers of LedgerTest (AddCustomer, Finance, Customers, Root, Execute), and
/// writes its backup files under Root rather than in the data directory.
/// </summary>
public sealed class BackupTests : LedgerTest
{
    /// <summary>
    /// xUnit builds a new class instance for each fact, so every test gets its own BackupService.
    /// </summary>
    private readonly BackupService _backups = new();

    [Fact]
    public void RestoreBringsTheBackedUpDataBack()
    {
        var id = AddCustomer("Ali Veli");
        Finance.AddDebt(id, 100m, DateTime.Today, "yedekteki borç");
        var backup = Path.Combine(Root, "yedek.ytbackup");
        // The backup is taken while there is one customer with an open debt of 100.
        _backups.CreateBackup(backup);

        // After the backup, a second customer is added and a payment of 100 settles the debt, so a
        // restore that works must undo both.
        AddCustomer("Sonradan Eklenen");
        Finance.AddPayment(id, 100m, DateTime.Today, "");
        _backups.RestoreBackup(backup);

        var customer = Assert.Single(Customers.GetAll());
        Assert.Equal(100m, Finance.GetCustomerOpenDebt(id));
        // Exactly one safety copy of the replaced data is expected in the data directory, named
        // with the geri_yukleme_oncesi_ prefix.
        Assert.Single(Directory.GetFiles(AppPaths.DataDirectory, "geri_yukleme_oncesi_*.ytbackup"));
        // A restored file must not count as data changed outside the program; the update that
        // follows also checks that writes still go through afterwards.
        Assert.False(LicenseService.IntegrityCompromised);
        customer.Phone = "0555";
        Customers.Update(customer);
        Assert.Equal("0555", Customers.GetAll().Single().Phone);
    }

    [Fact]
    public void FileThatIsNotAPelneVelDatabaseIsRefused()
    {
        AddCustomer("Ali Veli");
        var text = Path.Combine(Root, "not.ytbackup");
        File.WriteAllText(text, "bu bir veritabanı değil");
        var otherDatabase = Path.Combine(Root, "other.db");
        // ATTACH makes SQLite create other.db as a real database file holding an unrelated table,
        // so the second refusal is for a valid database that is not a PelneVel one, not just for
        // unreadable bytes.
        Execute($"ATTACH DATABASE '{otherDatabase}' AS other; CREATE TABLE other.notes(id INTEGER);");

        Assert.Throws<InvalidOperationException>(() => _backups.RestoreBackup(text));
        Assert.Throws<InvalidOperationException>(() => _backups.RestoreBackup(otherDatabase));

        // Neither refused restore may change the data or leave a safety copy behind.
        Assert.Equal("Ali Veli", Assert.Single(Customers.GetAll()).FullName);
        Assert.Empty(Directory.GetFiles(AppPaths.DataDirectory, "geri_yukleme_oncesi_*"));
    }
}
