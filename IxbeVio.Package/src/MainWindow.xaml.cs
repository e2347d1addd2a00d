/*
 * Hosts the four-step flow in one window. Each Show call records the step number, swaps in a fresh
 * screen and reapplies all texts, so the steps bar highlights the current step and the hosted
 * screen relabels itself through IScreen. Screens move the flow forward by calling back into these
 * Show methods, handing on the package, payload and account. The window keeps the last payload so
 * it can dispose it on close, and it refuses to close while a screen has set IsBusy.
 */
using System;
using System.Reflection;
using System.Windows;
using IxbeVio.Core;
using IxbeVio.Package.Logic;
using IxbeVio.Package.Platform;
using IxbeVio.Package.Screens;

namespace IxbeVio.Package;

/// <summary>
/// The clients single window: a steps bar above a screen that swaps its content.
/// </summary>
internal partial class MainWindow : Window
{
    private readonly AppServices _services;
    private Texts _texts;
    private int _step;
    private IxbeVioPayload? _openPayload;

    public MainWindow(AppServices services, Texts texts)
    {
        InitializeComponent();
        _services = services;
        _texts = texts;
        ShowCheck();
    }

    /// <summary>A running step must not be closed away under itself.</summary>
    internal bool IsBusy { get; set; }

    internal Texts Texts => _texts;
    internal AppServices Services => _services;

    internal void ShowCheck() => Show(1, new CheckScreen(this));

    internal void ShowPackage() => Show(2, new PackageScreen(this));

    internal void ShowConfirm(InspectedPackage package, IxbeVioPayload payload)
    {
        // The open payload is disposed when the window closes.
        _openPayload = payload;
        Show(3, new ConfirmScreen(this, package, payload));
    }

    internal void ShowApply(InspectedPackage package, IxbeVioPayload payload, DomainSignIn account)
    {
        _openPayload = payload;
        Show(4, new ApplyScreen(this, package, payload, account));
    }

    private void Show(int step, System.Windows.Controls.UserControl screen)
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

        var labels = new[] { Step1, Step2, Step3, Step4 };
        // Labels are numbered 1 to 4 to match the step passed to Show; for example, after
        // ShowConfirm only Step3 is semi-bold and uses the Turquoise brush.
        for (var i = 0; i < labels.Length; i++)
        {
            labels[i].Text = _texts.StepTitle(i + 1);
            var current = i + 1 == _step;
            labels[i].FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            labels[i].Foreground = (System.Windows.Media.Brush)FindResource(current ? "Turquoise" : "TextSoft");
        }

        (ScreenHost.Content as IScreen)?.ApplyTexts(_texts);
    }

    /// <summary>
    /// Toggles Romanian to English and any other language to Romanian; the new Texts replaces the old one, so
    /// screens created later also read it.
    /// </summary>
    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        // One switch, everywhere: the open screen is told again.
        _texts = new Texts(_texts.Language == UiLanguage.Romanian ? UiLanguage.English : UiLanguage.Romanian);
        // About text is composed in C#, not bound; reopening it re-reads _texts.
        ApplyTexts();
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        // The check that matters is seeing the real key, not reading a label.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        // ToString(3) gives major.minor.build, for example 1.4.2, and "?" is shown when the
        // assembly has no version.
        MessageBox.Show(this, _texts.AboutText(version, _services.TrustedKeyFingerprint),
            _texts.About, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // ApplyScreen sets IsBusy while the package is being applied, so the title-bar close and
        // Alt+F4 are ignored until it finishes.
        if (IsBusy) e.Cancel = true; else base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _openPayload?.Dispose();
        _openPayload = null;
        base.OnClosed(e);
    }
}
