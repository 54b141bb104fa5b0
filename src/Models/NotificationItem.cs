/*
 * One reminder on the notifications page, keyed for its read state.
 */
namespace PelneVel.Desktop.Models;

public sealed class NotificationItem
{
    public string Key { get; set; } = string.Empty;
    public long CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public decimal OpenDebt { get; set; }
    public int DaysOpen { get; set; }
    public DateTime ReferenceDate { get; set; }
    public bool IsRead { get; set; }
}
