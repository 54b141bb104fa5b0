using Microsoft.Data.Sqlite;

namespace PelneVel.Desktop.Services;

public static class DatabaseService
{
    /// <summary>
    /// Built anew on every read, so it follows the current AppPaths.DatabasePath. ReadWriteCreate
    /// makes Open create the file when it is absent, and Shared cache lets connections in this
    /// process share one page cache.
    /// </summary>
    public static string ConnectionString
    {
        get
        {
            return new SqliteConnectionStringBuilder
            {
                DataSource = AppPaths.DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            }.ToString();
        }
    }

    /// <summary>
    /// The order of steps matters: tables must exist before EnsureColumn alters them, and the
    /// installment index needs a column that may only exist after EnsureColumn has run.
    /// </summary>
    public static void Initialize()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using (var pragma = connection.CreateCommand())
        {
            // foreign_keys and busy_timeout are per-connection settings in SQLite, so they only
            // affect this connection, while journal_mode=WAL is stored in the file and persists
            // for later connections. Without foreign_keys ON, the ON DELETE clauses below would
            // not fire here. busy_timeout makes a locked database wait up to 5000 ms before
            // failing.
            pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000;";
            pragma.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        // Money is kept as integer cents, with CHECKs keeping amounts above zero, paid amounts at
        // zero or more, and installment_count between 2 and 36. Deleting a customer cascades to
        // debts, sales, payments and credits, but message_logs keep their rows with customer_id
        // set to NULL. Each payment can have one allocation row per debt and at most one credit
        // row. license_mode is inserted only when missing, so an existing value stays, whereas
        // schema_version is overwritten with '10' on every run.
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS app_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    full_name TEXT NOT NULL,
    phone TEXT NOT NULL DEFAULT '',
    email TEXT NOT NULL DEFAULT '',
    address TEXT NOT NULL DEFAULT '',
    note TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_customers_full_name ON customers(full_name);
CREATE INDEX IF NOT EXISTS idx_customers_phone ON customers(phone);

CREATE TABLE IF NOT EXISTS debts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    amount_cents INTEGER NOT NULL CHECK(amount_cents > 0),
    paid_amount_cents INTEGER NOT NULL DEFAULT 0 CHECK(paid_amount_cents >= 0),
    debt_date TEXT NOT NULL,
    is_closed INTEGER NOT NULL DEFAULT 0,
    closed_at TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_debts_customer_date ON debts(customer_id, debt_date, id);
CREATE INDEX IF NOT EXISTS idx_debts_open ON debts(customer_id, is_closed);

CREATE TABLE IF NOT EXISTS installment_sales (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    product_service_name TEXT NOT NULL DEFAULT '',
    total_amount_cents INTEGER NOT NULL CHECK(total_amount_cents > 0),
    installment_count INTEGER NOT NULL CHECK(installment_count BETWEEN 2 AND 36),
    is_monthly INTEGER NOT NULL DEFAULT 1,
    first_due_date TEXT NOT NULL,
    sale_date TEXT NOT NULL,
    has_invoice INTEGER NOT NULL DEFAULT 0,
    invoice_number TEXT NOT NULL DEFAULT '',
    invoice_date TEXT NULL,
    description TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_installment_sales_customer ON installment_sales(customer_id, created_at);

CREATE TABLE IF NOT EXISTS payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    amount_cents INTEGER NOT NULL CHECK(amount_cents > 0),
    payment_date TEXT NOT NULL,
    note TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_payments_customer_date ON payments(customer_id, payment_date, id);

CREATE TABLE IF NOT EXISTS payment_allocations (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    payment_id INTEGER NOT NULL,
    debt_id INTEGER NOT NULL,
    amount_cents INTEGER NOT NULL CHECK(amount_cents > 0),
    created_at TEXT NOT NULL,
    FOREIGN KEY(payment_id) REFERENCES payments(id) ON DELETE CASCADE,
    FOREIGN KEY(debt_id) REFERENCES debts(id) ON DELETE CASCADE,
    UNIQUE(payment_id, debt_id)
);

CREATE INDEX IF NOT EXISTS idx_allocations_payment ON payment_allocations(payment_id);
CREATE INDEX IF NOT EXISTS idx_allocations_debt ON payment_allocations(debt_id);

CREATE TABLE IF NOT EXISTS customer_credits (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    payment_id INTEGER NOT NULL UNIQUE,
    amount_cents INTEGER NOT NULL CHECK(amount_cents > 0),
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE,
    FOREIGN KEY(payment_id) REFERENCES payments(id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_customer_credits_customer ON customer_credits(customer_id);

CREATE TABLE IF NOT EXISTS notification_reads (
    notification_key TEXT PRIMARY KEY,
    read_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS message_logs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NULL,
    channel TEXT NOT NULL CHECK(channel IN ('SMS', 'E-posta')),
    recipient TEXT NOT NULL DEFAULT '',
    subject TEXT NOT NULL DEFAULT '',
    body TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT 'Yerel Test',
    service_message_id TEXT NOT NULL DEFAULT '',
    error_message TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    sent_at TEXT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE SET NULL
);

CREATE INDEX IF NOT EXISTS idx_message_logs_customer ON message_logs(customer_id, id);
CREATE INDEX IF NOT EXISTS idx_message_logs_channel ON message_logs(channel, id);

INSERT OR IGNORE INTO app_meta(key, value) VALUES('license_mode', 'free');
INSERT INTO app_meta(key, value) VALUES('schema_version', '10')
ON CONFLICT(key) DO UPDATE SET value='10';
";
        command.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS never changes an existing table, so databases built before
        // these columns existed gain them only here. SQLite requires a NOT NULL column added by
        // ALTER TABLE to have a non-null default, and each NOT NULL definition here supplies one.
        EnsureColumn(connection, "customers", "company_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "debts", "product_service_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "debts", "due_date", "TEXT NULL");
        EnsureColumn(connection, "debts", "has_invoice", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, "debts", "invoice_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "debts", "invoice_date", "TEXT NULL");
        EnsureColumn(connection, "payments", "payment_type", "TEXT NOT NULL DEFAULT 'Nakit'");
        EnsureColumn(connection, "payments", "target_debt_id", "INTEGER NULL");
        EnsureColumn(connection, "debts", "installment_sale_id", "INTEGER NULL");
        EnsureColumn(connection, "debts", "installment_no", "INTEGER NULL");
        EnsureColumn(connection, "debts", "installment_count", "INTEGER NULL");
        // On a table made by the CREATE above, the column already exists and this call changes
        // nothing. On an older table it is added as nullable, unlike the NOT NULL declaration
        // above.
        EnsureColumn(connection, "installment_sales", "sale_date", "TEXT NULL");
        using (var indexCommand = connection.CreateCommand())
        {
            // Runs after the EnsureColumn calls because on an older debts table
            // installment_sale_id exists only once its EnsureColumn call has run; in the main
            // batch the index would fail there.
            indexCommand.CommandText = "CREATE INDEX IF NOT EXISTS idx_debts_installment_sale ON debts(installment_sale_id, installment_no);";
            indexCommand.ExecuteNonQuery();
        }
    }

    private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
    {
        using var check = connection.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table})";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            // Field 1 of each table_info row is the column name. The comparison ignores case, as
            // SQLite identifiers do.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        }
        reader.Close();

        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        alter.ExecuteNonQuery();
    }
}
