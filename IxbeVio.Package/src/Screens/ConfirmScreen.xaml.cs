/*
 * Shows the computer name, domain and DNS servers from the payload and collects the domain account
 * and password. Continue is enabled only when AccountName.Normalize accepts the account and the
 * password is not empty. Back logs the cancellation, clears the password, disposes the payload and
 * returns to the package page. Continue wraps the account and password in a DomainSignIn and
 * passes it, the package and the payload on to the apply step. Either way the payload leaves this
 * screen wiped or in the apply step's hands.
 */
using System.Windows;
using System.Windows.Controls;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Screens;

/// <summary>
/// The confirmation before the join; nothing changes on the workstation
/// until it is given.
/// The one mandatory confirmation before any system change.
/// </summary>
/// <remarks>
/// The confirmation is also where the domain account and its password are
/// entered. The password box is cleared as soon as the screen is left.
/// </remarks>
internal partial class ConfirmScreen : UserControl, IScreen
{
    private readonly MainWindow _window;
    private readonly InspectedPackage _package;
    private readonly IxbeVio.Core.IxbeVioPayload _payload;

    public ConfirmScreen(MainWindow window, InspectedPackage package, IxbeVio.Core.IxbeVioPayload payload)
    {
        _window = window;
        _package = package;
        _payload = payload;
        InitializeComponent();

        Loaded += (_, _) => AccountBox.Focus();
    }

    public void ApplyTexts(Texts texts)
    {
        TitleText.Text = texts.ConfirmTitle;
        SentenceText.Text = texts.ConfirmSentence(_payload.ComputerName, _payload.Domain);
        DnsText.Text = texts.ConfirmDnsServers(_payload.DnsServers.Select(s => s.ToString()));
        DetailsText.Text = texts.ConfirmDetails;

        AccountTitleText.Text = texts.AccountTitle;
        AccountLabelText.Text = texts.AccountLabel;
        PasswordLabelText.Text = texts.PasswordLabel;
        AccountNoteText.Text = texts.AccountNote;
        // Only the text is set here; UpdateContinue decides whether it is shown.
        AccountErrorText.Text = texts.AccountInvalidName;
        UpdateContinue();

        BackButton.Content = texts.Back;
        ContinueButton.Content = texts.Continue;
    }

    /// <summary>
    /// Both the account's TextChanged and the password's PasswordChanged come here.
    /// </summary>
    private void OnAccountChanged(object sender, RoutedEventArgs e) => UpdateContinue();

    private void UpdateContinue()
    {
        var typed = !string.IsNullOrWhiteSpace(AccountBox.Text);
        var valid = AccountName.Normalize(AccountBox.Text) is not null;
        // The error appears only for typed text that is rejected; an empty or all-blank box shows
        // none. For example, "  " gives typed false, so there is no error and Continue stays off.
        AccountErrorText.Visibility = typed && !valid ? Visibility.Visible : Visibility.Collapsed;
        ContinueButton.IsEnabled = valid && PasswordBox.SecurePassword.Length > 0;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        PasswordBox.Clear();
        _window.Services.Log.Write(JoinStep.UserCancelled, _package.Info.PackageId);
        // Whatever already came out of the package is wiped again.
        _payload.Dispose();
        _window.ShowPackage();
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        _window.Services.Log.Write(JoinStep.UserConfirmed, _package.Info.PackageId);

        // The click checks again and, if the check fails, refreshes the error and button and stays
        // on this screen.
        if (AccountName.Normalize(AccountBox.Text) is null || PasswordBox.SecurePassword.Length == 0)
        {
            UpdateContinue();
            return;
        }

        var signIn = new DomainSignIn(AccountBox.Text, PasswordBox.SecurePassword);
        // Cleared only after SecurePassword has been read into the sign-in, which receives its own
        // copy from that property.
        PasswordBox.Clear();
        _window.ShowApply(_package, _payload, signIn);
    }
}
