/*
 * Dialog for creating or editing a customer. It edits a field-by-field copy of the passed
 * customer, so the caller's object stays untouched until the caller reads Customer after a true
 * DialogResult. DeleteRequested tells the caller to delete rather than save; the window itself
 * never writes to storage.
 */
using System.Windows;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Views;

public partial class CustomerEditWindow : Window
{
    public Customer Customer { get; private set; }
    public bool DeleteRequested { get; private set; }

    public CustomerEditWindow(Customer customer = null)
    {
        InitializeComponent();
        Customer = customer == null ? new Customer() : new Customer
        {
            Id = customer.Id,
            FullName = customer.FullName,
            CompanyName = customer.CompanyName,
            Phone = customer.Phone,
            Email = customer.Email,
            Address = customer.Address,
            Note = customer.Note,
            CreatedAt = customer.CreatedAt,
            UpdatedAt = customer.UpdatedAt
        };

        // Only an existing customer gets the edit title and a visible Delete button; a new one
        // keeps the XAML defaults.
        if (customer != null)
        {
            TitleText.Text = "Müşteriyi Düzenle";
            DeleteButton.Visibility = Visibility.Visible;
        }

        FullNameBox.Text = Customer.FullName;
        CompanyNameBox.Text = Customer.CompanyName;
        PhoneBox.Text = Customer.Phone;
        EmailBox.Text = Customer.Email;
        AddressBox.Text = Customer.Address;
        NoteBox.Text = Customer.Note;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var fullName = FullNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(fullName))
        {
            MessageBox.Show("Ad soyad alanı zorunludur.", "Eksik Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            FullNameBox.Focus();
            return;
        }

        // Fields are written back only after the name check passes, so a rejected save leaves
        // Customer as it was loaded.
        Customer.FullName = fullName;
        Customer.CompanyName = CompanyNameBox.Text.Trim();
        Customer.Phone = PhoneBox.Text.Trim();
        Customer.Email = EmailBox.Text.Trim();
        Customer.Address = AddressBox.Text.Trim();
        Customer.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // A new customer keeps its default Id, so there is nothing to delete.
        if (Customer.Id <= 0)
            return;

        if (MessageBox.Show(
                Customer.FullName + " tamamen silinsin mi? Bu müşterinin tüm borç ve tahsilat kayıtları da silinir.",
                "Müşteriyi Sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        DeleteRequested = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
