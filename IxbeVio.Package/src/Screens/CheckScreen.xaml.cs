/*
 * Runs the workstation checks off the UI thread when the control loads, turns the outcome into a
 * marked list and a verdict, and enables Continue only when nothing blocks. The fields _checking,
 * _result and _blocking hold the whole state, and ApplyTexts rebuilds every text from them, so it
 * can run again at any time. RunChecksAsync resets that state, paints once to show the checking
 * title, runs the checks, then paints again with the result. Retry repeats the same path, and
 * Continue hands over to the package page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxbeVio.Package.Logic;
using Brush = System.Windows.Media.Brush;

namespace IxbeVio.Package.Screens;

/// <summary>
/// The automatic checks that run before the package page.
/// </summary>
/// <remarks>Blocking preflight checks with visible progress. Reruns automatically, retryable.</remarks>
internal partial class CheckScreen : UserControl, IScreen
{
    private readonly MainWindow _window;
    /// <summary>
    /// Starts true so that a text pass before the first run shows the checking title rather than
    /// the step title.
    /// </summary>
    private bool _checking = true;
    private PreflightResult? _result;
    /// <summary>
    /// The first blocking error of the last run, or null when the run may go on; it decides the
    /// verdict card, the Retry button and whether Continue is enabled.
    /// </summary>
    private ClientError? _blocking;

    public CheckScreen(MainWindow window)
    {
        _window = window;
        InitializeComponent();
        Loaded += async (_, _) => await RunChecksAsync();
    }

    public void ApplyTexts(Texts texts)
    {
        TitleText.Text = _checking ? texts.CheckingTitle : texts.StepTitle(1);
        CloseButton.Content = texts.Close;
        RetryButton.Content = texts.TryAgain;
        ContinueButton.Content = texts.Continue;

        // An interrupted earlier run is reported here.
        var recovered = _window.Services.InterruptedRunRecovered;
        // There are three states: null hides the card, true shows the restored text in the main
        // colour, and false shows the not-restored text in the warning colour.
        RecoveryCard.Visibility = recovered is null ? Visibility.Collapsed : Visibility.Visible;
        RecoveryText.Text = recovered == true ? texts.InterruptedRunRestored : texts.InterruptedRunNotRestored;
        RecoveryText.Foreground = Brush(recovered == true ? "TextMain" : "Warn");

        // Before any result exists only the fixed texts above are refreshed.
        // still checking (or retrying): fresh rows come later
        if (_result is null)
            return;

        // A passed check gets a tick in Ok, a blocking failure gets a cross in Bad, and any other
        // failure gets "!" in Warn.
        CheckList.ItemsSource = _result.Items.Select(item => new CheckRow(
            item.Passed ? "✓" : item.Blocking ? "✗" : "!",
            Brush(item.Passed ? "Ok" : item.Blocking ? "Bad" : "Warn"),
            texts.CheckName(item.Check))).ToList();

        // Only a signature check that failed without blocking raises the warning card; a blocking
        // failure of it gets no card here.
        var warning = _result.Items.Any(i =>
            i.Check == PreflightCheck.ApplicationSignature && !i.Passed && !i.Blocking);
        WarningCard.Visibility = warning ? Visibility.Visible : Visibility.Collapsed;
        WarningText.Text = texts.UnsignedWarning;

        ResultCard.Visibility = Visibility.Visible;
        if (_blocking is null)
        {
            ResultText.Text = texts.CheckingDone;
            ResultText.Foreground = Brush("Ok");
            ErrorText.Visibility = Visibility.Collapsed;
            ErrorCodeText.Visibility = Visibility.Collapsed;
            return;
        }

        var code = ErrorCodes.Display(_blocking.Value);
        ResultText.Text = texts.CheckingBlocked;
        ResultText.Foreground = Brush("Bad");
        ErrorText.Text = texts.Message(_blocking.Value);
        ErrorText.Visibility = Visibility.Visible;
        ErrorCodeText.Text = $"{texts.ErrorCodeLabel(code)} {texts.TellTechnician}";
        ErrorCodeText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Wrapped in the Loaded event and the Retry click, both of which await it on the UI thread.
    /// </summary>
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
            // Inspect runs on the thread pool so the window stays responsive; the await resumes on
            // the UI thread, so the fields and controls below are touched there.
            var facts = await Task.Run(_window.Services.Inspector.Inspect);
            _result = Preflight.Evaluate(facts);
            _blocking = _result.FirstBlockingError;
        }
        catch (Exception)
        {
            // Any failure of the inspection leaves an empty list and blocks with
            // SystemCheckFailed, which also brings up the Retry button.
            _result = new PreflightResult([]);
            _blocking = ClientError.SystemCheckFailed;
        }

        // A problem with the trusted key blocks the run as well.
        _blocking ??= _window.Services.TrustedKeyError;

        // Cleared before the second paint so the title switches to the step title.
        _checking = false;
        if (_blocking is null)
            _window.Services.Log.Write(JoinStep.PreflightPassed);
        else
            _window.Services.Log.Write(JoinStep.PreflightFailed, errorCode: ErrorCodes.Display(_blocking.Value));

        ContinueButton.IsEnabled = _blocking is null;
        RetryButton.Visibility = _blocking is null ? Visibility.Collapsed : Visibility.Visible;
        ApplyTexts(_window.Texts);
        if (_blocking is null)
            ContinueButton.Focus();
    }

    // Resource keys, resolved in the merged theme palette by FindResource.
    private Brush Brush(string key) => (Brush)FindResource(key);

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await RunChecksAsync();

    private void OnCloseClick(object sender, RoutedEventArgs e) => _window.Close();

    private void OnContinueClick(object sender, RoutedEventArgs e) => _window.ShowPackage();
}

/// <summary>One line of the check list on the check screen.</summary>
internal sealed record CheckRow(string Mark, Brush MarkBrush, string Name);
