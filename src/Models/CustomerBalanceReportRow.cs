/*
 * One customer's line in the balance report. The net balance (open debt less credit) and the
 * status text are derived from the summed figures.
 */
namespace PelneVel.Desktop.Models;

public sealed class CustomerBalanceReportRow
{
    public long CustomerId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string ProductServiceSummary { get; set; } = string.Empty;
    public decimal TotalDebt { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal OpenDebt { get; set; }
    public decimal CreditBalance { get; set; }
    public decimal OverdueDebt { get; set; }
    public decimal DueTodayDebt { get; set; }
    public DateTime? LastDebtDate { get; set; }
    public DateTime? LastPaymentDate { get; set; }

    public decimal NetBalance => OpenDebt - CreditBalance;

    public string Status => OverdueDebt > 0m ? "Vadesi Geçmiş"
        : OpenDebt > 0m ? "Borçlu"
        : CreditBalance > 0m ? "Fazla Ödeme"
        : "Kapalı";
}
