using System.ComponentModel;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using IxbeVio.Core;
using IxbeVio.Package.Logic;
using IxbeVio.Package.Platform;
using IxbeVio.Package.Screens;

namespace IxbeVio.Package;

/// <summary>
/// Окно проверочника. Четыре шага.
/// </summary>
[SupportedOSPlatform("windows")]
internal partial class MainWindow : Window, IComponentConnector
{
    private readonly AppServices _services;
    private Texts _texts;
    private int _step;
    private bool _isBusy;

    // пакет, открытый на проверке. Освобождается при закрытии окна.
    private IxbeVioPayload? _openPayload;

    public MainWindow(AppServices services, Texts texts)
    {
        InitializeComponent();
        _services = services;
        _texts = texts;
        ShowCheck();
    }

    internal bool IsBusy
    {
        get => _isBusy;
        set => _isBusy = value;
    }

    internal Texts Texts => _texts;
    internal AppServices Services => _services;

    internal void ShowCheck() => Show(1, new CheckScreen(this));

    internal void ShowPackage() => Show(2, new PackageScreen(this));

    internal void ShowConfirm(InspectedPackage package, IxbeVioPayload payload)
    {
        _openPayload = payload;
        Show(3, new ConfirmScreen(this, package, payload));
    }

    internal void ShowApply(InspectedPackage package, IxbeVioPayload payload)
    {
        _openPayload = payload;
        Show(4, new ApplyScreen(this, package, payload));
    }

    private void Show(int step, UserControl screen)
    {
        _step = step;
        ScreenHost.Content = screen;
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        Title = _texts.WindowTitle;
        SloganText.Text = _texts.Slogan;
        LanguageButton.Content = _texts.SwitchLanguage;
        AboutButton.ToolTip = _texts.About;

        TextBlock[] steps = [Step1, Step2, Step3, Step4];
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].Text = _texts.StepTitle(i + 1);
            var current = i + 1 == _step;
            steps[i].FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            steps[i].Foreground = (Brush)FindResource(current ? "Turquoise" : "TextSoft");
        }

        if (ScreenHost.Content is IScreen current2)
            current2.ApplyTexts(_texts);
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        _texts = new Texts(_texts.Language == UiLanguage.Ru ? UiLanguage.En : UiLanguage.Ru);
        ApplyTexts();
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        MessageBox.Show(this, _texts.AboutText(version, _services.TrustedKeyFingerprint),
            _texts.About, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // пока идёт применение, окно не закрывается.
        if (_isBusy)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // открытый пакет освобождается при закрытии окна.
        _openPayload?.Dispose();
        _openPayload = null;
        base.OnClosed(e);
    }
}
