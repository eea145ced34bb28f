using System.Net;
using System.Net.Http;
using System.Windows;
using TrackerAgent.Cloud;

namespace TrackerAgent.Views;

/// <summary>Signs in to the company's cloud account.</summary>
public partial class LoginWindow : Wpf.Ui.Controls.FluentWindow
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => EmailBox.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordInput.Password;
        if (email == "" || password == "")
        {
            ShowError("Enter your email and password.");
            return;
        }

        SignInButton.IsEnabled = false;
        try
        {
            await CloudSession.SignInAsync(email, password);
            DialogResult = true;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            ShowError("Wrong email or password.");
        }
        catch (Exception ex)
        {
            ShowError($"The cloud at {App.Settings.CloudUrl} can't be reached: {ex.Message}");
        }
        SignInButton.IsEnabled = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the sign-in; true once signed in, false when the window was closed.</summary>
    public static bool Ask() => new LoginWindow().ShowDialog() == true;
}
