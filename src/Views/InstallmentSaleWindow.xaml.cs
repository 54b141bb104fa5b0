/*
 * Collects an installment sale in a modal dialog. The constructor fills the controls from an
 * existing sale or from defaults. Input change handlers then rebuild an equal installment plan in
 * an observable collection bound to the grid, and they check _initializing so nothing is rebuilt
 * before the constructor finishes. Save_Click validates the inputs and the possibly hand-edited
 * rows, copies the values into the read-only properties and sets DialogResult; Delete_Click sets
 * DeleteRequested instead. The caller reads those properties and Schedule after a true result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Views;

/// <summary>Toplam tutar + taksit sayısı → otomatik/elle eşit takvim + fatura bilgisi.</summary>
public partial class InstallmentSaleWindow : Window
{
    /// <summary>
    /// Full unfiltered list, kept so the search box always filters from every customer rather than
    /// from the last filtered result.
    /// </summary>
    private readonly IReadOnlyList<Customer> _allCustomers;
    /// <summary>
    /// Without this flag, setting TotalAmountBox.Text in edit mode would fire ScheduleInput_Changed
    /// and build fresh rows, and the existing rows would then be appended after them, doubling the
    /// plan.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Bound to ScheduleGrid, so due date and amount edits in the grid land in these row objects,
    /// and Save_Click validates them here.
    /// </summary>
    private readonly ObservableCollection<InstallmentScheduleRow> _schedule = new();

    public long CustomerId { get; private set; }
    public string ProductServiceName { get; private set; } = "";
    public decimal TotalAmount { get; private set; }
    public DateTime SaleDate { get; private set; }
    public bool IsMonthly { get; private set; } = true;
    public bool HasInvoice { get; private set; }
    public string InvoiceNumber { get; private set; } = "";
    public DateTime? InvoiceDate { get; private set; }
    public string Description { get; private set; } = "";

    /// <summary>
    /// Returns a new list on each read, but the row objects in it are the same ones the grid
    /// edited.
    /// </summary>
    public IReadOnlyList<InstallmentScheduleRow> Schedule => _schedule.ToList();

    /// <summary>True ise düzenleme modunda kullanıcı "Satışı Sil" dedi.</summary>
    public bool DeleteRequested { get; private set; }

    /// <summary>Düzenleme modunda true; o zaman açıldığı satış bilgileri otomatik ayarlanır.</summary>
    public bool IsEditMode { get; }

    public InstallmentSaleWindow(
        IReadOnlyList<Customer> customers,
        long? selectedCustomerId = null,
        InstallmentSale? existing = null,
        IReadOnlyList<InstallmentScheduleRow>? existingRows = null)
    {
        InitializeComponent();
        _allCustomers = customers;
        ScheduleGrid.ItemsSource = _schedule;
        IsEditMode = existing != null;

        CustomerBox.ItemsSource = customers;

        // An existing sale's customer takes precedence over selectedCustomerId.
        var cid = existing?.CustomerId ?? selectedCustomerId;
        if (cid is not null) CustomerBox.SelectedItem = customers.FirstOrDefault(x => x.Id == cid.Value);
        // Also covers an id with no matching customer, because FirstOrDefault then yields null and
        // the first customer is selected.
        if (CustomerBox.SelectedItem is null && customers.Count > 0) CustomerBox.SelectedIndex = 0;

        SaleDatePicker.SelectedDate = existing?.SaleDate ?? DateTime.Today;
        FirstDueDatePicker.SelectedDate = existing?.FirstDueDate ?? DateTime.Today.AddMonths(1);
        InvoiceDatePicker.SelectedDate = existing?.InvoiceDate ?? DateTime.Today;
        MonthlyCheck.IsChecked = existing?.IsMonthly ?? true;
        InstallmentCountBox.Text = (existing?.InstallmentCount ?? 3).ToString();

        if (existing is not null)
        {
            Title = "Taksitli Satışı Düzenle";
            HeadingText.Text = "Taksitli Satışı Düzenle";
            SaveButton.Content = "Değişiklikleri Kaydet";
            DeleteButton.Visibility = Visibility.Visible;
            ProductServiceBox.Text = existing.ProductServiceName;
            // Written with current-culture N2 grouping, which TryParseAmount reads back.
            TotalAmountBox.Text = existing.TotalAmount.ToString("N2");
            DescriptionBox.Text = existing.Description;
            HasInvoiceCheck.IsChecked = existing.HasInvoice;
            InvoiceFields.Visibility = existing.HasInvoice ? Visibility.Visible : Visibility.Collapsed;
            InvoiceNumberBox.Text = existing.InvoiceNumber;

            // Rows are copied into new objects so that grid edits never touch the caller's rows;
            // DebtId and PaidAmount are carried only here, because regenerated rows have neither.
            if (existingRows is not null)
                foreach (var r in existingRows)
                    _schedule.Add(new InstallmentScheduleRow
                    {
                        DebtId = r.DebtId,
                        InstallmentNo = r.InstallmentNo,
                        DueDate = r.DueDate,
                        Amount = r.Amount,
                        PaidAmount = r.PaidAmount
                    });
        }

        _initializing = false;
        // An edit that arrives with rows keeps them as they are; a new sale, or an edit without
        // rows, gets a generated plan.
        if (_schedule.Count == 0) RegenerateSchedule();
        else UpdateSummary();
    }

    #region Müşteri arama

    private void CustomerSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var q = CustomerSearchBox.Text.Trim();
        var selectedId = (CustomerBox.SelectedItem as Customer)?.Id;
        // Matches name, company or phone, ignoring case under the current culture; a new list
        // instance clears the ComboBox selection.
        CustomerBox.ItemsSource = string.IsNullOrWhiteSpace(q)
            ? _allCustomers
            : _allCustomers.Where(c =>
                c.FullName.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                c.CompanyName.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                c.Phone.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Reselects by Id in the new list; if the filter hides that customer, the selection
        // becomes null and Save_Click will refuse.
        if (selectedId.HasValue)
            CustomerBox.SelectedItem = (CustomerBox.ItemsSource as IEnumerable<Customer>)?
                .FirstOrDefault(c => c.Id == selectedId.Value);
    }

    #endregion

    #region Plan üretimi

    /// <summary>
    /// Wired to the total and count text boxes, so every keystroke rebuilds the plan and discards
    /// any amounts or dates edited in the grid.
    /// </summary>
    private void ScheduleInput_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initializing) RegenerateSchedule();
    }

    /// <summary>Aylık taksitte satış tarihi değişince ilk vade satışın bir ay sonrasına ayarlanır (2026-06-27 → 2026-07-27).</summary>
    private void SaleDatePicker_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // Only the first due date moves; its SelectedDateChanged then regenerates the plan. In
        // single-date mode a sale date change regenerates nothing.
        if (MonthlyCheck.IsChecked == true && SaleDatePicker.SelectedDate.HasValue)
            FirstDueDatePicker.SelectedDate = SaleDatePicker.SelectedDate.Value.AddMonths(1);
    }

    private void FirstDueDatePicker_Changed(object sender, RoutedEventArgs e)
    {
        // In single-date mode a new first due date is not applied until the plan is rebuilt
        // another way, for example with Planı Yenile.
        if (!_initializing && MonthlyCheck.IsChecked == true) RegenerateSchedule();
    }

    private void MonthlyCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initializing) RegenerateSchedule();
    }

    private void RegenerateSchedule_Click(object sender, RoutedEventArgs e) => RegenerateSchedule();

    private void InvoiceToggle(object sender, RoutedEventArgs e)
    {
        // Only hides the fields; their values remain, and Save_Click ignores them when the box is
        // unchecked.
        InvoiceFields.Visibility = HasInvoiceCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Toplam tutar + taksit sayısı + ilk vade + aylık seçeneğine göre eşit taksitleri yeniden üretir (kuruşa kadar eşit, artan kuruşlar ilk taksitlere).</summary>
    private void RegenerateSchedule()
    {
        // On an invalid total or count the current rows are left untouched, and only the header
        // total is refreshed.
        if (!TryParseAmount(TotalAmountBox.Text, out var total) || total <= 0)
        {
            UpdateSummary();
            return;
        }
        if (!int.TryParse(InstallmentCountBox.Text.Trim(), out var count) || count < 2 || count > 36)
        {
            UpdateSummary();
            return;
        }
        // Falls back to one month after the sale date, or after today.
        var firstDue = FirstDueDatePicker.SelectedDate ?? (SaleDatePicker.SelectedDate ?? DateTime.Today).AddMonths(1);

        // Works in whole kuruş so the shares add up exactly: a total of 100.00 over 3 gives 10000
        // kuruş, base 3333, remainder 1, so the rows are 33.34, 33.33 and 33.33.
        var totalKurus = (long)Math.Round(total * 100m, MidpointRounding.AwayFromZero);
        var baseKurus = totalKurus / count;
        var remainder = totalKurus % count;

        _schedule.Clear();
        for (var i = 0; i < count; i++)
        {
            var lot = baseKurus + (i < remainder ? 1 : 0);
            // Every date is offset from firstDue itself, not from the previous row; AddMonths
            // clamps to the month's last day when the day does not exist. Unchecked, every row
            // shares one date.
            var due = MonthlyCheck.IsChecked == true ? firstDue.AddMonths(i) : firstDue;
            _schedule.Add(new InstallmentScheduleRow
            {
                InstallmentNo = i + 1,
                DueDate = due,
                Amount = lot / 100m
            });
        }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Shows the typed total, or 0.00 when it does not parse, not the sum of the rows.
        TryParseAmount(TotalAmountBox.Text, out var total);
        TotalSummaryText.Text = $"Toplam: {total:N2} TL";
    }

    private void TotalAmountBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // When the formatted text differs, the assignment fires TextChanged, which rebuilds the
        // plan and drops grid edits.
        if (TryParseAmount(TotalAmountBox.Text, out var v))
            TotalAmountBox.Text = v.ToString("N2");
    }

    #endregion

    #region Kaydet / Sil

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The first call commits the pending cell edit and the second commits the row, so a value
        // still being typed is counted.
        ScheduleGrid.CommitEdit();
        ScheduleGrid.CommitEdit();

        if (CustomerBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show("Bir müşteri seçin.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(ProductServiceBox.Text))
        {
            MessageBox.Show("Ürün / Hizmet adını girin.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!TryParseAmount(TotalAmountBox.Text, out var total) || total <= 0)
        {
            MessageBox.Show("Geçerli bir toplam fiyat girin.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!int.TryParse(InstallmentCountBox.Text.Trim(), out var count) || count < 2 || count > 36)
        {
            MessageBox.Show("Taksit sayısı 2 ile 36 arasında olmalıdır.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The rows can lag behind the count, for example when the count was changed while the
        // total did not parse.
        if (_schedule.Count != count)
        {
            MessageBox.Show("Taksit planını yenileyin.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // default catches a row whose date was never set.
        if (_schedule.Any(x => x.DueDate == default || x.Amount <= 0))
        {
            MessageBox.Show("Her taksit için tarih ve tutar girilmelidir.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var sum = _schedule.Sum(x => x.Amount);
        // Hand-edited amounts must still add up to the total to within the tolerance.
        if (Math.Abs(sum - total) > 0.001m)
        {
            MessageBox.Show($"Taksit toplamı ({sum:N2} TL), satış toplamına ({total:N2} TL) eşit olmalıdır.",
                "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Output properties are assigned only after every check passes, so a false or cancelled
        // result leaves them at their defaults.
        CustomerId = customer.Id;
        ProductServiceName = ProductServiceBox.Text.Trim();
        TotalAmount = total;
        SaleDate = SaleDatePicker.SelectedDate ?? DateTime.Today;
        IsMonthly = MonthlyCheck.IsChecked == true;
        HasInvoice = HasInvoiceCheck.IsChecked == true;
        InvoiceNumber = HasInvoice ? InvoiceNumberBox.Text.Trim() : "";
        InvoiceDate = HasInvoice ? InvoiceDatePicker.SelectedDate : null;
        Description = DescriptionBox.Text.Trim();
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The button is only visible in edit mode; this check guards the handler itself.
        if (!IsEditMode) return;
        var result = MessageBox.Show(
            "Bu taksitli satış ve ona bağlı tüm taksit borçları silinsin mi? Tahsilat dağılımları yeniden hesaplanacaktır.",
            "Taksitli Satışı Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        // The dialog returns true here as well, so the caller must check DeleteRequested; none of
        // the saved-value properties are filled on this path.
        DeleteRequested = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static bool TryParseAmount(string? text, out decimal value)
    {
        // First tries the current culture, then falls back to removing every dot and turning the
        // comma into a decimal point, so "1.234,56" becomes "1234.56" and parses as 1234.56.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)) return true;
        return decimal.TryParse((text ?? "").Replace(".", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    #endregion
}
