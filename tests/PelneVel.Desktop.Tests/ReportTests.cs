/*
 * Reports through ReportService and FinancialService: the balance report and its filters, the
 * account statement, the home dashboard and the reminder material.
 */
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Tests;

public sealed class ReportTests : LedgerTest
{
    private static readonly DateTime Today = DateTime.Today;

    [Fact]
    public void BalanceReportSearchesFiltersAndLeavesOutIdleCustomers()
    {
        var debtor = AddCustomer("Ali Veli", "0555");
        var payer = AddCustomer("Ayşe Kaya");
        // This customer has no movements, so the balance report leaves them out.
        AddCustomer("Boş Müşteri");
        // Worked numbers: 200 debt minus 50 paid leaves 150 open, and since the due date was
        // yesterday all 150 counts as overdue, giving "Vadesi Geçmiş".
        Finance.AddDebt(debtor, 200m, Today.AddDays(-3), "", productServiceName: "Halı", dueDate: Today.AddDays(-1));
        Finance.AddPayment(debtor, 50m, Today, "");
        Finance.AddDebt(payer, 100m, Today.AddDays(-2), "");
        // 100 debt against 130 paid gives a net balance of −30, which the report calls "Fazla
        // Ödeme".
        Finance.AddPayment(payer, 130m, Today, "");

        var rows = Reports.GetCustomerBalances();
        Assert.Equal([debtor, payer], rows.Select(x => x.CustomerId));
        var ali = rows[0];
        Assert.Equal((200m, 50m, 150m, 150m, 150m, "Vadesi Geçmiş", "Halı"), (ali.TotalDebt, ali.TotalPaid, ali.OpenDebt, ali.OverdueDebt, ali.NetBalance, ali.Status, ali.ProductServiceSummary));
        Assert.Equal((-30m, "Fazla Ödeme"), (rows[1].NetBalance, rows[1].Status));

        // Search text in lower case finds the product name "Halı".
        Assert.Equal([debtor], Reports.GetCustomerBalances("halı").Select(x => x.CustomerId));
        Assert.Equal([debtor], Reports.GetCustomerBalances(null, "debtors").Select(x => x.CustomerId));
        // "credit" picks the overpaid customer, while "closed" below matches neither: an overpaid
        // balance does not count as closed.
        Assert.Equal([payer], Reports.GetCustomerBalances(null, "credit").Select(x => x.CustomerId));
        Assert.Equal([debtor], Reports.GetCustomerBalances(null, "overdue").Select(x => x.CustomerId));
        Assert.Empty(Reports.GetCustomerBalances(null, "closed"));
        // Search and filter are combined: the phone number finds the debtor, but the "credit"
        // filter then rules him out.
        Assert.Empty(Reports.GetCustomerBalances("0555", "credit"));
    }

    [Fact]
    public void BalanceReportFiltersByDueTodayAndInstallments()
    {
        var single = AddCustomer("Peşin Müşteri");
        var buyer = AddCustomer("Taksitli Müşteri");
        var settled = AddCustomer("Kapanan Müşteri");
        Finance.AddDebt(single, 40m, Today, "", dueDate: Today);
        // Installment sale of 200 in two parts of 100, the first 5 days past due and the second a
        // month ahead.
        Finance.AddInstallmentSale(buyer, "Fırın", 200m, Today.AddMonths(-2), [new() { DueDate = Today.AddDays(-5), Amount = 100m }, new() { DueDate = Today.AddMonths(1), Amount = 100m }], true, false, "", null, "");
        Finance.AddInstallmentSale(settled, "Ocak", 20m, Today, [new() { DueDate = Today.AddMonths(1), Amount = 10m }, new() { DueDate = Today.AddMonths(2), Amount = 10m }], true, false, "", null, "");
        // The 20 payment covers both parts of this sale, so its customer is closed but still
        // counts under "installment".
        Finance.AddPayment(settled, 20m, Today, "");

        long[] Ids(string filter) => Reports.GetCustomerBalances(null, filter).Select(x => x.CustomerId).ToArray();
        // Only the single debt due today matches "due_today".
        Assert.Equal([single], Ids("due_today"));
        Assert.Equal([buyer, settled], Ids("installment"));
        Assert.Equal([buyer], Ids("installment_open"));
        Assert.Equal([buyer], Ids("installment_overdue"));
        // "closed" excludes the single customer, whose 40 is still open.
        Assert.Equal([settled], Ids("closed"));
    }

