/*
 * The base of every test: a fresh data folder of its own under a temporary folder (on Linux the
 * user's local application data follows XDG_DATA_HOME), started as App.OnStartup starts the
 * program, and removed again afterwards. The program's state is process-wide, so the tests run
 * one at a time.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneVel.Desktop.Tests;

public abstract class LedgerTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("pelnevel-test-").FullName;
    protected readonly CustomerService Customers = new();
    protected readonly FinancialService Finance = new();
    protected readonly ReportService Reports = new();

    protected LedgerTest(bool start = true)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        if (start) Start();
    }

    /// <summary>
    /// The order of App.OnStartup.
    /// </summary>
    protected static void Start()
    {
        LicenseService.Initialize();
        DatabaseService.Initialize();
        CustomerIntegrityService.Initialize();
    }

    protected long AddCustomer(string name, string phone = "") => Customers.Add(new Customer { FullName = name, Phone = phone });

    protected static void Execute(string sql)
    {
        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
        GC.SuppressFinalize(this);
    }
}
