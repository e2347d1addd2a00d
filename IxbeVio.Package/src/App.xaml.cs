/*
 * Starts the client as one machine-wide instance. The language comes from the current UI culture,
 * and a named mutex turns away any later copy. Only the first copy creates the services, recovers
 * an interrupted run and shows the window. UI-thread exceptions are logged and shown with a code
 * rather than ending the process, and on exit the mutex is released.
 */
using System.Threading;
using System.Windows;
using IxbeVio.Package.Logic;
using IxbeVio.Package.Platform;

namespace IxbeVio.Package;

/// <summary>
/// Clients application: at most one copy runs at a time.
/// </summary>
public partial class App : Application
{
    private const string MutexName = "Global\\JalteVel.IxbeVio.Client";
    private Mutex? _singleInstance;
    private AppServices? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The language is chosen before anything else is shown.
        var texts = new Texts(Texts.DefaultFor(System.Globalization.CultureInfo.CurrentUICulture));

        // The Global prefix makes the mutex visible across all sessions on the machine, so a copy
        // in another user's session also counts; first is false when another process already holds
        // it.
        _singleInstance = new Mutex(true, MutexName, out var first);
        if (!first)
        {
            // A second copy says that one is already running and ends.
            _singleInstance.Dispose();
            // Nulled so that OnExit, which Shutdown still triggers, does not release a mutex this
            // copy never owned.
            _singleInstance = null;
            MessageBox.Show(
                texts.Message(ClientError.AlreadyRunning) + System.Environment.NewLine +
                texts.ErrorCodeLabel(ErrorCodes.Display(ClientError.AlreadyRunning)),
                texts.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // _services can still be null here if the exception comes before Create has finished.
            _services?.Log.Write(JoinStep.Failed, errorCode: ErrorCodes.Display(ClientError.Unexpected));
            MessageBox.Show(
                texts.Message(ClientError.Unexpected) + System.Environment.NewLine +
                texts.ErrorCodeLabel(ErrorCodes.Display(ClientError.Unexpected)),
                texts.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the process running after the message.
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
        if (_singleInstance != null)
        {
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
        }
        base.OnExit(e);
    }
}
