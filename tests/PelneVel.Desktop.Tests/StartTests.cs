/*
 * Starting the program creates the database at the current schema and upgrades an older one without
 * losing its rows.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

public sealed class StartTests : LedgerTest
{
    /// <summary>
    /// The base constructor still points XDG_DATA_HOME at this test's folder but skips starting, so
    /// each test can prepare the folder first.
    /// </summary>
    public StartTests() : base(start: false) { }

    [Fact]
    public void FreshStartCreatesTheCurrentSchema()
    {
        Start();

        // The database lies under the test's temporary folder, which shows the XDG_DATA_HOME
        // redirect takes effect.
        Assert.StartsWith(Root, AppPaths.DatabasePath);
        Assert.True(File.Exists(AppPaths.DatabasePath));
        // A fresh start writes schema version "10" and free licence mode.
        Assert.Equal("10", AppSettingsService.Get("schema_version", ""));
        Assert.Equal("free", AppSettingsService.Get("license_mode", ""));
        Assert.Contains("installment_sale_id", Columns("debts"));
        Assert.False(LicenseService.IsLicensed);
        Assert.False(LicenseService.IntegrityCompromised);
    }

    [Fact]
    public void OlderSchemaGainsMissingColumnsAndKeepsItsRows()
    {
        // Builds the older tables, with amounts in cents, before Start, using the same connection
        // string Start will open.
        Execute("""
            CREATE TABLE customers (id INTEGER PRIMARY KEY AUTOINCREMENT, full_name TEXT NOT NULL, phone TEXT NOT NULL DEFAULT '', email TEXT NOT NULL DEFAULT '', address TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE debts (id INTEGER PRIMARY KEY AUTOINCREMENT, customer_id INTEGER NOT NULL, description TEXT NOT NULL DEFAULT '', amount_cents INTEGER NOT NULL, paid_amount_cents INTEGER NOT NULL DEFAULT 0, debt_date TEXT NOT NULL, is_closed INTEGER NOT NULL DEFAULT 0, closed_at TEXT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE payments (id INTEGER PRIMARY KEY AUTOINCREMENT, customer_id INTEGER NOT NULL, amount_cents INTEGER NOT NULL, payment_date TEXT NOT NULL, note TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            INSERT INTO customers(full_name, created_at, updated_at) VALUES('Eski Müşteri', '2024-01-01T00:00:00.0000000', '2024-01-01T00:00:00.0000000');
            INSERT INTO debts(customer_id, description, amount_cents, debt_date, created_at, updated_at) VALUES(1, 'Eski borç', 5000, '2024-01-02', '2024-01-02T00:00:00.0000000', '2024-01-02T00:00:00.0000000');
            INSERT INTO payments(customer_id, amount_cents, payment_date, created_at, updated_at) VALUES(1, 2000, '2024-01-03', '2024-01-03T00:00:00.0000000', '2024-01-03T00:00:00.0000000');
            """);

        // Start finds the older tables and adds the missing columns without dropping the rows.
        Start();

        Assert.Contains("company_name", Columns("customers"));
        Assert.Contains("due_date", Columns("debts"));
        Assert.Contains("payment_type", Columns("payments"));
        var customer = Assert.Single(Customers.GetAll());
        Assert.Equal("Eski Müşteri", customer.FullName);
        // The older payment gets the default payment type "Nakit".
        Assert.Equal("Nakit", Assert.Single(Finance.GetCustomerPayments(customer.Id)).PaymentType);
        // 5000 cents is read back as an amount of 50.
        Assert.Equal(50m, Assert.Single(Finance.GetCustomerDebts(customer.Id)).Amount);
        // The adopted customer was signed at the first start, so it can be edited.
        customer.Note = "güncel";
        // This update passes only if the adopted row was accepted at start.
        Customers.Update(customer);
    }

    private static List<string> Columns(string table)
    {
        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({table})";
        using var reader = command.ExecuteReader();
        var columns = new List<string>();
        while (reader.Read()) columns.Add(reader.GetString(1));
        return columns;
    }
}
