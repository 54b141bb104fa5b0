/*
 * Records outgoing SMS and e-mail attempts in the message_logs table and reads them back for
 * display. AddLocalTest validates its input and stores a local test entry, while AddRemoteResult
 * stores the outcome of a send without validation. Both normalize the channel, trim the text and
 * return the new row id. Each call opens its own SQLite connection with foreign keys and a busy
 * timeout enabled.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public sealed class MessagingService
{
    /// <summary>
    /// Returns the newest entries first by id; the limit is clamped to 1–1000, so 0 yields one row
    /// and 5000 yields 1000.
    /// </summary>
    public IReadOnlyList<MessageLog> GetLogs(int limit = 200)
    {
        var rows = new List<MessageLog>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The left join keeps logs that have no matching customer and shows an empty name for
        // them.
        command.CommandText = @"
SELECT ml.id, ml.customer_id, COALESCE(c.full_name, ''), ml.channel, ml.recipient,
       ml.subject, ml.body, ml.status, ml.error_message, ml.created_at, ml.sent_at
FROM message_logs ml
LEFT JOIN customers c ON c.id = ml.customer_id
ORDER BY ml.id DESC
LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Timestamps are stored as round-trip "O" strings and parsed back here; a null
            // customer_id or sent_at stays null.
            rows.Add(new MessageLog
            {
                Id = reader.GetInt64(0),
                CustomerId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                CustomerName = reader.GetString(2),
                Channel = reader.GetString(3),
                Recipient = reader.GetString(4),
                Subject = reader.GetString(5),
                Body = reader.GetString(6),
                Status = reader.GetString(7),
                ErrorMessage = reader.GetString(8),
                CreatedAt = DateTime.Parse(reader.GetString(9)),
                SentAt = reader.IsDBNull(10) ? null : DateTime.Parse(reader.GetString(10))
            });
        }
        return rows;
    }

    public long AddLocalTest(long customerId, string channel, string recipient, string subject, string body)
    {
        // Normalizing first means any channel other than e-mail, including null, is validated and
        // stored as SMS, which then requires a recipient.
        channel = NormalizeChannel(channel);
        recipient = (recipient ?? string.Empty).Trim();
        subject = (subject ?? string.Empty).Trim();
        body = (body ?? string.Empty).Trim();

        if (customerId <= 0) throw new InvalidOperationException("Bir müşteri seçin.");
        if (string.IsNullOrWhiteSpace(body)) throw new InvalidOperationException("Mesaj içeriği boş olamaz.");
        if (channel == "SMS" && string.IsNullOrWhiteSpace(recipient)) throw new InvalidOperationException("SMS için müşterinin telefon numarası olmalıdır.");
        if (channel == "E-posta" && string.IsNullOrWhiteSpace(recipient)) throw new InvalidOperationException("E-posta için müşterinin e-posta adresi olmalıdır.");
        if (channel == "E-posta" && string.IsNullOrWhiteSpace(subject)) throw new InvalidOperationException("E-posta konusu boş olamaz.");

        var now = DateTime.Now;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The insert and last_insert_rowid run as one command on this connection inside the
        // transaction, so the returned id is this row's. Status is fixed to the local-test value
        // and sent_at stays null.
        command.CommandText = @"
INSERT INTO message_logs(customer_id, channel, recipient, subject, body, status, error_message, created_at, sent_at)
VALUES($customer_id, $channel, $recipient, $subject, $body, 'Yerel Test', '', $created_at, NULL);
SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("$customer_id", customerId);
        command.Parameters.AddWithValue("$channel", channel);
        command.Parameters.AddWithValue("$recipient", recipient);
        command.Parameters.AddWithValue("$subject", subject);
        command.Parameters.AddWithValue("$body", body);
        command.Parameters.AddWithValue("$created_at", now.ToString("O"));
        var id = Convert.ToInt64(command.ExecuteScalar());
        transaction.Commit();
        return id;
    }


    /// <summary>
    /// Unlike AddLocalTest, nothing is rejected here, so empty recipients and bodies are stored as
    /// given after trimming.
    /// </summary>
    public long AddRemoteResult(long customerId, string channel, string recipient, string subject, string body, bool success, string errorMessage = "")
    {
        channel = NormalizeChannel(channel);
        recipient = (recipient ?? string.Empty).Trim();
        subject = (subject ?? string.Empty).Trim();
        body = (body ?? string.Empty).Trim();
        errorMessage = (errorMessage ?? string.Empty).Trim();

        var now = DateTime.Now;
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"
INSERT INTO message_logs(customer_id, channel, recipient, subject, body, status, service_message_id, error_message, created_at, sent_at)
VALUES($customer_id, $channel, $recipient, $subject, $body, $status, '', $error_message, $created_at, $sent_at);
SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("$customer_id", customerId);
        command.Parameters.AddWithValue("$channel", channel);
        command.Parameters.AddWithValue("$recipient", recipient);
        command.Parameters.AddWithValue("$subject", subject);
        command.Parameters.AddWithValue("$body", body);
        command.Parameters.AddWithValue("$status", success ? "Gönderildi" : "Başarısız");
        command.Parameters.AddWithValue("$error_message", errorMessage);
        command.Parameters.AddWithValue("$created_at", now.ToString("O"));
        // sent_at is set only on success and then equals created_at; failures keep it null and
        // carry the error text.
        command.Parameters.AddWithValue("$sent_at", success ? now.ToString("O") : DBNull.Value);
        var id = Convert.ToInt64(command.ExecuteScalar());
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Uses 160 characters for a single message and 153 per part otherwise, or 70 and 67 once any
    /// character is outside ASCII. Example: 200 ASCII characters exceed 160, so ceil(200/153) gives
    /// 2; 71 non-ASCII characters give ceil(71/67) = 2; empty or null text gives 0.
    /// </summary>
    public static int EstimateSmsSegments(string? text)
    {
        var value = text ?? string.Empty;
        if (value.Length == 0) return 0;
        var unicode = value.Any(ch => ch > 127);
        int single = unicode ? 70 : 160;
        int multi = unicode ? 67 : 153;
        if (value.Length <= single) return 1;
        return (int)Math.Ceiling(value.Length / (double)multi);
    }

    /// <summary>
    /// Only a case-insensitive match of the e-mail value survives; everything else becomes SMS.
    /// </summary>
    public static string NormalizeChannel(string? channel) => string.Equals(channel, "E-posta", StringComparison.OrdinalIgnoreCase) ? "E-posta" : "SMS";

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
