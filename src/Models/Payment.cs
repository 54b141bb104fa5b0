/*
 * One payment as FinancialService reads it back, with the customer's name for the grids.
 */
namespace PelneVel.Desktop.Models;

public sealed class Payment
{
    public long Id { get; set; }
    public long CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime PaymentDate { get; set; }
    public string Note { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string PaymentType { get; set; } = "Nakit";
}
