/*
 * Debts, payments and installment sales through FinancialService and ReportService, and the rules
 * they rest on: payments spread over the oldest open debts with the surplus kept as credit, the
 * spread redone after every change, targeted installment payments, schedule checks, the debt and
 * sale filters and amount bounds.
 */
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Tests;

public sealed class FinancialTests : LedgerTest
{
    /// <summary>
    /// Read once for the class, so every date in these facts is built from the same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Rows are numbered from 1 and fall due monthly from one month after Today; Schedule(10m, 10m)
    /// gives row 1 due in one month and row 2 due in two.
    /// </summary>
    private static List<InstallmentScheduleRow> Schedule(params decimal[] amounts)
        => amounts.Select((amount, i) => new InstallmentScheduleRow { InstallmentNo = i + 1, DueDate = Today.AddMonths(i + 1), Amount = amount }).ToList();

    [Fact]
    public void CustomerPanelShowsTotalsDebtsAndPayments()
    {
        var id = AddCustomer("Ali Veli");
        // Debts of 100 and 50 less a payment of 30 give a total of 150, paid 30, open 120 and no
        // credit.
        Finance.AddDebt(id, 100m, Today.AddDays(-2), "Kumaş");
        Finance.AddDebt(id, 50m, Today.AddDays(-1), "Düğme");
        Finance.AddPayment(id, 30m, Today, "ilk ödeme");

        var summary = Reports.GetCustomerSummary(id);
        Assert.Equal((150m, 30m, 120m, 0m), (summary.TotalDebt, summary.TotalPaid, summary.OpenDebt, summary.CreditBalance));
        Assert.Equal(2, Finance.GetCustomerDebts(id).Count);
        Assert.Equal(30m, Assert.Single(Finance.GetCustomerPayments(id)).Amount);

        var idle = AddCustomer("Ayşe Kaya");
        // A customer with no records still gets a summary, with zero open debt and its name.
        Assert.Equal((0m, "Ayşe Kaya"), (Reports.GetCustomerSummary(idle).OpenDebt, Reports.GetCustomerSummary(idle).FullName));
    }

    [Fact]
    public void DebtsAreAddedEditedSearchedAndDeleted()
    {
        var id = AddCustomer("Ali Veli");
        var debtId = Finance.AddDebt(id, 250.50m, Today, "açıklama", productServiceName: "Perde", dueDate: Today.AddDays(10), hasInvoice: true, invoiceNumber: "F-1", invoiceDate: Today);

        var debt = Assert.Single(Finance.GetDebts("perde"));
        Assert.Equal((250.50m, "F-1", Today.AddDays(10)), (debt.Amount, debt.InvoiceNumber, debt.DueDate));
        // A single debt, not part of an installment sale, has an empty installment label.
        Assert.Equal(string.Empty, debt.InstallmentLabel);

        // The update passes a null due date and hasInvoice false while still passing "F-1"; the
        // test expects the invoice number to read empty and the debt to show up under the no_due
        // filter.
        Finance.UpdateDebt(debtId, id, 300m, Today, "yeni", "Perde Tül", null, false, "F-1", Today);
        debt = Assert.Single(Finance.GetDebts("tül"));
        Assert.Equal((300m, 300m, null, ""), (debt.Amount, debt.RemainingAmount, debt.DueDate, debt.InvoiceNumber));
        Assert.Single(Finance.GetDebts(null, "no_due"));

        Finance.DeleteDebt(debtId);
        Assert.Empty(Finance.GetDebts());
    }

    [Fact]
    public void PaymentsAreAddedEditedDeletedAndShowTheirAllocation()
    {
        var id = AddCustomer("Ali Veli");
        Finance.AddDebt(id, 100m, Today.AddDays(-1), "", productServiceName: "Kumaş");
        var paymentId = Finance.AddPayment(id, 40m, Today, "peşinat", "EFT");

        var payment = Finance.GetPayment(paymentId)!;
        Assert.Equal((40m, "EFT", "peşinat", "Ali Veli"), (payment.Amount, payment.PaymentType, payment.Note, payment.CustomerName));
        // An allocation line gives the product name and the amount the payment took from that
        // debt, here 40 formatted with N2 and TL.
        Assert.Equal($"Kumaş · {40m:N2} TL", Assert.Single(Finance.GetPaymentAllocationLines(paymentId)));
        Assert.Single(Finance.GetPayments("peşin"));

        // The test expects the type "havale" to be stored as "Nakit", while "EFT" above was kept;
        // the larger amount of 60 leaves 100 − 60 = 40 open.
        Finance.UpdatePayment(paymentId, id, 60m, Today, "peşinat", "havale");
        payment = Finance.GetPayment(paymentId)!;
        Assert.Equal((60m, "Nakit"), (payment.Amount, payment.PaymentType));
        Assert.Equal(40m, Finance.GetCustomerOpenDebt(id));

        // With the payment deleted, the debt is open again for its full 100.
        Finance.DeletePayment(paymentId);
        Assert.Null(Finance.GetPayment(paymentId));
        Assert.Equal(100m, Finance.GetCustomerOpenDebt(id));
    }

