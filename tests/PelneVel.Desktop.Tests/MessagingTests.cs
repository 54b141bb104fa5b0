/*
 * Composed messages and the local test entry through MessagingService: the message log, the SMS
 * segment count and the checks on a local test message.
 */
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

public sealed class MessagingTests : LedgerTest
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own service as
    /// well as its own data folder from LedgerTest.
    /// </summary>
    private readonly MessagingService _messaging = new();

    [Fact]
    public void MessageLogKeepsEntriesNewestFirst()
    {
        var id = AddCustomer("Ali Veli", "0555");
        // The channel is given in lower case and the recipient and body are padded with spaces;
        // the assertions below expect "SMS", "0555" and "Merhaba", so AddLocalTest tidies all
        // three before storing.
        _messaging.AddLocalTest(id, "sms", " 0555 ", "", " Merhaba ");
        // A failed remote result with an error text is expected to come back as "Başarısız", keep
        // that text, and have no SentAt.
        _messaging.AddRemoteResult(id, "e-posta", "ali@test", "Hatırlatma", "Borç", false, "Kredi yok");

        var logs = _messaging.GetLogs();
        // The remote result was added second but is listed first, so the log runs newest first.
        Assert.Equal(["E-posta", "SMS"], logs.Select(x => x.Channel));
        Assert.Equal(("Başarısız", "Kredi yok", null), (logs[0].Status, logs[0].ErrorMessage, logs[0].SentAt));
        Assert.Equal(("Yerel Test", "0555", "Merhaba", "Ali Veli"), (logs[1].Status, logs[1].Recipient, logs[1].Body, logs[1].CustomerName));

        Customers.Delete(id);
        // Deleting the customer keeps both log rows but leaves their customer name empty; 1000 is
        // passed as the number of rows to read.
        Assert.Equal(["", ""], _messaging.GetLogs(1000).Select(x => x.CustomerName));
    }

    [Fact]
    public void SmsSegmentsFollowTheAsciiAndUnicodeLimits()
    {
        Assert.Equal(0, MessagingService.EstimateSmsSegments(null));
        // Worked numbers: 160 plain characters fit in one segment, 161 need two, and 307 need
        // three, which fits the GSM limit of 153 characters for each part of a joined message (2 ×
        // 153 = 306).
        Assert.Equal(1, MessagingService.EstimateSmsSegments(new string('a', 160)));
        Assert.Equal(2, MessagingService.EstimateSmsSegments(new string('a', 161)));
        Assert.Equal(3, MessagingService.EstimateSmsSegments(new string('a', 307)));
        // A single 'ş' makes the text Unicode, so the limit drops to 70 characters for one segment
        // and 71 need two.
        Assert.Equal(1, MessagingService.EstimateSmsSegments(new string('ş', 70)));
        Assert.Equal(2, MessagingService.EstimateSmsSegments(new string('ş', 71)));
    }

    [Fact]
    public void LocalTestMessageIsChecked()
    {
        var id = AddCustomer("Ali Veli");

        // Local helper that returns only the message of the refusal, so each case below checks
        // which rule refused it.
        string Refusal(long customerId, string channel, string recipient, string subject, string body)
            => Assert.Throws<InvalidOperationException>(() => _messaging.AddLocalTest(customerId, channel, recipient, subject, body)).Message;

        Assert.Equal("Bir müşteri seçin.", Refusal(0, "SMS", "0555", "", "x"));
        Assert.Equal("Mesaj içeriği boş olamaz.", Refusal(id, "SMS", "0555", "", "  "));
        // The unknown channel "faks" is checked as SMS, so it needs a phone number.
        Assert.Equal("SMS için müşterinin telefon numarası olmalıdır.", Refusal(id, "faks", "", "", "x"));
        // The channel name is matched without regard to case.
        Assert.Equal("E-posta için müşterinin e-posta adresi olmalıdır.", Refusal(id, "E-POSTA", "", "Konu", "x"));
        Assert.Equal("E-posta konusu boş olamaz.", Refusal(id, "E-posta", "ali@test", "", "x"));
        // None of the refused calls writes a log row.
        Assert.Empty(_messaging.GetLogs());
    }
}
