/*
 * Turns customer, activity, instalment and payment data into three outputs: semicolon-separated
 * CSV files, PDFs, and printed WPF flow documents. Every public entry point first copies its
 * source into a list, and some reject an empty list. It then builds CSV text, an HTML page or a
 * FlowDocument through shared helpers. PDFs come from writing the HTML to a temporary file and
 * having Edge print it headlessly. Both the HTML and the FlowDocument headers read the same
 * application settings for business name, owner details and logo path. Each save or print opens a
 * dialog first, and cancelling it returns without writing or printing anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Services;

/// <summary>
/// All members are static and keep no state between calls, so the entry points can be called in any
/// order.
/// </summary>
public static class ReportExportService
{
    /// <summary>
    /// Writes one CSV line per balance row after a header of thirteen columns, so each line must
    /// supply exactly thirteen fields in the header's order.
    /// </summary>
    public static void ExportCustomerBalancesCsv(Window owner, IEnumerable<CustomerBalanceReportRow> source)
    {
        // Materialising the sequence once lets the emptiness check and the loop share the same
        // rows without enumerating the source twice.
        var rows = source.ToList();
        // The empty check runs before the dialog opens, so the user never picks a path for a file
        // that would hold only a header.
        if (!rows.Any()) throw new InvalidOperationException("Dışa aktarılacak rapor kaydı yok.");
        var dialog = new SaveFileDialog { Title = "Müşteri Raporunu Kaydet", Filter = "CSV Dosyası (*.csv)|*.csv", FileName = $"PelneVel_Musteri_Raporu_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        // ShowDialog returns a nullable bool, and only an explicit true continues; false or null
        // means the user cancelled.
        if (dialog.ShowDialog(owner) != true) return;
        var sb = new StringBuilder();
        sb.AppendLine("Müşteri;Telefon;E-posta;Toplam Borç;Toplam Tahsilat;Açık Borç;Vadesi Geçmiş;Vadesi Bugün;Fazla Ödeme;Net Bakiye;Durum;Son Borç;Son Tahsilat");
        // Text fields go through Csv for quoting, money through N for invariant "0.00" figures,
        // and the two optional dates through D, which leaves a cell blank when a date is missing.
        foreach (var r in rows) sb.AppendLine(string.Join(";", [Csv(r.FullName),Csv(r.Phone),Csv(r.Email),N(r.TotalDebt),N(r.TotalPaid),N(r.OpenDebt),N(r.OverdueDebt),N(r.DueTodayDebt),N(r.CreditBalance),N(r.NetBalance),Csv(r.Status),D(r.LastDebtDate),D(r.LastPaymentDate)]));
        // The `true` argument makes the encoder write a UTF-8 byte order mark ahead of the text.
        // It replaces any existing file at the chosen path.
        File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Unlike the balance export there is no empty check, so a customer with no activity still gets
    /// a file holding only the header row.
    /// </summary>
    public static void ExportActivityCsv(Window owner, CustomerBalanceReportRow customer, IEnumerable<AccountActivityRow> source)
    {
        var rows = source.ToList();
        // SafeFile swaps characters Windows rejects in file names for underscores, so a customer
        // name with a slash still gives a usable default name.
        var dialog = new SaveFileDialog { Title = "Müşteri Hareketlerini Kaydet", Filter = "CSV Dosyası (*.csv)|*.csv", FileName = $"PelneVel_{SafeFile(customer.FullName)}_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        if (dialog.ShowDialog(owner) != true) return;
        var sb = new StringBuilder();
        sb.AppendLine("Tarih;İşlem;Ürün / Hizmet;Taksit;Vade Günü;Fatura No;Ödeme Tipi;Açıklama;Borç;Tahsilat;Hareket Bakiyesi");
        // The movement date is required and formatted directly, while the due date is optional and
        // goes through D; RunningBalance is written as supplied and not recomputed here.
        foreach (var r in rows) sb.AppendLine(string.Join(";", [r.Date.ToString("dd.MM.yyyy"),Csv(r.Type),Csv(r.ProductServiceName),Csv(r.InstallmentLabel),D(r.DueDate),Csv(r.InvoiceNumber),Csv(r.PaymentType),Csv(r.Description),N(r.DebtAmount),N(r.PaymentAmount),N(r.RunningBalance)]));
        File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Shares the empty-row guard with the CSV export but builds HTML and hands it to
    /// ExportHtmlToPdf, which shows its own save dialog.
    /// </summary>
    public static void ExportCustomerBalancesPdf(Window owner, IEnumerable<CustomerBalanceReportRow> source, string title)
    {
        var rows = source.ToList();
        if (!rows.Any()) throw new InvalidOperationException("PDF oluşturulacak rapor kaydı yok.");
        var html = BuildCustomerBalancesHtml(rows, title);
        ExportHtmlToPdf(owner, html, $"PelneVel_Rapor_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
    }

    /// <summary>
    /// Builds the customer's statement HTML with the summary box and activity table and sends it to
    /// the PDF converter; an empty activity list still yields a header-only table.
    /// </summary>
    public static void ExportActivityPdf(Window owner, CustomerBalanceReportRow customer, IEnumerable<AccountActivityRow> source)
    {
        var html = BuildActivityHtml(customer, source.ToList());
        ExportHtmlToPdf(owner, html, $"PelneVel_{SafeFile(customer.FullName)}_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
    }

    /// <summary>
    /// Prints through a FlowDocument rather than HTML, so its columns come from
    /// BuildCustomerBalancesDocument and are fewer than in the CSV.
    /// </summary>
    public static void PrintCustomerBalances(Window owner, IEnumerable<CustomerBalanceReportRow> source, string title)
    {
        var doc = BuildCustomerBalancesDocument(source.ToList(), title);
        // The title doubles as the print job's description shown in the print queue.
        PrintFlowDocument(owner, doc, title);
    }

    public static void PrintActivity(Window owner, CustomerBalanceReportRow customer, IEnumerable<AccountActivityRow> source)
    {
        var doc = BuildActivityDocument(customer, source.ToList());
        PrintFlowDocument(owner, doc, customer.FullName + " Hesap Özeti");
    }


    /// <summary>
    /// Exports instalment sales with integer counts written in plain ToString form and money in
    /// invariant two-decimal form.
    /// </summary>
    public static void ExportInstallmentsCsv(Window owner, IEnumerable<InstallmentSale> source)
    {
        var rows = source.ToList();
        if (!rows.Any()) throw new InvalidOperationException("Dışa aktarılacak taksitli satış yok.");
        var dialog = new SaveFileDialog { Title = "Taksitli Satışları Kaydet", Filter = "CSV Dosyası (*.csv)|*.csv", FileName = $"PelneVel_Taksitli_Satislar_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        if (dialog.ShowDialog(owner) != true) return;
        var sb = new StringBuilder();
        sb.AppendLine("Müşteri;Ürün / Hizmet;Toplam;Taksit Sayısı;Ödenen Taksit;Kalan Taksit;Ödenen Tutar;Açık Tutar;İlk Vade;Fatura No;Durum");
        // Eleven fields, matching the eleven header columns; FirstDueDate goes through D, so a
        // sale with no first due date gets an empty cell.
        foreach (var r in rows) sb.AppendLine(string.Join(";", [Csv(r.CustomerName),Csv(r.ProductServiceName),N(r.TotalAmount),r.InstallmentCount.ToString(),r.PaidInstallmentCount.ToString(),r.RemainingInstallmentCount.ToString(),N(r.PaidAmount),N(r.OpenAmount),D(r.FirstDueDate),Csv(r.InvoiceNumber),Csv(r.Status)]));
        File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Builds the HTML inline instead of through a Build method, but uses the same HtmlStart header
    /// and closing tags as the other reports.
    /// </summary>
    public static void ExportInstallmentsPdf(Window owner, IEnumerable<InstallmentSale> source)
    {
        var rows = source.ToList();
        if (!rows.Any()) throw new InvalidOperationException("PDF oluşturulacak taksitli satış yok.");
        var sb = HtmlStart("Taksitli Satışlar");
        sb.Append("<table><thead><tr><th>Müşteri</th><th>Ürün / Hizmet</th><th>Toplam</th><th>Taksit</th><th>Ödenen</th><th>Kalan</th><th>Açık</th><th>İlk Vade</th><th>Durum</th></tr></thead><tbody>");
        // Here the "Ödenen" column shows the count of paid instalments, not the paid amount;
        // amounts are formatted with Tl and then HTML-encoded.
        foreach (var r in rows) sb.Append($"<tr><td>{H(r.CustomerName)}</td><td>{H(r.ProductServiceName)}</td><td>{H(Tl(r.TotalAmount))}</td><td>{r.InstallmentCount}</td><td>{r.PaidInstallmentCount}</td><td>{r.RemainingInstallmentCount}</td><td>{H(Tl(r.OpenAmount))}</td><td>{r.FirstDueDate:dd.MM.yyyy}</td><td>{H(r.Status)}</td></tr>");
        sb.Append("</tbody></table></body></html>");
        ExportHtmlToPdf(owner, sb.ToString(), $"PelneVel_Taksitli_Satislar_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
    }

    /// <summary>
    /// Mirrors the PDF layout but leaves out the first-due-date column, giving eight printed
    /// columns.
    /// </summary>
    public static void PrintInstallments(Window owner, IEnumerable<InstallmentSale> source)
    {
        var rows = source.ToList();
        if (!rows.Any()) throw new InvalidOperationException("Yazdırılacak taksitli satış yok.");
        var doc = BaseDocument("Taksitli Satışlar");
        // Eight star widths for eight header cells; customer and product names get the widest
        // shares, about 1.4 and 1.5 parts of the total 8.0.
        var table = NewTable([1.4,1.5,1.0,.7,.7,.8,1.0,.9]);
        AddHeader(table, "Müşteri", "Ürün/Hizmet", "Toplam", "Taksit", "Ödenen", "Kalan", "Açık", "Durum");
        foreach (var r in rows) AddRow(table, r.CustomerName, r.ProductServiceName, Tl(r.TotalAmount), r.InstallmentCount.ToString(), r.PaidInstallmentCount.ToString(), r.RemainingInstallmentCount.ToString(), Tl(r.OpenAmount), r.Status);
        doc.Blocks.Add(table);
        PrintFlowDocument(owner, doc, "Taksitli Satışlar");
    }

    /// <summary>
    /// Produces one sale's schedule as a PDF: a summary box with totals, then one table row per
    /// instalment.
    /// </summary>
    public static void ExportInstallmentPlanPdf(Window owner, InstallmentSale sale, IEnumerable<InstallmentScheduleRow> schedule)
    {
        var rows = schedule.ToList();
        var sb = HtmlStart(sale.CustomerName + " - Taksit Planı");
        sb.Append($"<div class='cards'><b>Ürün / Hizmet:</b> {H(sale.ProductServiceName)} &nbsp; <b>Toplam:</b> {H(Tl(sale.TotalAmount))} &nbsp; <b>Ödenen:</b> {H(Tl(sale.PaidAmount))} &nbsp; <b>Açık:</b> {H(Tl(sale.OpenAmount))}</div>");
        sb.Append("<table><thead><tr><th>Taksit</th><th>Vade Günü</th><th>Tutar</th><th>Ödenen</th><th>Kalan</th><th>Durum</th></tr></thead><tbody>");
        // The instalment label combines the row number with the sale's total count, so row 3 of a
        // twelve-part sale shows "3/12".
        foreach (var r in rows) sb.Append($"<tr><td>{r.InstallmentNo}/{sale.InstallmentCount}</td><td>{r.DueDate:dd.MM.yyyy}</td><td>{H(Tl(r.Amount))}</td><td>{H(Tl(r.PaidAmount))}</td><td>{H(Tl(r.RemainingAmount))}</td><td>{H(r.Status)}</td></tr>");
        sb.Append("</tbody></table></body></html>");
        ExportHtmlToPdf(owner, sb.ToString(), $"PelneVel_{SafeFile(sale.CustomerName)}_Taksit_Plani_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
    }

    /// <summary>
    /// Printed counterpart of ExportInstallmentPlanPdf; it enumerates the schedule directly without
    /// first copying it to a list.
    /// </summary>
    public static void PrintInstallmentPlan(Window owner, InstallmentSale sale, IEnumerable<InstallmentScheduleRow> schedule)
    {
        var doc = BaseDocument(sale.CustomerName + " - Taksit Planı");
        doc.Blocks.Add(new Paragraph(new Run($"Ürün/Hizmet: {sale.ProductServiceName}    Toplam: {Tl(sale.TotalAmount)}    Ödenen: {Tl(sale.PaidAmount)}    Açık: {Tl(sale.OpenAmount)}")) { FontWeight = FontWeights.SemiBold });
        var table = NewTable([.7,1.1,1,1,1,1]);
        AddHeader(table, "Taksit", "Vade Günü", "Tutar", "Ödenen", "Kalan", "Durum");
        // Cells must follow the header's order of six columns: label, due date, amount, paid,
        // remaining, status.
        foreach (var r in schedule) AddRow(table, $"{r.InstallmentNo}/{sale.InstallmentCount}", r.DueDate.ToString("dd.MM.yyyy"), Tl(r.Amount), Tl(r.PaidAmount), Tl(r.RemainingAmount), r.Status);
        doc.Blocks.Add(table);
        PrintFlowDocument(owner, doc, sale.CustomerName + " Taksit Planı");
    }


    /// <summary>
    /// Allocation lines are preformatted strings and are written one per list item, HTML-encoded.
    /// </summary>
    public static void ExportPaymentReceiptPdf(Window owner, Payment payment, IEnumerable<string> allocations)
    {
        var html = BuildPaymentReceiptHtml(payment, allocations);
        // The default file name uses the raw payment Id and the payment date as yyyyMMdd, while
        // the receipt body pads the Id to six digits.
        ExportHtmlToPdf(owner, html, $"PelneVel_Makbuz_{payment.Id}_{payment.PaymentDate:yyyyMMdd}.pdf");
    }

    /// <summary>
    /// Builds a receipt as flow paragraphs instead of a table and ends with blank lines for the
    /// collector's, payer's and signature marks.
    /// </summary>
    public static void PrintPaymentReceipt(Window owner, Payment payment, IEnumerable<string> allocations)
    {
        var doc = BaseDocument("Tahsilat Makbuzu");
        // The D6 format pads the Id with zeros, so payment 42 prints as receipt number 000042.
        doc.Blocks.Add(new Paragraph(new Run($"Makbuz No: {payment.Id:D6}    Tarih: {payment.PaymentDate:dd.MM.yyyy}")) { FontWeight = FontWeights.SemiBold });
        // The embedded "\n" characters break lines inside one paragraph, keeping customer, amount,
        // payment type and note as a single block.
        doc.Blocks.Add(new Paragraph(new Run($"Müşteri: {payment.CustomerName}\nTutar: {Tl(payment.Amount)}\nÖdeme Tipi: {payment.PaymentType}\nNot: {payment.Note}")));
        // The heading and bullet paragraphs are added only when at least one allocation line
        // exists.
        var list = allocations.ToList();
        if (list.Count > 0)
        {
            doc.Blocks.Add(new Paragraph(new Run("Uygulanan Borç / Taksitler")) { FontWeight = FontWeights.Bold });
            foreach (var line in list) doc.Blocks.Add(new Paragraph(new Run("• " + line)) { Margin = new Thickness(0,2,0,2) });
        }
        doc.Blocks.Add(new Paragraph(new Run("\nTahsil Eden: ____________________        Ödeyen: ____________________\n\nİmza: __________________________")));
        PrintFlowDocument(owner, doc, "Tahsilat Makbuzu");
    }


    /// <summary>
    /// HTML twin of the printed receipt: the number and date go in a summary box, and the other
    /// fields go in a two-column table with headers down the left.
    /// </summary>
    private static string BuildPaymentReceiptHtml(Payment p, IEnumerable<string> allocations)
    {
        var sb = HtmlStart("Tahsilat Makbuzu");
        sb.Append($"<div class='cards'><b>Makbuz No:</b> {p.Id:D6} &nbsp; <b>Tarih:</b> {p.PaymentDate:dd.MM.yyyy}</div>" +
                  $"<table><tbody><tr><th>Müşteri</th><td>{H(p.CustomerName)}</td></tr><tr><th>Tutar</th><td><b>{H(Tl(p.Amount))}</b></td></tr><tr><th>Ödeme Tipi</th><td>{H(p.PaymentType)}</td></tr><tr><th>Not</th><td>{H(p.Note)}</td></tr></tbody></table>");
        var list = allocations.ToList();
        if (list.Count > 0)
        {
            sb.Append("<h3>Uygulanan Borç / Taksitler</h3><ul>");
            foreach (var line in list) sb.Append($"<li>{H(line)}</li>");
            sb.Append("</ul>");
        }
        // The signature row is laid out with flexbox and closes the body and html tags that
        // HtmlStart opened.
        sb.Append("<div style='margin-top:55px;display:flex;justify-content:space-between'><span>Tahsil Eden: ____________________</span><span>Ödeyen: ____________________</span><span>İmza: ____________________</span></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Converts HTML to PDF by asking the user for a target path, writing the HTML to a temp file
    /// and running Edge headless with its print-to-PDF switch.
    /// </summary>
    private static void ExportHtmlToPdf(Window owner, string html, string defaultName)
    {
        var dialog = new SaveFileDialog { Title = "PDF Kaydet", Filter = "PDF Dosyası (*.pdf)|*.pdf", FileName = defaultName };
        // The save dialog comes before the browser lookup, so a user without Edge only sees the
        // error after choosing a path.
        if (dialog.ShowDialog(owner) != true) return;
        var edge = FindEdge();
        if (string.IsNullOrWhiteSpace(edge)) throw new InvalidOperationException("PDF dışa aktarımı için Microsoft Edge bulunamadı. Yazdır seçeneğinden 'Microsoft Print to PDF' kullanabilirsiniz.");
        // A fresh GUID in the temp file name keeps concurrent or repeated exports from overwriting
        // each other's HTML.
        var temp = Path.Combine(Path.GetTempPath(), "PelneVel_" + Guid.NewGuid().ToString("N") + ".html");
        // Written with a byte order mark to match the meta charset that HtmlStart declares.
        File.WriteAllText(temp, html, new UTF8Encoding(true));
        try
        {
            var psi = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true, Arguments = $"--headless --disable-gpu --no-pdf-header-footer --print-to-pdf=\"{dialog.FileName}\" \"file:///{temp.Replace("\\", "/")}\"" };
            // Process.Start can return null, and that case is turned into an exception rather than
            // a null dereference later on.
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("PDF dönüştürücü başlatılamadı.");
            // Waits at most 30000 ms, that is 30 seconds. On timeout it kills the whole process
            // tree, ignoring any kill failure, and reports a timeout.
            if (!process.WaitForExit(30000)) { try { process.Kill(true); } catch { } throw new TimeoutException("PDF oluşturma zaman aşımına uğradı."); }
            // Edge's exit code is not checked; success is judged only by whether the output file
            // now exists.
            if (!File.Exists(dialog.FileName)) throw new InvalidOperationException("PDF dosyası oluşturulamadı.");
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>
    /// Checks the usual 32-bit and 64-bit install folders in that order and returns the first
    /// existing msedge.exe, or null when neither exists.
    /// </summary>
    private static string? FindEdge() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe")
    }.FirstOrDefault(File.Exists);

    /// <summary>
    /// Shared print path for every FlowDocument report: the document is sized to the chosen
    /// printer's page only after the user confirms the dialog.
    /// </summary>
    private static void PrintFlowDocument(Window owner, FlowDocument document, string description)
    {
        var printDialog = new PrintDialog();
        // Returns silently on cancel, so callers cannot tell whether anything was printed.
        if (printDialog.ShowDialog() != true) return;
        // Page size is taken from the selected printer's printable area, so the same document
        // paginates differently on different printers.
        document.PageHeight = printDialog.PrintableAreaHeight;
        document.PageWidth = printDialog.PrintableAreaWidth;
        // A 36-unit padding at 96 units per inch gives 0.375 inch margins on every side.
        document.PagePadding = new Thickness(36);
        document.ColumnGap = 0;
        // Setting the column width to the full page width, with no gap, keeps FlowDocument from
        // splitting the content into several side-by-side columns.
        document.ColumnWidth = printDialog.PrintableAreaWidth;
        // The paginator comes through the IDocumentPaginatorSource interface, which FlowDocument
        // implements explicitly.
        printDialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, description);
    }

    /// <summary>
    /// Lays out seven printed columns, a subset of the CSV columns without phone, e-mail, due-today
    /// or net balance.
    /// </summary>
    private static FlowDocument BuildCustomerBalancesDocument(IReadOnlyList<CustomerBalanceReportRow> rows, string title)
    {
        var doc = BaseDocument(title);
        // The name column gets 2.0 of 7.9 star units, about a quarter of the width; the other
        // columns share the rest.
        var table = NewTable([2.0,1,1,1,1,1,.9]);
        AddHeader(table, "Müşteri", "Toplam Borç", "Tahsilat", "Açık Borç", "Vadesi Geçmiş", "Fazla Ödeme", "Durum");
        foreach (var r in rows) AddRow(table, r.FullName, Tl(r.TotalDebt), Tl(r.TotalPaid), Tl(r.OpenDebt), Tl(r.OverdueDebt), Tl(r.CreditBalance), r.Status);
        doc.Blocks.Add(table);
        return doc;
    }

    /// <summary>
    /// Puts the customer's four summary totals above an eleven-column activity table whose cell
    /// order must match the header.
    /// </summary>
    private static FlowDocument BuildActivityDocument(CustomerBalanceReportRow customer, IReadOnlyList<AccountActivityRow> rows)
    {
        var doc = BaseDocument(customer.FullName + " - Hesap Özeti");
        doc.Blocks.Add(new Paragraph(new Run($"Toplam Borç: {Tl(customer.TotalDebt)}    Tahsilat: {Tl(customer.TotalPaid)}    Açık Borç: {Tl(customer.OpenDebt)}    Fazla Ödeme: {Tl(customer.CreditBalance)}")) { FontWeight = FontWeights.SemiBold });
        var table = NewTable([.8,.7,1.2,.6,.8,.8,.9,1.3,.9,.9,.9]);
        AddHeader(table, "Tarih", "İşlem", "Ürün/Hizmet", "Taksit", "Vade", "Fatura", "Ödeme Tipi", "Açıklama", "Borç", "Tahsilat", "Bakiye");
        foreach (var r in rows) AddRow(table, r.Date.ToString("dd.MM.yyyy"), r.Type, r.ProductServiceName, r.InstallmentLabel, D(r.DueDate), r.InvoiceNumber, r.PaymentType, r.Description, Tl(r.DebtAmount), Tl(r.PaymentAmount), Tl(r.RunningBalance));
        doc.Blocks.Add(table);
        return doc;
    }

    /// <summary>
    /// Creates the common printed header: optional logo, business name, optional owner details,
    /// report title, and a creation timestamp line.
    /// </summary>
    private static FlowDocument BaseDocument(string title)
    {
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 10, Foreground = Brushes.Black };
        var logoPath = AppSettingsService.Get("company_logo_path", "");
        // File.Exists is false when the setting is unset or points nowhere, and then the logo is
        // simply left out.
        if (File.Exists(logoPath))
        {
            try
            {
                // OnLoad caching reads the whole image when EndInit runs, so the bitmap does not
                // depend on the file staying readable during printing.
                var b = new BitmapImage(); b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.UriSource = new Uri(logoPath); b.EndInit();
                doc.Blocks.Add(new BlockUIContainer(new Image { Source = b, Height = 58, MaxWidth = 210, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left }) { Margin = new Thickness(0,0,0,8) });
            }
            catch { }
        }
        // When no business name is stored, the fallback "İşletme" is printed instead.
        var company = AppSettingsService.Get("company_name", "İşletme");
        // Blank settings are dropped before joining, so an owner name and address with no e-mail
        // give "name · address" with no empty separator.
        var info = string.Join(" · ", new[]{AppSettingsService.Get("owner_name",""),AppSettingsService.Get("owner_email",""),AppSettingsService.Get("owner_address","")}.Where(x=>!string.IsNullOrWhiteSpace(x)));
        doc.Blocks.Add(new Paragraph(new Run(company)) { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,2) });
        if(!string.IsNullOrWhiteSpace(info)) doc.Blocks.Add(new Paragraph(new Run(info)){FontSize=9,Foreground=Brushes.DimGray,Margin=new Thickness(0,0,0,8)});
        doc.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,14) });
        doc.Blocks.Add(new Paragraph(new Run($"Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm} · Bu belge PelneVel Desktop ile oluşturulmuştur.")){FontSize=8,Foreground=Brushes.Gray,Margin=new Thickness(0,0,0,10)});
        return doc;
    }

    /// <summary>
    /// Creates a table whose columns split the width in proportion to the given star values, plus
    /// the single row group that AddHeader and AddRow write into.
    /// </summary>
    private static Table NewTable(IEnumerable<double> widths)
    {
        var table = new Table { CellSpacing = 0 };
        foreach (var w in widths) table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        // AddHeader and AddRow both index RowGroups[0], so they fail unless the table came from
        // this method.
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    /// <summary>
    /// Adds a grey, semi-bold row; it must be called before any AddRow so it sits on top of the
    /// data.
    /// </summary>
    private static void AddHeader(Table table, params string[] cells)
    {
        var row = new TableRow { Background = Brushes.LightGray, FontWeight = FontWeights.SemiBold };
        foreach (var c in cells) row.Cells.Add(Cell(c));
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// Appends a plain row in argument order; the number of cells should equal the number of widths
    /// given to NewTable.
    /// </summary>
    private static void AddRow(Table table, params string[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells) row.Cells.Add(Cell(c));
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// A null value becomes an empty run, and each cell gets a thin bottom border that acts as a
    /// row divider.
    /// </summary>
    private static TableCell Cell(string text)
        => new(new Paragraph(new Run(text ?? string.Empty)) { Margin = new Thickness(4) }) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0,0,0,.5) };

    /// <summary>
    /// Has nine columns, fewer than the CSV: e-mail, net balance and the last debt and payment
    /// dates are omitted.
    /// </summary>
    private static string BuildCustomerBalancesHtml(IReadOnlyList<CustomerBalanceReportRow> rows, string title)
    {
        var sb = HtmlStart(title);
        sb.Append("<table><thead><tr><th>Müşteri</th><th>Telefon</th><th>Toplam Borç</th><th>Tahsilat</th><th>Açık Borç</th><th>Vadesi Geçmiş</th><th>Vadesi Bugün</th><th>Fazla Ödeme</th><th>Durum</th></tr></thead><tbody>");
        foreach (var r in rows) sb.Append($"<tr><td>{H(r.FullName)}</td><td>{H(r.Phone)}</td><td>{H(Tl(r.TotalDebt))}</td><td>{H(Tl(r.TotalPaid))}</td><td>{H(Tl(r.OpenDebt))}</td><td>{H(Tl(r.OverdueDebt))}</td><td>{H(Tl(r.DueTodayDebt))}</td><td>{H(Tl(r.CreditBalance))}</td><td>{H(r.Status)}</td></tr>");
        sb.Append("</tbody></table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Every field except the required date passes through H, so text such as "&lt;b&gt;" in a
    /// description shows literally instead of as markup.
    /// </summary>
    private static string BuildActivityHtml(CustomerBalanceReportRow customer, IReadOnlyList<AccountActivityRow> rows)
    {
        var sb = HtmlStart(customer.FullName + " - Hesap Özeti");
        sb.Append($"<div class='cards'><b>Toplam Borç:</b> {H(Tl(customer.TotalDebt))} &nbsp; <b>Tahsilat:</b> {H(Tl(customer.TotalPaid))} &nbsp; <b>Açık Borç:</b> {H(Tl(customer.OpenDebt))} &nbsp; <b>Fazla Ödeme:</b> {H(Tl(customer.CreditBalance))}</div>");
        sb.Append("<table><thead><tr><th>Tarih</th><th>İşlem</th><th>Ürün/Hizmet</th><th>Taksit</th><th>Vade</th><th>Fatura</th><th>Ödeme Tipi</th><th>Açıklama</th><th>Borç</th><th>Tahsilat</th><th>Bakiye</th></tr></thead><tbody>");
        foreach (var r in rows) sb.Append($"<tr><td>{r.Date:dd.MM.yyyy}</td><td>{H(r.Type)}</td><td>{H(r.ProductServiceName)}</td><td>{H(r.InstallmentLabel)}</td><td>{H(D(r.DueDate))}</td><td>{H(r.InvoiceNumber)}</td><td>{H(r.PaymentType)}</td><td>{H(r.Description)}</td><td>{H(Tl(r.DebtAmount))}</td><td>{H(Tl(r.PaymentAmount))}</td><td>{H(Tl(r.RunningBalance))}</td></tr>");
        sb.Append("</tbody></table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Starts every HTML report with shared styles, a header band with the logo and business
    /// details, a title and a fixed footer, then returns the builder still open for the caller to
    /// add its body and closing tags.
    /// </summary>
    private static StringBuilder HtmlStart(string title)
    {
        var company = AppSettingsService.Get("company_name","İşletme");
        var owner = AppSettingsService.Get("owner_name","");
        var email = AppSettingsService.Get("owner_email","");
        var address = AppSettingsService.Get("owner_address","");
        var logoPath = AppSettingsService.Get("company_logo_path","");
        string logoHtml = "";
        // The logo is embedded as a base64 data URI, so the temp HTML file needs no second file
        // for the browser to load.
        if(File.Exists(logoPath))
        {
            try
            {
                var ext = Path.GetExtension(logoPath).ToLowerInvariant();
                // Only ".png" is labelled image/png; every other extension is labelled JPEG.
                string mime = ext == ".png" ? "image/png" : "image/jpeg";
                // A read failure falls into the empty catch below and leaves logoHtml empty, so
                // the report is still produced without a logo.
                logoHtml = $"<img src='data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(logoPath))}' style='max-width:220px;max-height:72px;object-fit:contain'>";
            }
            catch { }
        }
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><style>body{font-family:Segoe UI,Arial,sans-serif;color:#0f172a;margin:34px} .corp{display:flex;justify-content:space-between;gap:20px;align-items:center;border-bottom:2px solid #e2e8f0;padding-bottom:14px;margin-bottom:18px}.corp-info{text-align:right;font-size:12px;color:#475569}.title{font-size:24px;font-weight:800;margin:12px 0 18px}table{width:100%;border-collapse:collapse;font-size:11px}th,td{border:1px solid #e2e8f0;padding:7px;text-align:left}th{background:#f8fafc}.cards{background:#f8fafc;border:1px solid #e2e8f0;border-radius:8px;padding:12px;margin:0 0 15px}.footer{margin-top:28px;padding-top:10px;border-top:1px solid #e2e8f0;color:#64748b;font-size:10px}.footer-fixed{position:fixed;bottom:8px;left:34px;right:34px;border-top:1px solid #e2e8f0;padding-top:5px;color:#64748b;font-size:9px;background:white}</style></head><body>");
        // Owner, e-mail and address are always emitted with line breaks even when empty. The
        // fixed-position footer is meant to repeat at the bottom of each printed page.
        sb.Append($"<div class='corp'><div>{logoHtml}</div><div class='corp-info'><b>{H(company)}</b><br>{H(owner)}<br>{H(email)}<br>{H(address)}</div></div><div class='title'>{H(title)}</div><div class='footer-fixed'>Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm} · Bu belge PelneVel Desktop ile oluşturulmuştur.</div>");
        return sb;
    }
    /// <summary>
    /// Treats null as empty before encoding, so callers can pass optional model fields directly.
    /// </summary>
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    /// <summary>
    /// Uses invariant culture with no grouping, so 1234.5 becomes "1234.50" whatever the machine's
    /// locale, keeping a comma or dot from being mistaken for a separator.
    /// </summary>
    private static string N(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats an optional date, giving an empty string when the date is null.
    /// </summary>
    private static string D(DateTime? value) => value?.ToString("dd.MM.yyyy") ?? string.Empty;
    /// <summary>
    /// Uses the current culture's group and decimal separators and always appends " TL". It is used
    /// for printed and PDF figures, never for CSV.
    /// </summary>
    private static string Tl(decimal value) => $"{value:N2} TL";
    private static string Csv(string? value)
    {
        // Quotes are doubled first, so a"b becomes a""b before the quoting check runs.
        var text = (value ?? string.Empty).Replace("\"", "\"\"");
        // Wraps the field in quotes only when it contains the delimiter, a quote or a line break;
        // the value a""b from the example above ends up as "a""b".
        return text.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? $"\"{text}\"" : text;
    }
    /// <summary>
    /// Maps each character that is invalid in a Windows file name to an underscore, so "A/B"
    /// becomes "A_B".
    /// </summary>
    private static string SafeFile(string value) => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
