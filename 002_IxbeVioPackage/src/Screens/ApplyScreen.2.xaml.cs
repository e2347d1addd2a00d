using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using IxbeVio.Core;
using IxbeVio.Package.Logic;
using IxbeVio.Package.Platform;

namespace IxbeVio.Package.Screens;

/// <summary>
/// Шаг применения.
/// </summary>
[SupportedOSPlatform("windows")]
internal partial class ApplyScreen : UserControl, IScreen, IComponentConnector
{
    private readonly MainWindow _window;
    private readonly InspectedPackage _package;
    private readonly IxbeVioPayload _payload;

    private ApplyStage _stage;
    private ApplyResult? _result;

    public ApplyScreen(MainWindow window, InspectedPackage package, IxbeVioPayload payload)
    {
        InitializeComponent();
        _window = window;
        _package = package;
        _payload = payload;
        Loaded += async (_, _) => await RunAsync();
    }

    public void ApplyTexts(Texts texts)
    {
        TitleText.Text = _result is null ? texts.ApplyTitle : texts.StepTitle(4);
        StageText.Text = _result is null ? texts.Stage(_stage) : string.Empty;

        LaterButton.Content = texts.RestartLater;
        RestartButton.Content = texts.RestartNow;
        CloseButton.Content = texts.Close;

        if (_result is null)
            return;

        ResultCard.Visibility = Visibility.Visible;
        Buttons.Visibility = Visibility.Visible;

        if (_result.Succeeded)
        {
            ResultText.Text = texts.ApplySucceeded;
            ResultText.Foreground = Brush("Ok");
            DetailText.Text = _result.Error is { } done ? texts.Message(done) : string.Empty;
            DetailText.Foreground = Brush("Warn");
            DetailText.Visibility = _result.Error is null ? Visibility.Collapsed : Visibility.Visible;
            DnsText.Visibility = Visibility.Collapsed;
            CodeText.Text = _result.Error is { } warn
                ? texts.ErrorCodeLabel(ErrorCodes.Display(warn))
                : string.Empty;
            CodeText.Visibility = _result.Error is null ? Visibility.Collapsed : Visibility.Visible;
            RestartText.Text = texts.RestartQuestion;
            RestartText.Visibility = Visibility.Visible;
            LaterButton.Visibility = Visibility.Visible;
            RestartButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            var error = _result.Error ?? ClientError.Unexpected;
            ResultText.Text = texts.ApplyFailed;
            ResultText.Foreground = Brush("Bad");
            DetailText.Text = texts.Message(error);
            DetailText.Foreground = Brush("TextMain");
            DetailText.Visibility = Visibility.Visible;
            DnsText.Text = _result.DnsRestored ? texts.DnsWasRestored : texts.DnsNotRestored;
            DnsText.Foreground = Brush(_result.DnsRestored ? "TextMain" : "Warn");
            DnsText.Visibility = Visibility.Visible;
            CodeText.Text = texts.ErrorCodeLabel(ErrorCodes.Display(error)) + " " + texts.TellTechnician;
            CodeText.Visibility = Visibility.Visible;
            RestartText.Visibility = Visibility.Collapsed;
            LaterButton.Visibility = Visibility.Collapsed;
            RestartButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
        }
    }

    private async Task RunAsync()
    {
        _window.IsBusy = true;
        var progress = new Progress<ApplyStage>(stage =>
        {
            _stage = stage;
            Progress.Value = stage switch
            {
                ApplyStage.SavingDns => 0,
                ApplyStage.SettingDns => 1,
                ApplyStage.FindingDomainController => 2,
                ApplyStage.ApplyingPackage => 3,
                ApplyStage.Finishing => 4,
                _ => Progress.Value,
            };
            ApplyTexts(_window.Texts);
        });

        ApplyResult result;
        try
        {
            var workflow = _window.Services.Workflow;
            var packageId = _package.Info.PackageId;
            result = await Task.Run(() => workflow.Apply(_payload, packageId, progress));
        }
        catch (Exception)
        {
            result = new ApplyResult(false, ClientError.Unexpected, false);
        }
        finally
        {
            // пакет нужен только для этой попытки.
            _payload.Dispose();
            _window.IsBusy = false;
        }

        _result = result;
        Progress.Value = result.Succeeded ? Progress.Maximum : Progress.Value;
        ApplyTexts(_window.Texts);
        (result.Succeeded ? RestartButton : CloseButton).Focus();
    }

    private void OnRestartClick(object sender, RoutedEventArgs e)
    {
        _window.Services.Log.Write(JoinStep.RestartRequested, _package.Info.PackageId);

        try
        {
            Restarter.RestartSoon();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // окно всё равно закрывается.
        }

        _window.Close();
    }

    private void OnLaterClick(object sender, RoutedEventArgs e) => _window.Close();

    private Brush Brush(string key) => (Brush)FindResource(key);
}
