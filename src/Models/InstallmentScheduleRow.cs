/*
 * One row of an installment plan: in the sale window a planned installment, and read back from
 * FinancialService an installment debt with its paid amount. Remaining amount and status are
 * derived.
 */
namespace PelneVel.Desktop.Models;

public sealed class InstallmentScheduleRow
{
    public long DebtId { get; set; }
    public int InstallmentNo { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }

    public decimal RemainingAmount => Amount - PaidAmount;

    public string Status => RemainingAmount <= 0m ? "Ödendi"
        : DueDate.Date < DateTime.Today ? "Gecikmiş"
        : PaidAmount > 0m ? "Kısmi Ödendi"
        : "Bekliyor";
}
