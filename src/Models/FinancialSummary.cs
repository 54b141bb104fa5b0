/*
 * The ledger-wide totals shown on the dashboard and the page headers.
 */
namespace PelneVel.Desktop.Models;

public sealed class FinancialSummary
{
    public decimal TotalDebt { get; set; }
    public decimal OpenDebt { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal CreditBalance { get; set; }
    public decimal TodayPayments { get; set; }
    public int OverdueDebtCount { get; set; }
    public decimal OverdueDebt { get; set; }
}
