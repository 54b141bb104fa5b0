/*
 * Keeps customer records in SQLite and maintains a separate table of per-customer HMAC-SHA256
 * signatures, so that changes made outside these methods show up as mismatches. CustomerService
 * does the reads and writes. Each write first asks LicenseService whether writing is allowed and
 * refreshes the integrity state. It then writes the row and signs it inside the same transaction
 * before committing. CustomerIntegrityService recomputes every signature on refresh, counts
 * mismatched, unsigned and orphaned entries, and reports them with the customer count to
 * LicenseService. Initialize must run before the other calls so that the signature table exists
 * and first-run adoption has happened.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public static class CustomerIntegrityService
{
    /// <summary>
    /// Loaded once, when the class is first used. Every signature is keyed by it, so if a different
    /// key is returned on a later run, every stored signature fails to match on the next refresh.
    /// </summary>
    private static readonly byte[] Key = LocalSecurityService.GetOrCreateIntegrityKey();

    /// <summary>
    /// Creates the signature table, runs the one-time adoption guarded by the
    /// customer_integrity_initialized meta flag, then publishes the current state. The ON DELETE
    /// CASCADE only fires because OpenConnection turns foreign_keys on, so deleting a customer also
    /// drops its signature row.
    /// </summary>
    public static void Initialize()
    {
        using var c = OpenConnection();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = """
CREATE TABLE IF NOT EXISTS customer_integrity (
    customer_id INTEGER PRIMARY KEY,
    signature TEXT NOT NULL,
    signed_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS idx_customer_integrity_signed_at ON customer_integrity(signed_at);
""";
            cmd.ExecuteNonQuery();
        }

        // First launch/upgrade only. Existing trial customers are adopted once, so a
        // version upgrade does not incorrectly lock existing users.
        if (GetMeta(c, "customer_integrity_initialized") != "1")
        {
            var existingCustomers = CountCustomers(c);
            // Adoption signs whatever rows exist, exactly as they are. For example, four customers
            // found on upgrade get four fresh signatures. With six or more and no license, nothing
            // is signed, and the flag is still set so that adoption is never retried.
            if (LicenseService.IsLicensed || existingCustomers <= 5)
            {
                SignAll(c);
                SetMeta(c, "customer_integrity_initialized", "1");
            }
            else
            {
                // Do not treat unsigned records as trusted after a tampered first upgrade.
                SetMeta(c, "customer_integrity_initialized", "1");
            }
        }

        RefreshState(c);
    }

    public static void RefreshState()
    {
        using var c = OpenConnection();
        RefreshState(c);
    }

    /// <summary>
    /// Reads the row back through the caller's transaction, so the signature covers the values
    /// actually stored, including timestamps, rather than the caller's object. If the id is absent
    /// it throws, and the caller's transaction is disposed without commit, which rolls the write
    /// back.
    /// </summary>
    public static void SignCustomer(SqliteConnection connection, SqliteTransaction tx, long customerId)
    {
        var customer = ReadCustomer(connection, tx, customerId) ?? throw new InvalidOperationException("Müşteri bütünlük kaydı oluşturulamadı.");
        var signature = ComputeSignature(customer);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The upsert keeps exactly one signature row per customer, so re-signing after an update
        // replaces the old signature instead of failing on the primary key.
        cmd.CommandText = """
INSERT INTO customer_integrity(customer_id, signature, signed_at)
VALUES($id,$signature,$signed_at)
ON CONFLICT(customer_id) DO UPDATE SET signature=excluded.signature, signed_at=excluded.signed_at;
""";
        cmd.Parameters.AddWithValue("$id", customerId);
        cmd.Parameters.AddWithValue("$signature", signature);
        // signed_at is stored for reference only and is not part of the signed data.
        cmd.Parameters.AddWithValue("$signed_at", DateTime.Now.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Used after a successful license activation.
    /// </summary>
    public static void AdoptAllAfterLicenseActivation()
    {
        using var c = OpenConnection();
        SignAll(c);
        SetMeta(c, "customer_integrity_initialized", "1");
        RefreshState(c);
    }

    /// <summary>
    /// Re-signs only when licensed or at most five customers exist. Otherwise existing signatures
    /// are left untouched, and the refresh below reports whatever no longer matches.
    /// </summary>
    public static void RebuildAfterTrustedRestore()
    {
        using var c = OpenConnection();
        var count = CountCustomers(c);
        if (LicenseService.IsLicensed || count <= 5)
        {
            SignAll(c);
            SetMeta(c, "customer_integrity_initialized", "1");
        }
        RefreshState(c);
    }

    /// <summary>
    /// Recomputes every customer's signature and compares it with the stored one. For example,
    /// customers 1, 2 and 3 with stored signatures for 1, 2 and 4 give invalid = 1 (customer 3 is
    /// unsigned) and orphanSignatures = 1 (id 4). LicenseService then receives flag true, count 3
    /// and problem count 2.
    /// </summary>
    private static void RefreshState(SqliteConnection connection)
    {
        var customers = ReadAllCustomers(connection);
        var stored = new Dictionary<long, string>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT customer_id, signature FROM customer_integrity;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) stored[r.GetInt64(0)] = r.GetString(1);
        }

        int invalid = 0;
        foreach (var customer in customers)
        {
            // FixedTimeEquals returns false when the lengths differ, so an empty or truncated
            // stored signature counts as invalid, just like a missing one.
            if (!stored.TryGetValue(customer.Id, out var signature) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(signature), Encoding.UTF8.GetBytes(ComputeSignature(customer))))
                invalid++;
        }

        var customerIds = customers.Select(x => x.Id).ToHashSet();
        // Orphans are signatures whose customer row is gone. Because of the cascade, a normal
        // Delete does not leave one.
        var orphanSignatures = stored.Keys.Count(id => !customerIds.Contains(id));
        // Having more than five customers without a license raises the flag even when every
        // signature matches.
        var enforceFreeLimit = !LicenseService.IsLicensed && customers.Count > 5;
        LicenseService.SetIntegrityState(invalid > 0 || orphanSignatures > 0 || enforceFreeLimit, customers.Count, invalid + orphanSignatures);
    }

    private static void SignAll(SqliteConnection connection)
    {
        // The wipe and the rebuild share one transaction, so an exception part-way through leaves
        // the previous signatures in place.
        using var tx = connection.BeginTransaction();
        using (var del = connection.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM customer_integrity;";
            del.ExecuteNonQuery();
        }

        // The read must pass tx: Microsoft.Data.Sqlite rejects commands on a connection with a
        // pending transaction unless they are enlisted in it.
        foreach (var customer in ReadAllCustomers(connection, tx))
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO customer_integrity(customer_id,signature,signed_at) VALUES($id,$signature,$at);";
            cmd.Parameters.AddWithValue("$id", customer.Id);
            cmd.Parameters.AddWithValue("$signature", ComputeSignature(customer));
            cmd.Parameters.AddWithValue("$at", DateTime.Now.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    private static string ComputeSignature(Customer c)
    {
        // Fields are joined with U+001F, so a name "ab" with phone "c" differs from a name "a"
        // with phone "bc". The timestamps use the round-trip "O" format that Map parses back.
        // DeviceIdentityService.DeviceHash is included, so a signature matches only where that
        // value equals the one present at signing.
        var canonical = string.Join("\u001F", new[]
        {
            c.Id.ToString(), c.FullName, c.Phone, c.Email, c.Address, c.Note,
            c.CreatedAt.ToString("O"), c.UpdatedAt.ToString("O"), DeviceIdentityService.DeviceHash
        });
        using var hmac = new HMACSHA256(Key);
        // Produces 64 lowercase hex characters. The stored string is compared byte by byte, so
        // casing has to stay consistent.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns rows ordered by id. The optional tx lets SignAll read inside its own transaction.
    /// </summary>
    private static List<Customer> ReadAllCustomers(SqliteConnection connection, SqliteTransaction? tx = null)
    {
        var list = new List<Customer>();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id,full_name,phone,email,address,note,created_at,updated_at FROM customers ORDER BY id;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    private static Customer? ReadCustomer(SqliteConnection connection, SqliteTransaction? tx, long id)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id,full_name,phone,email,address,note,created_at,updated_at FROM customers WHERE id=$id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>
    /// The column positions must match both SELECTs above. Any field that fails to parse throws and
    /// aborts the whole refresh or signing call.
    /// </summary>
    private static Customer Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0), FullName = reader.GetString(1), Phone = reader.GetString(2), Email = reader.GetString(3),
        Address = reader.GetString(4), Note = reader.GetString(5), CreatedAt = DateTime.Parse(reader.GetString(6)), UpdatedAt = DateTime.Parse(reader.GetString(7))
    };

    private static int CountCustomers(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM customers;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns an empty string when the key is absent, so a missing flag compares unequal to "1"
    /// and counts as not yet initialized.
    /// </summary>
    private static string GetMeta(SqliteConnection connection, string key)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_meta WHERE key=$key LIMIT 1;";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
    }

    private static void SetMeta(SqliteConnection connection, string key, string value)
    {
        using var cmd = connection.CreateCommand();
        // The upsert makes repeated SetMeta calls overwrite the value instead of failing on the
        // key.
        cmd.CommandText = "INSERT INTO app_meta(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    private static SqliteConnection OpenConnection()
    {
        var c = new SqliteConnection(DatabaseService.ConnectionString);
        c.Open();
        using var pragma = c.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return c;
    }
}

public sealed class CustomerService
{
    /// <summary>
    /// Returns all customers, or those matching a substring, ordered by full name without case.
    /// Each carries its open debt.
    /// </summary>
    public IReadOnlyList<Customer> GetAll(string? search = null)
    {
        var list = new List<Customer>();
        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }

        using var command = connection.CreateCommand();
        var hasSearch = !string.IsNullOrWhiteSpace(search);
        command.CommandText = hasSearch
            ? """
                SELECT id, full_name, company_name, phone, email, address, note, created_at, updated_at, (SELECT COALESCE(SUM(d.amount_cents-d.paid_amount_cents),0) FROM debts d WHERE d.customer_id=customers.id) AS open_cents
                FROM customers
                WHERE full_name LIKE $q OR company_name LIKE $q OR phone LIKE $q OR email LIKE $q
                ORDER BY full_name COLLATE NOCASE;
              """
            : """
                SELECT id, full_name, company_name, phone, email, address, note, created_at, updated_at, (SELECT COALESCE(SUM(d.amount_cents-d.paid_amount_cents),0) FROM debts d WHERE d.customer_id=customers.id) AS open_cents
                FROM customers
                ORDER BY full_name COLLATE NOCASE;
              """;

        if (hasSearch)
            command.Parameters.AddWithValue("$q", $"%{search!.Trim()}%");

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new Customer
            {
                Id = reader.GetInt64(0),
                FullName = reader.GetString(1),
                CompanyName = reader.GetString(2),
                Phone = reader.GetString(3),
                Email = reader.GetString(4),
                Address = reader.GetString(5),
                Note = reader.GetString(6),
                CreatedAt = DateTime.Parse(reader.GetString(7)),
                UpdatedAt = DateTime.Parse(reader.GetString(8)),
                OpenDebt = Money.FromCents(reader.GetInt64(9))
            });
        }

        return list;
    }

    public int Count()
    {
        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM customers;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Order matters here: the write permission check, then a refresh so the license state reflects
    /// current data, then the limit check against a fresh count, and only then the insert.
    /// </summary>
    public long Add(Customer customer)
    {
        LicenseService.EnsureWriteAllowed();
        CustomerIntegrityService.RefreshState();

        if (!LicenseService.CanAddCustomer(Count()))
            throw new InvalidOperationException($"Ücretsiz sürümde en fazla {5} müşteri ekleyebilirsiniz.");

        Validate(customer);
        var now = DateTime.Now;

        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }
        using var tx = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = tx;

        command.CommandText = """
INSERT INTO customers(full_name, company_name, phone, email, address, note, created_at, updated_at)
VALUES($full_name, $company_name, $phone, $email, $address, $note, $created_at, $updated_at);
SELECT last_insert_rowid();
""";

        Bind(command, customer, now);
        // The same command returns last_insert_rowid(), giving the new id without a second round
        // trip.
        long id = Convert.ToInt64(command.ExecuteScalar());
        // The row and its signature commit together. If signing throws, the insert is rolled back
        // too.
        CustomerIntegrityService.SignCustomer(connection, tx, id);
        tx.Commit();
        // The refresh runs after the commit so that the reported state includes the new customer.
        CustomerIntegrityService.RefreshState();
        return id;
    }

    public void Update(Customer customer)
    {
        LicenseService.EnsureWriteAllowed();
        CustomerIntegrityService.RefreshState();
        // The second check runs after the refresh has reported current integrity figures to
        // LicenseService.
        LicenseService.EnsureWriteAllowed();

        if (customer.Id <= 0)
            throw new ArgumentException("Geçersiz müşteri kaydı.");

        Validate(customer);

        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }
        using var tx = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = tx;

        command.CommandText = """
UPDATE customers
SET full_name=$full_name, company_name=$company_name, phone=$phone, email=$email, address=$address,
    note=$note, updated_at=$updated_at
WHERE id=$id;
""";

        Bind(command, customer, DateTime.Now);
        command.Parameters.AddWithValue("$id", customer.Id);

        // Exactly one row must change. An unknown id throws before anything is signed.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Müşteri kaydı bulunamadı.");

        // Re-signing is required because updated_at and the edited fields changed. Without it, the
        // next refresh would count this customer as invalid.
        CustomerIntegrityService.SignCustomer(connection, tx, customer.Id);
        tx.Commit();
        CustomerIntegrityService.RefreshState();
    }

    public void Delete(long id)
    {
        LicenseService.EnsureWriteAllowed();
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();

        using var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }
        using var tx = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // The cascade removes the matching signature row inside this same transaction.
        command.CommandText = "DELETE FROM customers WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        tx.Commit();
        CustomerIntegrityService.RefreshState();
    }

    /// <summary>
    /// Mutates the caller's object, so the trimmed values are the ones stored and signed. Length
    /// limits apply after trimming: full name 150, phone 40, email 160.
    /// </summary>
    private static void Validate(Customer customer)
    {
        customer.FullName = customer.FullName.Trim();
        customer.CompanyName = customer.CompanyName.Trim();
        customer.Phone = customer.Phone.Trim();
        customer.Email = customer.Email.Trim();
        customer.Address = customer.Address.Trim();
        customer.Note = customer.Note.Trim();

        if (string.IsNullOrWhiteSpace(customer.FullName))
            throw new InvalidOperationException("Ad soyad alanı zorunludur.");

        if (customer.FullName.Length > 150)
            throw new InvalidOperationException("Ad soyad 150 karakterden uzun olamaz.");

        if (customer.Phone.Length > 40 || customer.Email.Length > 160)
            throw new InvalidOperationException("Telefon veya e-posta alanı çok uzun.");
    }

    private static void Bind(SqliteCommand command, Customer customer, DateTime updatedAt)
    {
        command.Parameters.AddWithValue("$full_name", customer.FullName);
        command.Parameters.AddWithValue("$company_name", customer.CompanyName);
        command.Parameters.AddWithValue("$phone", customer.Phone);
        command.Parameters.AddWithValue("$email", customer.Email);
        command.Parameters.AddWithValue("$address", customer.Address);
        command.Parameters.AddWithValue("$note", customer.Note);
        // A default CreatedAt means a new record, so the creation time falls back to the same
        // timestamp as updated_at.
        command.Parameters.AddWithValue("$created_at", (customer.CreatedAt == default ? updatedAt : customer.CreatedAt).ToString("O"));
        command.Parameters.AddWithValue("$updated_at", updatedAt.ToString("O"));
    }
}
