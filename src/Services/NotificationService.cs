/*
 * Builds the reminder list from two queries: customers whose oldest open debt is at least 30 days
 * old, and individual open debts due today or earlier. Each item gets a key that embeds a customer
 * or debt id and a date. Read state is the presence of that key in notification_reads, which
 * MarkRead and MarkAllRead upsert. Because the date is part of the key, a reminder shows as unread
 * again when the oldest open debt or a due date changes.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public sealed class NotificationService
{
    public const int WarningDays = 30;
    public const int CriticalDays = 60;

    public IReadOnlyList<NotificationItem> GetNotifications(bool unreadOnly = false)
    {
        var items = new List<NotificationItem>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Only unclosed debts that still have money owed are joined, so open_cents sums just the
        // remaining amounts and customers with nothing outstanding drop out. The last payment date
        // looks at all of the customer's payments.
        command.CommandText = @"
SELECT c.id,c.full_name,
       COALESCE(SUM(d.amount_cents-d.paid_amount_cents),0) AS open_cents,
       MIN(d.debt_date) AS oldest_debt_date,
       (SELECT MAX(p.payment_date) FROM payments p WHERE p.customer_id=c.id) AS last_payment_date
FROM customers c
JOIN debts d ON d.customer_id=c.id AND d.is_closed=0 AND d.amount_cents>d.paid_amount_cents
GROUP BY c.id,c.full_name
HAVING date(MIN(d.debt_date)) <= date('now','localtime','-30 day')
ORDER BY date(MIN(d.debt_date)) ASC,c.full_name ASC;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var customerId = reader.GetInt64(0);
            var customerName = reader.GetString(1);
            var openDebt = Money.FromCents(reader.GetInt64(2));
            var oldestDate = DateTime.Parse(reader.GetString(3)).Date;
            DateTime? lastPayment = reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4)).Date;
            var days = Math.Max(0, (DateTime.Today - oldestDate).Days);
            var key = $"open-debt:{customerId}:{oldestDate:yyyyMMdd}";
            var read = IsRead(connection, key);
            // Read state is checked row by row, so unreadOnly filters after the query rather than
            // in SQL.
            if (unreadOnly && read) continue;

            // Example: an oldest open debt 45 days old gives a warning, and one at 60 days or more
            // becomes critical.
            var level = days >= CriticalDays ? "Kritik" : "Uyarı";
            var paymentText = lastPayment is null ? "Henüz tahsilat kaydı yok." : $"Son tahsilat: {lastPayment:dd.MM.yyyy}.";
            items.Add(new NotificationItem
            {
                Key = key,
                CustomerId = customerId,
                CustomerName = customerName,
                Level = level,
                Title = days >= CriticalDays ? "Uzun süredir açık borç" : "Açık borç hatırlatması",
                Message = $"En eski açık borç {days} gündür bekliyor. {paymentText}",
                OpenDebt = openDebt,
                DaysOpen = days,
                ReferenceDate = oldestDate,
                IsRead = read
            });
        }

        using var dueCommand = connection.CreateCommand();
        // Debts due today or earlier qualify; debts with a future due date or none at all never
        // appear.
        dueCommand.CommandText = "SELECT d.id,c.id,c.full_name,d.product_service_name,d.due_date,(d.amount_cents-d.paid_amount_cents) FROM debts d JOIN customers c ON c.id=d.customer_id WHERE d.is_closed=0 AND d.amount_cents>d.paid_amount_cents AND d.due_date IS NOT NULL AND date(d.due_date)<=date('now','localtime') ORDER BY d.due_date;";
        using var dueReader = dueCommand.ExecuteReader();
        while (dueReader.Read())
        {
            long debtId=dueReader.GetInt64(0),customerId=dueReader.GetInt64(1); DateTime dueDate=DateTime.Parse(dueReader.GetString(4)).Date;
            var key=$"due-debt:{debtId}:{dueDate:yyyyMMdd}"; var read=IsRead(connection,key); if (unreadOnly&&read) continue;
            var days=Math.Max(0,(DateTime.Today-dueDate).Days); var amount=Money.FromCents(dueReader.GetInt64(5));
            // Due reminders turn critical at 7 days overdue, and the title tells a debt due today
            // (0 days) apart from one past due.
            items.Add(new NotificationItem { Key=key,CustomerId=customerId,CustomerName=dueReader.GetString(2),Level=days>=7?"Kritik":"Uyarı",Title=days==0?"Vade günü bugün":"Vade günü geçti",Message=$"{dueReader.GetString(3)} • Vade Günü: {dueDate:dd.MM.yyyy} • Kalan: {amount:N2} TL",OpenDebt=amount,DaysOpen=days,ReferenceDate=dueDate,IsRead=read });
        }
        // Critical items come first, and each group is ordered by oldest reference date.
        return items.OrderByDescending(x => x.Level == "Kritik").ThenBy(x => x.ReferenceDate).ToList();
    }

    /// <summary>
    /// Builds the full filtered list just to count it.
    /// </summary>
    public int GetUnreadCount() => GetNotifications(unreadOnly: true).Count;

    public void MarkRead(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The upsert makes repeated marking harmless and refreshes read_at instead of failing on
        // the key conflict.
        command.CommandText = "INSERT INTO notification_reads(notification_key,read_at) VALUES($key,$now) ON CONFLICT(notification_key) DO UPDATE SET read_at=$now;";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$now", DateTime.Now.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Already-read items are skipped and all inserts share one transaction, so the batch is
    /// recorded together or not at all.
    /// </summary>
    public void MarkAllRead(IEnumerable<NotificationItem> items)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var item in items.Where(x => !x.IsRead))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO notification_reads(notification_key,read_at) VALUES($key,$now) ON CONFLICT(notification_key) DO UPDATE SET read_at=$now;";
            command.Parameters.AddWithValue("$key", item.Key);
            command.Parameters.AddWithValue("$now", DateTime.Now.ToString("O"));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Answers by looking for any row with the key; the stored read time is not used.
    /// </summary>
    private static bool IsRead(SqliteConnection connection, string key)
    {
        using var localConnection = new SqliteConnection(DatabaseService.ConnectionString);
        localConnection.Open();
        using var command = localConnection.CreateCommand();
        command.CommandText = "SELECT 1 FROM notification_reads WHERE notification_key=$key LIMIT 1;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Enables foreign keys and a 5-second lock wait on each new connection, which the caller
    /// disposes.
    /// </summary>
    private static SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
            command.ExecuteNonQuery();
        }
        return connection;
    }
}