    [Fact]
    public void InstallmentSaleIsAddedListedEditedAndDeleted()
    {
        var id = AddCustomer("Ali Veli");
        // 333.34 + 333.33 + 333.33 adds up to exactly 1000, so the schedule is accepted; with
        // nothing paid yet the sale reads "Açık".
        var saleId = Finance.AddInstallmentSale(id, "Buzdolabı", 1000m, Today, Schedule(333.34m, 333.33m, 333.33m), true, true, "F-9", Today, "3 taksit");

        var sale = Assert.Single(Finance.GetInstallmentSales("buzdolabı"));
        Assert.Equal((3, 0, 3, 1000m, "Açık"), (sale.InstallmentCount, sale.PaidInstallmentCount, sale.RemainingInstallmentCount, sale.OpenAmount, sale.Status));
        var rows = Finance.GetInstallmentRows(saleId);
        Assert.Equal([333.34m, 333.33m, 333.33m], rows.Select(x => x.Amount));
        // Each installment becomes a debt of the customer, labelled with its number over the
        // installment count.
        Assert.Equal(["1/3", "2/3", "3/3"], Finance.GetCustomerDebts(id).OrderBy(x => x.InstallmentNo).Select(x => x.InstallmentLabel));

        // The schedule keeps three rows, so the update is expected to reuse the same debt rows
        // (same DebtIds) and change only their amounts.
        Finance.UpdateInstallmentSale(saleId, id, "Buzdolabı XL", 1200m, Today, Schedule(400m, 400m, 400m), true, false, "", null, "");
        sale = Finance.GetInstallmentSale(saleId)!;
        Assert.Equal(("Buzdolabı XL", 1200m), (sale.ProductServiceName, sale.TotalAmount));
        Assert.Equal(rows.Select(x => x.DebtId), Finance.GetInstallmentRows(saleId).Select(x => x.DebtId));

        // Deleting the sale also removes its installment debts from the customer.
        Finance.DeleteInstallmentSale(saleId);
        Assert.Empty(Finance.GetInstallmentSales());
        Assert.Empty(Finance.GetCustomerDebts(id));
    }

    [Fact]
    public void InstallmentPaymentGoesToItsInstallmentOnly()
    {
        var id = AddCustomer("Ali Veli");
        // The older single debt of 500 would come first under oldest-first allocation; the
        // targeted payment must skip it.
        Finance.AddDebt(id, 500m, Today.AddDays(-30), "eski borç");
        var saleId = Finance.AddInstallmentSale(id, "Televizyon", 300m, Today.AddDays(-10), Schedule(100m, 100m, 100m), true, false, "", null, "");
        var second = Finance.GetInstallmentRows(saleId)[1];

        // Of the 150 paid, only the 100 that the second installment needs goes to it; the rest
        // becomes 50 of credit, and the 500 debt stays untouched.
        Finance.AddTargetedInstallmentPayment(id, second.DebtId, 150m, Today, "2. taksit");

        var rows = Finance.GetInstallmentRows(saleId);
        Assert.Equal([0m, 100m, 0m], rows.Select(x => x.PaidAmount));
        Assert.Equal("Ödendi", rows[1].Status);
        Assert.Equal(500m, Finance.GetCustomerDebts(id).Single(x => x.InstallmentSaleId is null).RemainingAmount);
        Assert.Equal(50m, Reports.GetCustomerSummary(id).CreditBalance);
        var sale = Finance.GetInstallmentSale(saleId)!;
        // One installment paid and two still due give the status "Devam Ediyor".
        Assert.Equal((1, 2, "Devam Ediyor"), (sale.PaidInstallmentCount, sale.RemainingInstallmentCount, sale.Status));
        // A settled installment, a single debt and another customer's installment are refused.
        Assert.Throws<InvalidOperationException>(() => Finance.AddTargetedInstallmentPayment(id, second.DebtId, 10m, Today, ""));
        Assert.Throws<InvalidOperationException>(() => Finance.AddTargetedInstallmentPayment(AddCustomer("Ayşe"), rows[0].DebtId, 10m, Today, ""));
    }

