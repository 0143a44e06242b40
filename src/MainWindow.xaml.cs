/*
 * Hosts the web messenger in a WebView2 control inside a custom-chromed window that hides to a
 * tray icon instead of closing. Trusted filters navigation, popups, permissions and page messages,
 * so only the one https origin stays in the control and other links go to the default browser. A
 * script injected into each document reports incoming-call dialogs as web messages, which become
 * tray balloons. Update checks run on load and every six hours, and the global mute hotkey
 * forwards a toggle message to the page.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace Msg.WindowsClient;

public partial class MainWindow : Window
{
    const string Origin = "https://web.messenger.example";
    readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    readonly WinForms.NotifyIcon _tray;
    /// <summary>
    /// Set only by the tray's full-exit item; while false, OnClosing turns every close into a hide.
    /// </summary>
    bool _exit;
    MuteHotkey? _muteHotkey;
    /// <summary>
    /// True while the hotkey dialog is open; it blocks a second dialog and suppresses hotkey
    /// toggles.
    /// </summary>
    bool _editingHotkey;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += (_, _) =>
        {
            var maximized = WindowState == WindowState.Maximized;
            MaximizeButton.ToolTip = maximized ? "Восстановить" : "Развернуть";
            System.Windows.Automation.AutomationProperties.SetName(MaximizeButton,
                maximized ? "Восстановить" : "Развернуть");
            MaximizeIcon.Data = Geometry.Parse(maximized
                ? "M 2,0 L 10,0 10,8 M 0,2 L 8,2 8,10 0,10 Z"
                : "M 0,0 L 10,0 10,10 0,10 Z");
        };
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Открыть Гараж", null, (_, _) => Dispatcher.Invoke(ShowApp));
        menu.Items.Add("Обновить интерфейс", null, (_, _) => Dispatcher.Invoke(() => Browser.Reload()));
        menu.Items.Add("Хоткей микрофона…", null, (_, _) => Dispatcher.Invoke(ConfigureMuteHotkey));
        menu.Items.Add("Проверить обновления приложения", null, (_, _) => Dispatcher.Invoke(async () => await CheckUpdatesAsync()));
        menu.Items.Add("Выйти полностью", null, (_, _) => Dispatcher.Invoke(() => { _exit = true; Close(); }));
        using var icon = Application.GetResourceStream(new Uri("pack://application:,,,/app.ico"))!.Stream;
        _tray = new() { Icon = new(icon, 32, 32), Text = "Гараж", Visible = true, ContextMenuStrip = menu };
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowApp);
        _tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(ShowApp);
        // WebView2 setup waits for the window to load; the first update check is not awaited, so
        // the timer starts right away.
        Loaded += async (_, _) =>
        {
            await InitializeAsync();
            _ = CheckUpdatesAsync();
            _updateTimer.Start();
        };
        _updateTimer.Tick += async (_, _) => await CheckUpdatesAsync();
        Closing += OnClosing;
        // The hotkey needs the native window handle, which first exists at SourceInitialized.
        SourceInitialized += (_, _) =>
        {
            if (PresentationSource.FromVisual(this) is not HwndSource source) return;
            _muteHotkey = new(source, () =>
            {
                var core = Browser.CoreWebView2;
                // Posts only to a trusted page, and not while the dialog is capturing keys.
                if (!_editingHotkey && core != null && Trusted(core.Source))
                    core.PostWebMessageAsJson("{\"type\":\"voice.toggle-mute\"}");
            });
        };
        // Reached only after a real exit, because OnClosing cancels every other close.
        Closed += (_, _) =>
        {
            _updateTimer.Stop();
            _tray.Icon.Dispose();
            _tray.Dispose();
            Browser.Dispose();
        };
    }

    void ShowApp()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// A null result from CheckAsync shows nothing; any other value goes into the balloon title.
    /// </summary>
    async Task CheckUpdatesAsync()
    {
        if (await UpdateService.CheckAsync() is { } latest)
            _tray.ShowBalloonTip(7000, $"Готово обновление Гаража {latest}",
                "Обновление установится автоматически при следующем запуске приложения.",
                WinForms.ToolTipIcon.Info);
    }

    void MinimizeClick(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    void MaximizeClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }

    void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Any exception during setup is reported once in a message box with its message, and the
    /// control is left without a page.
    /// </summary>
    async Task InitializeAsync()
    {
        try
        {
            var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriDex", "WebView2");
            // A fixed user-data folder under LocalApplicationData keeps cookies and saved
            // permissions between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, profileRoot);
            await Browser.EnsureCoreWebView2Async(environment);
            var core = Browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.NavigationStarting += (_, e) =>
            {
                // about:blank is let through; any other untrusted address is cancelled and, if it
                // is http or https, opened in the default browser.
                if (Trusted(e.Uri) || e.Uri == "about:blank") return;
                e.Cancel = true;
                OpenExternal(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Popups never open inside the app.
                e.Handled = true;
                OpenExternal(e.Uri);
            };
            core.PermissionRequested += (_, e) =>
            {
                // Untrusted origins get every permission denied outright.
                if (!Trusted(e.Uri)) { e.State = CoreWebView2PermissionState.Deny; return; }
                // Microphone and camera bring the window forward and ask the user, and the answer
                // is stored in the WebView2 profile.
                if (e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera)
                {
                    ShowApp();
                    var media = e.PermissionKind == CoreWebView2PermissionKind.Microphone ? "микрофону" : "камере";
                    e.State = MessageBox.Show(this, $"Разрешить Гаражу доступ к {media} для звонка?", "Гараж",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                        ? CoreWebView2PermissionState.Allow
                        : CoreWebView2PermissionState.Deny;
                    e.SavesInProfile = true;
                    return;
                }
                // Other permission kinds fall back to WebView2's default handling.
                e.State = CoreWebView2PermissionState.Default;
            };
            core.WebMessageReceived += (_, e) =>
            {
                if (!Trusted(e.Source)) return;
                try
                {
                    // A missing type or title property throws KeyNotFoundException, which is
                    // caught and ignored.
                    using var document = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                    var root = document.RootElement;
                    if (root.GetProperty("type").GetString() != "incoming-call") return;
                    var title = root.GetProperty("title").GetString();
                    _tray.ShowBalloonTip(15000, "Входящий звонок — Гараж", title ?? "Откройте приложение, чтобы ответить", WinForms.ToolTipIcon.Info);
                    SystemSounds.Exclamation.Play();
                }
                catch (System.Text.Json.JsonException) { }
                catch (KeyNotFoundException) { }
            };
            // Runs only in the top frame of the trusted origin and posts an alert dialog's label,
            // cut to 220 characters, once per new label; current resets when the dialog
            // disappears, so the same caller calling again is reported again.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("""
(() => {
  if (location.origin !== 'https://web.messenger.example' || window.top !== window) return;
  let current = null;
  const inspect = () => {
    const dialog = document.querySelector('.incoming-call[role="alertdialog"]');
    if (!dialog) { current = null; return; }
    const label = dialog.getAttribute('aria-label') || dialog.textContent || 'Входящий звонок';
    if (label === current) return;
    current = label;
    window.chrome.webview.postMessage({ type: 'incoming-call', title: label.slice(0, 220) });
  };
  document.addEventListener('DOMContentLoaded', () => {
    new MutationObserver(inspect).observe(document.body, {childList: true, subtree: true, attributes: true, attributeFilter: ['aria-label']});
    inspect();
  });
})();
""");
            core.Navigate(Origin);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось открыть Гараж. Проверьте подключение к сети и наличие Microsoft Edge WebView2 Runtime.\n\n" + ex.Message, "Гараж");
        }
    }

    static bool Trusted(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && uri.Host == "web.messenger.example" && uri.Port == 443;

    static void OpenExternal(string url)
    {
        // Only absolute http and https links reach the shell; other links, and shell failures, are
        // silently dropped.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// The flag is reset in finally, so the hotkey works again even if Configure throws.
    /// </summary>
    void ConfigureMuteHotkey()
    {
        if (_editingHotkey) return;
        ShowApp();
        _editingHotkey = true;
        try
        {
            _muteHotkey?.Configure(this);
        }
        finally
        {
            _editingHotkey = false;
        }
    }

    /// <summary>
    /// Only the tray exit path really closes the window and releases the hotkey; the title-bar
    /// close button only hides it.
    /// </summary>
    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exit)
        {
            _muteHotkey?.Dispose();
            return;
        }
        e.Cancel = true;
        Hide();
    }
}
