/*
 * Keeps every customer's money state in SQLite: debts, payments, installment sales, the allocation
 * of each payment to debts, and leftover credit. Reads build SQL with optional LIKE search and
 * filter clauses and map rows through ReadDebt and ReadPayment. Every write opens its own
 * connection and transaction, changes the raw rows, then calls RebuildCustomerFinancialState for
 * each customer touched before committing. That rebuild is the only code that sets
 * paid_amount_cents, is_closed, payment_allocations and customer_credits, so these columns are
 * always derived from the payments and debts and never edited directly.
 */
using Microsoft.Data.Sqlite;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

/// <summary>
/// Holds no fields, so no state is shared between calls; each public method opens a fresh
/// connection through OpenConnection and disposes it before returning.
/// </summary>
public sealed class FinancialService
{
    /// <summary>
    /// Returns debts with their customer names, newest debt_date first, narrowed by an optional
    /// free-text search and one named filter; both conditions are ANDed when given.
    /// </summary>
    public IReadOnlyList<Debt> GetDebts(string? search = null, string filter = "all")
    {
        var list = new List<Debt>();
        using var con = OpenConnection();
        using var cmd = con.CreateCommand();
        var conditions = new List<string>();
        // A blank or whitespace search adds no condition and no $q parameter, so every debt passes
        // this stage.
        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(c.full_name LIKE $q OR c.phone LIKE $q OR d.description LIKE $q OR d.product_service_name LIKE $q OR d.invoice_number LIKE $q)");
            // The trimmed term is wrapped in % so it matches anywhere in the name, phone,
            // description, product name or invoice number; for example "ali" becomes "%ali%".
            cmd.Parameters.AddWithValue("$q", "%" + search.Trim() + "%");
        }
        // A null filter counts as "all", and the value is trimmed and lower-cased, so " Overdue "
        // selects the overdue case; any unmatched value adds nothing and lists every debt.
        switch ((filter ?? "all").Trim().ToLowerInvariant())
        {
            case "open":
                // A debt counts as open only when it is not flagged closed and still has an unpaid
                // remainder; the due-date cases below repeat this test so they never list settled
                // debts.
                conditions.Add("d.is_closed=0 AND d.amount_cents>d.paid_amount_cents"); break;
            case "closed":
                // Exactly the complement of "open": either flagged closed or fully paid.
                conditions.Add("(d.is_closed=1 OR d.amount_cents<=d.paid_amount_cents)"); break;
            case "due_today":
                // Dates are compared through SQLite date() against the local calendar day, so a
                // due_date stored as yyyy-MM-dd matches today regardless of time of day.
                conditions.Add("d.is_closed=0 AND d.amount_cents>d.paid_amount_cents AND d.due_date IS NOT NULL AND date(d.due_date)=date('now','localtime')"); break;
            case "overdue":
                conditions.Add("d.is_closed=0 AND d.amount_cents>d.paid_amount_cents AND d.due_date IS NOT NULL AND date(d.due_date)<date('now','localtime')"); break;
            case "upcoming":
                conditions.Add("d.is_closed=0 AND d.amount_cents>d.paid_amount_cents AND d.due_date IS NOT NULL AND date(d.due_date)>date('now','localtime')"); break;
            case "no_due":
                // Open debts with no due date at all; they never appear in the due_today, overdue
                // or upcoming cases.
                conditions.Add("d.is_closed=0 AND d.amount_cents>d.paid_amount_cents AND d.due_date IS NULL"); break;
            case "installment":
                conditions.Add("d.installment_sale_id IS NOT NULL"); break;
            case "single":
                conditions.Add("d.installment_sale_id IS NULL"); break;
        }
        // Column order here must match the indexes read in ReadDebt; the id tiebreak keeps debts
        // sharing a debt_date in a stable order.
        cmd.CommandText = "SELECT d.id,d.customer_id,c.full_name,d.description,d.amount_cents,d.paid_amount_cents,d.debt_date,d.is_closed,d.closed_at,d.created_at,d.updated_at,d.product_service_name,d.due_date,d.has_invoice,d.invoice_number,d.invoice_date,d.installment_sale_id,d.installment_no,d.installment_count\nFROM debts d JOIN customers c ON c.id=d.customer_id " + (conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "") + " ORDER BY d.debt_date DESC,d.id DESC;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(ReadDebt(reader));
        return list;
    }

    /// <summary>
    /// Returns all debts of one customer, open and closed alike, newest first, mapped through
    /// ReadDebt.
    /// </summary>
    public IReadOnlyList<Debt> GetCustomerDebts(long customerId)
    {
        var list = new List<Debt>();
        using var con = OpenConnection();
        using var cmd = con.CreateCommand();
        // Uses the same column list as GetDebts because ReadDebt reads by position.
        cmd.CommandText = "SELECT d.id,d.customer_id,c.full_name,d.description,d.amount_cents,d.paid_amount_cents,d.debt_date,d.is_closed,d.closed_at,d.created_at,d.updated_at,d.product_service_name,d.due_date,d.has_invoice,d.invoice_number,d.invoice_date,d.installment_sale_id,d.installment_no,d.installment_count\nFROM debts d JOIN customers c ON c.id=d.customer_id\nWHERE d.customer_id=$id ORDER BY d.debt_date DESC,d.id DESC;";
        cmd.Parameters.AddWithValue("$id", customerId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(ReadDebt(reader));
        return list;
    }

    /// <summary>
    /// Returns one customer's payments, newest payment_date first, with ties broken by id.
    /// </summary>
    public IReadOnlyList<Payment> GetCustomerPayments(long customerId)
    {
        var list = new List<Payment>();
        using var con = OpenConnection();
        using var cmd = con.CreateCommand();
        // Column order must match ReadPayment; payment_type is the ninth column that ReadPayment
        // checks for.
        cmd.CommandText = "SELECT p.id,p.customer_id,c.full_name,p.amount_cents,p.payment_date,p.note,p.created_at,p.updated_at,p.payment_type\nFROM payments p JOIN customers c ON c.id=p.customer_id\nWHERE p.customer_id=$id ORDER BY p.payment_date DESC,p.id DESC;";
        cmd.Parameters.AddWithValue("$id", customerId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(ReadPayment(reader));
        return list;
    }

    /// <summary>
    /// Lists payments for all customers, optionally filtered by a LIKE search over customer name,
    /// phone and payment note.
    /// </summary>
    public IReadOnlyList<Payment> GetPayments(string? search = null)
    {
        var list = new List<Payment>();
        using var con = OpenConnection();
        using var cmd = con.CreateCommand();
        var searching = !string.IsNullOrWhiteSpace(search);
        // Two complete query texts are kept so that $q appears only in the one that gets the
        // parameter.
        cmd.CommandText = searching
            ? """
                SELECT p.id,p.customer_id,c.full_name,p.amount_cents,p.payment_date,p.note,p.created_at,p.updated_at,p.payment_type
                FROM payments p JOIN customers c ON c.id=p.customer_id
                WHERE c.full_name LIKE $q OR c.phone LIKE $q OR p.note LIKE $q
                ORDER BY p.payment_date DESC,p.id DESC;
                """
            : """
                SELECT p.id,p.customer_id,c.full_name,p.amount_cents,p.payment_date,p.note,p.created_at,p.updated_at,p.payment_type
                FROM payments p JOIN customers c ON c.id=p.customer_id
                ORDER BY p.payment_date DESC,p.id DESC;
                """;
        // The parameter is bound only when searching, because only the searching query text refers
        // to $q.
        if (searching) cmd.Parameters.AddWithValue("$q", "%" + search!.Trim() + "%");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(ReadPayment(reader));
        return list;
    }

    /// <summary>
    /// Returns null when no payment has the given id; LIMIT 1 stops the reader after the first
    /// match.
    /// </summary>
    public Payment? GetPayment(long paymentId)
    {
        using var con = OpenConnection();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT p.id,p.customer_id,c.full_name,p.amount_cents,p.payment_date,p.note,p.created_at,p.updated_at,p.payment_type FROM payments p JOIN customers c ON c.id=p.customer_id WHERE p.id=$id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", paymentId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadPayment(reader) : null;
    }

    /// <summary>
    /// Builds one display line per allocation of a payment, showing which debts that payment
    /// covered and how much, ordered the same way the rebuild walks debts.
    /// </summary>
    public IReadOnlyList<string> GetPaymentAllocationLines(long paymentId)
    {
        var lines = new List<string>();
        using var con = OpenConnection();
        using var cmd = con.CreateCommand();
        // The label falls back from product name to description to the literal 'Borç'; NULLIF
        // turns empty strings into NULL so an empty product name also falls through.
        cmd.CommandText = "SELECT COALESCE(NULLIF(d.product_service_name,''),NULLIF(d.description,''),'Borç'),d.installment_no,d.installment_count,a.amount_cents FROM payment_allocations a JOIN debts d ON d.id=a.debt_id WHERE a.payment_id=$id ORDER BY d.debt_date,d.id";
        cmd.Parameters.AddWithValue("$id", paymentId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var description = reader.GetString(0);
            // The installment suffix is added only when both number and count are present, so
            // single debts get none; installment 2 of 6 reads "Taksit 2/6".
            if (!reader.IsDBNull(1) && !reader.IsDBNull(2)) description += $" · Taksit {reader.GetInt32(1)}/{reader.GetInt32(2)}";
            // The allocated cents are converted with Money.FromCents and formatted with N2 and a
            // TL suffix, using the current culture's separators.
            description += $" · {Money.FromCents(reader.GetInt64(3)):N2} TL";
            lines.Add(description);
        }
        return lines;
    }

    /// <summary>
    /// Fills the dashboard totals with five separate queries on one connection; they run outside a
    /// transaction, so each total reflects the data at its own moment.
    /// </summary>
    public FinancialSummary GetSummary()
    {
        using var con = OpenConnection();
        var summary = new FinancialSummary();
        using (var cmd = con.CreateCommand())
        {
            // OpenDebt sums the remainder of every debt without filtering closed rows; closed rows
            // add zero because the rebuild never sets paid above amount.
            cmd.CommandText = "SELECT COALESCE(SUM(amount_cents),0),COALESCE(SUM(amount_cents-paid_amount_cents),0) FROM debts;";
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                summary.TotalDebt = Money.FromCents(r.GetInt64(0));
                summary.OpenDebt = Money.FromCents(r.GetInt64(1));
            }
        }
        // TotalPaid counts whole payment amounts, including the parts that ended up as customer
        // credit rather than on a debt.
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COALESCE(SUM(amount_cents),0) FROM payments;"; summary.TotalPaid = Money.FromCents(Convert.ToInt64(cmd.ExecuteScalar())); }
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COALESCE(SUM(amount_cents),0) FROM customer_credits;"; summary.CreditBalance = Money.FromCents(Convert.ToInt64(cmd.ExecuteScalar())); }
        // Today's collections compare the stored payment date with the local calendar day.
        using (var cmd = con.CreateCommand()) { cmd.CommandText = "SELECT COALESCE(SUM(amount_cents),0) FROM payments WHERE date(payment_date)=date('now','localtime');"; summary.TodayPayments = Money.FromCents(Convert.ToInt64(cmd.ExecuteScalar())); }
        using (var cmd = con.CreateCommand())
        {
            // Overdue uses the same open-and-past-due test as the "overdue" filter in GetDebts,
            // returning both the row count and the unpaid cents.
            cmd.CommandText = "SELECT COUNT(*),COALESCE(SUM(amount_cents-paid_amount_cents),0) FROM debts WHERE is_closed=0 AND amount_cents>paid_amount_cents AND due_date IS NOT NULL AND date(due_date)<date('now','localtime');";
            using var r = cmd.ExecuteReader();
            if (r.Read()) { summary.OverdueDebtCount = r.GetInt32(0); summary.OverdueDebt = Money.FromCents(r.GetInt64(1)); }
        }
        return summary;
    }

    /// <summary>
    /// Inserts a single debt and returns its new id, then redistributes the customer's payments so
    /// that existing money can land on it.
    /// </summary>
    public long AddDebt(long customerId, decimal amount, DateTime debtDate, string description, string productServiceName = "", DateTime? dueDate = null, bool hasInvoice = false, string invoiceNumber = "", DateTime? invoiceDate = null)
    {
        // These service checks run before amount and customer validation, so any of them can abort
        // the call before a connection is opened.
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        ValidateAmount(amount);
        // EnsureCustomer uses its own connection, so the customer check happens before and outside
        // the transaction below.
        EnsureCustomer(customerId);
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        var now = DateTime.Now;
        // New debts start unpaid and open; last_insert_rowid() in the same command text returns
        // the new id through ExecuteScalar.
        cmd.CommandText = "INSERT INTO debts(customer_id,description,amount_cents,paid_amount_cents,debt_date,is_closed,closed_at,created_at,updated_at,product_service_name,due_date,has_invoice,invoice_number,invoice_date)\nVALUES($customer,$description,$amount,0,$date,0,NULL,$created,$updated,$product,$due,$hasInvoice,$invoiceNo,$invoiceDate);\nSELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$customer", customerId);
        cmd.Parameters.AddWithValue("$description", (description ?? string.Empty).Trim());
        cmd.Parameters.AddWithValue("$amount", Money.ToCents(amount));
        cmd.Parameters.AddWithValue("$product", (productServiceName ?? string.Empty).Trim());
        // Dates are stored as yyyy-MM-dd text with the time dropped, which is the form the date()
        // comparisons in the filters expect.
        cmd.Parameters.AddWithValue("$due", dueDate is null ? DBNull.Value : dueDate.Value.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$hasInvoice", hasInvoice ? 1 : 0);
        // When hasInvoice is false the invoice number is stored empty and the invoice date NULL,
        // whatever values were passed.
        cmd.Parameters.AddWithValue("$invoiceNo", hasInvoice ? (invoiceNumber ?? string.Empty).Trim() : string.Empty);
        cmd.Parameters.AddWithValue("$invoiceDate", hasInvoice && invoiceDate.HasValue ? invoiceDate.Value.Date.ToString("yyyy-MM-dd") : DBNull.Value);
        cmd.Parameters.AddWithValue("$date", debtDate.Date.ToString("yyyy-MM-dd"));
        // Timestamps use the round-trip "O" format, which ReadDebt parses back with
        // DateTime.Parse.
        cmd.Parameters.AddWithValue("$created", now.ToString("O"));
        cmd.Parameters.AddWithValue("$updated", now.ToString("O"));
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        // The rebuild may pay the new debt from existing payments: with a 5000-cent credit from a
        // payment dated on or after this debt, a 3000-cent debt is closed on replay and the credit
        // drops to 2000; a debt dated after every payment stays open.
        RebuildCustomerFinancialState(con, tx, customerId);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Records an ordinary payment and returns its id; the rebuild then spreads it across open
    /// debts oldest first, with any excess becoming credit.
    /// </summary>
    public long AddPayment(long customerId, decimal amount, DateTime paymentDate, string note, string paymentType = "Nakit")
    {
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        ValidateAmount(amount);
        EnsureCustomer(customerId);
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        var now = DateTime.Now;
        cmd.CommandText = "INSERT INTO payments(customer_id,amount_cents,payment_date,note,created_at,updated_at,payment_type)\nVALUES($customer,$amount,$date,$note,$created,$updated,$paymentType);\nSELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$customer", customerId);
        cmd.Parameters.AddWithValue("$amount", Money.ToCents(amount));
        cmd.Parameters.AddWithValue("$date", paymentDate.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$note", (note ?? string.Empty).Trim());
        // Any payment type outside the known set is stored as "Nakit"; see NormalizePaymentType.
        cmd.Parameters.AddWithValue("$paymentType", NormalizePaymentType(paymentType));
        cmd.Parameters.AddWithValue("$created", now.ToString("O"));
        cmd.Parameters.AddWithValue("$updated", now.ToString("O"));
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        RebuildCustomerFinancialState(con, tx, customerId);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Records a payment that must go to one chosen installment debt instead of the oldest open
    /// debts, and returns the payment id.
    /// </summary>
    public long AddTargetedInstallmentPayment(long customerId, long debtId, decimal amount, DateTime paymentDate, string note, string paymentType = "Nakit")
    {
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        ValidateAmount(amount);
        EnsureCustomer(customerId);
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        // The check runs inside the transaction, so the debt is confirmed to belong to this
        // customer, to be part of an installment sale and to be still unpaid before the insert.
        using (var verify = con.CreateCommand())
        {
            verify.Transaction = tx;
            verify.CommandText = "SELECT COUNT(*) FROM debts WHERE id=$debt AND customer_id=$customer AND installment_sale_id IS NOT NULL AND amount_cents>paid_amount_cents";
            verify.Parameters.AddWithValue("$debt", debtId);
            verify.Parameters.AddWithValue("$customer", customerId);
            // A missing, foreign, non-installment or already settled debt makes the count 0, and
            // the exception rolls the transaction back when it is disposed uncommitted.
            if (Convert.ToInt32(verify.ExecuteScalar()) != 1)throw new InvalidOperationException("Açık taksit bulunamadı.");
        }
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        var now = DateTime.Now;
        // target_debt_id is stored with the payment, so every later rebuild routes this payment
        // only to that debt.
        cmd.CommandText = "INSERT INTO payments(customer_id,amount_cents,payment_date,note,created_at,updated_at,payment_type,target_debt_id) VALUES($customer,$amount,$date,$note,$created,$updated,$type,$target); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$customer",customerId);cmd.Parameters.AddWithValue("$amount",Money.ToCents(amount));cmd.Parameters.AddWithValue("$date",paymentDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$note",note??"");cmd.Parameters.AddWithValue("$created",now.ToString("O"));cmd.Parameters.AddWithValue("$updated",now.ToString("O"));cmd.Parameters.AddWithValue("$type",NormalizePaymentType(paymentType));cmd.Parameters.AddWithValue("$target",debtId);
        // On rebuild any amount above the target's remainder becomes customer credit; it never
        // spills onto other debts.
        var id=Convert.ToInt64(cmd.ExecuteScalar());RebuildCustomerFinancialState(con,tx,customerId);tx.Commit();return id;
    }

    /// <summary>
    /// Rewrites a debt's fields, including moving it to another customer, then rebuilds both
    /// customers' allocations.
    /// </summary>
    public void UpdateDebt(long debtId, long customerId, decimal amount, DateTime debtDate, string description, string productServiceName, DateTime? dueDate, bool hasInvoice, string invoiceNumber, DateTime? invoiceDate)
    {
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        ValidateAmount(amount);
        EnsureCustomer(customerId);
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        // The current owner is read inside the transaction before the update overwrites
        // customer_id, and the call throws if the debt id does not exist.
        var previous = GetCustomerId(con, tx, "debts", debtId);
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE debts SET customer_id=$customer,description=$description,amount_cents=$amount,debt_date=$date,product_service_name=$product,due_date=$due,has_invoice=$hasInvoice,invoice_number=$invoiceNo,invoice_date=$invoiceDate,updated_at=$updated WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", debtId);
        cmd.Parameters.AddWithValue("$customer", customerId);
        cmd.Parameters.AddWithValue("$description", description ?? "");
        cmd.Parameters.AddWithValue("$amount", Money.ToCents(amount));
        cmd.Parameters.AddWithValue("$date", debtDate.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$product", productServiceName ?? "");
        cmd.Parameters.AddWithValue("$due", dueDate is null ? DBNull.Value : dueDate.Value.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$hasInvoice", hasInvoice ? 1 : 0);
        cmd.Parameters.AddWithValue("$invoiceNo", hasInvoice ? invoiceNumber ?? "" : "");
        cmd.Parameters.AddWithValue("$invoiceDate", hasInvoice && invoiceDate.HasValue ? invoiceDate.Value.Date.ToString("yyyy-MM-dd") : DBNull.Value);
        cmd.Parameters.AddWithValue("$updated", DateTime.Now.ToString("O"));
        cmd.ExecuteNonQuery();
        // The previous owner is rebuilt first so their payments no longer count toward this debt;
        // when the owner is unchanged this one call is enough.
        RebuildCustomerFinancialState(con, tx, previous);
        // The new owner is rebuilt only when the debt actually moved, so their payments can now
        // cover it.
        if (customerId != previous) RebuildCustomerFinancialState(con, tx, customerId);
        tx.Commit();
    }

    /// <summary>
    /// Rewrites a payment, possibly moving it to another customer, then redistributes payments for
    /// the old owner and, if different, the new one.
    /// </summary>
    public void UpdatePayment(long paymentId, long customerId, decimal amount, DateTime paymentDate, string note, string paymentType = "Nakit")
    {
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        ValidateAmount(amount);
        EnsureCustomer(customerId);
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        // Captures the owner before the update so the rebuild below can undo this payment's effect
        // on that customer.
        var previous = GetCustomerId(con, tx, "payments", paymentId);
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE payments SET customer_id=$customer,amount_cents=$amount,payment_date=$date,note=$note,payment_type=$paymentType,updated_at=$updated WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", paymentId);
        cmd.Parameters.AddWithValue("$customer", customerId);
        cmd.Parameters.AddWithValue("$amount", Money.ToCents(amount));
        cmd.Parameters.AddWithValue("$date", paymentDate.Date.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$note", note ?? "");
        cmd.Parameters.AddWithValue("$paymentType", NormalizePaymentType(paymentType));
        cmd.Parameters.AddWithValue("$updated", DateTime.Now.ToString("O"));
        cmd.ExecuteNonQuery();
        RebuildCustomerFinancialState(con, tx, previous);
        if (customerId != previous) RebuildCustomerFinancialState(con, tx, customerId);
        tx.Commit();
    }

    /// <summary>
    /// Deletes one debt and redistributes that customer's payments over the remaining debts; money
    /// that had covered it may turn into credit.
    /// </summary>
    public void DeleteDebt(long debtId)
    {
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        // The customer id must be read before the delete, since the row is gone afterwards; an
        // unknown id throws here.
        var customerId = GetCustomerId(con, tx, "debts", debtId);
        using var cmd = con.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "DELETE FROM debts WHERE id=$id;"; cmd.Parameters.AddWithValue("$id", debtId); cmd.ExecuteNonQuery();
        RebuildCustomerFinancialState(con, tx, customerId);
        tx.Commit();
    }

    /// <summary>
    /// Deletes one payment and recomputes that customer's allocations and credit without it.
    /// </summary>
    public void DeletePayment(long paymentId)
    {
        CustomerIntegrityService.RefreshState();
        LicenseService.EnsureWriteAllowed();
        using var con = OpenConnection();
        using var tx = con.BeginTransaction();
        // Read before the delete for the same reason as in DeleteDebt; an unknown id throws.
        var customerId = GetCustomerId(con, tx, "payments", paymentId);
        using var cmd = con.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "DELETE FROM payments WHERE id=$id;"; cmd.Parameters.AddWithValue("$id", paymentId); cmd.ExecuteNonQuery();
        RebuildCustomerFinancialState(con, tx, customerId);
        tx.Commit();
    }

    /// <summary>
    /// Lists installment sales with per-sale progress computed from their installment debts, newest
    /// created first, with optional search and filter.
    /// </summary>
    public IReadOnlyList<InstallmentSale> GetInstallmentSales(string? search = null, string filter = "all")
    {
        var list = new List<InstallmentSale>();
        using var con = OpenConnection();using var cmd=con.CreateCommand();
        var conditions=new List<string>();
        // The search covers customer name and phone plus the sale's product name and invoice
        // number.
        if(!string.IsNullOrWhiteSpace(search)){conditions.Add("(c.full_name LIKE $q OR c.phone LIKE $q OR s.product_service_name LIKE $q OR s.invoice_number LIKE $q)");cmd.Parameters.AddWithValue("$q","%"+search.Trim()+"%");}
        // Filters test the aggregated subquery columns; COALESCE turns a sale with no installment
        // debts into zeros, so such a sale counts as "paid" and never as open, overdue or due
        // today.
        switch((filter??"all").Trim().ToLowerInvariant()){case "open":conditions.Add("COALESCE(x.open_cents,0)>0");break;case "paid":conditions.Add("COALESCE(x.open_cents,0)=0");break;case "overdue":conditions.Add("COALESCE(x.overdue_count,0)>0");break;case "due_today":conditions.Add("COALESCE(x.due_today_count,0)>0");break;}
        // Subquery x groups installment debts by sale: an installment counts as paid when closed
        // or fully paid, and open cents, overdue count and due-today count use the same tests as
        // GetDebts. sale_date falls back to the earliest debt_date of its installments.
        cmd.CommandText="SELECT s.id,s.customer_id,c.full_name,s.product_service_name,s.total_amount_cents,s.installment_count,s.is_monthly,s.first_due_date,s.has_invoice,s.invoice_number,s.invoice_date,s.description,s.created_at,s.updated_at,\nCOALESCE(x.paid_installments,0),COALESCE(x.paid_cents,0),COALESCE(s.sale_date,(SELECT MIN(d2.debt_date) FROM debts d2 WHERE d2.installment_sale_id=s.id))\nFROM installment_sales s JOIN customers c ON c.id=s.customer_id\nLEFT JOIN (\n SELECT installment_sale_id,\n SUM(CASE WHEN is_closed=1 OR paid_amount_cents>=amount_cents THEN 1 ELSE 0 END) paid_installments,\n SUM(paid_amount_cents) paid_cents,\n SUM(CASE WHEN is_closed=0 AND amount_cents>paid_amount_cents THEN amount_cents-paid_amount_cents ELSE 0 END) open_cents,\n SUM(CASE WHEN is_closed=0 AND amount_cents>paid_amount_cents AND due_date IS NOT NULL AND date(due_date)<date('now','localtime') THEN 1 ELSE 0 END) overdue_count,\n SUM(CASE WHEN is_closed=0 AND amount_cents>paid_amount_cents AND due_date IS NOT NULL AND date(due_date)=date('now','localtime') THEN 1 ELSE 0 END) due_today_count\n FROM debts WHERE installment_sale_id IS NOT NULL GROUP BY installment_sale_id\n) x ON x.installment_sale_id=s.id " + (conditions.Count>0?"WHERE " + string.Join(" AND ",conditions):"") + " ORDER BY s.created_at DESC,s.id DESC;";
        // When sale_date and every installment debt_date are missing, SaleDate falls back to the
        // date part of created_at; column positions here must stay aligned with the SELECT list.
        using var r=cmd.ExecuteReader();while(r.Read())list.Add(new InstallmentSale{Id=r.GetInt64(0),CustomerId=r.GetInt64(1),CustomerName=r.GetString(2),ProductServiceName=r.GetString(3),TotalAmount=Money.FromCents(r.GetInt64(4)),InstallmentCount=r.GetInt32(5),IsMonthly=r.GetInt64(6)==1,FirstDueDate=DateTime.Parse(r.GetString(7)),HasInvoice=r.GetInt64(8)==1,InvoiceNumber=r.GetString(9),InvoiceDate=r.IsDBNull(10)?null:DateTime.Parse(r.GetString(10)),Description=r.GetString(11),CreatedAt=DateTime.Parse(r.GetString(12)),UpdatedAt=DateTime.Parse(r.GetString(13)),PaidInstallmentCount=r.GetInt32(14),PaidAmount=Money.FromCents(r.GetInt64(15)),SaleDate=r.IsDBNull(16)?DateTime.Parse(r.GetString(12)).Date:DateTime.Parse(r.GetString(16))});
        return list;
    }

    /// <summary>
    /// Loads every sale with the unfiltered list query and picks the matching id in memory; returns
    /// null when none matches.
    /// </summary>
    public InstallmentSale? GetInstallmentSale(long saleId) => GetInstallmentSales().FirstOrDefault(x=>x.Id==saleId);

    /// <summary>
    /// Returns the installment debts of a sale as schedule rows in installment order, each carrying
    /// its debt id and paid amount.
    /// </summary>
    public IReadOnlyList<InstallmentScheduleRow> GetInstallmentRows(long saleId)
    {
        var list=new List<InstallmentScheduleRow>();using var con=OpenConnection();using var cmd=con.CreateCommand();
        cmd.CommandText="SELECT id,installment_no,due_date,amount_cents,paid_amount_cents FROM debts WHERE installment_sale_id=$id ORDER BY installment_no,id;";cmd.Parameters.AddWithValue("$id",saleId);
        // A missing installment number becomes the row's position (first row 1, second 2), and a
        // missing due date becomes today.
        using var r=cmd.ExecuteReader();while(r.Read())list.Add(new InstallmentScheduleRow{DebtId=r.GetInt64(0),InstallmentNo=r.IsDBNull(1)?list.Count+1:r.GetInt32(1),DueDate=r.IsDBNull(2)?DateTime.Today:DateTime.Parse(r.GetString(2)),Amount=Money.FromCents(r.GetInt64(3)),PaidAmount=Money.FromCents(r.GetInt64(4))});
        return list;
    }

    /// <summary>
    /// Creates an installment sale and one debt per schedule row in one transaction, then rebuilds
    /// the customer's allocations; returns the sale id.
    /// </summary>
    public long AddInstallmentSale(long customerId,string productServiceName,decimal totalAmount,DateTime saleDate,IReadOnlyList<InstallmentScheduleRow> schedule,bool isMonthly,bool hasInvoice,string invoiceNumber,DateTime? invoiceDate,string description)
    {
        CustomerIntegrityService.RefreshState();LicenseService.EnsureWriteAllowed();ValidateAmount(totalAmount);EnsureCustomer(customerId);
        // The schedule must have 2 to 36 rows and its row amounts, compared in cents, must add up
        // exactly to the total: 1000.00 split as 333.33, 333.33 and 333.34 passes, while three
        // rows of 333.33 leave 99999 cents against 100000 and are rejected.
        if(schedule.Count<2||schedule.Count>36)throw new InvalidOperationException("Taksit sayısı 2 ile 36 arasında olmalıdır.");long totalCents=Money.ToCents(totalAmount);if(schedule.Sum(x=>Money.ToCents(x.Amount))!=totalCents)throw new InvalidOperationException("Taksit toplamı satış toplamına eşit olmalıdır.");
        using var con=OpenConnection();using var tx=con.BeginTransaction();var now=DateTime.Now;long saleId;
        // first_due_date is taken from schedule[0], so the caller's schedule order decides it; the
        // row count is stored as installment_count.
        using(var cmd=con.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO installment_sales(customer_id,product_service_name,total_amount_cents,installment_count,is_monthly,first_due_date,sale_date,has_invoice,invoice_number,invoice_date,description,created_at,updated_at)\nVALUES($customer,$product,$total,$count,$monthly,$first,$saleDate,$hasInvoice,$invoiceNo,$invoiceDate,$description,$created,$updated); SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("$customer",customerId);cmd.Parameters.AddWithValue("$product",(productServiceName??"").Trim());cmd.Parameters.AddWithValue("$total",totalCents);cmd.Parameters.AddWithValue("$count",schedule.Count);cmd.Parameters.AddWithValue("$monthly",isMonthly?1:0);cmd.Parameters.AddWithValue("$first",schedule[0].DueDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$saleDate",saleDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$hasInvoice",hasInvoice?1:0);cmd.Parameters.AddWithValue("$invoiceNo",hasInvoice?(invoiceNumber??"").Trim():"");cmd.Parameters.AddWithValue("$invoiceDate",hasInvoice&&invoiceDate.HasValue?invoiceDate.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("$description",description??"");cmd.Parameters.AddWithValue("$created",now.ToString("O"));cmd.Parameters.AddWithValue("$updated",now.ToString("O"));saleId=Convert.ToInt64(cmd.ExecuteScalar());}
        // Installments are numbered from 1 in schedule order, and each gets the sale date as its
        // debt_date, so only payments dated on or after the sale can reach them untargeted.
        for(int i=0;i<schedule.Count;i++)InsertInstallmentDebt(con,tx,saleId,customerId,productServiceName??"",totalAmount,saleDate,schedule[i],i+1,schedule.Count,hasInvoice,invoiceNumber??"",invoiceDate,description??"",now);
        RebuildCustomerFinancialState(con,tx,customerId);tx.Commit();return saleId;
    }

    /// <summary>
    /// Rewrites a sale and reconciles its installment debts by installment number: matching numbers
    /// are updated in place, new numbers inserted, numbers beyond the new count deleted.
    /// </summary>
    public void UpdateInstallmentSale(long saleId,long customerId,string productServiceName,decimal totalAmount,DateTime saleDate,IReadOnlyList<InstallmentScheduleRow> schedule,bool isMonthly,bool hasInvoice,string invoiceNumber,DateTime? invoiceDate,string description)
    {
        CustomerIntegrityService.RefreshState();LicenseService.EnsureWriteAllowed();ValidateAmount(totalAmount);EnsureCustomer(customerId);
        // Applies the same 2 to 36 row count and cent-exact total check as AddInstallmentSale.
        if(schedule.Count<2||schedule.Count>36)throw new InvalidOperationException("Taksit sayısı 2 ile 36 arasında olmalıdır.");if(schedule.Sum(x=>Money.ToCents(x.Amount))!=Money.ToCents(totalAmount))throw new InvalidOperationException("Taksit toplamı satış toplamına eşit olmalıdır.");
        using var con=OpenConnection();using var tx=con.BeginTransaction();long previousCustomer;
        // Reads the current owner before the update, throwing if the sale id does not exist, so
        // that customer can be rebuilt afterwards.
        using(var c=con.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT customer_id FROM installment_sales WHERE id=$id";c.Parameters.AddWithValue("$id",saleId);var obj=c.ExecuteScalar();if(obj is null)throw new InvalidOperationException("Taksitli satış bulunamadı.");previousCustomer=Convert.ToInt64(obj);}var now=DateTime.Now;
        using(var cmd=con.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE installment_sales SET customer_id=$customer,product_service_name=$product,total_amount_cents=$total,installment_count=$count,is_monthly=$monthly,first_due_date=$first,sale_date=$saleDate,has_invoice=$hasInvoice,invoice_number=$invoiceNo,invoice_date=$invoiceDate,description=$description,updated_at=$updated WHERE id=$id";cmd.Parameters.AddWithValue("$id",saleId);cmd.Parameters.AddWithValue("$customer",customerId);cmd.Parameters.AddWithValue("$product",productServiceName??"");cmd.Parameters.AddWithValue("$total",Money.ToCents(totalAmount));cmd.Parameters.AddWithValue("$count",schedule.Count);cmd.Parameters.AddWithValue("$monthly",isMonthly?1:0);cmd.Parameters.AddWithValue("$first",schedule[0].DueDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$saleDate",saleDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$hasInvoice",hasInvoice?1:0);cmd.Parameters.AddWithValue("$invoiceNo",hasInvoice?invoiceNumber??"":"");cmd.Parameters.AddWithValue("$invoiceDate",hasInvoice&&invoiceDate.HasValue?invoiceDate.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("$description",description??"");cmd.Parameters.AddWithValue("$updated",now.ToString("O"));cmd.ExecuteNonQuery();}
        // Maps each existing installment number to its debt id; a later row with a repeated number
        // would overwrite an earlier one in the map.
        var existing=new Dictionary<int,long>();using(var cmd=con.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT installment_no,id FROM debts WHERE installment_sale_id=$id";cmd.Parameters.AddWithValue("$id",saleId);using var r=cmd.ExecuteReader();while(r.Read())existing[r.GetInt32(0)]=r.GetInt64(1);}
        // Updating in place keeps each debt id, so targeted payments still point at the same
        // installment; every matched number is removed from the map so only surplus debts remain.
        for(int i=0;i<schedule.Count;i++){int no=i+1;var row=schedule[i];if(existing.TryGetValue(no,out long debtId)){using var cmd=con.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE debts SET customer_id=$customer,description=$description,amount_cents=$amount,debt_date=$debtDate,product_service_name=$product,due_date=$due,has_invoice=$hasInvoice,invoice_number=$invoiceNo,invoice_date=$invoiceDate,installment_no=$no,installment_count=$count,updated_at=$updated WHERE id=$id";cmd.Parameters.AddWithValue("$id",debtId);cmd.Parameters.AddWithValue("$customer",customerId);cmd.Parameters.AddWithValue("$description",description??"");cmd.Parameters.AddWithValue("$amount",Money.ToCents(row.Amount));cmd.Parameters.AddWithValue("$debtDate",saleDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$product",productServiceName??"");cmd.Parameters.AddWithValue("$due",row.DueDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$hasInvoice",hasInvoice?1:0);cmd.Parameters.AddWithValue("$invoiceNo",hasInvoice?invoiceNumber??"":"");cmd.Parameters.AddWithValue("$invoiceDate",hasInvoice&&invoiceDate.HasValue?invoiceDate.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("$no",no);cmd.Parameters.AddWithValue("$count",schedule.Count);cmd.Parameters.AddWithValue("$updated",now.ToString("O"));cmd.ExecuteNonQuery();existing.Remove(no);}else InsertInstallmentDebt(con,tx,saleId,customerId,productServiceName??"",totalAmount,saleDate,row,no,schedule.Count,hasInvoice,invoiceNumber??"",invoiceDate,description??"",now);}
        // Whatever is left in the map has a number above the new count: shrinking 6 installments
        // to 4 deletes the debts numbered 5 and 6.
        foreach(var extra in existing.Values){using var cmd=con.CreateCommand();cmd.Transaction=tx;cmd.CommandText="DELETE FROM debts WHERE id=$id";cmd.Parameters.AddWithValue("$id",extra);cmd.ExecuteNonQuery();}
        // Rebuilds the previous owner and, if the sale moved, the new one, so payments that
        // covered removed or reassigned installments are redistributed or turned into credit.
        RebuildCustomerFinancialState(con,tx,previousCustomer);if(customerId!=previousCustomer)RebuildCustomerFinancialState(con,tx,customerId);tx.Commit();
    }

    /// <summary>
    /// Removes a sale with all of its installment debts, then recomputes that customer's
    /// allocations.
    /// </summary>
    public void DeleteInstallmentSale(long saleId)
    {
        CustomerIntegrityService.RefreshState();LicenseService.EnsureWriteAllowed();using var con=OpenConnection();using var tx=con.BeginTransaction();long customerId;
        // Throws before deleting anything if the sale id does not exist.
        using(var c=con.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT customer_id FROM installment_sales WHERE id=$id";c.Parameters.AddWithValue("$id",saleId);var obj=c.ExecuteScalar();if(obj is null)throw new InvalidOperationException("Taksitli satış bulunamadı.");customerId=Convert.ToInt64(obj);}
        // Installment debts are deleted before the sale row they reference.
        using(var cmd=con.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM debts WHERE installment_sale_id=$id";cmd.Parameters.AddWithValue("$id",saleId);cmd.ExecuteNonQuery();}
        using(var cmd=con.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM installment_sales WHERE id=$id";cmd.Parameters.AddWithValue("$id",saleId);cmd.ExecuteNonQuery();}
        RebuildCustomerFinancialState(con,tx,customerId);tx.Commit();
    }

    /// <summary>
    /// Inserts one installment debt inside the caller's transaction, unpaid and open, tagged with
    /// sale id, installment number and installment count; it returns nothing, and callers rebuild
    /// afterwards.
    /// </summary>
    private static void InsertInstallmentDebt(SqliteConnection c,SqliteTransaction tx,long saleId,long customerId,string productServiceName,decimal totalAmount,DateTime saleDate,InstallmentScheduleRow row,int no,int count,bool hasInvoice,string invoiceNumber,DateTime? invoiceDate,string description,DateTime now)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO debts(customer_id,description,amount_cents,paid_amount_cents,debt_date,is_closed,closed_at,created_at,updated_at,product_service_name,due_date,has_invoice,invoice_number,invoice_date,installment_sale_id,installment_no,installment_count)\nVALUES($customer,$description,$amount,0,$debtDate,0,NULL,$created,$updated,$product,$due,$hasInvoice,$invoiceNo,$invoiceDate,$sale,$no,$count);";
        cmd.Parameters.AddWithValue("$customer",customerId);cmd.Parameters.AddWithValue("$description",description??"");cmd.Parameters.AddWithValue("$amount",Money.ToCents(row.Amount));cmd.Parameters.AddWithValue("$debtDate",saleDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$created",now.ToString("O"));cmd.Parameters.AddWithValue("$updated",now.ToString("O"));cmd.Parameters.AddWithValue("$product",productServiceName??"");cmd.Parameters.AddWithValue("$due",row.DueDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$hasInvoice",hasInvoice?1:0);cmd.Parameters.AddWithValue("$invoiceNo",hasInvoice?invoiceNumber??"":"");cmd.Parameters.AddWithValue("$invoiceDate",hasInvoice&&invoiceDate.HasValue?invoiceDate.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("$sale",saleId);cmd.Parameters.AddWithValue("$no",no);cmd.Parameters.AddWithValue("$count",count);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sums the unpaid remainder of every debt of one customer; closed debts add zero because the
    /// rebuild never pays a debt beyond its amount.
    /// </summary>
    public decimal GetCustomerOpenDebt(long customerId)
    {
        using var con=OpenConnection();using var cmd=con.CreateCommand();
        cmd.CommandText="SELECT COALESCE(SUM(amount_cents-paid_amount_cents),0) FROM debts WHERE customer_id=$id;";
        cmd.Parameters.AddWithValue("$id",customerId);
        return Money.FromCents(Convert.ToInt64(cmd.ExecuteScalar()));
    }

    /// <summary>
    /// Recomputes one customer's derived state from scratch inside the caller's transaction: it
    /// clears allocations and credits, resets every debt to unpaid, then replays each payment in
    /// date order. Running it after any change gives the same result as if the data had always been
    /// in its current form.
    /// </summary>
    private static void RebuildCustomerFinancialState(SqliteConnection connection,SqliteTransaction tx,long customerId)
    {
        // Only allocations of this customer's payments are removed, so other customers'
        // allocations stay untouched.
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM payment_allocations WHERE payment_id IN (SELECT id FROM payments WHERE customer_id=$customer);";c.Parameters.AddWithValue("$customer",customerId);c.ExecuteNonQuery();}
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="DELETE FROM customer_credits WHERE customer_id=$customer;";c.Parameters.AddWithValue("$customer",customerId);c.ExecuteNonQuery();}
        // Every debt of the customer returns to zero paid and open before replay; a debt that
        // stays unreached by payments ends up open.
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="UPDATE debts SET paid_amount_cents=0,is_closed=0,closed_at=NULL,updated_at=$now WHERE customer_id=$customer;";c.Parameters.AddWithValue("$customer",customerId);c.Parameters.AddWithValue("$now",DateTime.Now.ToString("O"));c.ExecuteNonQuery();}
        var payments=new List<(long Id,long Amount,string Date,long? TargetDebtId)>();
        // Payments are replayed oldest payment_date first, with id as tiebreak, which decides
        // which debts earlier money settles first.
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT id,amount_cents,payment_date,target_debt_id FROM payments WHERE customer_id=$customer ORDER BY payment_date,id;";c.Parameters.AddWithValue("$customer",customerId);using var r=c.ExecuteReader();while(r.Read())payments.Add((r.GetInt64(0),r.GetInt64(1),r.GetString(2),r.IsDBNull(3)?null:r.GetInt64(3)));}

        foreach(var payment in payments)
        {
            long remaining=payment.Amount;
            var debts=new List<(long Id,long Amount,long Paid)>();
            // A targeted payment sees only its target debt, with no date limit. An untargeted one
            // sees open debts dated on or before its own payment date, oldest first, so a debt
            // dated after a payment never receives money from it. Each payment queries fresh, so
            // it sees what earlier payments already covered.
            using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText=payment.TargetDebtId.HasValue?"SELECT id,amount_cents,paid_amount_cents FROM debts WHERE customer_id=$customer AND is_closed=0 AND id=$target ORDER BY id;":"SELECT id,amount_cents,paid_amount_cents FROM debts WHERE customer_id=$customer AND is_closed=0 AND date(debt_date)<=date($payment_date) ORDER BY debt_date,id;";if(payment.TargetDebtId.HasValue)c.Parameters.AddWithValue("$target",payment.TargetDebtId.Value);c.Parameters.AddWithValue("$customer",customerId);if(!payment.TargetDebtId.HasValue)c.Parameters.AddWithValue("$payment_date",payment.Date);using var r=c.ExecuteReader();while(r.Read())debts.Add((r.GetInt64(0),r.GetInt64(1),r.GetInt64(2)));}
            foreach(var debt in debts)
            {
                // Stops once the payment is used up, leaving later debts for later payments.
                if(remaining<=0)break;
                long open=debt.Amount-debt.Paid;if(open<=0)continue;
                // Each debt takes at most its remainder: a 12000-cent payment over debts of 10000
                // and 5000 cents gives 10000 to the first, closing it, and 2000 to the second.
                long apply=Math.Min(open,remaining);
                using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="INSERT INTO payment_allocations(payment_id,debt_id,amount_cents,created_at) VALUES($payment,$debt,$amount,$now);";c.Parameters.AddWithValue("$payment",payment.Id);c.Parameters.AddWithValue("$debt",debt.Id);c.Parameters.AddWithValue("$amount",apply);c.Parameters.AddWithValue("$now",DateTime.Now.ToString("O"));c.ExecuteNonQuery();}
                // paid never exceeds amount, because apply is capped by the remainder; closed_at
                // records the date of the payment that finished the debt.
                var newPaid=debt.Paid+apply;using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="UPDATE debts SET paid_amount_cents=$paid,is_closed=$closed,closed_at=$closed_at,updated_at=$now WHERE id=$id;";c.Parameters.AddWithValue("$paid",newPaid);c.Parameters.AddWithValue("$closed",newPaid>=debt.Amount?1:0);c.Parameters.AddWithValue("$closed_at",newPaid>=debt.Amount?payment.Date:DBNull.Value);c.Parameters.AddWithValue("$now",DateTime.Now.ToString("O"));c.Parameters.AddWithValue("$id",debt.Id);c.ExecuteNonQuery();}
                remaining-=apply;
            }
            // Any unused part of a payment becomes one credit row linked to that payment: 20000
            // cents over the same two debts settles both and leaves a 5000-cent credit. Credit
            // rows are not spent on later debts.
            if(remaining>0){using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO customer_credits(customer_id,payment_id,amount_cents,created_at) VALUES($customer,$payment,$amount,$now);";c.Parameters.AddWithValue("$customer",customerId);c.Parameters.AddWithValue("$payment",payment.Id);c.Parameters.AddWithValue("$amount",remaining);c.Parameters.AddWithValue("$now",DateTime.Now.ToString("O"));c.ExecuteNonQuery();}
        }
    }

    /// <summary>
    /// Returns the owner of a debt or payment row and throws if the id is unknown.
    /// </summary>
    private static long GetCustomerId(SqliteConnection connection,SqliteTransaction tx,string table,long id)
    {
        // Only the two known table names are accepted, because the name is joined into the SQL
        // text rather than bound as a parameter.
        if(table!="debts"&&table!="payments")throw new ArgumentOutOfRangeException(nameof(table));using var cmd=connection.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT customer_id FROM "+table+" WHERE id=$id;";cmd.Parameters.AddWithValue("$id",id);var obj=cmd.ExecuteScalar();if(obj is null)throw new InvalidOperationException("Kayıt bulunamadı.");return Convert.ToInt64(obj);
    }

    /// <summary>
    /// Maps a row in the shared debt column order by position; nullable columns become null or
    /// empty, and a NULL has_invoice reads as false.
    /// </summary>
    private static Debt ReadDebt(SqliteDataReader reader) => new()
    {
        Id=reader.GetInt64(0),CustomerId=reader.GetInt64(1),CustomerName=reader.GetString(2),Description=reader.GetString(3),
        Amount=Money.FromCents(reader.GetInt64(4)),PaidAmount=Money.FromCents(reader.GetInt64(5)),DebtDate=DateTime.Parse(reader.GetString(6)),IsClosed=reader.GetInt64(7)==1,
        ClosedAt=reader.IsDBNull(8)?null:DateTime.Parse(reader.GetString(8)),CreatedAt=DateTime.Parse(reader.GetString(9)),UpdatedAt=DateTime.Parse(reader.GetString(10)),
        ProductServiceName=reader.IsDBNull(11)?string.Empty:reader.GetString(11),DueDate=reader.IsDBNull(12)?null:DateTime.Parse(reader.GetString(12)),HasInvoice=!reader.IsDBNull(13)&&reader.GetInt64(13)==1,InvoiceNumber=reader.IsDBNull(14)?string.Empty:reader.GetString(14),InvoiceDate=reader.IsDBNull(15)?null:DateTime.Parse(reader.GetString(15)),InstallmentSaleId=reader.IsDBNull(16)?null:reader.GetInt64(16),InstallmentNo=reader.IsDBNull(17)?null:reader.GetInt32(17),InstallmentCount=reader.IsDBNull(18)?null:reader.GetInt32(18)
    };

    /// <summary>
    /// Maps a row in the shared payment column order; payment_type is read only when a ninth column
    /// exists and is not NULL, otherwise "Nakit".
    /// </summary>
    private static Payment ReadPayment(SqliteDataReader reader) => new()
    {
        Id=reader.GetInt64(0),
        CustomerId=reader.GetInt64(1),
        CustomerName=reader.GetString(2),
        Amount=Money.FromCents(reader.GetInt64(3)),
        PaymentDate=DateTime.Parse(reader.GetString(4)),
        Note=reader.GetString(5),
        CreatedAt=DateTime.Parse(reader.GetString(6)),
        UpdatedAt=DateTime.Parse(reader.GetString(7)),
        PaymentType=reader.FieldCount>8&&!reader.IsDBNull(8)?reader.GetString(8):"Nakit"
    };

    /// <summary>
    /// Only the exact strings "Kredi Kartı", "EFT" and "Diğer" survive after trimming; the test is
    /// case-sensitive, so "eft" or any unknown value is stored as "Nakit", and so is null.
    /// </summary>
    private static string NormalizePaymentType(string? value)
    {
        var item=(value??"Nakit").Trim();
        return item is "Kredi Kartı" or "EFT" or "Diğer" ? item : "Nakit";
    }

    /// <summary>
    /// Throws unless exactly one customer row has this id; it uses its own connection, not the
    /// caller's transaction.
    /// </summary>
    private static void EnsureCustomer(long customerId)
    {
        using var con=OpenConnection();using var cmd=con.CreateCommand();
        cmd.CommandText="SELECT COUNT(*) FROM customers WHERE id=$id;";cmd.Parameters.AddWithValue("$id",customerId);
        if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Müşteri bulunamadı.");
    }

    /// <summary>
    /// Accepts amounts in the range above 0 and up to 999999999.99; zero, negative and larger
    /// values throw before any database work.
    /// </summary>
    private static void ValidateAmount(decimal amount)
    {
        if(amount<=0)throw new InvalidOperationException("Tutar 0'dan büyük olmalıdır.");
        if(amount>999999999.99M)throw new InvalidOperationException("Tutar izin verilen sınırın üzerinde.");
    }
    /// <summary>
    /// SQLite applies foreign_keys per connection, so every connection enables it here;
    /// busy_timeout makes a locked database wait up to 5000 ms before failing. The caller owns and
    /// must dispose the returned open connection.
    /// </summary>
    private static SqliteConnection OpenConnection(){var c=new SqliteConnection(DatabaseService.ConnectionString);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";cmd.ExecuteNonQuery();return c;}
}
