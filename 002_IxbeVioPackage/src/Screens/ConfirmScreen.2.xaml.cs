using System.Windows;
using IxbeVio.Core;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Screens;

/// <summary>The one mandatory confirmation before any system change.</summary>
internal partial class ConfirmScreen : IScreen
{
    private readonly MainWindow _window;
    private readonly InspectedPackage _package;
    private readonly IxbeVioPayload _payload;

    public ConfirmScreen(MainWindow window, InspectedPackage package, IxbeVioPayload payload)
    {
        InitializeComponent();
        _window = window;
        _package = package;
        _payload = payload;
        Loaded += (_, _) => BackButton.Focus();
    }

    public void ApplyTexts(Texts texts)
    {
        TitleText.Text = texts.ConfirmTitle;
        SentenceText.Text = texts.ConfirmSentence(_payload.ComputerName, _payload.Domain);
        DnsText.Text = texts.ConfirmDnsServers(_payload.DnsServers.Select(s => s.ToString()));
        DetailsText.Text = texts.ConfirmDetails;
        BackButton.Content = texts.Back;
        ContinueButton.Content = texts.Continue;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        _window.Services.Log.Write(JoinStep.UserCancelled, _package.Info.PackageId, null);
        _payload.Dispose();
        _window.ShowPackage();
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        _window.Services.Log.Write(JoinStep.UserConfirmed, _package.Info.PackageId, null);
        _window.ShowApply(_package, _payload);
    }
}
