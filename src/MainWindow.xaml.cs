/*
 * Runs the main window of the ledger: it switches between pages, fills their grids and summary
 * texts from the customer, financial, report, notification and messaging services, and opens the
 * edit, payment, report and update dialogs. Nearly every change ends in ReloadAll, which
 * re-queries every page, restores grid selections by Id and redraws the dashboard and license
 * texts. The remote account session lives in one DesktopApiService instance. Login, license
 * activation and message sending all go through it, and UpdateRemoteAccountUi feeds each returned
 * account into LicenseService before the customer limit is shown again. Settings, logo and backup
 * handlers read and write AppSettingsService keys and files under the data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each window builds its own service instances once and keeps them for its whole lifetime;
    /// every handler below shares these same objects.
    /// </summary>
    private readonly CustomerService _customerService = new();
    private readonly FinancialService _financialService = new();
    private readonly ReportService _reportService = new();
    private readonly NotificationService _notificationService = new();
    private readonly MessagingService _messagingService = new();
    /// <summary>
    /// Holds the remote session. IsConnected is read by UpdateConnectionUi,
    /// EnsureConnectedForMessaging and DeactivateLicense_Click, so logging in, refreshing or
    /// logging out must go through this one instance for the sidebar and message buttons to agree.
    /// </summary>
    private readonly DesktopApiService _desktopApi = Environment.GetEnvironmentVariable("PELNEVEL_API_URL") is { Length: > 0 } apiUrl ? new() { BaseUrl = apiUrl } : new();
    private readonly BackupService _backupService = new();

    /// <summary>
    /// InitializeComponent must run first because every later step touches named elements.
    /// ReloadAll runs while IsLoaded is still false, so the TextChanged and SelectionChanged
    /// handlers guarded by IsLoaded do not start extra reloads during construction. The update
    /// check and the remembered login wait for Loaded, so their dialogs have a shown owner window.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DatabasePathText.Text = AppPaths.DatabasePath;
        LoadLocalSettings();
        // Shows the grey hint only while the login box is blank or whitespace.
        // RemotePasswordBox_PasswordChanged applies the same rule again whenever the password
        // changes.
        RemoteLoginBox.TextChanged += (_, _) =>
        {
            if (RemoteLoginPlaceholder is not null)
                RemoteLoginPlaceholder.Visibility = string.IsNullOrWhiteSpace(RemoteLoginBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        };
        Loaded += MainWindow_Loaded;
        UpdateConnectionUi();
        UpdateLocalLicenseUi();
        ReloadAll();
    }

    /// <summary>
    /// Both arrays are rebuilt on every access. SettingsView has no entry in NavButtons, so showing
    /// it with a null nav leaves every sidebar button un-highlighted.
    /// </summary>
    private Grid[] Views => [HomeView, CustomersView, DebtsView, InstallmentsView, PaymentsView, ReportsView, NotificationsView, MessagingView, SettingsView];
    private Button[] NavButtons => [HomeNav, CustomersNav, DebtsNav, InstallmentsNav, PaymentsNav, ReportsNav, NotificationsNav, MessagingNav];

    /// <summary>
    /// Collapses every page, shows the requested one, then repaints every nav button with the
    /// default resource brushes before highlighting the chosen one. FindResource throws if either
    /// brush key is missing from the resources.
    /// </summary>
    private void ShowView(Grid view, Button? nav = null)
    {
        foreach (var page in Views) page.Visibility = Visibility.Collapsed;
        view.Visibility = Visibility.Visible;

        foreach (var button in NavButtons)
        {
            button.Background = Brushes.Transparent;
            button.Foreground = (Brush)FindResource("TextPrimaryBrush");
        }

        if (nav is not null)
        {
            nav.Background = (Brush)FindResource("PrimaryBrush");
            nav.Foreground = Brushes.White;
        }

        // Every page switch re-queries all data, so an edit made on one page shows on the next
        // page without any other refresh.
        ReloadAll();
    }

    private void HomeNav_Click(object sender, RoutedEventArgs e) => ShowView(HomeView, HomeNav);
    private void CustomersNav_Click(object sender, RoutedEventArgs e) => ShowView(CustomersView, CustomersNav);
    private void DebtsNav_Click(object sender, RoutedEventArgs e) => ShowView(DebtsView, DebtsNav);
    private void InstallmentsNav_Click(object sender, RoutedEventArgs e) => ShowView(InstallmentsView, InstallmentsNav);
    private void PaymentsNav_Click(object sender, RoutedEventArgs e) => ShowView(PaymentsView, PaymentsNav);
    private void ReportsNav_Click(object sender, RoutedEventArgs e) => ShowView(ReportsView, ReportsNav);
    private void NotificationsNav_Click(object sender, RoutedEventArgs e) => ShowView(NotificationsView, NotificationsNav);
    private void MessagingNav_Click(object sender, RoutedEventArgs e) => ShowView(MessagingView, MessagingNav);

    /// <summary>
    /// Each Reload call takes the current text of its page's search box, so the filters a user
    /// typed survive the refresh. UpdateSelectedCustomerPanel runs after ReloadCustomers so it sees
    /// the selection that ReloadCustomers restored.
    /// </summary>
    private void ReloadAll()
    {
        ReloadCustomers(CustomerSearchBox?.Text);
        ReloadDebts(DebtSearchBox?.Text);
        ReloadPayments(PaymentSearchBox?.Text);
        ReloadReports(ReportSearchBox?.Text);
        ReloadNotifications();
        ReloadMessaging();
        ReloadInstallments();
        ReloadHomeDashboard();

        // A single summary object feeds the dashboard, debts, payments and reports headers, so all
        // four pages show the same totals after each reload.
        var summary = _financialService.GetSummary();
        DashboardOpenDebt.Text = Tl(summary.OpenDebt);
        DashboardCredit.Text = "Fazla ödeme: " + Tl(summary.CreditBalance);
        DashboardTodayPayments.Text = Tl(summary.TodayPayments);
        DashboardTotalPaid.Text = "Toplam: " + Tl(summary.TotalPaid);
        DashboardOverdueDebt.Text = Tl(summary.OverdueDebt);
        // N0 prints the count with group separators and no decimals, for example 1234 as "1,234"
        // in an English culture.
        DashboardOverdueCount.Text = $"{summary.OverdueDebtCount:N0} açık ödeme";

        DebtSummaryText.Text = "Açık borç: " + Tl(summary.OpenDebt) + " • Toplam borç: " + Tl(summary.TotalDebt);
        PaymentSummaryText.Text = "Toplam tahsilat: " + Tl(summary.TotalPaid) + " • Bugün: " + Tl(summary.TodayPayments);
        CreditSummaryText.Text = "Fazla ödeme: " + Tl(summary.CreditBalance);
        ReportTotalDebtText.Text = Tl(summary.TotalDebt);
        ReportTotalPaidText.Text = Tl(summary.TotalPaid);
        ReportOpenDebtText.Text = Tl(summary.OpenDebt);
        ReportCreditText.Text = Tl(summary.CreditBalance);
        UpdateSelectedCustomerPanel();
        UpdateConnectionUi();
    }

    /// <summary>
    /// The IsLoaded guard stops text set during construction from starting a reload. After load,
    /// each keystroke re-queries the list.
    /// </summary>
    private void CustomerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsLoaded) ReloadCustomers(CustomerSearchBox.Text);
    }

    /// <summary>
    /// Replacing ItemsSource clears the grid selection, so the selected Id is saved first and
    /// matched again by Id, not by object reference. If the new search no longer includes that
    /// customer, the selection ends up null.
    /// </summary>
    private void ReloadCustomers(string? search = null)
    {
        var selectedId = (CustomersGrid?.SelectedItem as Customer)?.Id;
        var customers = _customerService.GetAll(search);
        CustomersGrid.ItemsSource = customers;
        if (selectedId is not null)
        {
            CustomersGrid.SelectedItem = customers.FirstOrDefault(x => x.Id == selectedId.Value);
        }
        // This call comes before the LicenseService flags are read below, so the limit text and
        // the Add button use the state it just refreshed.
        CustomerIntegrityService.RefreshState();
        var totalCustomers = _customerService.Count();
        // Licensed copies show the plain count. Free copies show the count against a fixed 5, and
        // the integrity warning replaces the free text when IntegrityCompromised is set. The 5 in
        // these texts and messages is written separately from CanAddCustomer, which decides the
        // real limit.
        if (LicenseService.IsLicensed)
        {
            DashboardCustomerCount.Text = totalCustomers.ToString("N0");
            CustomerLimitDescription.Text = $"Lisanslı sürüm • {totalCustomers} müşteri • tüm işlemler açık";
        }
        else
        {
            DashboardCustomerCount.Text = $"{totalCustomers} / 5";
            CustomerLimitDescription.Text = LicenseService.IntegrityCompromised
                ? "⚠ Veri bütünlüğü kontrolü gerekli • yazma işlemleri kilitli"
                : $"Ücretsiz sürüm • {totalCustomers} / 5 müşteri • bir müşteriyi seçerek tüm işlemlere ulaşabilirsiniz";
        }
        CustomerCountText.Text = $"Gösterilen: {customers.Count} • Toplam: {totalCustomers} müşteri";
        // The limit check uses the total customer count from Count(), not the number shown by the
        // current search.
        AddCustomerButton.IsEnabled = LicenseService.CanAddCustomer(totalCustomers);
        UpdateLocalLicenseUi();
    }

    /// <summary>
    /// Returns the Tag string of the selected filter item. It falls back to "all" when the combo is
    /// not built yet, nothing is selected, or the Tag is not a string.
    /// </summary>
    private string CurrentDebtFilter()
    {
        return (DebtFilterCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
    }

    private void ReloadDebts(string? search = null)
    {
        DebtsGrid.ItemsSource = _financialService.GetDebts(search, CurrentDebtFilter());
    }

    private void ReloadPayments(string? search = null)
    {
        PaymentsGrid.ItemsSource = _financialService.GetPayments(search);
    }

    private Customer? SelectedCustomer() => CustomersGrid.SelectedItem as Customer;

    private void CustomersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelectedCustomerPanel();

    /// <summary>
    /// Returns early if the named detail elements do not exist yet. With no selection it blanks the
    /// figures and grids but leaves the panel layout alone; only BackToCustomerList_Click restores
    /// the list layout.
    /// </summary>
    private void UpdateSelectedCustomerPanel()
    {
        if (SelectedCustomerNameText is null) return;
        var customer = SelectedCustomer();
        if (customer is null)
        {
            SelectedCustomerNameText.Text = "Bir müşteri seçin";
            SelectedCustomerContactText.Text = "Borç, tahsilat, rapor ve mesaj işlemleri burada açılır.";
            SelectedTotalDebtText.Text = SelectedTotalPaidText.Text = SelectedOpenDebtText.Text = SelectedCreditText.Text = "—";
            SelectedCustomerDebtsGrid.ItemsSource = SelectedCustomerPaymentsGrid.ItemsSource = null;
            return;
        }

        // Selecting a customer hides the list and search bar and stretches the detail panel over
        // all three columns, turning the page into a detail-only view.
        CustomerPickerPanel.Visibility = Visibility.Collapsed;
        CustomerSearchPanel.Visibility = Visibility.Collapsed;
        CustomerDetailPanel.SetValue(Grid.ColumnProperty, 0);
        CustomerDetailPanel.SetValue(Grid.ColumnSpanProperty, 3);
        SelectedCustomerNameText.Text = customer.FullName;
        // Joins only the non-blank contact fields. Phone "555 000" with a blank e-mail and address
        // "Center" gives "555 000 • Center".
        SelectedCustomerContactText.Text = string.Join(" • ", new[] { customer.Phone, customer.Email, customer.Address }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // The four figures come from the report service summary, while the two grids come from the
        // financial service lists.
        var summary = _reportService.GetCustomerSummary(customer.Id);
        SelectedTotalDebtText.Text = Tl(summary.TotalDebt);
        SelectedTotalPaidText.Text = Tl(summary.TotalPaid);
        SelectedOpenDebtText.Text = Tl(summary.OpenDebt);
        SelectedCreditText.Text = Tl(summary.CreditBalance);
        SelectedCustomerDebtsGrid.ItemsSource = _financialService.GetCustomerDebts(customer.Id);
        SelectedCustomerPaymentsGrid.ItemsSource = _financialService.GetCustomerPayments(customer.Id);
    }

    /// <summary>
    /// Clearing SelectedItem fires SelectionChanged, which runs the empty branch of
    /// UpdateSelectedCustomerPanel. The column values then restore the layout the XAML declares:
    /// detail panel in column 2, spanning one column.
    /// </summary>
    private void BackToCustomerList_Click(object sender, RoutedEventArgs e)
    {
        CustomersGrid.SelectedItem = null;
        CustomerPickerPanel.Visibility = Visibility.Visible;
        CustomerSearchPanel.Visibility = Visibility.Visible;
        CustomerDetailPanel.SetValue(Grid.ColumnProperty, 2);
        CustomerDetailPanel.SetValue(Grid.ColumnSpanProperty, 1);
        CustomerSearchBox.Focus();
    }

    /// <summary>
    /// Runs three checks in order: refresh the integrity state, block all new records while
    /// integrity is compromised and unlicensed, then apply the customer-count limit. The button's
    /// enabled state can be stale, so the checks are repeated here.
    /// </summary>
    private void AddCustomer_Click(object sender, RoutedEventArgs e)
    {
        CustomerIntegrityService.RefreshState();
        if (LicenseService.IntegrityCompromised && !LicenseService.IsLicensed)
        {
            MessageBox.Show(
                "Veritabanında harici değişiklik veya lisans sınırı ihlali tespit edildi. Geçerli Desktop lisansını etkinleştirmeden yeni kayıt oluşturulamaz.",
                "Güvenlik Kontrolü",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        if (!LicenseService.CanAddCustomer(_customerService.Count()))
        {
            MessageBox.Show(
                "Ücretsiz sürümde 5 müşteri limitine ulaştınız. Sağ üstteki İşletme Sahibi kartından Ayarlar bölümünü açarak Desktop lisansınızı etkinleştirebilirsiniz.",
                "Müşteri Limiti",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // A null customer opens the editor in create mode; its Customer property is read only
        // after the dialog returns true.
        var editor = new Views.CustomerEditWindow(null) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            try
            {
                var id = _customerService.Add(editor.Customer);
                ReloadAll();
                // Looks up the new record with the id that Add returned and assigns it as the grid
                // selection after the full reload.
                CustomersGrid.SelectedItem = _customerService.GetAll().FirstOrDefault(x => x.Id == id);
            }
            catch (Exception ex)
            {
                ShowFriendlyError(ex, "Kayıt Hatası");
            }
        }
    }

    private void EditCustomer_Click(object sender, RoutedEventArgs e) => EditSelectedCustomer();

    /// <summary>
    /// A double-click only refreshes the detail panel, because the first click already changed the
    /// selection.
    /// </summary>
    private void CustomersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => UpdateSelectedCustomerPanel();

    /// <summary>
    /// Each row button carries its bound item in Tag, so the edit targets that row even when the
    /// grid selection is elsewhere.
    /// </summary>
    private void EditCustomerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is Customer customer)
            EditCustomer(customer);
    }

    private void EditSelectedCustomer()
    {
        var selected = SelectedCustomer();
        if (selected is null)
        {
            MessageBox.Show("Düzenlemek için bir müşteri seçin.", "Müşteriler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        EditCustomer(selected);
    }

    /// <summary>
    /// The dialog returns true both for saving and for deleting; DeleteRequested decides which
    /// service call runs, and also picks the error title.
    /// </summary>
    private void EditCustomer(Customer selected)
    {
        var editor = new Views.CustomerEditWindow(selected) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            try
            {
                if (editor.DeleteRequested)
                    _customerService.Delete(selected.Id);
                else
                    _customerService.Update(editor.Customer);
                ReloadAll();
            }
            catch (Exception ex)
            {
                ShowFriendlyError(ex, editor.DeleteRequested ? "Müşteri Silme" : "Güncelleme Hatası");
            }
        }
    }

    /// <summary>
    /// Asks for confirmation; any answer other than Yes leaves the data untouched. The prompt warns
    /// that the customer's debts and payments go with the record.
    /// </summary>
    private void DeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedCustomer();
        if (selected is null)
        {
            MessageBox.Show("Silmek için bir müşteri seçin.", "Müşteriler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"{selected.FullName} silinirse bu müşterinin tüm borç ve tahsilat kayıtları da silinir. Devam edilsin mi?",
            "Müşteri Sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;
        try
        {
            _customerService.Delete(selected.Id);
            ReloadAll();
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, "Silme Hatası");
        }
    }

    private void AddDebt_Click(object sender, RoutedEventArgs e) => OpenDebtDialog();

    private void AddDebtForCustomer_Click(object sender, RoutedEventArgs e)
    {
        var customer = SelectedCustomer();
        if (customer is null) { MessageBox.Show("Önce bir müşteri seçin.", "Borç", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        OpenDebtDialog(customer.Id);
    }

    private void AddInstallmentForCustomer_Click(object sender, RoutedEventArgs e)
    {
        var customer = SelectedCustomer();
        if (customer is null) { MessageBox.Show("Önce bir müşteri seçin.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        OpenInstallmentDialog(customer.Id);
    }

    /// <summary>
    /// Needs at least one customer. A given customerId preselects that customer in the dialog.
    /// </summary>
    private void OpenDebtDialog(long? customerId = null)
    {
        var customers = _customerService.GetAll();
        if (customers.Count == 0)
        {
            MessageBox.Show("Borç eklemek için önce müşteri ekleyin.", "Borç", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var editor = new Views.DebtEditWindow(customers, selectedCustomerId: customerId) { Owner = this };
        var dialogResult = editor.ShowDialog();
        // InstallmentRequested is checked before the dialog result, so asking for an installment
        // sale switches dialogs whatever the debt dialog returned, and no plain debt is saved.
        if (editor.InstallmentRequested)
        {
            OpenInstallmentDialog(customerId);
            return;
        }

        if (dialogResult == true)
        {
            try
            {
                _financialService.AddDebt(
                    editor.CustomerId,
                    editor.Amount,
                    editor.DebtDate,
                    editor.Description,
                    productServiceName: editor.ProductServiceName,
                    dueDate: editor.DueDate,
                    hasInvoice: editor.HasInvoice,
                    invoiceNumber: editor.InvoiceNumber,
                    invoiceDate: editor.InvoiceDate);
                ReloadAll();
            }
            catch (Exception ex)
            {
                ShowFriendlyError(ex, "Borç Kayıt Hatası");
            }
        }
    }

    private void AddInstallmentSale_Click(object sender, RoutedEventArgs e) => OpenInstallmentDialog();

    /// <summary>
    /// After a successful save, ReloadAll refreshes every page, and ShowView then moves to the
    /// installments page, which reloads once more.
    /// </summary>
    private void OpenInstallmentDialog(long? customerId = null)
    {
        var customers = _customerService.GetAll();
        if (customers.Count == 0)
        {
            MessageBox.Show("Taksitli satış eklemek için önce müşteri ekleyin.", "Taksitli Satış", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var editor = new Views.InstallmentSaleWindow(customers, selectedCustomerId: customerId) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            try
            {
                _financialService.AddInstallmentSale(
                    editor.CustomerId,
                    editor.ProductServiceName,
                    editor.TotalAmount,
                    editor.SaleDate,
                    editor.Schedule,
                    editor.IsMonthly,
                    editor.HasInvoice,
                    editor.InvoiceNumber,
                    editor.InvoiceDate,
                    editor.Description);
                ReloadAll();
                ShowView(InstallmentsView, InstallmentsNav);
            }
            catch (Exception ex) { ShowFriendlyError(ex, "Taksitli Satış"); }
        }
    }

    private string CurrentInstallmentFilter() => (InstallmentFilterCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";

    /// <summary>
    /// Returns early if the grid is not built yet. Keeps the selected sale by Id across the reload.
    /// The summary adds OpenAmount over the filtered sales only: two shown sales with 300 and 200
    /// open give "2 satış • ... 500,00 TL" in Turkish number format.
    /// </summary>
    private void ReloadInstallments()
    {
        if (InstallmentsGrid is null) return;
        var selectedId = (InstallmentsGrid.SelectedItem as InstallmentSale)?.Id;
        var sales = _financialService.GetInstallmentSales(InstallmentSearchBox?.Text, CurrentInstallmentFilter());
        InstallmentsGrid.ItemsSource = sales;
        if (selectedId.HasValue)
            InstallmentsGrid.SelectedItem = sales.FirstOrDefault(x => x.Id == selectedId.Value);
        var totalOpen = sales.Sum(x => x.OpenAmount);
        InstallmentSummaryText.Text = $"{sales.Count:N0} satış • Açık taksit bakiyesi: {Tl(totalOpen)}";
        UpdateInstallmentDetail();
    }

    /// <summary>
    /// Both handlers wait for IsLoaded so the combo's initial SelectedIndex and the initial text do
    /// not start a query during construction.
    /// </summary>
    private void InstallmentFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ReloadInstallments(); }
    private void InstallmentSearchBox_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) ReloadInstallments(); }
    private void InstallmentsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateInstallmentDetail();

    /// <summary>
    /// Shows paid, total and remaining installment counts as the sale object reports them. For
    /// example, 3 paid of 10 shows "3/10" with 7 left, and the plan rows are fetched again for the
    /// grid.
    /// </summary>
    private void UpdateInstallmentDetail()
    {
        if (InstallmentDetailTitle is null) return;
        var sale = InstallmentsGrid.SelectedItem as InstallmentSale;
        if (sale is null)
        {
            InstallmentDetailTitle.Text = "Bir taksitli satış seçin";
            InstallmentDetailSubtitle.Text = "Ödeme planı burada görüntülenir.";
            InstallmentDetailTotal.Text = InstallmentDetailPaid.Text = InstallmentDetailOpen.Text = "—";
            InstallmentDetailGrid.ItemsSource = null;
            return;
        }
        InstallmentDetailTitle.Text = $"{sale.CustomerName} • {sale.ProductServiceName}";
        InstallmentDetailSubtitle.Text = $"{sale.PaidInstallmentCount}/{sale.InstallmentCount} taksit ödendi • {sale.RemainingInstallmentCount} taksit kaldı";
        InstallmentDetailTotal.Text = Tl(sale.TotalAmount);
        InstallmentDetailPaid.Text = Tl(sale.PaidAmount);
        InstallmentDetailOpen.Text = Tl(sale.OpenAmount);
        InstallmentDetailGrid.ItemsSource = _financialService.GetInstallmentRows(sale.Id);
    }

    private void InstallmentsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (InstallmentsGrid.SelectedItem is InstallmentSale sale) EditInstallmentSale(sale);
    }

    private void EditInstallmentRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is InstallmentSale sale) EditInstallmentSale(sale);
    }

    /// <summary>
    /// Passes the current plan rows so the editor opens with the existing schedule. As with
    /// customers, the true result covers both update and delete.
    /// </summary>
    private void EditInstallmentSale(InstallmentSale sale)
    {
        var rows = _financialService.GetInstallmentRows(sale.Id);
        var editor = new Views.InstallmentSaleWindow(_customerService.GetAll(), selectedCustomerId: sale.CustomerId, existing: sale, existingRows: rows) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            try
            {
                if (editor.DeleteRequested)
                    _financialService.DeleteInstallmentSale(sale.Id);
                else
                    _financialService.UpdateInstallmentSale(sale.Id, editor.CustomerId, editor.ProductServiceName, editor.TotalAmount, editor.SaleDate, editor.Schedule, editor.IsMonthly, editor.HasInvoice, editor.InvoiceNumber, editor.InvoiceDate, editor.Description);
                ReloadAll();
            }
            catch (Exception ex) { ShowFriendlyError(ex, editor.DeleteRequested ? "Taksitli Satış Silme" : "Taksitli Satış Güncelleme"); }
        }
    }

    /// <summary>
    /// Always takes the lowest-numbered installment that still has a balance. If row 1 is settled,
    /// row 2 has 50 left and row 3 has 100 left, the payment goes to row 2.
    /// </summary>
    private void TakeInstallmentPayment_Click(object sender, RoutedEventArgs e)
    {
        if (InstallmentsGrid.SelectedItem is not InstallmentSale sale)
        {
            MessageBox.Show("Önce bir taksitli satış seçin.", "Taksit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var nextRow = _financialService.GetInstallmentRows(sale.Id)
            .OrderBy(x => x.InstallmentNo)
            .FirstOrDefault(x => x.RemainingAmount > 0m);

        if (nextRow is null)
        {
            MessageBox.Show("Bu satışın açık taksidi bulunmuyor.", "Taksit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new Views.InstallmentPaymentWindow(sale, nextRow) { Owner = this };
        if (window.ShowDialog() != true) return;
        // This compares against the remaining amount read before the dialog opened. An amount over
        // it is refused only after the dialog closes, so the entry must be made again.
        if (window.Amount > nextRow.RemainingAmount)
        {
            MessageBox.Show("Tahsilat tutarı seçilen taksidin açık tutarını aşamaz.", "Taksit", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Sends the chosen row's DebtId, so the payment is booked against that installment's
            // debt.
            _financialService.AddTargetedInstallmentPayment(sale.CustomerId, nextRow.DebtId, window.Amount, window.PaymentDate, window.Note, window.PaymentType);
            ReloadAll();
            MessageBox.Show($"{nextRow.InstallmentNo}/{sale.InstallmentCount}. taksite tahsilat işlendi.", "Taksit", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowFriendlyError(ex, "Taksit Tahsilatı"); }
    }

    private void InstallmentReminderSms_Click(object sender, RoutedEventArgs e) => OpenInstallmentReminder(false);
    private void InstallmentReminderEmail_Click(object sender, RoutedEventArgs e) => OpenInstallmentReminder(true);

    /// <summary>
    /// Picks the next open installment by the same lowest-number rule as
    /// TakeInstallmentPayment_Click.
    /// </summary>
    private void OpenInstallmentReminder(bool email)
    {
        if (InstallmentsGrid.SelectedItem is not InstallmentSale sale)
        {
            MessageBox.Show("Önce bir taksitli satış seçin.", "Taksit Hatırlatma", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var row = _financialService.GetInstallmentRows(sale.Id).OrderBy(x => x.InstallmentNo).FirstOrDefault(x => x.RemainingAmount > 0m);
        if (row is null) { MessageBox.Show("Açık taksit bulunmuyor."); return; }

        // ShowView reloads messaging, and setting the search text and the combo selection fires
        // handlers that rewrite the SMS and e-mail fields with the generic reminder. The
        // installment-specific texts are therefore assigned after those steps so they are the ones
        // left in the boxes.
        ShowView(MessagingView, MessagingNav);
        MessageCustomerSearchBox.Text = "";
        var customers = _customerService.GetAll();
        MessageCustomerCombo.ItemsSource = customers;
        MessageCustomerCombo.SelectedItem = customers.FirstOrDefault(x => x.Id == sale.CustomerId);
        var company = AppSettingsService.Get("company_name", "İşletme");
        // The installment text uses the row's remaining amount with two decimals and its due date
        // as day.month.year.
        var body = $"Merhaba {sale.CustomerName}, {company} firmasına ait {sale.ProductServiceName} için {row.InstallmentNo}/{sale.InstallmentCount}. taksitinizin {row.RemainingAmount:N2} TL açık bakiyesi bulunmaktadır. Vade: {row.DueDate:dd.MM.yyyy}. Ödeme yapmanızı rica ederiz.";
        SmsBodyBox.Text = body;
        EmailCompanyBox.Text = company;
        EmailSubjectBox.Text = $"{company} - {row.InstallmentNo}/{sale.InstallmentCount}. Taksit Hatırlatma";
        EmailBodyBox.Text = body;
        // Both channels get the same text; the flag only decides which box receives focus.
        if (email) EmailBodyBox.Focus(); else SmsBodyBox.Focus();
    }

    /// <summary>
    /// Each export queries again with the grid's current search and filter, so the file holds the
    /// same sales the grid shows.
    /// </summary>
    private void ExportInstallmentsCsv_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.ExportInstallmentsCsv(this, _financialService.GetInstallmentSales(InstallmentSearchBox.Text, CurrentInstallmentFilter())); }
        catch (Exception ex) { ShowFriendlyError(ex, "CSV"); }
    }

    private void ExportInstallmentsPdf_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.ExportInstallmentsPdf(this, _financialService.GetInstallmentSales(InstallmentSearchBox.Text, CurrentInstallmentFilter())); }
        catch (Exception ex) { ShowFriendlyError(ex, "PDF"); }
    }

    private void PrintInstallments_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.PrintInstallments(this, _financialService.GetInstallmentSales(InstallmentSearchBox.Text, CurrentInstallmentFilter())); }
        catch (Exception ex) { ShowFriendlyError(ex, "Yazdırma"); }
    }

    /// <summary>
    /// Exports or prints the plan of the selected sale only, using its freshly read rows.
    /// </summary>
    private void ExportSelectedInstallmentPdf_Click(object sender, RoutedEventArgs e)
    {
        if (InstallmentsGrid.SelectedItem is not InstallmentSale sale)
        {
            MessageBox.Show("Önce bir taksitli satış seçin.", "Taksit Planı", MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        try { ReportExportService.ExportInstallmentPlanPdf(this, sale, _financialService.GetInstallmentRows(sale.Id)); }
        catch (Exception ex) { ShowFriendlyError(ex, "Taksit Planı PDF"); }
    }

    private void PrintSelectedInstallment_Click(object sender, RoutedEventArgs e)
    {
        if (InstallmentsGrid.SelectedItem is not InstallmentSale sale)
        {
            MessageBox.Show("Önce bir taksitli satış seçin.", "Taksit Planı", MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        try { ReportExportService.PrintInstallmentPlan(this, sale, _financialService.GetInstallmentRows(sale.Id)); }
        catch (Exception ex) { ShowFriendlyError(ex, "Taksit Planı Yazdır"); }
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e) => OpenPaymentDialog();

    private void AddPaymentForCustomer_Click(object sender, RoutedEventArgs e)
    {
        var customer = SelectedCustomer();
        if (customer is null) { MessageBox.Show("Önce bir müşteri seçin.", "Tahsilat", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        OpenPaymentDialog(customer.Id);
    }

    /// <summary>
    /// After AddPayment returns the new id, the payment and its allocation lines are read back by
    /// that id for the receipt. If the payment is not found, nothing is printed. A printing
    /// exception reaches the same handler, but the payment has already been stored by then.
    /// </summary>
    private void OpenPaymentDialog(long? customerId = null)
    {
        var customers = _customerService.GetAll();
        if (customers.Count == 0)
        {
            MessageBox.Show("Tahsilat için önce müşteri ekleyin.", "Tahsilat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var editor = new Views.PaymentEditWindow(customers, customerId: customerId) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            try
            {
                var paymentId = _financialService.AddPayment(
                    editor.CustomerId,
                    editor.Amount,
                    editor.PaymentDate,
                    editor.Note,
                    editor.PaymentType);
                ReloadAll();
                if (editor.PrintReceipt)
                {
                    var payment = _financialService.GetPayment(paymentId);
                    if (payment is not null)
                    {
                        var allocations = _financialService.GetPaymentAllocationLines(paymentId);
                        ReportExportService.PrintPaymentReceipt(this, payment, allocations);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowFriendlyError(ex, "Tahsilat Hatası");
            }
        }
    }

    /// <summary>
    /// The confirmation shows the customer name and the amount with two decimals before the debt is
    /// deleted.
    /// </summary>
    private void DeleteDebt_Click(object sender, RoutedEventArgs e)
    {
        var selected = DebtsGrid.SelectedItem as Debt;
        if (selected is null)
        {
            MessageBox.Show("Silmek için bir borç seçin.", "Borç", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show($"{selected.CustomerName} için {selected.Amount:N2} TL borç silinsin mi?", "Borcu Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            _financialService.DeleteDebt(selected.Id);
            ReloadAll();
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, "Silme Hatası");
        }
    }

    private void DeletePayment_Click(object sender, RoutedEventArgs e)
    {
        var selected = PaymentsGrid.SelectedItem as Payment;
        if (selected is null)
        {
            MessageBox.Show("Silmek için bir tahsilat seçin.", "Tahsilat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The prompt tells the user that debt balances will be recalculated after the payment is
        // removed.
        var result = MessageBox.Show($"{selected.CustomerName} için {selected.Amount:N2} TL tahsilat silinsin mi? Borç bakiyeleri yeniden hesaplanacaktır.", "Tahsilatı Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            _financialService.DeletePayment(selected.Id);
            ReloadAll();
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, "Silme Hatası");
        }
    }

    /// <summary>
    /// The customer list refreshes on the button, on Enter, and on every keystroke through
    /// TextChanged.
    /// </summary>
    private void SearchCustomer_Click(object sender, RoutedEventArgs e) => ReloadCustomers(CustomerSearchBox.Text);
    private void ClearSearch_Click(object sender, RoutedEventArgs e) { CustomerSearchBox.Clear(); ReloadCustomers(); }
    private void CustomerSearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) ReloadCustomers(CustomerSearchBox.Text); }

    private void SearchDebt_Click(object sender, RoutedEventArgs e) => ReloadDebts(DebtSearchBox.Text);
    /// <summary>
    /// Setting SelectedIndex back to the first item fires DebtFilterCombo_SelectionChanged, which
    /// reloads with the now empty text before the explicit ReloadDebts call. No SelectionChanged
    /// fires if the index was already 0.
    /// </summary>
    private void ClearDebtSearch_Click(object sender, RoutedEventArgs e) { DebtSearchBox.Clear(); if (DebtFilterCombo is not null) DebtFilterCombo.SelectedIndex = 0; ReloadDebts(); }
    private void DebtSearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) ReloadDebts(DebtSearchBox.Text); }

    private void DebtFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded && DebtSearchBox is not null)
            ReloadDebts(DebtSearchBox.Text);
    }

    private void SearchPayment_Click(object sender, RoutedEventArgs e) => ReloadPayments(PaymentSearchBox.Text);
    private void ClearPaymentSearch_Click(object sender, RoutedEventArgs e) { PaymentSearchBox.Clear(); ReloadPayments(); }
    private void PaymentSearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) ReloadPayments(PaymentSearchBox.Text); }

    /// <summary>
    /// Fallbacks used when the combo is missing or has no usable Tag: "all" for the filter and open
    /// debt descending for the sort.
    /// </summary>
    private string CurrentReportFilter() => (ReportFilterCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
    private string CurrentReportSort() => (ReportSortCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "debt_desc";

    /// <summary>
    /// Applies the service's search and filter first, then a minimum open debt typed in the box.
    /// The number is parsed in the current culture, and text that does not parse or is not above
    /// zero is ignored. The sort is then chosen from the sort combo's Tag.
    /// </summary>
    private List<CustomerBalanceReportRow> GetFilteredReportRows(string? search = null)
    {
        IEnumerable<CustomerBalanceReportRow> rows = _reportService.GetCustomerBalances(search, CurrentReportFilter());
        if (decimal.TryParse(ReportMinDebtBox?.Text?.Trim(), out var minDebt) && minDebt > 0m)
            rows = rows.Where(x => x.OpenDebt >= minDebt);

        rows = CurrentReportSort() switch
        {
            "name" => rows.OrderBy(x => x.FullName, StringComparer.CurrentCultureIgnoreCase),
            "recent" => rows.OrderByDescending(x => new[] { x.LastDebtDate, x.LastPaymentDate }.Where(d => d.HasValue).Select(d => d!.Value).DefaultIfEmpty(DateTime.MinValue).Max()),
            _ => rows.OrderByDescending(x => x.OpenDebt).ThenBy(x => x.FullName)
        };
        // The list is built once, so the grid and the exports each work with a fixed set of rows.
        return rows.ToList();
    }

    private void ReloadReports(string? search = null)
    {
        if (ReportsGrid is null) return;
        var rows = GetFilteredReportRows(search);
        ReportsGrid.ItemsSource = rows;
        ReportCountText.Text = $"Gösterilen: {rows.Count} müşteri";
    }

    private void RefreshReports_Click(object sender, RoutedEventArgs e) => ReloadAll();
    private void SearchReport_Click(object sender, RoutedEventArgs e) => ReloadReports(ReportSearchBox.Text);
    /// <summary>
    /// The text boxes are cleared before the combos reset, so the reloads that the SelectionChanged
    /// events trigger already see empty search text.
    /// </summary>
    private void ClearReportSearch_Click(object sender, RoutedEventArgs e) { ReportSearchBox.Clear(); ReportMinDebtBox.Clear(); ReportFilterCombo.SelectedIndex = 0; ReportSortCombo.SelectedIndex = 0; ReloadReports(); }
    private void ReportSearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) ReloadReports(ReportSearchBox.Text); }
    /// <summary>
    /// Both the filter and the sort combo use this handler.
    /// </summary>
    private void ReportFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded && ReportSearchBox is not null) ReloadReports(ReportSearchBox.Text); }
    private void ReportsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedCustomerReport();
    private void OpenCustomerReport_Click(object sender, RoutedEventArgs e) => OpenSelectedCustomerReport();

    private void CustomerDetailedReport_Click(object sender, RoutedEventArgs e)
    {
        var customer = SelectedCustomer();
        if (customer is null)
        {
            MessageBox.Show("Detaylı rapor için bir müşteri seçin.", "Müşteri Merkezi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The report window is built from the freshly read customer summary, and every page is
        // reloaded once it closes.
        new Views.CustomerReportWindow(_reportService.GetCustomerSummary(customer.Id)) { Owner = this }.ShowDialog();
        ReloadAll();
    }

    private void OpenSelectedCustomerReport()
    {
        if (ReportsGrid.SelectedItem is not CustomerBalanceReportRow row)
        {
            MessageBox.Show("Hesap özetini açmak için bir müşteri seçin.", "Raporlar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Here the report window gets the grid row itself, not a new query.
        new Views.CustomerReportWindow(row) { Owner = this }.ShowDialog();
    }

    private void ExportReportsCsv_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.ExportCustomerBalancesCsv(this, GetFilteredReportRows(ReportSearchBox.Text)); }
        catch (Exception ex) { ShowFriendlyError(ex, "CSV"); }
    }

    private void ExportReportsPdf_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.ExportCustomerBalancesPdf(this, GetFilteredReportRows(ReportSearchBox.Text), "Gelişmiş Müşteri Raporu"); }
        catch (Exception ex) { ShowFriendlyError(ex, "PDF"); }
    }

    private void PrintReports_Click(object sender, RoutedEventArgs e)
    {
        try { ReportExportService.PrintCustomerBalances(this, GetFilteredReportRows(ReportSearchBox.Text), "Gelişmiş Müşteri Raporu"); }
        catch (Exception ex) { ShowFriendlyError(ex, "Yazdırma"); }
    }

    private void ReloadNotifications()
    {
        if (NotificationsGrid is null) return;
        var items = _notificationService.GetNotifications(UnreadOnlyCheck?.IsChecked == true);
        NotificationsGrid.ItemsSource = items;
        var unread = _notificationService.GetUnreadCount();
        NotificationHeadline.Text = unread > 0 ? $"{unread} okunmamış uyarı" : "Yeni uyarı yok";
        NotificationCountText.Text = $"Gösterilen: {items.Count} • Okunmamış: {unread}";
        HeaderNotificationCountText.Text = unread.ToString("N0");
        HeaderNotificationCard.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotificationsNav.Content = "🔔   Bildirimler";
    }

    private void RefreshNotifications_Click(object sender, RoutedEventArgs e) => ReloadNotifications();
    private void UnreadOnlyCheck_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ReloadNotifications(); }

    private void MarkNotificationRead_Click(object sender, RoutedEventArgs e)
    {
        if (NotificationsGrid.SelectedItem is not NotificationItem item)
        {
            MessageBox.Show("Bir bildirim seçin.", "Bildirimler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _notificationService.MarkRead(item.Key);
        ReloadNotifications();
    }

    /// <summary>
    /// Passes the full notification list rather than the unread-only view, so every current
    /// notification is marked read.
    /// </summary>
    private void MarkAllNotificationsRead_Click(object sender, RoutedEventArgs e)
    {
        _notificationService.MarkAllRead(_notificationService.GetNotifications(false));
        ReloadNotifications();
    }

    private void NotificationsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedNotificationCustomer();

    private void OpenNotificationCustomer_Click(object sender, RoutedEventArgs e) => OpenSelectedNotificationCustomer();

    /// <summary>
    /// Marks the notification read before looking up the customer, so it stays read even when the
    /// customer row is not found.
    /// </summary>
    private void OpenSelectedNotificationCustomer()
    {
        if (NotificationsGrid.SelectedItem is not NotificationItem item)
        {
            MessageBox.Show("Hesap özetini açmak için bir bildirim seçin.", "Bildirimler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _notificationService.MarkRead(item.Key);
        // Looks the customer up in the unfiltered balance list by CustomerId; a missing match is
        // reported instead of opening the report window.
        var row = _reportService.GetCustomerBalances().FirstOrDefault(x => x.CustomerId == item.CustomerId);
        if (row is null)
        {
            MessageBox.Show("Müşteri kaydı bulunamadı.", "Bildirimler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new Views.CustomerReportWindow(row) { Owner = this }.ShowDialog();
        ReloadNotifications();
    }

    /// <summary>
    /// Narrows the combo to matching customers and keeps the current choice if it is still among
    /// them. When exactly one customer matches and none is chosen, that one is selected, which
    /// fills the recipient fields through SelectionChanged.
    /// </summary>
    private void MessageCustomerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded || MessageCustomerCombo is null) return;
        var current = (MessageCustomerCombo.SelectedItem as Customer)?.Id;
        var customers = _customerService.GetAll(MessageCustomerSearchBox.Text);
        MessageCustomerCombo.ItemsSource = customers;
        if (current.HasValue)
            MessageCustomerCombo.SelectedItem = customers.FirstOrDefault(x => x.Id == current.Value);
        if (MessageCustomerCombo.SelectedItem is null && customers.Count == 1)
            MessageCustomerCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Reloads the combo with all customers, ignoring the message search box, and restores the
    /// choice by Id. The history grid gets at most 200 log entries from GetLogs.
    /// </summary>
    private void ReloadMessaging()
    {
        if (MessageCustomerCombo is null) return;
        var selectedId = (MessageCustomerCombo.SelectedItem as Customer)?.Id;
        var customers = _customerService.GetAll();
        MessageCustomerCombo.ItemsSource = customers;
        if (selectedId is not null)
            MessageCustomerCombo.SelectedItem = customers.FirstOrDefault(x => x.Id == selectedId.Value);

        var logs = _messagingService.GetLogs(200);
        if (MessageHistoryGrid is not null) MessageHistoryGrid.ItemsSource = logs;
        if (MessageHistoryCountText is not null) MessageHistoryCountText.Text = $"Son {logs.Count} kayıt";
        // This call rewrites the SMS and e-mail texts, so any edits in those boxes are replaced
        // whenever messaging reloads, for example on a page switch or after a send.
        UpdateMessageCustomerFields();
    }

    private void MessageCustomerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateMessageCustomerFields();

    /// <summary>
    /// Returns early until the recipient boxes exist. Without a customer it clears the recipients
    /// and the debt table; otherwise it copies phone and e-mail and builds reminder items from the
    /// debts that still have a balance.
    /// </summary>
    private void UpdateMessageCustomerFields()
    {
        if (SmsRecipientBox is null || EmailRecipientBox is null) return;
        var customer = MessageCustomerCombo.SelectedItem as Customer;
        if (customer is null)
        {
            SmsRecipientBox.Text = EmailRecipientBox.Text = string.Empty;
            EmailDebtsGrid.ItemsSource = null;
            EmailDebtCountText.Text = "0 kayıt";
            if (EmailCompanyBox is not null) EmailCompanyBox.Text = AppSettingsService.Get("company_name", "İşletme");
            return;
        }
        SmsRecipientBox.Text = customer.Phone;
        EmailRecipientBox.Text = customer.Email;
        if (EmailCompanyBox is not null) EmailCompanyBox.Text = AppSettingsService.Get("company_name", "İşletme");
        // The reminder items copy date, product, description, due date, label, amount and paid
        // amount. RemainingAmount is not set in the initializer; its value comes from
        // DebtReminderItem.
        var openDebts = _financialService.GetCustomerDebts(customer.Id)
            .Where(x => x.RemainingAmount > 0m)
            .Select(x => new DebtReminderItem
            {
                DebtDate = x.DebtDate,
                ProductServiceName = x.ProductServiceName,
                Description = x.Description,
                DueDate = x.DueDate,
                InstallmentLabel = x.InstallmentLabel,
                Amount = x.Amount,
                PaidAmount = x.PaidAmount
            })
            .ToList();
        EmailDebtsGrid.ItemsSource = openDebts;
        EmailDebtCountText.Text = $"{openDebts.Count} kayıt • {Tl(openDebts.Sum(x => x.RemainingAmount))}";
        var company = AppSettingsService.Get("company_name", "İşletme");
        var openTotal = openDebts.Sum(x => x.RemainingAmount);
        // The open total chooses between a balance reminder and a no-balance thank-you text. With
        // open debts of 120 and 80 the SMS states 200.00 TL, in the current culture's number
        // format.
        SmsBodyBox.Text = openTotal > 0m ? $"Merhaba {customer.FullName}, {company} firmasına ait {openTotal:N2} TL açık bakiye bulunmaktadır. Ödeme yapmanızı rica ederiz." : $"Merhaba {customer.FullName}, {company} firmasına ait açık bakiye bulunmamaktadır. Teşekkür ederiz.";
        EmailSubjectBox.Text = company + " - Borç Hatırlatma";
        EmailBodyBox.Text = openTotal > 0m ? $"Sayın {customer.FullName}, güncel açık bakiyeniz {openTotal:N2} TL'dir. Açık borçlarınız aşağıdaki tabloda yer almaktadır. Bilginize sunarız." : "Sayın " + customer.FullName + ", hesabınızda güncel açık borç görünmemektedir. Bilginize sunarız.";
    }

    /// <summary>
    /// Shows "0 karakter" when EstimateSmsSegments returns zero or less; otherwise it shows the
    /// length and the estimated number of SMS parts.
    /// </summary>
    private void SmsBodyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SmsLengthText is null) return;
        var length = SmsBodyBox.Text?.Length ?? 0;
        var segments = MessagingService.EstimateSmsSegments(SmsBodyBox.Text);
        SmsLengthText.Text = segments <= 0 ? "0 karakter" : $"{length} karakter • ~{segments} SMS";
    }

    private void SmsDebtReminderTemplate_Click(object sender, RoutedEventArgs e) => FillSmsTemplate(false);
    private void SmsFriendlyTemplate_Click(object sender, RoutedEventArgs e) => FillSmsTemplate(true);

    /// <summary>
    /// Builds the text from the report service's open debt for the customer, not from the debt rows
    /// shown in the e-mail table. Its company fallback is a different word from the one used
    /// elsewhere.
    /// </summary>
    private void FillSmsTemplate(bool friendly)
    {
        var customer = MessageCustomerCombo.SelectedItem as Customer;
        if (customer is null) { MessageBox.Show("Önce müşteri seçin.", "SMS", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var summary = _reportService.GetCustomerSummary(customer.Id);
        var company = AppSettingsService.Get("company_name", "işletmemiz");
        SmsBodyBox.Text = summary.OpenDebt > 0m
            ? $"Merhaba {customer.FullName}, {company} firmasına ait {summary.OpenDebt:N2} TL açık bakiye bulunmaktadır. Ödeme yapmanızı rica ederiz."
            : $"Merhaba {customer.FullName}, {company} firmasına ait açık bakiye bulunmamaktadır. Teşekkür ederiz.";
    }

    /// <summary>
    /// Fills the company, subject and body again from the customer summary; the debt table below is
    /// left as it is.
    /// </summary>
    private void EmailDebtReminderTemplate_Click(object sender, RoutedEventArgs e)
    {
        var customer = MessageCustomerCombo.SelectedItem as Customer;
        if (customer is null) { MessageBox.Show("Önce müşteri seçin.", "E-posta", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var summary = _reportService.GetCustomerSummary(customer.Id);
        var company = AppSettingsService.Get("company_name", "İşletme");
        EmailCompanyBox.Text = company;
        EmailSubjectBox.Text = company + " - Borç Hatırlatma";
        EmailBodyBox.Text = summary.OpenDebt > 0m
            ? $"Sayın {customer.FullName}, güncel açık bakiyeniz {summary.OpenDebt:N2} TL'dir. Açık borçlarınız aşağıdaki tabloda yer almaktadır. Bilginize sunarız."
            : "Sayın " + customer.FullName + ", hesabınızda güncel açık borç görünmemektedir. Bilginize sunarız.";
    }

    /// <summary>
    /// Checks the customer, the connection and the non-empty trimmed fields before sending. The
    /// button stays disabled while the call is awaited, so a second click cannot send twice.
    /// Success and failure are both written to the local message log, the failure with the friendly
    /// error text.
    /// </summary>
    private async void SendSms_Click(object sender, RoutedEventArgs e)
    {
        if (MessageCustomerCombo.SelectedItem is not Customer customer)
        {
            MessageBox.Show("Bir müşteri seçin.", "SMS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!EnsureConnectedForMessaging()) return;
        var recipient = SmsRecipientBox.Text.Trim();
        var body = SmsBodyBox.Text.Trim();
        if (recipient == "" || body == "")
        {
            MessageBox.Show("Telefon ve mesaj alanları boş olamaz.", "SMS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            SendSmsButton.IsEnabled = false;
            SendSmsButton.Content = "Gönderiliyor...";
            // An SMS has no subject, debt table or company name, so those arguments are empty or
            // null.
            var result = await _desktopApi.SendMessageAsync("SMS", recipient, "", body, customer.FullName, null, "");
            _messagingService.AddRemoteResult(customer.Id, "SMS", recipient, "", body, true, "");
            // The returned account carries the updated credits, so the header and messaging credit
            // counters refresh after every successful send.
            UpdateRemoteAccountUi(result.Account);
            MessageBox.Show(result.Message, "SMS", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _messagingService.AddRemoteResult(customer.Id, "SMS", recipient, "", body, false, FriendlyError(ex));
            ShowFriendlyError(ex, "SMS Gönderimi");
        }
        finally
        {
            SendSmsButton.Content = "SMS Gönder";
            SendSmsButton.IsEnabled = true;
            // The reload in finally shows the new log entry in the history grid, and it also
            // regenerates the message texts for the chosen customer.
            ReloadMessaging();
        }
    }

    /// <summary>
    /// Follows the same order as SendSms_Click. The open debts are projected before the send in the
    /// same shape as the e-mail table, so the sent table matches what the user saw.
    /// </summary>
    private async void SendEmail_Click(object sender, RoutedEventArgs e)
    {
        if (MessageCustomerCombo.SelectedItem is not Customer customer)
        {
            MessageBox.Show("Bir müşteri seçin.", "E-posta", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!EnsureConnectedForMessaging()) return;
        var recipient = EmailRecipientBox.Text.Trim();
        var subject = EmailSubjectBox.Text.Trim();
        var body = EmailBodyBox.Text.Trim();
        if (recipient == "" || subject == "" || body == "")
        {
            MessageBox.Show("E-posta, konu ve açıklama alanları boş olamaz.", "E-posta", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var debts = _financialService.GetCustomerDebts(customer.Id).Where(x => x.RemainingAmount > 0m)
            .Select(x => new DebtReminderItem
            {
                DebtDate = x.DebtDate,
                ProductServiceName = x.ProductServiceName,
                Description = x.Description,
                DueDate = x.DueDate,
                InstallmentLabel = x.InstallmentLabel,
                Amount = x.Amount,
                PaidAmount = x.PaidAmount
            })
            .ToList();
        try
        {
            SendEmailButton.IsEnabled = false;
            SendEmailButton.Content = "Gönderiliyor...";
            // The company argument is read from the stored settings, not from the EmailCompanyBox
            // text.
            var result = await _desktopApi.SendMessageAsync("E-posta", recipient, subject, body, customer.FullName, debts, 
    AppSettingsService.Get("company_name", "İşletme"));
            _messagingService.AddRemoteResult(customer.Id, "E-posta", recipient, subject, body, true, "");
            UpdateRemoteAccountUi(result.Account);
            MessageBox.Show(result.Message, "E-posta", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _messagingService.AddRemoteResult(customer.Id, "E-posta", recipient, subject, body, false, FriendlyError(ex));
            ShowFriendlyError(ex, "E-posta Gönderimi");
        }
        finally
        {
            SendEmailButton.Content = "E-Posta Gönder";
            SendEmailButton.IsEnabled = true;
            ReloadMessaging();
        }
    }

    /// <summary>
    /// Only checks the in-memory session. When it is not connected it explains the login step and
    /// moves focus to the login box.
    /// </summary>
    private bool EnsureConnectedForMessaging()
    {
        if (_desktopApi.IsConnected) return true;
        MessageBox.Show("SMS ve e-posta göndermek için sol menünün altındaki PelneVel hesabı bölümünden giriş yapın.", "Hesap Bağlantısı Gerekli", MessageBoxButton.OK, MessageBoxImage.Information);
        RemoteLoginBox.Focus();
        return false;
    }

    private void RefreshMessaging_Click(object sender, RoutedEventArgs e) => ReloadMessaging();

    private void MessageSelectedCustomer_Click(object sender, RoutedEventArgs e)
    {
        var customer = SelectedCustomer();
        if (customer is null)
        {
            MessageBox.Show("Mesaj göndermek için bir müşteri seçin.", "Müşteri Merkezi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ShowView(MessagingView, MessagingNav);
        MessageCustomerCombo.SelectedItem = _customerService.GetAll().FirstOrDefault(x => x.Id == customer.Id);
    }

    /// <summary>
    /// Disables the login button for the whole attempt. The remember-me choice is saved or cleared
    /// only after a successful login, and the password box is emptied right away.
    /// </summary>
    private async void RemoteLogin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RemoteLoginButton.IsEnabled = false;
            var loginName = RemoteLoginBox.Text.Trim();
            var loginPassword = RemotePasswordBox.Password;
            var account = await _desktopApi.LoginAsync(loginName, loginPassword);
            if (RememberMeCheck.IsChecked == true)
                AppSettingsService.SaveRememberedLogin(loginName, loginPassword);
            else
                AppSettingsService.ClearRememberedLogin();
            RemotePasswordBox.Clear();
            UpdateRemoteAccountUi(account);
            // An account that owns a desktop license not yet active on this computer is activated
            // automatically. An activation failure is shown as a warning but keeps the login, and
            // the return skips the generic success message in both outcomes.
            if (account.HasDesktopLicense && !account.IsLicensed)
            {
                try
                {
                    account = await _desktopApi.ActivateLicenseAsync();
                    UpdateRemoteAccountUi(account);
                    MessageBox.Show(
                        "Hesabınıza bağlanıldı ve Desktop lisansınız bu bilgisayarda otomatik etkinleştirildi.",
                        "PelneVel Hesabı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception activationError)
                {
                    MessageBox.Show(
                        "Hesabınıza giriş yapıldı ancak Desktop lisansı etkinleştirilemedi.\n\n" + FriendlyError(activationError),
                        "Desktop Lisansı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return;
            }
            MessageBox.Show(
                "PelneVel.example hesabına başarıyla bağlanıldı.",
                "PelneVel Hesabı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, "Hesap Bağlantısı");
        }
        finally
        {
            // The finally block runs on success and on failure, so the button always comes back
            // and the sidebar reflects the final connection state.
            RemoteLoginButton.IsEnabled = true;
            UpdateConnectionUi();
        }
    }

    private async void RemoteRefresh_Click(object sender, RoutedEventArgs e)
    {
        try { UpdateRemoteAccountUi(await _desktopApi.RefreshAsync()); }
        catch (Exception ex) { ShowFriendlyError(ex, "Hesap Bilgileri"); }
    }

    /// <summary>
    /// Activation needs an existing session; errors, including not being connected, are shown
    /// through ShowFriendlyError.
    /// </summary>
    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var account = await _desktopApi.ActivateLicenseAsync();
            UpdateRemoteAccountUi(account);
            MessageBox.Show("Desktop lisansınız bu bilgisayarda etkinleştirildi.", "Desktop Lisansı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, "Desktop Lisansı");
        }
    }

    /// <summary>
    /// Needs both a session and a local license. The local activation is cleared only after the
    /// server call succeeds, so a failed request leaves this computer licensed.
    /// </summary>
    private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
    {
        if (!_desktopApi.IsConnected)
        {
            MessageBox.Show("Lisansı kaldırmak için önce hesabınıza bağlanın.", "Desktop Lisansı", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!LicenseService.IsLicensed)
        {
            MessageBox.Show("Bu bilgisayarda kaldırılacak aktif lisans bulunmuyor.", "Desktop Lisansı", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            "Desktop lisansı bu bilgisayardan kaldırılsın mı? Lisansınız iptal edilmez; başka bilgisayarda yeniden etkinleştirilebilir.",
            "Lisansı Kaldır",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            DeactivateLicenseButton.IsEnabled = false;
            var account = await _desktopApi.DeactivateLicenseAsync();
            LicenseService.ClearLocalActivation();
            UpdateRemoteAccountUi(account);
            MessageBox.Show("Lisans bu bilgisayardan kaldırıldı.", "Desktop Lisansı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, "Desktop Lisansı");
        }
        finally
        {
            DeactivateLicenseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Both links open in the system's default browser through OpenWeb.
    /// </summary>
    private void BuyLicense_Click(object sender, RoutedEventArgs e)
        => OpenWeb("https://pelnevel.example/public/?page=orders", "Siparişler sayfası");

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        => OpenWeb("https://pelnevel.example/public/?page=forgot_password", "Şifre sıfırlama sayfası");

    /// <summary>
    /// Ends the session and forgets the stored login. The license line then falls back to the local
    /// license state, showing the last four characters when this computer is licensed.
    /// </summary>
    private async void RemoteLogout_Click(object sender, RoutedEventArgs e)
    {
        await _desktopApi.LogoutAsync();
        AppSettingsService.ClearRememberedLogin();
        RemoteAccountText.Text = "Henüz bağlı değil";
        RemoteLicenseText.Text = LicenseService.IsLicensed ? "Bu bilgisayar lisanslı • ••••" + LicenseService.LicenseLast4 : "Ücretsiz sürüm";
        RemoteSmsCreditText.Text = RemoteEmailCreditText.Text = "—";
        UpdateConnectionUi();
        UpdateLocalLicenseUi();
    }

    /// <summary>
    /// ApplyRemoteAccount runs first so that the ReloadCustomers call at the end reads the license
    /// state from this account. Deactivation is allowed only when the license is active here and
    /// self transfer is enabled on the account.
    /// </summary>
    private void UpdateRemoteAccountUi(RemoteAccount account)
    {
        LicenseService.ApplyRemoteAccount(account);
        RemoteAccountText.Text = "Hesap Bağlı • " + account.Email;
        HeaderSmsCreditText.Text = account.SmsCredit.ToString("N0");
        HeaderEmailCreditText.Text = account.EmailCredit.ToString("N0");
        RemoteSmsCreditText.Text = account.SmsCredit.ToString("N0");
        RemoteEmailCreditText.Text = account.EmailCredit.ToString("N0");
        DeactivateLicenseButton.IsEnabled = account.IsLicensed && account.SelfTransferEnabled;
        DeactivateLicenseButton.ToolTip = account.SelfTransferEnabled
            ? "Bu bilgisayardaki lisans bağlantısını kaldır"
            : "Self servis lisans taşıma yönetici tarafından kapalı";
        // The license line checks cases in order: active on this computer, owned but waiting for
        // activation, owned but active elsewhere (with the device name when one is given), then
        // premium or free account without a desktop license.
        RemoteLicenseText.Text = account.IsLicensed ? "Desktop aktif • bu bilgisayar • ••••" + account.LicenseLast4 :
                                  (account.HasDesktopLicense && account.LicenseNeedsActivation) ? "Desktop lisansı hazır • etkinleştirme bekliyor • ••••" + account.LicenseLast4 :
                                  account.HasDesktopLicense ? (string.IsNullOrWhiteSpace(account.LicenseDeviceName) ? "Desktop lisansı başka cihazda aktif • ••••" + account.LicenseLast4 : "Desktop lisansı " + account.LicenseDeviceName + " bilgisayarında aktif • ••••" + account.LicenseLast4) :
                                  account.IsPremium ? "Premium hesap • Desktop lisansı yok" : "Ücretsiz hesap • Desktop lisansı yok";
        UpdateConnectionUi();
        ReloadCustomers(CustomerSearchBox?.Text);
    }

    /// <summary>
    /// Switches between the login panel and the connected panel and colours the status dot green or
    /// red. Credits fall back to a dash when disconnected.
    /// </summary>
    private void UpdateConnectionUi()
    {
        var connected = _desktopApi.IsConnected;
        AccountLoginPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        SidebarConnectedPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        SidebarConnectionDot.Fill = connected ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(220, 38, 38));
        SidebarConnectionText.Text = connected ? "Online" : "Offline";
        SidebarConnectionText.Foreground = connected ? new SolidColorBrush(Color.FromRgb(21, 128, 61)) : new SolidColorBrush(Color.FromRgb(185, 28, 28));
        // The sidebar name is taken from RemoteAccountText by removing the exact prefix that
        // UpdateRemoteAccountUi writes, so the two strings must stay identical.
        SidebarAccountText.Text = connected ? RemoteAccountText.Text.Replace("Hesap Bağlı • ", "") : "Hesap bağlı değil";
        SidebarLogoutButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        if (!connected) { HeaderSmsCreditText.Text = "—"; HeaderEmailCreditText.Text = "—"; }
    }

    /// <summary>
    /// Settings has no nav button; passing null leaves every sidebar button un-highlighted.
    /// </summary>
    private void HeaderOwnerSettings_Click(object sender, MouseButtonEventArgs e) => ShowView(SettingsView, null);

    /// <summary>
    /// Reads the day count from the selected item's Tag and uses 7 when the Tag is missing or not
    /// an integer.
    /// </summary>
    private int CurrentHomePeriodDays()
    {
        if (HomePeriodCombo?.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var days)) return days;
        return 7;
    }

    /// <summary>
    /// Sums the period rows for the totals. Net is payments minus debts, so 800 collected against
    /// 1000 of new debt shows -200.00 TL. The recent grid takes the latest 12 activities with no
    /// search and the "all" filter.
    /// </summary>
    private void ReloadHomeDashboard()
    {
        if (HomeDebtPaymentChart is not null)
        {
            var rows = _reportService.GetHomePeriodSummary(CurrentHomePeriodDays());
            HomeDebtPaymentChart.SetItems(rows);
            var debt = rows.Sum(x => x.DebtAmount);
            var payment = rows.Sum(x => x.PaymentAmount);
            HomePeriodDebtTotal.Text = Tl(debt);
            HomePeriodPaymentTotal.Text = Tl(payment);
            HomePeriodNetTotal.Text = Tl(payment - debt);
        }
        if (HomeRecentGrid is not null) HomeRecentGrid.ItemsSource = _reportService.GetRecentActivity(null, "all", 12);
    }

    private void HomePeriodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ReloadHomeDashboard(); }
    private void HomeAllTransactions_Click(object sender, RoutedEventArgs e) => ShowView(ReportsView, ReportsNav);
    private void HeaderNotifications_Click(object sender, MouseButtonEventArgs e) => ShowView(NotificationsView, NotificationsNav);

    private void RemotePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (RemotePasswordPlaceholder is not null)
            RemotePasswordPlaceholder.Visibility = string.IsNullOrEmpty(RemotePasswordBox.Password) ? Visibility.Visible : Visibility.Collapsed;
        if (RemoteLoginPlaceholder is not null)
            RemoteLoginPlaceholder.Visibility = string.IsNullOrWhiteSpace(RemoteLoginBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }


    /// <summary>
    /// Checks cases in priority order: licensed, then integrity warning, then plain free tier. The
    /// licensed text adds the last four characters only when they are present.
    /// </summary>
    private void UpdateLocalLicenseUi()
    {
        if (SettingsLicenseText is null) return;
        if (LicenseService.IsLicensed)
            SettingsLicenseText.Text = string.IsNullOrWhiteSpace(LicenseService.LicenseLast4)
                ? "Desktop lisansınız bu bilgisayarda aktif. Sınırsız müşteri kullanabilirsiniz."
                : "Desktop lisansınız bu bilgisayarda aktif • Süresiz • ••••" + LicenseService.LicenseLast4;
        else if (LicenseService.IntegrityCompromised)
            SettingsLicenseText.Text = "Ücretsiz sürüm • veri bütünlüğü kontrolü gerekiyor. Geçerli Desktop lisansı etkinleştirildiğinde kayıt işlemleri yeniden açılır.";
        else
            SettingsLicenseText.Text = "Ücretsiz sürüm • 5 müşteriye kadar. Satın aldığınız lisansı internet bağlantısıyla bu bilgisayarda etkinleştirebilirsiniz.";
    }

    /// <summary>
    /// The default name carries the current date and time to the minute, so repeated backups do not
    /// overwrite each other by default. The chosen path is passed unchanged to CreateBackup.
    /// </summary>
    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "PelneVel Veri Yedeği",
            Filter = "PelneVel Yedeği (*.ytbackup)|*.ytbackup|SQLite Veritabanı (*.db)|*.db",
            FileName = $"PelneVel_Yedek_{DateTime.Now:yyyyMMdd_HHmm}.ytbackup"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _backupService.CreateBackup(dialog.FileName);
            MessageBox.Show("Veri yedeği başarıyla oluşturuldu.", "Yedekleme", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowFriendlyError(ex, "Yedekleme"); }
    }

    /// <summary>
    /// Asks for confirmation after a file is picked. After a successful restore, every page reloads
    /// so the grids show the restored data.
    /// </summary>
    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "PelneVel Yedeği Seç",
            Filter = "PelneVel Yedeği (*.ytbackup;*.db)|*.ytbackup;*.db|Tüm Dosyalar (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        var confirm = MessageBox.Show("Seçilen yedek mevcut yerel verilerin yerine geri yüklenecek. İşlemden önce mevcut veritabanının otomatik güvenlik kopyası alınır. Devam edilsin mi?", "Yedekten Geri Yükle", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            _backupService.RestoreBackup(dialog.FileName);
            ReloadAll();
            MessageBox.Show("Yedek başarıyla geri yüklendi.", "Yedekten Geri Yükle", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowFriendlyError(ex, "Yedekten Geri Yükleme"); }
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the folder path to the shell, which opens it in the file manager.
        try { Process.Start(new ProcessStartInfo(AppPaths.DataDirectory) { UseShellExecute = true }); }
        catch (Exception ex) { ShowFriendlyError(ex, "Veri Klasörü"); }
    }

    /// <summary>
    /// Opens the address through the shell's default handler. A failure is shown as a warning with
    /// the given label, not thrown.
    /// </summary>
    private void OpenWeb(string url, string label)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(label + " açılamadı.\n\n" + FriendlyError(ex), label, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// The startup update check is awaited first, and its update window is modal, so the automatic
    /// login waits until it closes. The stored login is used only when no session exists yet. Item1
    /// and Item2 are passed as name and password, activation failures are ignored, and a login
    /// failure only refreshes the connection display.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
        var remembered = AppSettingsService.LoadRememberedLogin();
        if (remembered is null || _desktopApi.IsConnected) return;
        try
        {
            var account = await _desktopApi.LoginAsync(remembered.Value.Item1, remembered.Value.Item2);
            UpdateRemoteAccountUi(account);
            if (account.HasDesktopLicense && !account.IsLicensed)
            {
                try { UpdateRemoteAccountUi(await _desktopApi.ActivateLicenseAsync()); }
                catch { }
            }
        }
        catch { UpdateConnectionUi(); }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var info = await _desktopApi.GetUpdateInfoAsync();
            var current = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.12.0";
            if (string.IsNullOrWhiteSpace(info.Version) || !UpdateService.IsNewer(info.Version, current))
            {
                MessageBox.Show("PelneVel Desktop güncel.\n\nKurulu sürüm: v" + current, "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new Views.UpdateWindow(info, current) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Güncelleme sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.\n\n" + FriendlyError(ex), "Güncelleme", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Unlike the manual check, this one also needs a download address, and it shows nothing when
    /// there is no newer version or an error occurs.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var info = await _desktopApi.GetUpdateInfoAsync();
            var current = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.12.0";
            if (string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.DownloadUrl) || !UpdateService.IsNewer(info.Version, current)) return;
            new Views.UpdateWindow(info, current) { Owner = this }.ShowDialog();
        }
        catch
        {
            // Startup update check is best-effort and never blocks app use.
        }
    }

    /// <summary>
    /// Every key has a default, so a fresh install shows empty fields, disabled reminders and 30
    /// days. The password checkbox only reflects whether a password is stored; the password itself
    /// is never loaded into the box.
    /// </summary>
    private void LoadLocalSettings()
    {
        OwnerNameBox.Text = AppSettingsService.Get("owner_name", "");
        CompanyNameBox.Text = AppSettingsService.Get("company_name", "");
        LoadBusinessLogoPreview();
        OwnerEmailBox.Text = AppSettingsService.Get("owner_email", "");
        OwnerAddressBox.Text = AppSettingsService.Get("owner_address", "");
        HeaderOwnerText.Text = string.IsNullOrWhiteSpace(OwnerNameBox.Text) ? "Tanımlanmadı" : OwnerNameBox.Text;
        HeaderOwnerInitials.Text = GetInitials(HeaderOwnerText.Text);
        AppPasswordEnabledCheck.IsChecked = AppSettingsService.HasAppPassword;
        DueReminderEnabledCheck.IsChecked = AppSettingsService.GetBool("due_reminder_enabled", false);
        DueReminderSmsCheck.IsChecked = AppSettingsService.GetBool("due_reminder_sms", false);
        DueReminderEmailCheck.IsChecked = AppSettingsService.GetBool("due_reminder_email", false);
        AfterPaymentReminderEnabledCheck.IsChecked = AppSettingsService.GetBool("after_payment_enabled", false);
        AfterPaymentDaysBox.Text = AppSettingsService.GetInt("after_payment_days", 30).ToString();
        AfterPaymentSmsCheck.IsChecked = AppSettingsService.GetBool("after_payment_sms", false);
        AfterPaymentEmailCheck.IsChecked = AppSettingsService.GetBool("after_payment_email", false);
    }

    /// <summary>
    /// The extension is checked again after the dialog because the dialog filter does not stop a
    /// typed name with another extension. The file is copied under a fixed name in the branding
    /// folder, overwriting an earlier logo with the same extension, and the stored path points at
    /// that copy. A file that can't be copied is reported and leaves the setting as it was.
    /// </summary>
    private void ChooseBusinessLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Şirket Logosu Seç",
            Filter = "PNG / JPG Logo|*.png;*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog(this) != true) return;

        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        if (extension is not ".png" and not ".jpg" and not ".jpeg")
        {
            MessageBox.Show("PNG veya JPG logo seçin.");
            return;
        }

        var brandingDirectory = Path.Combine(AppPaths.DataDirectory, "branding");
        Directory.CreateDirectory(brandingDirectory);
        var targetPath = Path.Combine(brandingDirectory, "company_logo" + extension);
        try
        {
            // The stored logo picked again is already in place, and a file can't be copied onto itself.
            if (!string.Equals(Path.GetFullPath(dialog.FileName), targetPath, StringComparison.OrdinalIgnoreCase)) File.Copy(dialog.FileName, targetPath, true);
        }
        catch (Exception ex) { ShowFriendlyError(ex, "Şirket Logosu"); return; }
        AppSettingsService.Set("company_logo_path", targetPath);
        LoadBusinessLogoPreview();
    }

    /// <summary>
    /// The setting is cleared before the file is deleted, and a failed delete is ignored, so the
    /// preview is empty either way.
    /// </summary>
    private void RemoveBusinessLogo_Click(object sender, RoutedEventArgs e)
    {
        var path = AppSettingsService.Get("company_logo_path", "");
        AppSettingsService.Set("company_logo_path", "");
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        LoadBusinessLogoPreview();
    }

    /// <summary>
    /// The preview is cleared first, so a missing or unreadable file leaves it empty.
    /// BitmapCacheOption.OnLoad reads the whole image during EndInit, so the file is not held open
    /// and can later be replaced or deleted.
    /// </summary>
    private void LoadBusinessLogoPreview()
    {
        if (BusinessLogoPreview is null) return;
        var path = AppSettingsService.Get("company_logo_path", "");
        BusinessLogoPreview.Source = null;
        if (!File.Exists(path)) return;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            BusinessLogoPreview.Source = image;
        }
        catch { }
    }

    /// <summary>
    /// Values are trimmed before they are stored, and the header name and initials are updated
    /// right away.
    /// </summary>
    private void SaveBusinessSettings_Click(object sender, RoutedEventArgs e)
    {
        AppSettingsService.Set("owner_name", OwnerNameBox.Text.Trim());
        AppSettingsService.Set("company_name", CompanyNameBox.Text.Trim());
        AppSettingsService.Set("owner_email", OwnerEmailBox.Text.Trim());
        AppSettingsService.Set("owner_address", OwnerAddressBox.Text.Trim());
        HeaderOwnerText.Text = string.IsNullOrWhiteSpace(OwnerNameBox.Text) ? "Tanımlanmadı" : OwnerNameBox.Text.Trim();
        HeaderOwnerInitials.Text = GetInitials(HeaderOwnerText.Text);
        MessageBox.Show("İşletme bilgileri kaydedildi.", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// With the password option on and the box empty, saving is refused only when no password is
    /// stored yet; otherwise the stored one is kept. A typed password is stored only while the
    /// option is on, and turning the option off passes an empty string to SetAppPassword.
    /// </summary>
    private void SaveAutomationSettings_Click(object sender, RoutedEventArgs e)
    {
        if (AppPasswordEnabledCheck.IsChecked == true && string.IsNullOrWhiteSpace(AppPasswordBox.Password) && !AppSettingsService.HasAppPassword)
        {
            MessageBox.Show("Program şifresi girin.", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (AppPasswordEnabledCheck.IsChecked == true && !string.IsNullOrWhiteSpace(AppPasswordBox.Password))
            AppSettingsService.SetAppPassword(AppPasswordBox.Password);
        if (AppPasswordEnabledCheck.IsChecked != true)
            AppSettingsService.SetAppPassword("");
        AppSettingsService.SetBool("due_reminder_enabled", DueReminderEnabledCheck.IsChecked == true);
        AppSettingsService.SetBool("due_reminder_sms", DueReminderSmsCheck.IsChecked == true);
        AppSettingsService.SetBool("due_reminder_email", DueReminderEmailCheck.IsChecked == true);
        AppSettingsService.SetBool("after_payment_enabled", AfterPaymentReminderEnabledCheck.IsChecked == true);
        // The day count is clamped to at least 1, and unparsable text becomes 30: "0" is stored as
        // "1", "abc" as "30".
        AppSettingsService.Set("after_payment_days", int.TryParse(AfterPaymentDaysBox.Text, out var days) ? Math.Max(1, days).ToString() : "30");
        AppSettingsService.SetBool("after_payment_sms", AfterPaymentSmsCheck.IsChecked == true);
        AppSettingsService.SetBool("after_payment_email", AfterPaymentEmailCheck.IsChecked == true);
        AppSettingsService.SetBool("after_payment_email", AfterPaymentEmailCheck.IsChecked == true);
        AppPasswordBox.Clear();
        MessageBox.Show("Güvenlik ve hatırlatma ayarları kaydedildi. Otomatik gönderimler için PelneVel hesabının bağlı ve internetin açık olması gerekir.", "Ayarlar", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EmailBackup_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Yedek dosyasını e-posta eki olarak güvenli göndermek için sunucu tarafındaki ek dosya desteği bir sonraki web güncellemesinde etkinleştirilecek. Yedek Al özelliği şu anda tam olarak çalışmaya devam ediyor.", "Yedeği E-posta ile Gönder", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// This handler also serves SelectedCustomerDebtsGrid, so it reads the grid from sender rather
    /// than from a named field.
    /// </summary>
    private void DebtsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grid && grid.SelectedItem is Debt debt) OpenDebtEditor(debt);
    }

    private void EditDebtRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is Debt debt) OpenDebtEditor(debt);
    }

    /// <summary>
    /// A debt that belongs to an installment sale opens the sale editor instead. If that sale is
    /// not found, the plain debt editor opens.
    /// </summary>
    private void OpenDebtEditor(Debt debt)
    {
        if (debt.InstallmentSaleId is not null)
        {
            var sale = _financialService.GetInstallmentSale(debt.InstallmentSaleId.Value);
            if (sale is not null) { EditInstallmentSale(sale); return; }
        }
        var editor = new Views.DebtEditWindow(_customerService.GetAll(), selectedCustomerId: debt.CustomerId, existing: debt) { Owner = this };
        if (editor.ShowDialog() != true) return;

        try
        {
            if (editor.DeleteRequested)
                _financialService.DeleteDebt(debt.Id);
            else
                _financialService.UpdateDebt(debt.Id, editor.CustomerId, editor.Amount, editor.DebtDate, editor.Description, editor.ProductServiceName, editor.DueDate, editor.HasInvoice, editor.InvoiceNumber, editor.InvoiceDate);
            ReloadAll();
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, editor.DeleteRequested ? "Borç Silme" : "Borç Düzenleme");
        }
    }

    /// <summary>
    /// Used by both payment grids, so the grid is taken from sender.
    /// </summary>
    private void PaymentsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grid && grid.SelectedItem is Payment payment)
            OpenPaymentEditor(payment);
    }

    private void EditPaymentRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is Payment payment)
            OpenPaymentEditor(payment);
    }

    /// <summary>
    /// As with debts, the true dialog result covers both update and delete, and DeleteRequested
    /// decides which one runs.
    /// </summary>
    private void OpenPaymentEditor(Payment payment)
    {
        var editor = new Views.PaymentEditWindow(_customerService.GetAll(), customerId: payment.CustomerId, payment: payment) { Owner = this };
        if (editor.ShowDialog() != true) return;

        try
        {
            if (editor.DeleteRequested)
                _financialService.DeletePayment(payment.Id);
            else
                _financialService.UpdatePayment(payment.Id, editor.CustomerId, editor.Amount, editor.PaymentDate, editor.Note, editor.PaymentType);
            ReloadAll();
        }
        catch (Exception ex)
        {
            ShowFriendlyError(ex, editor.DeleteRequested ? "Tahsilat Silme" : "Tahsilat Düzenleme");
        }
    }


    /// <summary>
    /// Uses the first letters of the first two space-separated words in upper case: "ayşe nur kaya"
    /// gives "AN" and "Ali" gives "A". An empty name or the "not defined" placeholder gets a fixed
    /// two-letter fallback.
    /// </summary>
    private static string GetInitials(string value)
    {
        var parts = (value ?? "").Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || value == "Tanımlanmadı") return "YT";
        return string.Concat(parts.Take(2).Select(x => char.ToUpperInvariant(x[0])));
    }

    /// <summary>
    /// Joins the message with the inner exception's message and checks network words (Turkish and
    /// English) before timeout words. A text that contains both "host" and "timed out" therefore
    /// gets the connection message. Anything else shows the raw message, or a generic text when it
    /// is blank.
    /// </summary>
    private static string FriendlyError(Exception ex)
    {
        var raw = ex.Message ?? string.Empty;
        var detail = raw + " " + ex.InnerException?.Message;
        if (ex is HttpRequestException || detail.Contains("ana bilgisayar", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("host", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("name resolution", StringComparison.OrdinalIgnoreCase) ||
            detail.Contains("network", StringComparison.OrdinalIgnoreCase))
            return "İnternet bağlantısı kurulamadı. Hesap, lisans ve mesaj işlemleri için internet bağlantınızı kontrol edin.";
        if (detail.Contains("timed out", StringComparison.OrdinalIgnoreCase) || detail.Contains("zaman aş", StringComparison.OrdinalIgnoreCase))
            return "Sunucuya bağlantı zaman aşımına uğradı. İnternet bağlantınızı kontrol edip tekrar deneyin.";
        return string.IsNullOrWhiteSpace(raw) ? "Beklenmeyen bir hata oluştu." : raw;
    }

    private static void ShowFriendlyError(Exception ex, string title)
    {
        MessageBox.Show(FriendlyError(ex), title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// N2 uses the current culture: 1234.5 prints as "1.234,50 TL" under a Turkish culture and
    /// "1,234.50 TL" under US English.
    /// </summary>
    private static string Tl(decimal value) => $"{value:N2} TL";
}
