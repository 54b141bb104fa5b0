/*
 * Shows one customer's balance summary and account activity. The user can filter the activity,
 * open the editor for a debt, installment sale or payment, and export or print what is shown.
 * ReloadData fetches the summary and all activity rows into _allRows. The grid and the exports
 * both go through CurrentRows, which filters that in-memory list, so changing a filter never
 * queries again. After an editor saves or deletes, everything is fetched again and the current
 * filters are reapplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Views;

public partial class CustomerReportWindow : Window
{
    private readonly ReportService _reportService = new();
    private readonly FinancialService _financialService = new();
    private readonly CustomerService _customerService = new();
    /// <summary>
    /// Replaced by a fresh summary on every reload; only the CustomerId of the row passed in is
    /// carried forward.
    /// </summary>
    private CustomerBalanceReportRow _customer;
    /// <summary>
    /// Unfiltered activity from the last reload; every filter runs over this list.
    /// </summary>
    private IReadOnlyList<AccountActivityRow> _allRows = Array.Empty<AccountActivityRow>();

    public CustomerReportWindow(CustomerBalanceReportRow row)
    {
        InitializeComponent();
        _customer = row;
        ReloadData();
    }

    private void ReloadData()
    {
        _customer = _reportService.GetCustomerSummary(_customer.CustomerId);
        _allRows = _reportService.GetCustomerActivity(_customer.CustomerId);
        CustomerNameText.Text = _customer.FullName;
        // Blank phone or email is dropped, so the bullet appears only between two values; a phone
        // alone shows just the phone.
        ContactText.Text = string.Join(" • ", new[] { _customer.Phone, _customer.Email }.Where(x => !string.IsNullOrWhiteSpace(x)));
        TotalDebtText.Text = $"{_customer.TotalDebt:N2} TL";
        TotalPaidText.Text = $"{_customer.TotalPaid:N2} TL";
        OpenDebtText.Text = $"{_customer.OpenDebt:N2} TL";
        CreditText.Text = $"{_customer.CreditBalance:N2} TL";
        ReloadRows();
    }

    /// <summary>
    /// Filters stack with AND. Dates compare by day only, so a To date of a given day still
    /// includes entries later that same day.
    /// </summary>
    private List<AccountActivityRow> CurrentRows()
    {
        IEnumerable<AccountActivityRow> rows = _allRows;
        if (FromDatePicker.SelectedDate.HasValue)
            rows = rows.Where(x => x.Date.Date >= FromDatePicker.SelectedDate.Value.Date);
        if (ToDatePicker.SelectedDate.HasValue)
            rows = rows.Where(x => x.Date.Date <= ToDatePicker.SelectedDate.Value.Date);
        if (TypeFilterCombo.SelectedItem is ComboBoxItem typeItem && typeItem.Tag is string typeValue && typeValue != "all")
            rows = rows.Where(x => x.Type == typeValue);
        // The debt-kind filter narrows only debts, and payments always pass. "installment" keeps
        // debts with an installment label, and "single" keeps debts without one.
        if (DebtKindFilterCombo.SelectedItem is ComboBoxItem kindItem && kindItem.Tag is string kindValue && kindValue != "all")
            rows = kindValue == "installment" ? rows.Where(x => x.Type != "Borç" || !string.IsNullOrWhiteSpace(x.InstallmentLabel)) : rows.Where(x => x.Type != "Borç" || string.IsNullOrWhiteSpace(x.InstallmentLabel));
        var q = ActivitySearchBox.Text?.Trim();
        // Matches anywhere in the joined text fields, ignoring case under the current culture;
        // null fields join as empty text.
        if (!string.IsNullOrWhiteSpace(q))
            rows = rows.Where(x => (x.Description + " " + x.ProductServiceName + " " + x.InstallmentLabel + " " + x.InvoiceNumber + " " + x.PaymentType + " " + x.Type).Contains(q, StringComparison.CurrentCultureIgnoreCase));
        // EntityId breaks ties, so rows on the same date keep a stable order between reloads.
        return rows.OrderBy(x => x.Date).ThenBy(x => x.EntityId).ToList();
    }

    private void ReloadRows()
    {
        var rows = CurrentRows();
        ActivityGrid.ItemsSource = rows;
        ActivityCountText.Text = $"Gösterilen: {rows.Count} hareket";
    }

    /// <summary>
    /// Skips the selection events raised while the window is still being built, including the
    /// initial SelectedIndex from the XAML.
    /// </summary>
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ReloadRows(); }

    private void ApplyFilter_Click(object sender, RoutedEventArgs e) => ReloadRows();

    private void ActivitySearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ReloadRows();
    }

    /// <summary>
    /// Resetting the pickers and combos may already trigger Filter_Changed; the final ReloadRows
    /// also covers the case where nothing changed.
    /// </summary>
    private void ClearFilter_Click(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = null;
        ToDatePicker.SelectedDate = null;
        TypeFilterCombo.SelectedIndex = 0;
        DebtKindFilterCombo.SelectedIndex = 0;
        ActivitySearchBox.Clear();
        ReloadRows();
    }

    private void ActivityGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ActivityGrid.SelectedItem is AccountActivityRow row)
            OpenEditor(row);
    }

    private void EditRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is AccountActivityRow row)
            OpenEditor(row);
    }

    /// <summary>
    /// Routes a row to an editor by its Type. A debt tied to an installment sale opens the whole
    /// sale, other debts open the debt editor, and any other type is treated as a payment. The
    /// record is looked up again by EntityId among the customer's records, and if it is not found,
    /// nothing happens.
    /// </summary>
    private void OpenEditor(AccountActivityRow row)
    {
        try
        {
            if (row.Type == "Borç")
            {
                var debt = _financialService.GetCustomerDebts(_customer.CustomerId).FirstOrDefault(x => x.Id == row.EntityId);
                if (debt == null) return;
                if (debt.InstallmentSaleId.HasValue)
                {
                    var sale = _financialService.GetInstallmentSale(debt.InstallmentSaleId.Value);
                    if (sale == null) return;
                    // The full customer list lets the editor move the sale to another customer,
                    // and the sale's installment rows are loaded for it.
                    var installmentEditor = new InstallmentSaleWindow(_customerService.GetAll(null), sale.CustomerId, sale, _financialService.GetInstallmentRows(sale.Id)) { Owner = this };
                    if (installmentEditor.ShowDialog() != true) return;
                    if (installmentEditor.DeleteRequested)
                        _financialService.DeleteInstallmentSale(sale.Id);
                    else
                        _financialService.UpdateInstallmentSale(sale.Id, installmentEditor.CustomerId, installmentEditor.ProductServiceName, installmentEditor.TotalAmount, installmentEditor.SaleDate, installmentEditor.Schedule, installmentEditor.IsMonthly, installmentEditor.HasInvoice, installmentEditor.InvoiceNumber, installmentEditor.InvoiceDate, installmentEditor.Description);
                }
                else
                {
                    var debtEditor = new DebtEditWindow(_customerService.GetAll(null), debt.CustomerId, debt) { Owner = this };
                    if (debtEditor.ShowDialog() != true) return;
                    if (debtEditor.DeleteRequested)
                        _financialService.DeleteDebt(debt.Id);
                    else
                        _financialService.UpdateDebt(debt.Id, debtEditor.CustomerId, debtEditor.Amount, debtEditor.DebtDate, debtEditor.Description, debtEditor.ProductServiceName, debtEditor.DueDate, debtEditor.HasInvoice, debtEditor.InvoiceNumber, debtEditor.InvoiceDate);
                }
            }
            else
            {
                var payment = _financialService.GetCustomerPayments(_customer.CustomerId).FirstOrDefault(x => x.Id == row.EntityId);
                if (payment == null) return;
                var editor = new PaymentEditWindow(_customerService.GetAll(null), payment.CustomerId, payment) { Owner = this };
                if (editor.ShowDialog() != true) return;
                if (editor.DeleteRequested)
                    _financialService.DeletePayment(payment.Id);
                else
                    _financialService.UpdatePayment(payment.Id, editor.CustomerId, editor.Amount, editor.PaymentDate, editor.Note, editor.PaymentType);
            }
            // Reached only after a confirmed edit or delete, because the totals and rows may have
            // changed; cancelled dialogs return earlier and skip it.
            ReloadData();
        }
        catch (Exception ex)
        {
            // A service error shows as a warning, and the report window stays open.
            MessageBox.Show(ex.Message, "İşlem", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Uses CurrentRows, so the file holds the same filtered, sorted rows as the grid, not all
        // activity.
        try { ReportExportService.ExportActivityCsv(this, _customer, CurrentRows()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "CSV", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.ExportActivityPdf(this, _customer, CurrentRows()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "PDF", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.PrintActivity(this, _customer, CurrentRows()); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Yazdır", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
