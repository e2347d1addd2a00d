/*
 * Step two: choose the .ixbevio file, then type the code read out by phone. Choose file runs
 * PackageOpener.Inspect on the chosen path, and an accepted package shows its expiry. Open package
 * runs Unlock off the UI thread, because PBKDF2 is slow, and hands the payload to the confirm
 * step. A package that needs no code skips the code box. The fields _package, _fileName,
 * _opening and the last refusal hold the whole state, and ApplyTexts redraws every text from them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using IxbeVio.Core;
using IxbeVio.Package.Logic;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;

namespace IxbeVio.Package.Screens;

/// <summary>
/// The package and its unlock code; nothing changes on the workstation here.
/// </summary>
internal partial class PackageScreen : UserControl, IScreen
{
    private readonly MainWindow _window;
    private InspectedPackage? _package;
    private string? _fileName;
    private bool _opening;
    /// <summary>The last refusal: at most one of the two is set.</summary>
    private ClientError? _clientError;
    private IxbeVioError? _packageError;
    /// <summary>Shown under a wrong code, and instead of it while the attempts are locked.</summary>
    private int? _attemptsLeft;
    private TimeSpan? _lockedFor;

    public PackageScreen(MainWindow window)
    {
        _window = window;
        InitializeComponent();
        Loaded += (_, _) => ChooseButton.Focus();
    }

    public void ApplyTexts(Texts texts)
    {
        TitleText.Text = texts.PackageTitle;
        IntroText.Text = texts.PackageIntro;
        ChooseButton.Content = texts.ChooseFile;
        FileText.Text = _fileName ?? texts.NoFileYet;
        CodeLabelText.Text = texts.CodeLabel;
        CodeHintText.Text = texts.CodeHint;
        CodeHintText.Foreground = Brush("TextSoft");
        OpeningText.Text = texts.Opening;
        OpeningText.Visibility = _opening ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Content = texts.Back;
        OpenButton.Content = texts.OpenPackage;

        VerifiedText.Visibility = _package is null ? Visibility.Collapsed : Visibility.Visible;
        VerifiedText.Text = _package is null ? string.Empty : texts.PackageVerified(_package.Info.ExpiresAt);
        VerifiedText.Foreground = Brush("Ok");
        CodePanel.Visibility = _package?.Info.RequiresCode == true ? Visibility.Visible : Visibility.Collapsed;

        var code = _clientError is { } client ? ErrorCodes.Display(client)
            : _packageError is { } package ? ErrorCodes.Display(package)
            : null;
        ErrorCard.Visibility = code is null ? Visibility.Collapsed : Visibility.Visible;
        ErrorText.Text = _clientError is { } clientError ? texts.Message(clientError)
            : _packageError is { } packageError ? texts.Message(packageError)
            : string.Empty;
        ErrorText.Foreground = Brush("Bad");
        AttemptsText.Text = _lockedFor is { } remaining ? texts.LockedFor(remaining)
            : _attemptsLeft is { } left ? texts.AttemptsLeft(left)
            : string.Empty;
        AttemptsText.Foreground = Brush("Warn");
        AttemptsText.Visibility = AttemptsText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ErrorCodeText.Text = code is null ? string.Empty : $"{texts.ErrorCodeLabel(code)} {texts.TellTechnician}";

        UpdateButtons();
    }

    private void OnChooseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = _window.Texts.FileDialogFilter, CheckFileExists = true };
        if (dialog.ShowDialog(_window) != true)
            return;

        ClearRefusal();
        _package = null;
        _fileName = Path.GetFileName(dialog.FileName);
        try
        {
            // Without a trusted key the check screen has already blocked; this only keeps the
            // refusal on screen should the step be reached all the same.
            var opener = _window.Services.Opener ?? throw new ClientErrorException(ClientError.TrustedKeyMissing);
            _package = opener.Inspect(dialog.FileName);
        }
        catch (ClientErrorException error)
        {
            _clientError = error.Error;
        }
        catch (IxbeVioPackageException error)
        {
            _packageError = error.Error;
        }

        CodeBox.Clear();
        ApplyTexts(_window.Texts);
        if (_package?.Info.RequiresCode == true)
            CodeBox.Focus();
        else if (_package is not null)
            OpenButton.Focus();
    }

    private async void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (_package is not { } package || _window.Services.Opener is not { } opener)
            return;

        // A package without a code is opened with none; the reader ignores the text for it.
        var code = package.Info.RequiresCode ? CodeBox.Text : string.Empty;
        ClearRefusal();
        _opening = true;
        ApplyTexts(_window.Texts);

        IxbeVioPayload? payload = null;
        try
        {
            payload = await Task.Run(() => opener.Unlock(package, code));
        }
        catch (ClientErrorException error)
        {
            _clientError = error.Error;
        }
        catch (IxbeVioPackageException error)
        {
            _packageError = error.Error;
        }
        finally
        {
            _opening = false;
        }

        if (payload is not null)
        {
            _window.ShowConfirm(package, payload);
            return;
        }

        ReadAttempts();
        ApplyTexts(_window.Texts);
        CodeBox.SelectAll();
        CodeBox.Focus();
    }

    /// <summary>After a refusal: the time left while locked, else the attempts left after a wrong code.</summary>
    private void ReadAttempts()
    {
        try
        {
            _lockedFor = _window.Services.Limiter.IsLocked(out var remaining) ? remaining : null;
            _attemptsLeft = _lockedFor is null && _packageError == IxbeVioError.WrongCode
                ? _window.Services.Limiter.RemainingAttempts
                : null;
        }
        catch (ClientErrorException error)
        {
            _packageError = null;
            _clientError = error.Error;
        }
    }

    private void ClearRefusal()
    {
        _clientError = null;
        _packageError = null;
        _attemptsLeft = null;
        _lockedFor = null;
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        ChooseButton.IsEnabled = !_opening;
        BackButton.IsEnabled = !_opening;
        CodeBox.IsEnabled = !_opening;
        OpenButton.IsEnabled = !_opening && _package is not null
            && (!_package.Info.RequiresCode || !string.IsNullOrWhiteSpace(CodeBox.Text));
    }

    private Brush Brush(string key) => (Brush)FindResource(key);

    private void OnBackClick(object sender, RoutedEventArgs e) => _window.ShowCheck();
}
