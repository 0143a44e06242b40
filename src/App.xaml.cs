/*
 * Runs the client as a single instance, or applies an update and exits when launched with
 * --apply-update. A named mutex decides which process owns the window, and later launches signal a
 * named auto-reset event. The owner waits on that event from the thread pool and brings its window
 * forward on the UI thread. With --background the window is created but kept hidden.
 */
using System.Linq;
using System.Threading;
using System.Windows;

namespace Msg.WindowsClient;

public partial class App
{
    Mutex? _instance;
    EventWaitHandle? _showEvent;
    RegisteredWaitHandle? _showWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var background = e.Args.Contains("--background");
        // Needs at least three arguments, and the third must parse as an integer or int.Parse
        // throws.
        if (e.Args.Length >= 3 && e.Args[0] == "--apply-update")
        {
            UpdateService.Apply(e.Args[1], int.Parse(e.Args[2]), background);
            Shutdown();
            return;
        }

        _showEvent = new(false, EventResetMode.AutoReset, "DorriDex.WindowsClient.Show");
        // first is false when another process already holds the mutex.
        _instance = new Mutex(true, "DorriDex.WindowsClient", out var first);
        if (!first)
        {
            if (!background) _showEvent.Set();
            Shutdown();
            return;
        }
        if (UpdateService.StartPending(background))
        {
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        // executeOnlyOnce is false, so every later launch that sets the event shows the window
        // again.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) => Dispatcher.BeginInvoke(() =>
        {
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }), null, Timeout.Infinite, false);

        if (background)
        {
            MainWindow.ShowActivated = false;
            MainWindow.WindowState = WindowState.Minimized;
            MainWindow.Loaded += (_, _) => MainWindow.Hide();
        }
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is unregistered before the event it watches is disposed.
        _showWait?.Unregister(null);
        _showEvent?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