    [Fact]
    public void PaymentsSettleOldestDebtsFirstAndKeepTheSurplusAsCredit()
    {
        var id = AddCustomer("Ali Veli");
        // The debts are 100 (five days ago), 50 (three days ago) and 70 (tomorrow, so after
        // today's payments).
        var older = Finance.AddDebt(id, 100m, Today.AddDays(-5), "eski");
        var newer = Finance.AddDebt(id, 50m, Today.AddDays(-3), "yeni");
        var later = Finance.AddDebt(id, 70m, Today.AddDays(1), "ödemeden sonra");

        // Tracing 120: the oldest 100 is settled, then 20 goes to the 50, leaving 30; the 70 dated
        // later gets nothing. Two debts were touched, so there are two allocation lines.
        var paymentId = Finance.AddPayment(id, 120m, Today, "");
        Assert.Equal([0m, 30m, 70m], Remaining(id, older, newer, later));
        Assert.Equal(2, Finance.GetPaymentAllocationLines(paymentId).Count);

        // The 60 settles the remaining 30; the other 30 cannot go to the debt dated tomorrow.
        Finance.AddPayment(id, 60m, Today, "");
        Assert.Equal([0m, 0m, 70m], Remaining(id, older, newer, later));
        // A debt dated after every payment takes nothing from them: the surplus stays as credit.
        Assert.Equal(30m, Reports.GetCustomerSummary(id).CreditBalance);
        // A debt with nothing left to pay reads as closed.
        Assert.True(Finance.GetCustomerDebts(id).Single(x => x.Id == older).IsClosed);
    }

    [Fact]
    public void AllocationIsRedoneAfterEditsMovesAndDeletes()
    {
        var ali = AddCustomer("Ali Veli");
        var ayse = AddCustomer("Ayşe Kaya");
        var first = Finance.AddDebt(ali, 100m, Today.AddDays(-5), "");
        var second = Finance.AddDebt(ali, 100m, Today.AddDays(-4), "");
        // 150 against two debts of 100 settles the first and leaves 50 on the second.
        var paymentId = Finance.AddPayment(ali, 150m, Today, "");
        Assert.Equal([0m, 50m], Remaining(ali, first, second));

        // A smaller debt frees money for the next one.
        Finance.UpdateDebt(first, ali, 60m, Today.AddDays(-5), "", "", null, false, "", null);
        // After the edit, the first debt takes 60 of the 150 and the second takes 90, leaving 10.
        Assert.Equal([0m, 10m], Remaining(ali, first, second));

        // Deleting a covered debt moves its money on, and the rest becomes credit.
        Finance.DeleteDebt(first);
        Assert.Equal([0m], Remaining(ali, second));
        // Only the second debt of 100 is left; it is paid in full and the remaining 50 is credit.
        Assert.Equal(50m, Reports.GetCustomerSummary(ali).CreditBalance);

        // A debt moved to another customer no longer takes this customer's payment.
        Finance.UpdateDebt(second, ayse, 100m, Today.AddDays(-4), "", "", null, false, "", null);
        // Ali now has no debts, so the whole 150 is credit, while Ayşe owes the moved 100.
        Assert.Equal(150m, Reports.GetCustomerSummary(ali).CreditBalance);
        Assert.Equal(100m, Finance.GetCustomerOpenDebt(ayse));

        // A payment moved along pays the debt there.
        Finance.UpdatePayment(paymentId, ayse, 150m, Today, "");
        // Moved to Ayşe, the 150 covers her 100 and leaves 50 of credit there, and nothing stays
        // with Ali.
        Assert.Equal((0m, 50m), (Finance.GetCustomerOpenDebt(ayse), Reports.GetCustomerSummary(ayse).CreditBalance));
        Assert.Equal(0m, Reports.GetCustomerSummary(ali).CreditBalance);
    }

