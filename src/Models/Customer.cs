/*
 * A customer record as CustomerService stores it, with the open debt that the customer list
 * computes from the customer's debts.
 */
namespace PelneVel.Desktop.Models;

public sealed class Customer
{
    public long Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public decimal OpenDebt { get; set; }
}
