/*
 * One day or month of the home chart: the debts and payments recorded in it.
 */
namespace PelneVel.Desktop.Models;

public sealed class HomePeriodSummaryRow
{
    public string PeriodLabel { get; set; } = string.Empty;
    public decimal DebtAmount { get; set; }
    public decimal PaymentAmount { get; set; }
}