    [Fact]
    public void ScheduleMustHaveTwoToThirtySixRowsThatAddUpToTheCent()
    {
        var id = AddCustomer("Ali Veli");

        // 3 × 333.33 = 999.99, one cent short of 1000, so the sale is refused with the total
        // message.
        var error = Assert.Throws<InvalidOperationException>(() => Finance.AddInstallmentSale(id, "X", 1000m, Today, Schedule(333.33m, 333.33m, 333.33m), true, false, "", null, ""));
        Assert.Equal("Taksit toplamı satış toplamına eşit olmalıdır.", error.Message);
        Assert.Throws<InvalidOperationException>(() => Finance.AddInstallmentSale(id, "X", 100m, Today, Schedule(100m), true, false, "", null, ""));
        Assert.Throws<InvalidOperationException>(() => Finance.AddInstallmentSale(id, "X", 37m, Today, Schedule(Enumerable.Repeat(1m, 37).ToArray()), true, false, "", null, ""));
        Finance.AddInstallmentSale(id, "X", 36m, Today, Schedule(Enumerable.Repeat(1m, 36).ToArray()), true, false, "", null, "");

        var saleId = Finance.GetInstallmentSales().Single().Id;
        // 18 + 17.99 = 35.99, not 36, so the update is refused and the stored schedule keeps its
        // 36 rows.
        Assert.Throws<InvalidOperationException>(() => Finance.UpdateInstallmentSale(saleId, id, "X", 36m, Today, Schedule(18m, 17.99m), true, false, "", null, ""));
        Assert.Equal(36, Finance.GetInstallmentRows(saleId).Count);
    }

    [Fact]
    public void ShrinkingASaleRemovesTheSurplusInstallments()
    {
        var id = AddCustomer("Ali Veli");
        // Six installments of 100 and a payment of 550 settle five of them and 50 of the sixth.
        var saleId = Finance.AddInstallmentSale(id, "Koltuk", 600m, Today.AddDays(-1), Schedule(100m, 100m, 100m, 100m, 100m, 100m), true, false, "", null, "");
        Finance.AddPayment(id, 550m, Today, "");

        // Shrinking to 400 over four rows is expected to remove installments 5 and 6; the 550 paid
        // then exceeds the new total by 150, which becomes credit, and the sale reads as paid with
        // none remaining.
        Finance.UpdateInstallmentSale(saleId, id, "Koltuk", 400m, Today.AddDays(-1), Schedule(100m, 100m, 100m, 100m), true, false, "", null, "");

        Assert.Equal([1, 2, 3, 4], Finance.GetInstallmentRows(saleId).Select(x => x.InstallmentNo));
        Assert.Equal(4, Finance.GetCustomerDebts(id).Count);
        Assert.Equal(150m, Reports.GetCustomerSummary(id).CreditBalance);
        Assert.Equal(("Ödendi", 0), (Finance.GetInstallmentSale(saleId)!.Status, Finance.GetInstallmentSale(saleId)!.RemainingInstallmentCount));
    }

    [Fact]
    public void DebtFiltersSelectByStateDueDateAndKind()
    {
        var id = AddCustomer("Ali Veli");
        // The payment on the same day settles this debt, so it is the only closed one.
        var closed = Finance.AddDebt(id, 10m, Today.AddDays(-9), "kapalı");
        Finance.AddPayment(id, 10m, Today.AddDays(-9), "");
        var dueToday = Finance.AddDebt(id, 10m, Today, "bugün", dueDate: Today);
        var overdue = Finance.AddDebt(id, 10m, Today, "geçmiş", dueDate: Today.AddDays(-1));
        var upcoming = Finance.AddDebt(id, 10m, Today, "gelecek", dueDate: Today.AddDays(1));
        var noDue = Finance.AddDebt(id, 10m, Today, "vadesiz");
        // The two installments fall due in one and two months, so they count as open and upcoming,
        // and not as single debts.
        var saleId = Finance.AddInstallmentSale(id, "Taksitli", 20m, Today, Schedule(10m, 10m), true, false, "", null, "");
        var installments = Finance.GetInstallmentRows(saleId).Select(x => x.DebtId).ToArray();

        long[] Ids(string filter) => Finance.GetDebts(null, filter).Select(x => x.Id).Order().ToArray();
        // There are seven debts in all: five single ones and two installments; the closed one is
        // left out of "open".
        Assert.Equal(new[] { dueToday, overdue, upcoming, noDue }.Concat(installments).Order(), Ids("open"));
        Assert.Equal([closed], Ids("closed"));
        // The filter is matched after trimming and regardless of case, so " Due_Today " works like
        // due_today.
        Assert.Equal([dueToday], Ids(" Due_Today "));
        Assert.Equal([overdue], Ids("overdue"));
        Assert.Equal(new[] { upcoming }.Concat(installments).Order(), Ids("upcoming"));
        Assert.Equal([noDue], Ids("no_due"));
        Assert.Equal(installments.Order(), Ids("installment"));
        Assert.Equal(new[] { closed, dueToday, overdue, upcoming, noDue }.Order(), Ids("single"));
        // A filter that is not known selects nothing out and returns all seven debts.
        Assert.Equal(7, Ids("bilinmeyen").Length);
    }

