/*
 * Builds the shop's read-only ledger reports, each straight from SQLite through a connection that
 * the report method opens and disposes itself. There are reports for customer balances with search
 * and filters, a single customer summary, debts since the last payment, recent debt and payment
 * activity, a statement with a running balance, and daily or monthly debt and collection totals.
 * Money is read as integer cents and turned into Money values only when rows are built. No state
 * is kept between calls, so the methods can be called in any order.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

public sealed class ReportService
{
    /// <summary>
    /// Builds a WHERE clause from the optional search text and one filter keyword, then runs one
    /// query that sums debts, payments and credits per customer. Rows come back sorted by open
    /// debt, largest first, and then by name without regard to case.
    /// </summary>
    public IReadOnlyList<CustomerBalanceReportRow> GetCustomerBalances(string? search = null, string filter = "all")
    {
        var rows = new List<CustomerBalanceReportRow>();
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        var conditions = new List<string>();
        // All the searched columns share the $q parameter, so a search of " ali " matches "%ali%"
        // in name, company, phone, email or product summary.
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(c.full_name LIKE $q OR c.company_name LIKE $q OR c.phone LIKE $q OR c.email LIKE $q OR COALESCE(d.product_summary,'') LIKE $q)");
            cmd.Parameters.AddWithValue("$q", $"%{search.Trim()}%");
        }
        // A null, "all" or unknown filter adds no condition, so every customer is returned;
        // matching ignores case and surrounding spaces.
        var normalized = (filter ?? "all").Trim().ToLowerInvariant();
        if (normalized == "debtors")
        {
            conditions.Add("COALESCE(d.open_cents,0) > 0");
        }
        else if (normalized == "credit")
        {
            conditions.Add("COALESCE(cr.credit_cents,0) > 0");
        }
        else if (normalized == "closed")
        {
            conditions.Add("COALESCE(d.open_cents,0) = 0 AND COALESCE(cr.credit_cents,0) = 0");
        }
        else if (normalized == "overdue")
        {
            conditions.Add("COALESCE(d.overdue_cents,0) > 0");
        }
        else if (normalized == "due_today")
        {
            conditions.Add("COALESCE(d.due_today_cents,0) > 0");
        }
        else if (normalized == "installment")
        {
            // The installment filters test single debts through EXISTS rather than the summed
            // totals, so one open installment debt is enough to match.
            conditions.Add("EXISTS(SELECT 1 FROM debts di WHERE di.customer_id=c.id AND di.installment_sale_id IS NOT NULL)");
        }
        else if (normalized == "installment_open")
        {
            conditions.Add("EXISTS(SELECT 1 FROM debts di WHERE di.customer_id=c.id AND di.installment_sale_id IS NOT NULL AND di.amount_cents>di.paid_amount_cents)");
        }
        else if (normalized == "installment_overdue")
        {
            conditions.Add("EXISTS(SELECT 1 FROM debts di WHERE di.customer_id=c.id AND di.installment_sale_id IS NOT NULL AND di.amount_cents>di.paid_amount_cents AND di.due_date IS NOT NULL AND date(di.due_date)<date('now','localtime'))");
        }
        // Each LEFT JOIN adds one row per customer, and COALESCE turns missing sums into 0.
        // Overdue and due-today amounts count only debts where is_closed=0 and something is
        // unpaid, compared by local date; for example, 10000 cents owed with 2500 paid and due
        // yesterday adds 7500 to overdue.
        cmd.CommandText = @"
SELECT c.id,c.full_name,c.phone,c.email,COALESCE(d.product_summary,''),
       COALESCE(d.total_cents,0),COALESCE(p.total_cents,0),COALESCE(d.open_cents,0),COALESCE(cr.credit_cents,0),
       COALESCE(d.overdue_cents,0),COALESCE(d.due_today_cents,0),d.last_debt_date,p.last_payment_date
FROM customers c
LEFT JOIN (
    SELECT customer_id,SUM(amount_cents) total_cents,SUM(amount_cents-paid_amount_cents) open_cents,
           SUM(CASE WHEN is_closed=0 AND amount_cents>paid_amount_cents AND due_date IS NOT NULL AND date(due_date)<date('now','localtime') THEN amount_cents-paid_amount_cents ELSE 0 END) overdue_cents,
           SUM(CASE WHEN is_closed=0 AND amount_cents>paid_amount_cents AND due_date IS NOT NULL AND date(due_date)=date('now','localtime') THEN amount_cents-paid_amount_cents ELSE 0 END) due_today_cents,
           MAX(debt_date) last_debt_date, GROUP_CONCAT(DISTINCT NULLIF(product_service_name,'')) product_summary
    FROM debts GROUP BY customer_id
) d ON d.customer_id=c.id
LEFT JOIN (
    SELECT customer_id,SUM(amount_cents) total_cents,MAX(payment_date) last_payment_date
    FROM payments GROUP BY customer_id
) p ON p.customer_id=c.id
LEFT JOIN (
    SELECT customer_id,SUM(amount_cents) credit_cents
    FROM customer_credits GROUP BY customer_id
) cr ON cr.customer_id=c.id
" + (conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "") + @"
ORDER BY COALESCE(d.open_cents,0) DESC,c.full_name COLLATE NOCASE;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new CustomerBalanceReportRow
            {
                CustomerId = reader.GetInt64(0),
                FullName = reader.GetString(1),
                Phone = reader.GetString(2),
                Email = reader.GetString(3),
                ProductServiceSummary = reader.GetString(4),
                TotalDebt = Money.FromCents(reader.GetInt64(5)),
                TotalPaid = Money.FromCents(reader.GetInt64(6)),
                OpenDebt = Money.FromCents(reader.GetInt64(7)),
                CreditBalance = Money.FromCents(reader.GetInt64(8)),
                OverdueDebt = Money.FromCents(reader.GetInt64(9)),
                DueTodayDebt = Money.FromCents(reader.GetInt64(10)),
                LastDebtDate = reader.IsDBNull(11) ? null : DateTime.Parse(reader.GetString(11)),
                LastPaymentDate = reader.IsDBNull(12) ? null : DateTime.Parse(reader.GetString(12))
            });
        // Drops customers with no debt, payment or credit at all, even if they matched the SQL
        // filter.
        return rows.Where(x => x.TotalDebt != 0 || x.TotalPaid != 0 || x.CreditBalance != 0).ToList();
    }

    /// <summary>
    /// Reuses the full balance report to find the customer. Customers removed by that report's
    /// activity filter fall back to a plain lookup that fills only id, name, phone and email. An
    /// unknown id throws.
    /// </summary>
    public CustomerBalanceReportRow GetCustomerSummary(long customerId)
    {
        var existing = GetCustomerBalances().FirstOrDefault(x => x.CustomerId == customerId);
        if (existing is not null)
            return existing;
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT full_name,phone,email FROM customers WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", customerId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("Müşteri bulunamadı.");
        return new CustomerBalanceReportRow { CustomerId = customerId, FullName = reader.GetString(0), Phone = reader.GetString(1), Email = reader.GetString(2) };
    }

    /// <summary>
    /// Returns the customer's debts recorded after the day of the latest payment, as material for a
    /// reminder.
    /// </summary>
    public IReadOnlyList<DebtReminderItem> GetDebtsAfterLastPayment(long customerId)
    {
        var items = new List<DebtReminderItem>();
        using var connection = OpenConnection();
        DateTime? lastPayment = null;
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT MAX(payment_date) FROM payments WHERE customer_id=$id;";
            cmd.Parameters.AddWithValue("$id", customerId);
            var value = cmd.ExecuteScalar();
            // MAX over no payments gives NULL, which arrives as DBNull, so lastPayment stays null.
            // Only the date part is kept, which makes the comparison below work on whole days.
            if (value is not null and not DBNull && DateTime.TryParse(value.ToString(), out var parsed)) lastPayment = parsed.Date;
        }
        using var debtCmd = connection.CreateCommand();
        // The comparison is strictly greater, so a debt dated the same day as the last payment is
        // left out. With no payment at all, every debt is returned.
        debtCmd.CommandText = lastPayment.HasValue
            ? "SELECT debt_date,description,amount_cents,paid_amount_cents FROM debts WHERE customer_id=$id AND date(debt_date)>date($last) ORDER BY debt_date,id;"
            : "SELECT debt_date,description,amount_cents,paid_amount_cents FROM debts WHERE customer_id=$id ORDER BY debt_date,id;";
        debtCmd.Parameters.AddWithValue("$id", customerId);
        if (lastPayment.HasValue) debtCmd.Parameters.AddWithValue("$last", lastPayment.Value.ToString("yyyy-MM-dd"));
        using var reader = debtCmd.ExecuteReader();
        while (reader.Read()) items.Add(new DebtReminderItem { DebtDate = DateTime.Parse(reader.GetString(0)), Description = reader.GetString(1), Amount = Money.FromCents(reader.GetInt64(2)), PaidAmount = Money.FromCents(reader.GetInt64(3)) });
        return items;
    }

    /// <summary>
    /// Merges debts and payments into one feed with UNION ALL, newest day first, capped at a
    /// clamped row count.
    /// </summary>
    public IReadOnlyList<HomeActivityRow> GetRecentActivity(string? search = null, string filter = "all", int limit = 40)
    {
        var rows = new List<HomeActivityRow>();
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        var debtConditions = new List<string>();
        var paymentConditions = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            debtConditions.Add("(c.full_name LIKE $q OR d.description LIKE $q OR d.product_service_name LIKE $q)");
            paymentConditions.Add("(c.full_name LIKE $q OR p.note LIKE $q OR p.payment_type LIKE $q)");
            cmd.Parameters.AddWithValue("$q", $"%{search.Trim()}%");
        }
        var normalized = (filter ?? "all").Trim().ToLowerInvariant();
        // "1=0" empties one branch of the union, so "debt" shows only debts and "payment" shows
        // only payments; any other filter shows both.
        if (normalized == "debt") paymentConditions.Add("1=0");
        else if (normalized == "payment") debtConditions.Add("1=0");
        // The limit is kept between 5 and 200, so 3 becomes 5 and 500 becomes 200.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 5, 200));
        // Within the same day, rows are ordered by their own table id, highest first. Since debt
        // and payment ids come from separate tables, same-day debts and payments interleave by
        // those numbers.
        cmd.CommandText = $@"
SELECT activity_date,activity_type,customer_name,activity_description,amount_cents
FROM (
    SELECT d.debt_date activity_date,'Borç' activity_type,c.full_name customer_name,
           CASE WHEN COALESCE(d.product_service_name,'')<>'' THEN d.product_service_name ELSE COALESCE(d.description,'') END activity_description,
           d.amount_cents amount_cents,d.id sort_id
    FROM debts d JOIN customers c ON c.id=d.customer_id
    {(debtConditions.Count > 0 ? "WHERE " + string.Join(" AND ", debtConditions) : "")}
    UNION ALL
    SELECT p.payment_date activity_date,'Tahsilat' activity_type,c.full_name customer_name,
           CASE WHEN COALESCE(p.note,'')<>'' THEN p.note ELSE COALESCE(p.payment_type,'Nakit') END activity_description,
           p.amount_cents amount_cents,p.id sort_id
    FROM payments p JOIN customers c ON c.id=p.customer_id
    {(paymentConditions.Count > 0 ? "WHERE " + string.Join(" AND ", paymentConditions) : "")}
)
ORDER BY date(activity_date) DESC, sort_id DESC
LIMIT $limit;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new HomeActivityRow
            {
                Date = DateTime.Parse(reader.GetString(0)),
                Type = reader.GetString(1),
                CustomerName = reader.GetString(2),
                Description = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                Amount = Money.FromCents(reader.GetInt64(4))
            });
        return rows;
    }

    /// <summary>
    /// Loads all debts, then all payments, into one list, and then computes a running balance over
    /// a combined order.
    /// </summary>
    public IReadOnlyList<AccountActivityRow> GetCustomerActivity(long customerId)
    {
        var rows = new List<AccountActivityRow>();
        using var connection = OpenConnection();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id,debt_date,description,amount_cents,product_service_name,due_date,invoice_number,installment_no,installment_count FROM debts WHERE customer_id=$id ORDER BY debt_date,id;";
            cmd.Parameters.AddWithValue("$id", customerId);
            using var reader = cmd.ExecuteReader();
            // When installment_no is present, the label reads as number/count, for example "2/6".
            while (reader.Read())
                rows.Add(new AccountActivityRow { EntityId = reader.GetInt64(0), Date = DateTime.Parse(reader.GetString(1)), Type = "Borç", Description = reader.GetString(2), DebtAmount = Money.FromCents(reader.GetInt64(3)), ProductServiceName = reader.IsDBNull(4) ? "" : reader.GetString(4), DueDate = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)), InvoiceNumber = reader.IsDBNull(6) ? "" : reader.GetString(6), InstallmentLabel = reader.IsDBNull(7) ? "" : $"{reader.GetInt32(7)}/{reader.GetInt32(8)}" });
        }
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id,payment_date,note,amount_cents,payment_type FROM payments WHERE customer_id=$id ORDER BY payment_date,id;";
            cmd.Parameters.AddWithValue("$id", customerId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                rows.Add(new AccountActivityRow { EntityId = reader.GetInt64(0), Date = DateTime.Parse(reader.GetString(1)), Type = "Tahsilat", Description = reader.GetString(2), PaymentAmount = Money.FromCents(reader.GetInt64(3)), PaymentType = reader.IsDBNull(4) ? "Nakit" : reader.GetString(4) });
        }
        decimal running = 0;
        // The sort key puts entries in date order, and within a date by id doubled, with payments
        // offset by one. A debt and a payment with the same id and date therefore place the debt
        // first. Example: a debt of 100 on the 1st and a payment of 40 on the 2nd give balances of
        // 100 and then 60.
        foreach (var row in rows.OrderBy(x => x.Date).ThenBy(x => x.Type == "Borç" ? x.EntityId * 2 : x.EntityId * 2 + 1))
        {
            running += row.DebtAmount - row.PaymentAmount;
            row.RunningBalance = running;
        }
        // The list is built debts first, so it is sorted again with the same key, so its order
        // matches the order the running balances were computed in.
        return rows.OrderBy(x => x.Date).ThenBy(x => x.Type == "Borç" ? x.EntityId * 2 : x.EntityId * 2 + 1).ToList();
    }

    /// <summary>
    /// Snaps the requested span to 7, 31 or 365 days ending today. For example, 10 becomes 31, 7 or
    /// less becomes 7, and anything over 31 becomes 365.
    /// </summary>
    public IReadOnlyList<HomePeriodSummaryRow> GetHomePeriodSummary(int days)
    {
        days = days <= 7 ? 7 : days <= 31 ? 31 : 365;
        // The window counts today, so 31 days starts 30 days back.
        var start = DateTime.Today.AddDays(-(days - 1));
        var rows = new List<HomePeriodSummaryRow>();
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // The recursive CTE yields one row per calendar day from $start up to local today, so days
        // with no activity still appear with zero sums.
        cmd.CommandText = @"WITH RECURSIVE dates(d) AS (
 SELECT date($start) UNION ALL SELECT date(d,'+1 day') FROM dates WHERE d < date('now','localtime')
)
SELECT d,
 COALESCE((SELECT SUM(amount_cents) FROM debts WHERE date(debt_date)=d),0),
 COALESCE((SELECT SUM(amount_cents) FROM payments WHERE date(payment_date)=d),0)
FROM dates ORDER BY d;";
        cmd.Parameters.AddWithValue("$start", start.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var date = DateTime.Parse(reader.GetString(0));
            rows.Add(new HomePeriodSummaryRow
            {
                PeriodLabel = date.ToString(days <= 31 ? "dd.MM" : "dd.MM.yy"),
                DebtAmount = Money.FromCents(reader.GetInt64(1)),
                PaymentAmount = Money.FromCents(reader.GetInt64(2))
            });
        }
        // A 365-day window is rolled up into calendar months. The date of each row is rebuilt from
        // start plus its index, which relies on the CTE giving exactly one row per consecutive
        // day. The first and last months are usually partial.
        if (days == 365 && rows.Count > 31)
        {
            return rows.Select((row, index) => new { Row = row, Date = start.AddDays(index) })
                .GroupBy(x => new { x.Date.Year, x.Date.Month })
                .Select(g => new HomePeriodSummaryRow
                {
                    PeriodLabel = new DateTime(g.Key.Year, g.Key.Month, 1).ToString("MMM yy"),
                    DebtAmount = g.Sum(x => x.Row.DebtAmount),
                    PaymentAmount = g.Sum(x => x.Row.PaymentAmount)
                })
                .ToList();
        }
        return rows;
    }

    private static SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(DatabaseService.ConnectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }
}
