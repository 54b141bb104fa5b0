/*
 * An installment sale with the progress that FinancialService sums from its installment debts.
 * The open amount, the installments left and the status text are derived from those figures.
 */
namespace PelneVel.Desktop.Models;

public sealed class InstallmentSale
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string ProductServiceName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public int InstallmentCount { get; set; }
    public bool IsMonthly { get; set; }
    public DateTime FirstDueDate { get; set; }
    public DateTime SaleDate { get; set; }
    public bool HasInvoice { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime? InvoiceDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int PaidInstallmentCount { get; set; }
    public decimal PaidAmount { get; set; }

    public decimal OpenAmount => TotalAmount - PaidAmount;
    public int RemainingInstallmentCount => InstallmentCount - PaidInstallmentCount;
    public string Status => OpenAmount <= 0m ? "Ödendi" : PaidAmount > 0m ? "Devam Ediyor" : "Açık";
}
