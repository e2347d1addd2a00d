using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using IxbeVio.Package.Logic;
using IxbeVio.Package.Platform;

namespace IxbeVio.Package;

/// <summary>
/// Вход приложения. Единственный экземпляр, прочее — по шагам.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class App : Application
{
    private const string MutexName = @"Global\DradeLor.iT.IxbeVio.Client";
    private Mutex? _singleInstance;
    private AppServices? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var texts = new Texts(Texts.DefaultFor(System.Globalization.CultureInfo.CurrentUICulture));

        _singleInstance = new Mutex(initiallyOwned: true, MutexName, out var isFirst);
        if (!isFirst)
        {
            _singleInstance.Dispose();
            _singleInstance = null;
            MessageBox.Show(
                texts.Message(ClientError.AlreadyRunning) + Environment.NewLine
                + texts.ErrorCodeLabel(ErrorCodes.Display(ClientError.AlreadyRunning)),
                texts.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            _services?.Log.Write(JoinStep.UnhandledException, detail: ErrorCodes.Display(ClientError.Unexpected));
            MessageBox.Show(
                texts.Message(ClientError.Unexpected) + Environment.NewLine
                + texts.ErrorCodeLabel(ErrorCodes.Display(ClientError.Unexpected)),
                texts.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        _services = AppServices.Create();
        _services.Log.Write(JoinStep.AppStarted);
        _services.RecoverInterruptedRun();

        var window = new MainWindow(_services, texts);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Log.Write(JoinStep.AppClosed);
        if (_singleInstance is not null)
        {
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
        }

        base.OnExit(e);
    }
}
