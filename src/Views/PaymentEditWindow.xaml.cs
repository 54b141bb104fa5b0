/*
 * Collects a payment's fields in a modal dialog and hands them back through read-only properties;
 * nothing is written anywhere from here. The constructor fills the controls from an existing
 * Payment or from defaults, and the search box narrows the customer list. Save_Click validates the
 * input, copies it into the properties and closes with DialogResult true; Delete_Click closes with
 * DeleteRequested and DialogResult true, so callers check DeleteRequested first.
 */
using System.Windows;
using System.Windows.Controls;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Views;

public partial class PaymentEditWindow : Window
{
    /// <summary>
    /// These keep their defaults until Save_Click succeeds.
    /// </summary>
    public long CustomerId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime PaymentDate { get; private set; }
    public string Note { get; private set; } = "";
    public string PaymentType { get; private set; } = "Nakit";
    public bool PrintReceipt { get; private set; }
    public bool DeleteRequested { get; private set; }
    public bool IsEditMode { get; }

    private readonly IReadOnlyList<Customer> _allCustomers;

    public PaymentEditWindow(IReadOnlyList<Customer> customers, long? customerId = null, Payment? payment = null)
    {
        InitializeComponent();
        _allCustomers = customers;
        IsEditMode = payment != null;
        CustomerBox.ItemsSource = customers;
        PaymentDatePicker.SelectedDate = payment?.PaymentDate ?? DateTime.Today;

        // A payment's own customer wins over customerId; an unknown id leaves the first customer
        // selected.
        var cid = payment?.CustomerId ?? customerId;
        if (cid.HasValue) CustomerBox.SelectedItem = customers.FirstOrDefault(x => x.Id == cid.Value);
        if (CustomerBox.SelectedItem == null && customers.Count > 0) CustomerBox.SelectedIndex = 0;

        if (payment != null)
        {
            Title = "Tahsilatı Düzenle";
            WindowHeading.Text = "Tahsilatı Düzenle";
            SaveButton.Content = "Değişiklikleri Kaydet";
            DeleteButton.Visibility = Visibility.Visible;
            PrintReceiptCheck.Visibility = Visibility.Collapsed;
            AmountBox.Text = payment.Amount.ToString("N2");
            NoteBox.Text = payment.Note;
            PaymentTypeBox.SelectedItem = PaymentTypeBox.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Content == payment.PaymentType) ?? PaymentTypeBox.Items[0];
        }

        AmountBox.Focus();
    }

    private void CustomerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = CustomerSearchBox.Text.Trim();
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

    private void AmountBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DebtEditWindow.TryParseAmount(AmountBox.Text, out var value))
        {
            AmountBox.Text = value.ToString("N2");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CustomerBox.SelectedItem is not Customer customer)
        {
            MessageBox.Show("Bir müşteri seçin.", "Tahsilat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!DebtEditWindow.TryParseAmount(AmountBox.Text, out var amount) || amount <= 0)
        {
            MessageBox.Show("Geçerli bir tutar girin. Örnek: 1.250,50", "Tahsilat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CustomerId = customer.Id;
        Amount = amount;
        PaymentDate = PaymentDatePicker.SelectedDate ?? DateTime.Today;
        PaymentType = (PaymentTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Nakit";
        Note = NoteBox.Text.Trim();
        PrintReceipt = !IsEditMode && PrintReceiptCheck.IsChecked == true;
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!IsEditMode)
        {
            return;
        }

        if (MessageBox.Show(
            "Bu tahsilat kaydı tamamen silinsin mi? Borç bakiyeleri yeniden hesaplanacaktır.",
            "Tahsilatı Sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        DeleteRequested = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
