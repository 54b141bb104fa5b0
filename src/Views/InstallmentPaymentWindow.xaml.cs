/*
 * Shows one installment's customer, number and open balance, prefilled with the remaining amount
 * and today's date, and returns the entered amount, date, payment type and note through properties
 * when Save_Click closes it with DialogResult true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelneVel.Desktop.Models;

namespace PelneVel.Desktop.Views;

public partial class InstallmentPaymentWindow : Window
{
    public decimal Amount { get; private set; }
    public DateTime PaymentDate { get; private set; }
    public string PaymentType { get; private set; } = "Nakit";
    public string Note { get; private set; } = "";

    public InstallmentPaymentWindow(InstallmentSale sale, InstallmentScheduleRow row)
    {
        InitializeComponent();
        InstallmentText.Text = $"{sale.CustomerName} • {row.InstallmentNo}/{sale.InstallmentCount}. Taksit";
        DueText.Text = $"Vade: {row.DueDate:dd.MM.yyyy} • Açık: {row.RemainingAmount:N2} TL";
        AmountBox.Text = row.RemainingAmount.ToString("N2");
        PaymentDatePicker.SelectedDate = DateTime.Today;
        NoteBox.Text = $"{sale.ProductServiceName} - {row.InstallmentNo}/{sale.InstallmentCount}. taksit tahsilatı";
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // Only the current culture is tried, which matches the N2 prefill; zero or negative
        // amounts are refused, but amounts above the open balance are not.
        if (!decimal.TryParse(AmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount <= 0)
        {
            MessageBox.Show("Geçerli bir tutar girin.");
            return;
        }

        Amount = amount;
        PaymentDate = PaymentDatePicker.SelectedDate ?? DateTime.Today;
        // The stored payment type is the selected item's display text, falling back to Nakit when
        // nothing is selected.
        PaymentType = (PaymentTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Nakit";
        Note = NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
