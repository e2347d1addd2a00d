using System.Windows;
using System.Windows.Media;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Screens;

/// <summary>Blocking preflight checks with visible progress. Reruns automatically, retryable.</summary>
internal partial class CheckScreen : IScreen
{
    private readonly MainWindow _window;
    private PreflightResult? _result;
    private ClientError? _blocking;
    private bool _checking = true;

    public CheckScreen(MainWindow window)
    {
        InitializeComponent();
        _window = window;
        Loaded += async (_, _) => await RunChecksAsync();
    }

    public void ApplyTexts(Texts texts)
    {
        TitleText.Text = _checking ? texts.CheckingTitle : texts.StepTitle(1);
        CloseButton.Content = texts.Close;
        RetryButton.Content = texts.TryAgain;
        ContinueButton.Content = texts.Continue;

        var recovered = _window.Services.InterruptedRunRecovered;
        RecoveryCard.Visibility = recovered is null ? Visibility.Collapsed : Visibility.Visible;
        RecoveryText.Text = recovered == true ? texts.InterruptedRunRestored : texts.InterruptedRunNotRestored;
        RecoveryText.Foreground = Brush(recovered == true ? "TextMain" : "Warn");

        if (_result is null) return; // still checking (or retrying): fresh rows come later

        CheckList.ItemsSource = _result.Items.Select(item => new CheckRow(
            item.Passed ? "✓" : item.Blocking ? "✗" : "!",
            Brush(item.Passed ? "Ok" : item.Blocking ? "Bad" : "Warn"),
            texts.CheckName(item.Check))).ToList();

        var unsigned = _result.Items.Any(i => i.Check == PreflightCheck.ApplicationSignature && !i.Passed && !i.Blocking);
        WarningCard.Visibility = unsigned ? Visibility.Visible : Visibility.Collapsed;
        WarningText.Text = texts.UnsignedWarning;

        ResultCard.Visibility = Visibility.Visible;
        if (_blocking is null)
        {
            ResultText.Text = texts.CheckingDone;
            ResultText.Foreground = Brush("Ok");
            ErrorText.Visibility = Visibility.Collapsed;
            ErrorCodeText.Visibility = Visibility.Collapsed;
        }
        else
        {
            var code = ErrorCodes.Display((ClientError)_blocking);
            ResultText.Text = texts.CheckingBlocked;
            ResultText.Foreground = Brush("Bad");
            ErrorText.Text = texts.Message((ClientError)_blocking);
            ErrorText.Visibility = Visibility.Visible;
            ErrorCodeText.Text = texts.ErrorCodeLabel(code) + " " + texts.TellTechnician;
            ErrorCodeText.Visibility = Visibility.Visible;
        }
    }

    private async Task RunChecksAsync()
    {
        _checking = true;
        _result = null;
        _blocking = null;
        ContinueButton.IsEnabled = false;
        RetryButton.Visibility = Visibility.Collapsed;
        ResultCard.Visibility = Visibility.Collapsed;
        ApplyTexts(_window.Texts);

        try
        {
            SystemFacts facts = await Task.Run(_window.Services.Inspector.Inspect);
            _result = Preflight.Evaluate(facts);
            _blocking = _result.FirstBlockingError;
        }
        catch (Exception)
        {
            _result = new PreflightResult(Array.Empty<PreflightItem>());
            _blocking = ClientError.SystemCheckFailed;
        }
        _blocking ??= _window.Services.TrustedKeyError;

        _checking = false;
        if (_blocking is null) _window.Services.Log.Write(JoinStep.PreflightPassed, null, null);
        else _window.Services.Log.Write(JoinStep.PreflightBlocked, null, ErrorCodes.Display((ClientError)_blocking));
        ContinueButton.IsEnabled = _blocking is null;
        RetryButton.Visibility = _blocking is null ? Visibility.Collapsed : Visibility.Visible;
        ApplyTexts(_window.Texts);
        if (_blocking is null) ContinueButton.Focus();
    }

    // Resource keys, resolved in the merged theme palette by FindResource.
    private Brush Brush(string key) => (Brush)FindResource(key);

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await RunChecksAsync();

    private void OnCloseClick(object sender, RoutedEventArgs e) => _window.Close();

    private void OnContinueClick(object sender, RoutedEventArgs e) => _window.ShowPackage();
}

internal sealed record CheckRow(string Mark, Brush MarkBrush, string Name);
