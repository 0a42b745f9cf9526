using System.Windows;

namespace Banklycs.App;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the named mutex handle lives as long as the process and later
    /// launches keep seeing isNew as false.
    /// </summary>
    private static System.Threading.Mutex? _singleInstanceMutex;
    private static System.Threading.EventWaitHandle? _activateSignal;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single instance: if Banklycs is already running, ask it to show its
        // window (via a named event) and exit instead of starting a second
        // server that would fight for the port.
        _singleInstanceMutex = new System.Threading.Mutex(true, @"Local\Banklycs.StudioConsole.SingleInstance", out bool isNew);
        // Both the first and later instances open this event. AutoReset means each Set wakes the
        // listener exactly once.
        _activateSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\Banklycs.StudioConsole.Activate");

        if (!isNew)
        {
            _activateSignal.Set();
            // A later instance only signals the running one and exits before base.OnStartup, so it
            // never starts a second server.
            Shutdown(0);
            return;
        }

        base.OnStartup(e);

        // Listen for activate requests from later launch attempts. The thread
        // is a background thread so it never blocks process exit.
        var listener = new System.Threading.Thread(() =>
        {
            while (_activateSignal.WaitOne())
            {
                // The listener runs off the UI thread, so window calls are marshalled through the
                // dispatcher.
                Dispatcher.Invoke(() =>
                {
                    if (Current.MainWindow is MainWindow mw)
                    {
                        mw.RestoreFromTray();
                    }
                });
            }
        })
        {
            IsBackground = true
        };
        listener.Start();
    }
}