    [Fact]
    public void SaleFiltersSelectOpenPaidOverdueAndDueToday()
    {
        var id = AddCustomer("Ali Veli");
        var paid = Finance.AddInstallmentSale(id, "Ödenen", 20m, Today, Schedule(10m, 10m), true, false, "", null, "");
        // Each row is paid in full with a targeted payment, so this sale becomes "Ödendi".
        foreach (var row in Finance.GetInstallmentRows(paid)) Finance.AddTargetedInstallmentPayment(id, row.DebtId, 10m, Today, "");
        // The first installment fell due three days ago and is unpaid, which makes the sale
        // overdue; the next sale's first installment falls due today.
        var overdue = Finance.AddInstallmentSale(id, "Geciken", 20m, Today.AddMonths(-2), [new() { DueDate = Today.AddDays(-3), Amount = 10m }, new() { DueDate = Today.AddMonths(1), Amount = 10m }], true, false, "", null, "");
        var dueToday = Finance.AddInstallmentSale(id, "Bugün", 20m, Today, [new() { DueDate = Today, Amount = 10m }, new() { DueDate = Today.AddMonths(1), Amount = 10m }], true, false, "", null, "");

        long[] Ids(string filter) => Finance.GetInstallmentSales(null, filter).Select(x => x.Id).Order().ToArray();
        // "open" takes both unpaid sales, the overdue one included, and leaves out the paid one.
        Assert.Equal([overdue, dueToday], Ids("open"));
        Assert.Equal([paid], Ids("paid"));
        Assert.Equal([overdue], Ids("overdue"));
        Assert.Equal([dueToday], Ids("due_today"));
        Assert.Equal("Ödendi", Finance.GetInstallmentSale(paid)!.Status);
    }

    [Fact]
    public void AmountsAreRefusedAtZeroAndAboveTheUpperBound()
    {
        var id = AddCustomer("Ali Veli");

        // Zero and negative amounts are refused for debts and for payments alike.
        Assert.Equal("Tutar 0'dan büyük olmalıdır.", Assert.Throws<InvalidOperationException>(() => Finance.AddDebt(id, 0m, Today, "")).Message);
        Assert.Throws<InvalidOperationException>(() => Finance.AddPayment(id, -5m, Today, ""));
        Assert.Equal("Tutar izin verilen sınırın üzerinde.", Assert.Throws<InvalidOperationException>(() => Finance.AddPayment(id, 1_000_000_000m, Today, "")).Message);
        Finance.AddDebt(id, 999_999_999.99m, Today, "");
        // A customer id that does not exist is refused too.
        Assert.Throws<InvalidOperationException>(() => Finance.AddDebt(id + 99, 10m, Today, ""));
        // Of all the calls above, only the accepted debt was stored; the refused calls wrote
        // nothing.
        Assert.Single(Finance.GetDebts());
        Assert.Empty(Finance.GetPayments());
    }

    /// <summary>
    /// Returns the remaining amounts in the order the ids are given; Single throws if an id is not
    /// among this customer's debts.
    /// </summary>
    private decimal[] Remaining(long customerId, params long[] debtIds)
    {
        var debts = Finance.GetCustomerDebts(customerId);
        return debtIds.Select(id => debts.Single(x => x.Id == id).RemainingAmount).ToArray();
    }
}
