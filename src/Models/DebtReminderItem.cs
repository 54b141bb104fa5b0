/*
 * A debt as it is listed in a reminder message; the remaining amount is derived.
 */
namespace PelneVel.Desktop.Models;

public sealed class DebtReminderItem
{
    public DateTime DebtDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public string ProductServiceName { get; set; } = string.Empty;
    public DateTime? DueDate { get; set; }
    public string InstallmentLabel { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal PaidAmount { get; set; }

    public decimal RemainingAmount => Amount - PaidAmount;
}
