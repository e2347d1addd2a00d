/*
 * Runs the final step. Once loaded, it marks the window busy and applies the package on a worker
 * thread, mapping each reported stage onto the progress bar, then stores the result and redraws.
 * ApplyTexts draws both phases from _stage and _result, so the same method serves progress
 * updates, the finished view and language switches. The payload and sign-in are disposed whatever
 * happens, and the buttons then let the person restart, close, or go back to loading a package.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using IxbeVio.Package.Logic;
using IxbeVio.Package.Platform;

namespace IxbeVio.Package.Screens;

/// <summary>
/// Step four: the package is applied, the result is shown with one error code, and the restart is
/// asked for — the machine never restarts on its own.
/// </summary>
internal partial class ApplyScreen : System.Windows.Controls.UserControl, IScreen
{
    private readonly MainWindow _window;
    private readonly InspectedPackage _package;
    private readonly IxbeVio.Core.IxbeVioPayload _payload;
    private readonly DomainSignIn _account;
    private ApplyStage _stage;
    private ApplyResult? _result;

    public ApplyScreen(MainWindow window, InspectedPackage package,
        IxbeVio.Core.IxbeVioPayload payload, DomainSignIn account)
    {
        InitializeComponent();
        _window = window;
        _package = package;
        _payload = payload;
        _account = account;
        // The run starts when the control is shown, not in the constructor; ConfigureAwait(true)
        // keeps the continuation on the UI thread, where the controls may be touched.
        Loaded += async (_, _) => await RunAsync().ConfigureAwait(true);
    }

    public void ApplyTexts(Texts texts)
    {
        // Until a result exists, the title and the current stage text are shown; afterwards the
        // stage line is cleared and the title becomes the step-four title.
        TitleText.Text = _result == null ? texts.ApplyTitle : texts.StepTitle(4);
        StageText.Text = _result == null ? texts.Stage(_stage) : string.Empty;
        LaterButton.Content = texts.RestartLater;
        RestartButton.Content = texts.RestartNow;
        CloseButton.Content = texts.Close;
        TryAgainButton.Content = texts.TryAgain;

        if (_result == null) return;

        ResultCard.Visibility = Visibility.Visible;
        Buttons.Visibility = Visibility.Visible;
        if (_result.Succeeded)
        {
            ResultText.Text = texts.ApplySucceeded;
            ResultText.Foreground = Brush("Ok");
            // A success may still carry a warning, shown with its code.
            DetailText.Text = _result.Error.HasValue ? texts.Message(_result.Error.Value) : string.Empty;
            DetailText.Foreground = Brush("Warn");
            DetailText.Visibility = _result.Error.HasValue ? Visibility.Visible : Visibility.Collapsed;
            DnsText.Visibility = Visibility.Collapsed;
            CodeText.Text = _result.Error.HasValue ? texts.ErrorCodeLabel(ErrorCodes.Display(_result.Error.Value)) : string.Empty;
            CodeText.Visibility = _result.Error.HasValue ? Visibility.Visible : Visibility.Collapsed;
            RestartText.Text = texts.RestartQuestion;
            RestartText.Visibility = Visibility.Visible;
            LaterButton.Visibility = Visibility.Visible;
            RestartButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Collapsed;
            TryAgainButton.Visibility = Visibility.Collapsed;
            return;
        }

        // A failure without a code is shown as Unexpected, so a code is always printed.
        var error = _result.Error ?? ClientError.Unexpected;
        ResultText.Text = texts.ApplyFailed;
        ResultText.Foreground = Brush("Bad");
        DetailText.Text = texts.Message(error);
        DetailText.Foreground = Brush("TextMain");
        DetailText.Visibility = Visibility.Visible;
        // Only failures report whether DNS was put back, and a DNS that was not restored is
        // coloured as a warning.
        DnsText.Text = _result.DnsRestored ? texts.DnsWasRestored : texts.DnsNotRestored;
        DnsText.Foreground = Brush(_result.DnsRestored ? "TextMain" : "Warn");
        DnsText.Visibility = Visibility.Visible;
        CodeText.Text = $"{texts.ErrorCodeLabel(ErrorCodes.Display(error))} {texts.TellTechnician}";
        CodeText.Visibility = Visibility.Visible;
        RestartText.Visibility = Visibility.Collapsed;
        LaterButton.Visibility = Visibility.Collapsed;
        RestartButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Visible;
        TryAgainButton.Visibility = Visibility.Visible;
    }

    private async Task RunAsync()
    {
        _window.IsBusy = true;
        // Progress<T> is created on the UI thread, so each report is posted back there and can
        // update the bar and texts directly.
        var progress = new Progress<ApplyStage>(stage =>
        {
            _stage = stage;
            // Stages map to 0–5 on a bar whose maximum is 6; for example, VerifyingAccount fills
            // half of it. An unknown stage leaves the bar where it was, and the full 6 is only set
            // after success.
            Progress.Value = stage switch
            {
                ApplyStage.SavingDns => 0,
                ApplyStage.SettingDns => 1,
                ApplyStage.FindingDomainController => 2,
                ApplyStage.VerifyingAccount => 3,
                ApplyStage.ApplyingPackage => 4,
                ApplyStage.Finishing => 5,
                _ => Progress.Value,
            };
            ApplyTexts(_window.Texts);
        });

        ApplyResult result;
        try
        {
            // The workflow, package id, account and texts are read here on the UI thread before
            // the work moves to the worker thread.
            var workflow = _window.Services.Workflow;
            var packageId = _package.Info.PackageId;
            var account = _account;
            var texts = _window.Texts;
            result = await Task.Run(() => workflow.Apply(
                _payload,
                packageId,
                progress,
                account,
                // Runs on the worker thread inside the workflow: the dialog opens on the
                // UI thread and waits there.
                () => Dispatcher.Invoke(() =>
                {
                    var dialog = new NewPasswordDialog(texts) { Owner = _window };
                    // ShowDialog returns true only when the person confirms; any other way of
                    // closing the dialog passes null to the workflow.
                    return new SecureStringPrompt(dialog.ShowDialog() == true
                        ? dialog.NewPassword
                        : null);
                })));
        }
        catch (Exception)
        {
            // Any exception from the workflow becomes a failed result with the Unexpected code, so
            // the screen still ends with a result and its buttons.
            result = new ApplyResult(false, ClientError.Unexpected, false);
        }
        finally
        {
            // The package and the passwords are never left behind.
            _payload.Dispose();
            _account.Dispose();
            // Clearing IsBusy here lets the window close again, even after an exception.
            _window.IsBusy = false;
        }

        _result = result;
        // On failure the bar stays at the stage where the run stopped.
        Progress.Value = result.Succeeded ? Progress.Maximum : Progress.Value;
        ApplyTexts(_window.Texts);
        // Keyboard focus goes to the button that fits the result.
        (result.Succeeded ? RestartButton : CloseButton).Focus();
    }

    /// <summary>
    /// Asks the machine to restart; the machine never restarts on its own — this button is the
    /// person's answer to the question asked at the success step.
    /// </summary>
    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        // The request is logged before the attempt, so it is recorded even if the restart call
        // fails.
        _window.Services.Log.Write(JoinStep.RestartRequested, _package.Info.PackageId);
        try
        {
            // Only InvalidOperationException and Win32Exception are swallowed; any other exception
            // reaches the handler set up in App.
            Restarter.RestartSoon();
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // We could not ask the machine to restart. The person may do it by hand, and the
            // window closes either way; the applied package stays applied.
        }
        _window.Close();
    }

    private void OnLaterClick(object sender, RoutedEventArgs e) => _window.Close();

    /// <summary>
    /// The payload was disposed after the run, so trying again starts from loading a package at
    /// step two.
    /// </summary>
    private void OnTryAgainClick(object sender, RoutedEventArgs e) => _window.ShowPackage();

    private System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)FindResource(key);
}
