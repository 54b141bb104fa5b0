/*
 * Notifications through NotificationService: reminders for old open debts and passed due dates,
 * their levels, and the read state kept per reference date.
 */
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

public sealed class NotificationTests : LedgerTest
{
    /// <summary>
    /// Today is read once, so every date in these tests counts from the same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    private readonly NotificationService _notifications = new();

    [Fact]
    public void RemindersAreListedAndMarkedRead()
    {
        var ali = AddCustomer("Ali Veli");
        // A debt 45 days old with no due date gives an open-debt reminder at the "Uyarı" level.
        Finance.AddDebt(ali, 100m, Today.AddDays(-45), "eski");
        var ayse = AddCustomer("Ayşe Kaya");
        // A due date of today gives its own reminder even though the debt itself is new.
        Finance.AddDebt(ayse, 50m, Today, "", productServiceName: "Perde", dueDate: Today);

        var items = _notifications.GetNotifications();
        Assert.Equal(2, items.Count);
        var old = items.Single(x => x.CustomerId == ali);
        Assert.Equal(("Uyarı", 45, 100m, "Açık borç hatırlatması"), (old.Level, old.DaysOpen, old.OpenDebt, old.Title));
        Assert.Equal("Vade günü bugün", items.Single(x => x.CustomerId == ayse).Title);

        // MarkRead takes the key of one notification; the read item stays in the full list with
        // IsRead set and drops out of the unread-only list and the unread count.
        _notifications.MarkRead(old.Key);
        Assert.Equal(1, _notifications.GetUnreadCount());
        Assert.Equal(ayse, Assert.Single(_notifications.GetNotifications(unreadOnly: true)).CustomerId);
        Assert.True(_notifications.GetNotifications().Single(x => x.CustomerId == ali).IsRead);

        _notifications.MarkAllRead(_notifications.GetNotifications());
        Assert.Equal(0, _notifications.GetUnreadCount());
    }

    [Fact]
    public void LevelsTurnCriticalAtSixtyDaysOpenAndSevenDaysOverdue()
    {
        var id = AddCustomer("Ali Veli");
        Finance.AddDebt(id, 10m, Today.AddDays(-29), "yeni");
        // A 29-day-old debt with no due date gives no reminder yet.
        Assert.Empty(_notifications.GetNotifications());

        Finance.AddDebt(id, 10m, Today.AddDays(-60), "çok eski");
        Finance.AddDebt(id, 10m, Today, "", dueDate: Today.AddDays(-6));
        Finance.AddDebt(id, 10m, Today, "", dueDate: Today.AddDays(-7));

        var items = _notifications.GetNotifications();
        // Expected levels: 60 days open is "Kritik", 7 days past due is "Kritik" and 6 days past
        // due is only "Uyarı"; for due-date reminders DaysOpen holds the days past due.
        Assert.Equal(["Kritik", "Kritik", "Uyarı"], items.Select(x => x.Level));
        Assert.Equal(["Uzun süredir açık borç", "Vade günü geçti", "Vade günü geçti"], items.Select(x => x.Title));
        Assert.Equal([60, 7, 6], items.Select(x => x.DaysOpen));
        // Paid debts leave the list.
        Finance.AddPayment(id, 40m, Today, "");
        // The 40 payment covers all four debts of 10, so no debt stays open.
        Assert.Empty(_notifications.GetNotifications());
    }

    [Fact]
    public void ReadStateIsKeptPerReferenceDate()
    {
        var id = AddCustomer("Ali Veli");
        // This debt gives two reminders: one because it is 40 days open and one because its due
        // date has passed.
        var debt = Finance.AddDebt(id, 10m, Today.AddDays(-40), "", dueDate: Today.AddDays(-1));
        _notifications.MarkAllRead(_notifications.GetNotifications());
        Assert.Equal(0, _notifications.GetUnreadCount());

        // Moving the debt date and the due date changes the date each reminder counts from, so
        // both reminders count as unread again although they were marked read.
        Finance.UpdateDebt(debt, id, 10m, Today.AddDays(-35), "", "", Today.AddDays(-2), false, "", null);

        Assert.Equal(2, _notifications.GetUnreadCount());
    }
}
