/*
 * Collects a debt's fields in a modal dialog and hands them back through read-only properties;
 * nothing is written anywhere from here. The constructor fills the controls from an existing Debt
 * or from defaults, and the search box narrows the customer list. Save_Click validates the input,
 * copies it into the properties and closes with DialogResult true. Callers must tell three
 * outcomes apart: a saved debt, DeleteRequested with DialogResult true, and InstallmentRequested
 * with DialogResult false, which otherwise looks like a cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Views;

public partial class DebtEditWindow : Window
{
    /// <summary>
    /// These keep their defaults until Save_Click succeeds; a delete or installment request closes
    /// the window without filling them.
    /// </summary>
    public long CustomerId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime DebtDate { get; private set; }
    public string Description { get; private set; } = "";
    public string ProductServiceName { get; private set; } = "";
    public DateTime? DueDate { get; private set; }
    public bool HasInvoice { get; private set; }
    public string InvoiceNumber { get; private set; } = "";
    public DateTime? InvoiceDate { get; private set; }
    public bool DeleteRequested { get; private set; }
    public bool InstallmentRequested { get; private set; }
    public bool IsEditMode { get; }

    /// <summary>
    /// The full list passed to the constructor, kept so the search can filter it again and restore
    /// everything when the query is cleared.
    /// </summary>
    private readonly IReadOnlyList<Customer> _allCustomers;

    public DebtEditWindow(
        IReadOnlyList<Customer> customers,
        long? selectedCustomerId = null,
        Debt? existing = null)
    {
        InitializeComponent();
        _allCustomers = customers;
        IsEditMode = existing != null;
        CustomerBox.ItemsSource = customers;
        DebtDatePicker.SelectedDate = existing?.DebtDate ?? DateTime.Today;
        // The due date defaults to 30 days ahead and the invoice date to today even when unused;
        // Save_Click reads them only if the matching box is checked.
        DueDatePicker.SelectedDate = existing?.DueDate ?? DateTime.Today.AddDays(30);
        InvoiceDatePicker.SelectedDate = existing?.InvoiceDate ?? DateTime.Today;

        // An existing debt's customer wins over selectedCustomerId; if that id is not in the list,
        // FirstOrDefault gives null and the first customer is picked below.
        var cid = existing != null ? existing.CustomerId : selectedCustomerId;
        if (cid.HasValue)
        {
            CustomerBox.SelectedItem = customers.FirstOrDefault(x => x.Id == cid.Value);
        }

        if (CustomerBox.SelectedItem == null && customers.Count > 0)
        {
            CustomerBox.SelectedIndex = 0;
        }

        if (existing != null)
        {
            Title = "Borcu Düzenle";
            WindowHeading.Text = "Borcu Düzenle";
            SaveButton.Content = "Değişiklikleri Kaydet";
            DeleteButton.Visibility = Visibility.Visible;
            InstallmentSaleButton.Visibility = Visibility.Collapsed;
            ProductServiceBox.Text = existing.ProductServiceName;
            AmountBox.Text = existing.Amount.ToString("N2");
            DescriptionBox.Text = existing.Description;
            HasDueDateCheck.IsChecked = existing.DueDate.HasValue;
            DueDateFields.Visibility = existing.DueDate.HasValue ? Visibility.Visible : Visibility.Collapsed;
            HasInvoiceCheck.IsChecked = existing.HasInvoice;
            InvoiceNumberBox.Text = existing.InvoiceNumber;
            InvoiceFields.Visibility = existing.HasInvoice ? Visibility.Visible : Visibility.Collapsed;
        }

        ProductServiceBox.Focus();
    }

    private void CustomerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = CustomerSearchBox.Text.Trim();
        // The selection is read before ItemsSource is replaced, then looked up by Id in the new
        // list; if the filter excluded that customer, nothing stays selected and Save asks for
        // one.
        var selectedId = (CustomerBox.SelectedItem as Customer)?.Id;
        CustomerBox.ItemsSource = string.IsNullOrWhiteSpace(q)
            ? _allCustomers
            : _allCustomers.Where(c =>
                c.FullName.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                c.CompanyName.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                c.Phone.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();

        if (selectedId.HasValue)
        {
            CustomerBox.SelectedItem = (CustomerBox.ItemsSource as IEnumerable<Customer>)?
                .FirstOrDefault(c => c.Id == selectedId.Value);
        }
    }

    private void InstallmentSale_Click(object sender, RoutedEventArgs e)
    {
        InstallmentRequested = true;
        DialogResult = false;
    }

    private void DueDateToggle(object sender, RoutedEventArgs e)
        => DueDateFields.Visibility = HasDueDateCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void InvoiceToggle(object sender, RoutedEventArgs e)
        => InvoiceFields.Visibility = HasInvoiceCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void AmountBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Parsed input is rewritten in current-culture N2; text that fails to parse is left as
        // typed so Save_Click can report it.
        if (TryParseAmount(AmountBox.Text, out var value))
        {
            AmountBox.Text = value.ToString("N2");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show("Bir müşteri seçin.", "Borç", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(ProductServiceBox.Text))
        {
            MessageBox.Show("Ürün / Hizmet adını girin.", "Borç", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Zero and negative prices are refused along with unparseable text.
        if (!TryParseAmount(AmountBox.Text, out var amount) || amount <= 0)
        {
            MessageBox.Show("Geçerli bir fiyat girin. Örnek: 1.250,50", "Borç", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CustomerId = customer.Id;
        Amount = amount;
        DebtDate = DebtDatePicker.SelectedDate ?? DateTime.Today;
        ProductServiceName = ProductServiceBox.Text.Trim();
        DueDate = HasDueDateCheck.IsChecked == true ? DueDatePicker.SelectedDate : null;
        // A checked due-date box with a cleared picker is refused here and the window stays open.
        if (HasDueDateCheck.IsChecked == true && DueDate == null)
        {
            MessageBox.Show("Vade gününü seçin.", "Borç", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With the invoice box unchecked, the number and date are blanked even if the fields hold
        // text, so no invoice data is returned.
        HasInvoice = HasInvoiceCheck.IsChecked == true;
        InvoiceNumber = HasInvoice ? InvoiceNumberBox.Text.Trim() : "";
        InvoiceDate = HasInvoice ? InvoiceDatePicker.SelectedDate : null;
        Description = DescriptionBox.Text.Trim();
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!IsEditMode)
        {
            return;
        }

        if (MessageBox.Show(
            "Bu borç kaydı tamamen silinsin mi? Tahsilat dağılımları yeniden hesaplanacaktır.",
            "Borcu Sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // DialogResult true is shared with a normal save, so callers must check DeleteRequested
        // first; the debt fields are not filled on this path.
        DeleteRequested = true;
        DialogResult = true;
    }

    internal static bool TryParseAmount(string? text, out decimal value)
    {
        // The current culture is tried first, then a fallback matching the warning's example
        // format: every dot is dropped as a group separator and the comma becomes the decimal
        // point, parsed invariantly. Under en-US, "1.250,50" fails the first parse, becomes
        // "1250.50" and yields 1250.50.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        return decimal.TryParse(text?.Replace(".", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
