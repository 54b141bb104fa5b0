/*
 * Password prompt shown as a dialog: a correct password closes it with a true result, and a wrong
 * one shows an error and leaves the text selected for retyping.
 */
using System.Windows;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Views;

public partial class AppUnlockWindow : Window
{
    public AppUnlockWindow()
    {
        InitializeComponent();
        // Focus is set on Loaded, once the window is on screen, so the user can type at once.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void Login_Click(object s, RoutedEventArgs e)
    {
        if (AppSettingsService.VerifyAppPassword(PasswordBox.Password))
        {
            DialogResult = true;
            return;
        }

        ErrorText.Text = "Şifre hatalı.";
        PasswordBox.SelectAll();
        PasswordBox.Focus();
    }

    private void PasswordBox_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            Login_Click(s, e);
    }
}
