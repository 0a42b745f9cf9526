using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Banklycs.App;

public partial class MainWindow : Window
{
    private NotifyIcon? _trayIcon;
    private bool _trayHintShown;
    private bool _realExit;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Minimising hides the window to the tray instead of leaving a taskbar entry.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                HideToTray();
            }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 1) Tray icon — created up front so the app is reachable even while
        //    the server and browser are still loading.
        SetupTrayIcon();

        // 1b) Update check in the background — fire and forget, shows a
        //     balloon notification if a newer release is found.
        _ = Task.Run(CheckForUpdateAsync);

        // When the marker is not found, only the tray icon and the app update check are running.
        // The server is never started.
        string? root = FindWorkspaceRoot();
        if (root is null)
        {
            LoadingText.Text = "Folder database/banklycs.db tidak ditemukan.";
            return;
        }

        // 2) Boot the engine in a background task. Its HTTP accept loop
        //    blocks, so it must not run on the UI thread.
        var portTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(() =>
        {
            try
            {
                // A positive port means the listener is bound. Zero or a negative value means no
                // port in the range could be taken.
                StudioServer.Start(root, 5050, false, port =>
                {
                    if (port > 0) portTcs.TrySetResult(port);
                    else portTcs.TrySetException(new InvalidOperationException("Port 5050-5055 terisi aplikasi lain."));
                });
                // If the accept loop exits without ever reporting a port, surface
                // a friendly error instead of leaving the UI hanging.
                if (!portTcs.Task.IsCompleted)
                    portTcs.TrySetException(new InvalidOperationException("Engine berhenti sebelum membuka port HTTP."));
            }
            catch (Exception ex)
            {
                // TrySet is used because the callback may already have completed the task, and a
                // second Set would throw.
                portTcs.TrySetException(ex);
            }
        });

        try
        {
            // 3) Initialize WebView2 — this may be slow on first launch;
            //    surface a friendly message instead of silence.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Banklycs",
                "WebView2");
            // A fixed profile folder under LocalApplicationData keeps the WebView2 data in one
            // place across launches.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder);

            await WebView.EnsureCoreWebView2Async(environment);

            // 4) Hardening: disable the right-click context menu, dev tools, and
            //    a stray status bar, so the embedded surface stays focused like
            //    a real desktop app.
            WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // 5) Open links that request a new window in the user's default
            //    browser instead of letting them replace the embedded console.
            WebView.CoreWebView2.NewWindowRequested += (s, args) =>
            {
                // Handled stops WebView2 from opening its own popup window. The link goes to the
                // shell instead.
                args.Handled = true;
                try
                {
                    Process.Start(new ProcessStartInfo(args.Uri) { UseShellExecute = true });
                }
                catch
                {
                    // Best-effort only — never crash on a link open failure.
                }
            };
        }
        catch (Exception ex)
        {
            LoadingText.Text = $"WebView2 gagal dimuat: {ex.Message}";
            return;
        }

        // 6) Wait for the server's actual port, then navigate. The loading
        //    overlay is dismissed only on a successful NavigationCompleted, so
        //    a slow start leaves it in place rather than a blank screen.
        int port;
        try
        {
            // WaitAsync throws TimeoutException after 60 s, which the catch below shows as an
            // engine start failure.
            port = await portTcs.Task.WaitAsync(TimeSpan.FromSeconds(60));
            if (!await WaitForHttpReadyAsync(port, TimeSpan.FromSeconds(10)))
            {
                LoadingText.Text = $"Engine pada port {port} tidak merespons /api/status.";
                return;
            }
        }
        catch (Exception ex)
        {
            LoadingText.Text = $"Engine gagal start: {ex.Message}";
            return;
        }

        // Retry counter for failed navigations.
        int navRetries = 0;
        // Registered only after the port is known, so the retry lambda can reuse it. navRetries is
        // shared by every navigation made by this WebView.
        WebView.NavigationCompleted += (s, args) =>
        {
            if (args.IsSuccess)
            {
                Dispatcher.Invoke(() => LoadingOverlay.Visibility = Visibility.Collapsed);
                return;
            }

            // Retry a few times with a small backoff before showing the
            // friendly failure.
            if (navRetries < 3)
            {
                // After three failed attempts the error text is shown instead of retrying.
                navRetries += 1;
                _ = Task.Run(async () =>
                {
                    // Each retry waits 350 ms, so three retries add roughly one second before the
                    // failure message.
                    await Task.Delay(350);
                    // The retry query string makes each attempt a distinct URL.
                    Dispatcher.Invoke(() => WebView.Source = new Uri($"http://127.0.0.1:{port}/?retry={navRetries}"));
                });
                return;
            }

            Dispatcher.Invoke(() =>
            {
                LoadingText.Text = $"Console gagal dimuat ({args.WebErrorStatus}). Tutup lalu buka Banklycs kembali.";
            });
        };

        WebView.Source = new Uri($"http://127.0.0.1:{port}/");

        // 7) Background DB-update check — fires once the engine is up and the
        //    WebView has been navigated; emits a tray balloon if a fresh
        //    katalog is available upstream.
        _ = Task.Run(() => CheckForDbUpdateAsync(port));
    }

    /// <summary>
    /// One shared client is used, and its 10 s timeout applies to every request: status polls, the
    /// DB check and the GitHub release check.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    // Reads a boolean flag from the user's config.json; any missing file,
    // missing key, non-boolean value or parse error yields the default.
    private static bool ReadConfigFlag(string key, bool defaultValue)
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var configPath = Path.Combine(appData, "Banklycs", "config.json");
            if (!File.Exists(configPath)) return defaultValue;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
            if (doc.RootElement.TryGetProperty(key, out var value))
            {
                // Only JSON true or false count. A string such as "true" falls through to the
                // default.
                if (value.ValueKind == System.Text.Json.JsonValueKind.True) return true;
                if (value.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            }
            return defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    private async Task CheckForDbUpdateAsync(int port)
    {
        try
        {
            // The default is true, so the check runs unless config.json sets the key to false.
            if (!ReadConfigFlag("db_auto_check", true)) return;
            using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/update/db");
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return;
            using var stream = await res.Content.ReadAsStreamAsync();
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
            // A missing or non-boolean has_update throws, and the catch below swallows it.
            if (!doc.RootElement.GetProperty("has_update").GetBoolean()) return;
            string? latest = doc.RootElement.TryGetProperty("remote", out var latestEl)
                ? latestEl.GetString()
                : null;
            // This runs on the thread pool. The tray icon belongs to the UI thread.
            Dispatcher.Invoke(() =>
            {
                // If remote is absent, latest is null and the version appears blank in the
                // balloon.
                _trayIcon?.ShowBalloonTip(
                    8000,
                    "Database Banklycs baru tersedia",
                    $"Katalog versi {latest} sudah rilis. Buka Settings > Pembaruan Database untuk mengunduh.",
                    ToolTipIcon.Info);
            });
        }
        catch
        {
            // Failures are silent on a background check.
        }
    }

    // ====================================================================
    // System tray integration
    // ====================================================================

    private void SetupTrayIcon()
    {
        _trayIcon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule!.FileName!),
            Text = $"Banklycs v{GetAppVersion()} - Studio Console",
            Visible = true
        };

        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Buka Banklycs", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        // Keluar is the only path that sets _realExit. Every other close only hides the window.
        menu.Items.Add("Keluar", null, (_, _) => ExitApplication());
        _trayIcon.ContextMenuStrip = menu;
    }

    private void HideToTray()
    {
        Hide();
        // The hint balloon appears at most once per run.
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            _trayIcon?.ShowBalloonTip(
                4000,
                "Banklycs masih berjalan",
                "Aplikasi tetap aktif di system tray. Klik dua kali ikon untuk membuka kembali.",
                ToolTipIcon.Info);
        }
    }

    public void RestoreFromTray()
    {
        Show();
        // Setting Normal after Show brings back a window that was hidden while minimised, instead
        // of showing it minimised.
        WindowState = WindowState.Normal;
        Activate();
        Focus();
    }

    private void ExitApplication()
    {
        // This must be set before Shutdown, which closes the window and would otherwise be
        // cancelled in OnClosing.
        _realExit = true;
        // Disposing the icon removes it from the notification area as the process exits.
        _trayIcon?.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_realExit)
        {
            // X button just minimises to tray. To actually quit, the user must
            // pick "Keluar" from the tray menu.
            e.Cancel = true;
            HideToTray();
            return;
        }
        base.OnClosing(e);
    }

    // ====================================================================
    // Update check
    // ====================================================================

    private static string GetAppVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private async Task CheckForUpdateAsync()
    {
        // Respect the user's app-version auto-check preference.
        if (!ReadConfigFlag("app_auto_check", true)) return;
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                "https://api.github.com/repos/example-dev/banklycs/releases/latest");
            req.Headers.UserAgent.ParseAdd("Banklycs-App");
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return;
            using var stream = await res.Content.ReadAsStreamAsync();
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream);
            var tag = doc.RootElement.GetProperty("tag_name").GetString();
            if (string.IsNullOrWhiteSpace(tag)) return;
            // "v1.4.2" becomes "1.4.2" so Version.TryParse accepts it.
            var clean = tag.TrimStart('v', 'V');
            if (!System.Version.TryParse(clean, out var latest)) return;

            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            var normalisedLatest = new System.Version(
                latest.Major, Math.Max(0, latest.Minor), Math.Max(0, latest.Build));
            var normalisedCurrent = new System.Version(
                current.Major, Math.Max(0, current.Minor), Math.Max(0, current.Build));

            if (normalisedLatest > normalisedCurrent)
            {
                Dispatcher.Invoke(() =>
                {
                    if (_trayIcon is null) return;
                    // Removing before adding keeps the handler attached at most once, however many
                    // times this runs.
                    _trayIcon.BalloonTipClicked -= OnUpdateBalloonClicked;
                    _trayIcon.BalloonTipClicked += OnUpdateBalloonClicked;
                    _trayIcon.ShowBalloonTip(
                        8000,
                        "Update Banklycs tersedia",
                        $"Versi baru {tag} sudah rilis. Klik untuk membuka halaman unduhan.",
                        ToolTipIcon.Info);
                });
            }
        }
        catch
        {
            // Network failures, GitHub rate-limit, JSON parse errors are all
            // silent — background update check, not essential.
        }
    }

    private static void OnUpdateBalloonClicked(object? sender, EventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://downloads.example/banklycs/#download") { UseShellExecute = true });
        }
        catch { }
    }

    private static async Task<bool> WaitForHttpReadyAsync(int port, TimeSpan timeout)
    {
        // Each GetAsync can take up to the client's 10 s timeout, so one slow attempt can overrun
        // the deadline.
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var response = await Http.GetAsync($"http://127.0.0.1:{port}/api/status");
                if (response.IsSuccessStatusCode) return true;
            }
            catch
            {
                // Server may still be binding the listener; keep polling.
            }
            // A 120 ms pause between probes gives roughly 80 attempts in 10 s when connections are
            // refused quickly.
            await Task.Delay(120);
        }

        return false;
    }

    // Walk upward from the executable directory until we find the
    // database/banklycs.db marker.
    private static string? FindWorkspaceRoot()
    {
        // The search starts with the executable's own directory and climbs to the drive root. It
        // returns null if no ancestor holds the marker.
        for (DirectoryInfo? dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "database", "banklycs.db")))
            {
                return dir.FullName;
            }
        }
        return null;
    }
}
