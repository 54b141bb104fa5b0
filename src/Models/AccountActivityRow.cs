/*
 * One line of a customer's account statement: a debt or a payment, with the running balance that
 * ReportService computes.
 */
namespace PelneVel.Desktop.Models;

public sealed class AccountActivityRow
{
    public long EntityId { get; set; }
    public DateTime Date { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ProductServiceName { get; set; } = string.Empty;
    public DateTime? DueDate { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string InstallmentLabel { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public decimal DebtAmount { get; set; }
    public decimal PaymentAmount { get; set; }
    public decimal RunningBalance { get; set; }
}
