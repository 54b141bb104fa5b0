/*
 * One debt row: a single debt or one installment of an installment sale. The remaining amount and
 * the installment label are derived from the stored figures.
 */
namespace PelneVel.Desktop.Models;

public sealed class Debt
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }
    public DateTime DebtDate { get; set; }
    public bool IsClosed { get; set; }
    public DateTime? ClosedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string ProductServiceName { get; set; } = string.Empty;
    public DateTime? DueDate { get; set; }
    public bool HasInvoice { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime? InvoiceDate { get; set; }
    public long? InstallmentSaleId { get; set; }
    public int? InstallmentNo { get; set; }
    public int? InstallmentCount { get; set; }

    public decimal RemainingAmount => Amount - PaidAmount;

    /// <summary>
    /// "2/6" for installment 2 of 6; empty for a single debt.
    /// </summary>
    public string InstallmentLabel => InstallmentNo.HasValue && InstallmentCount.HasValue ? $"{InstallmentNo}/{InstallmentCount}" : string.Empty;
}
