/*
 * One debt or payment in the home page's recent activity list.
 */
namespace PelneVel.Desktop.Models;

public sealed class HomeActivityRow
{
    public DateTime Date { get; set; }
    public string Type { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