    [Fact]
    public void StatementShowsEveryMovementWithARunningBalance()
    {
        var id = AddCustomer("Ali Veli");
        Finance.AddDebt(id, 100m, Today.AddDays(-3), "Kumaş", dueDate: Today, hasInvoice: true, invoiceNumber: "F-7", invoiceDate: Today);
        Finance.AddPayment(id, 40m, Today.AddDays(-2), "nakit ödeme", "Kredi Kartı");
        Finance.AddInstallmentSale(id, "Masa", 60m, Today.AddDays(-1), [new() { DueDate = Today, Amount = 30m }, new() { DueDate = Today.AddMonths(1), Amount = 30m }], true, false, "", null, "");

        // Worked numbers: 100 debt, minus 40 paid gives 60, then each 30 part of the installment
        // sale adds a separate debt row, giving 90 and 120.
        var rows = Reports.GetCustomerActivity(id);

        Assert.Equal(["Borç", "Tahsilat", "Borç", "Borç"], rows.Select(x => x.Type));
        Assert.Equal([100m, 60m, 90m, 120m], rows.Select(x => x.RunningBalance));
        // The second installment row is labelled "2/2".
        Assert.Equal(("F-7", "Kredi Kartı", "2/2"), (rows[0].InvoiceNumber, rows[1].PaymentType, rows[3].InstallmentLabel));
    }

    [Fact]
    public void DashboardShowsTotalsPeriodsAndRecentActivity()
    {
        var id = AddCustomer("Ali Veli");
        Finance.AddDebt(id, 100m, Today.AddDays(-10), "eski", dueDate: Today.AddDays(-2));
        Finance.AddDebt(id, 50m, Today, "", productServiceName: "Kalem");
        Finance.AddPayment(id, 30m, Today, "");

        var summary = Finance.GetSummary();
        // Worked numbers: 100 + 50 = 150 debt, 150 − 30 = 120 open, and 70 overdue means the 30
        // payment is counted against the older 100 debt, whose due date has passed.
        Assert.Equal((150m, 120m, 30m, 30m, 1, 70m), (summary.TotalDebt, summary.OpenDebt, summary.TotalPaid, summary.TodayPayments, summary.OverdueDebtCount, summary.OverdueDebt));

        // The 7-day view has one bucket per day ending with today, which holds the 50 debt and the
        // 30 payment; the 10-day-old debt falls outside it.
        var week = Reports.GetHomePeriodSummary(7);
        Assert.Equal(7, week.Count);
        Assert.Equal((50m, 30m, Today.ToString("dd.MM")), (week[^1].DebtAmount, week[^1].PaymentAmount, week[^1].PeriodLabel));
        var month = Reports.GetHomePeriodSummary(30);
        // The 30-day view has 31 buckets, today and the 30 days before it, and the 10-day-old debt
        // falls inside, so all 150 is counted.
        Assert.Equal(31, month.Count);
        Assert.Equal(150m, month.Sum(x => x.DebtAmount));
        var year = Reports.GetHomePeriodSummary(365);
        // The 365-day view has 12 or 13 buckets, depending on the day the test runs, and still
        // holds both debts and the payment.
        Assert.InRange(year.Count, 12, 13);
        Assert.Equal((150m, 30m), (year.Sum(x => x.DebtAmount), year.Sum(x => x.PaymentAmount)));

        var recent = Reports.GetRecentActivity(null, "all", 12);
        // Within a day, rows follow their own table's id, highest first.
        Assert.Equal(["Borç", "Tahsilat", "Borç"], recent.Select(x => x.Type));
        // Rows with no text of their own show other details: the debt shows its product name and
        // the payment shows its default payment type, "Nakit".
        Assert.Equal(("Kalem", "Nakit"), (recent[0].Description, recent[1].Description));
        // The "debt" filter keeps only the two debts.
        Assert.Equal(["Borç", "Borç"], Reports.GetRecentActivity(null, "debt").Select(x => x.Type));
    }

    [Fact]
    public void ReminderMaterialListsDebtsSinceTheLastPayment()
    {
        var id = AddCustomer("Ali Veli");
        Finance.AddDebt(id, 80m, Today.AddDays(-6), "önceki");
        // Before any payment, the only debt is listed.
        Assert.Single(Reports.GetDebtsAfterLastPayment(id));
        Finance.AddPayment(id, 30m, Today.AddDays(-4), "");
        Finance.AddDebt(id, 20m, Today.AddDays(-4), "aynı gün");
        Finance.AddDebt(id, 25m, Today.AddDays(-1), "sonraki");

        // Of the debts after the payment, only the one dated later is listed; the debt on the
        // payment's own day is left out.
        var item = Assert.Single(Reports.GetDebtsAfterLastPayment(id));
        Assert.Equal(("sonraki", 25m), (item.Description, item.RemainingAmount));
        // Worked numbers: 80 + 20 + 25 − 30 = 95 open.
        Assert.Equal(95m, Finance.GetCustomerOpenDebt(id));
    }
}
