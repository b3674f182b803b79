/*
 * Hosts the player web page from the server in a WPF window with a WebView2 control, and places
 * that window from the stored instance settings. The constructor loads the settings and applies
 * the window style; the bounds are applied once a window handle exists, and InitWebAsync runs when
 * the window loads. InitWebAsync restricts the host bridge to the server's origin, and each bridge
 * callback is queued onto the dispatcher to reach OnConfig, OnKiosk, OnKioskWipe, OnKioskUnlock or
 * a shutdown. A failed navigation shows a local offline page and starts a 10-second timer that
 * reloads the player URL. Windowed instances on the same monitor share it as a grid, and a named
 * mutex serializes the choice of grid cells across processes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;

namespace CalraVan;

internal sealed class PlayerWindow : Window
{
    /// <summary>
    /// These are the process exit codes passed to Application.Shutdown: one for a restart asked for
    /// by the page, one for a screen removed in the back office, one for a missing WebView2 runtime
    /// and one for a browser failure.
    /// </summary>
    public const int ExitRestart = 42, ExitRemoved = 43, ExitNoRuntime = 3, ExitBrowserCrash = 10;
    /// <summary>
    /// Matching is case-insensitive, so camelCase keys in the page's JSON bind to the PascalCase
    /// record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// deviceInfo and unpaired go through the synchronous host-object proxy and return their values
    /// directly; the other calls use the asynchronous proxy and are not awaited.
    /// </summary>
    private const string InitScript = "(function () {\n  try {\n    var h = window.chrome && window.chrome.webview && window.chrome.webview.hostObjects;\n    if (!h) return;\n    window.ObrebexNative = {\n      deviceInfo: function () { return h.sync.bridge.DeviceInfo(); },\n      restart: function () { h.bridge.Restart(); },\n      config: function (json) { h.bridge.Config(json); },\n      kiosk: function (json) { h.bridge.Kiosk(json); },\n      kioskWipe: function () { h.bridge.KioskWipe(); },\n      kioskUnlock: function () { h.bridge.KioskUnlock(); },\n      unpaired: function () { return h.sync.bridge.Unpaired(); }\n    };\n  } catch (e) {}\n})();";

    private readonly Options options;
    private readonly InstanceStore store;
    private readonly string server;
    private readonly string playerUrl;
    private InstanceSettings settings;
    private readonly WebView2 web = new();
    /// <summary>
    /// ShowOffline starts this timer and a successful navigation stops it, so the player URL is
    /// retried every 10 seconds while the server is unreachable.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer retry = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// This flag is true while the offline page is shown, so that the page's own
    /// NavigationCompleted neither stops the timer nor triggers another offline page. The tick
    /// clears it before navigating again.
    /// </summary>
    private bool offlinePage;

    // Mode borne 
    private bool kioskLock, kioskUnlocked, kioskNoZoom;
    /// <summary>
    /// The cursor is hidden by default, so a fullscreen screen that receives no kiosk settings
    /// shows no pointer.
    /// </summary>
    private bool kioskHideCursor = true;

    public PlayerWindow(Options options, InstanceStore store, string server)
    {
        this.options = options;
        this.store = store;
        this.server = server;
        settings = store.Load();
        playerUrl = InstanceStore.PlayerUrl(server);

        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 31, 58));
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = web;
        web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 11, 31, 58);

        ApplyStyle();
        // ApplyBounds needs the HWND and returns early without it; SourceInitialized is the first
        // point at which the handle exists.
        SourceInitialized += (_, _) => ApplyBounds();
        // The call is queued rather than run inline, so the monitor geometry is read after WPF has
        // finished its own DPI rescaling.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(ApplyBounds);
        Loaded += async (_, _) => await InitWebAsync();
        Closed += (_, _) =>
        {
            Win.KeepAwake(false);
            KeyLock.Disable();
        };
        retry.Tick += (_, _) =>
        {
            offlinePage = false;
            web.CoreWebView2?.Navigate(playerUrl);
        };
        // Keep-awake is switched on for the window's lifetime and switched off again in the Closed
        // handler above.
        Win.KeepAwake(true);
    }

    // ----- fenêtre -----

    private void ApplyStyle()
    {
        // Called from the constructor and again after configuration or kiosk messages, so
        // everything here is derived from the current settings and kiosk flags.
        var name = settings.Name;
        Title = name is { Length: > 0 } ? $"Obbevo – {name}" : "Obbevo";
        var fullscreen = !settings.Windowed;
        WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        ResizeMode = fullscreen ? ResizeMode.NoResize : ResizeMode.CanResize;
        // Only a configured fullscreen screen stays above other windows; a fresh, unconfigured one
        // does not.
        Topmost = fullscreen && settings.Configured;
        Cursor = fullscreen && kioskHideCursor ? System.Windows.Input.Cursors.None : null;
        var core = web.CoreWebView2;
        if (core != null)
        {
            // Before InitWebAsync has finished, core is null and this is skipped, so InitWebAsync
            // sets the same value itself.
            core.Settings.AreBrowserAcceleratorKeysEnabled = options.DevTools || !fullscreen;
        }
    }

    private void ApplyBounds()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero)
        {
            return;
        }

        var m = Monitors.Get(settings.Monitor);

        if (!settings.Windowed)
        {
            // In fullscreen the window covers the monitor's full bounds, not just its work area.
            Win.SetWindowPos(hwnd, Topmost ? Win.TopMost : Win.NoTopMost, m.X, m.Y, m.Width, m.Height, 0x50u);
            return;
        }

        // Taille demandée, ramenée à la zone utile. Jamais maximisée.
        var w0 = Math.Max(320, settings.Width);
        var h0 = Math.Max(180, settings.Height);
        var scale = Math.Min(1.0, Math.Min((m.WorkWidth - 80) / w0, (m.WorkHeight - 120) / h0));
        var w = (int) (w0 * scale);
        var h = (int) (h0 * scale);

        // Écran PARTAGÉ : quadrillage, chaque instance occupe sa propre case.
        var cols = Math.Max(1, (int) Math.Round((double) m.WorkWidth / w));
        var rows = Math.Max(1, (int) Math.Round((double) m.WorkHeight / h));
        if (cols * rows > 1)
        {
            // Rounding can overshoot. With a 1100 px wide window, 1920/1100 rounds to 2 columns,
            // so the window is shrunk by 1920/2200 ≈ 0.87 to make both cells fit.
            var cellScale = Math.Min(1.0, Math.Min((double) m.WorkWidth / (cols * w), (double) m.WorkHeight / (rows * h)));
            w = (int) (w * cellScale);
            h = (int) (h * cellScale);
            // Slots beyond the number of cells wrap around, so extra instances share a cell.
            var slot = Slot(m.Number) % (cols * rows);
            Win.SetWindowPos(hwnd, Win.NoTopMost,
                m.WorkX + slot % cols * w, m.WorkY + slot / cols * h, w, h, 0x50u);
            return;
        }

        // Écran ENTIER
        var step = options.Instance == "default" ? 0 : 40 * (1 + options.Instance.Sum(c => c) % 5);
        // The clamp keeps the offset window inside the work area.
        var x = Math.Clamp(m.WorkX + (m.WorkWidth - w) / 2 + step, m.WorkX, m.WorkX + m.WorkWidth - w);
        var y = Math.Clamp(m.WorkY + (m.WorkHeight - h) / 2 + step, m.WorkY, m.WorkY + m.WorkHeight - h);
        Win.SetWindowPos(hwnd, Win.NoTopMost, x, y, w, h, 0x50u);
    }

    private int Slot(int monitor)
    {
        using var mutex = new Mutex(false, @"Local\CalraVan.slots");
        try
        {
            // After the 3-second timeout the pick goes ahead without the lock. An abandoned mutex
            // is still acquired, so that exception is ignored.
            mutex.WaitOne(3000);
        }
        catch (AbandonedMutexException)
        {
        }

        try
        {
            return PickSlot(monitor);
        }
        finally
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the wait timed out and the mutex
                // isn't owned; that case is swallowed.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }
    }

    private int PickSlot(int monitor)
    {
        // Collects the slots held by other windowed instances whose monitor resolves to the same
        // monitor number; this instance is excluded by name.
        var used = InstanceStore.All()
            .Where(i => i.Name != options.Instance && i.Settings.Windowed && i.Settings.Slot is { })
            .Where(i => Monitors.Get(i.Settings.Monitor).Number == monitor)
            .Select(i => i.Settings.Slot!.Value)
            .ToHashSet();
        // The stored slot is kept when it is still free. Otherwise the lowest free slot is taken
        // and saved: with {0, 2} used and a stored 2, the result is 1.
        if (settings.Slot is { } s && !used.Contains(s))
        {
            return s;
        }

        var slot = 0;
        while (used.Contains(slot))
        {
            slot++;
        }

        settings.Slot = slot;
        store.Save(settings);
        return slot;
    }

    private void OnConfig(string json)
    {
        ConfigDto? dto;
        try
        {
            // Malformed or null JSON is ignored and the current settings stay as they are.
            dto = JsonSerializer.Deserialize<ConfigDto>(json, Json);
        }
        catch
        {
            return;
        }

        if (dto == null)
        {
            return;
        }

        // Token is not carried over, so a token received at launch is dropped here. The changed
        // check below forces a save whenever a token was present, which persists its removal.
        var next = new InstanceSettings
        {
            Configured = true,
            Slot = settings.Slot,
            Name = dto.Name,
            AutoStart = dto.AutoStart,
            Windowed = dto.Windowed,
            Monitor = Math.Max(1, dto.Monitor),
            Width = dto.Width > 0 ? dto.Width : settings.Width,
            Height = dto.Height > 0 ? dto.Height : settings.Height
        };
        var displayChanged = !next.SameDisplay(settings) || next.Name != settings.Name || !settings.Configured;
        var changed = displayChanged
            || next.AutoStart != settings.AutoStart || settings.Token != null;
        settings = next;

        if (changed)
        {
            store.Save(settings);
            AutoStart.Set(options.Instance, settings.AutoStart, options.Persistent);
            Log.Write(store, $"paramètres reçus : démarrage auto {(settings.AutoStart ? "oui" : "non")}, " +
                             $"{(settings.Windowed ? $"fenêtre {settings.Width}×{settings.Height}" : "plein écran")}, moniteur {settings.Monitor}");
        }

        if (displayChanged)
        {
            ApplyStyle();
            // ApplicationIdle delays the repositioning until the style change has been processed.
            Dispatcher.BeginInvoke(ApplyBounds, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Each Open entry launches another instance with its own token; entries lacking an
        // instance or a token, or whose instance name is not 1 to 40 letters, digits, underscores
        // or hyphens, are skipped.
        foreach (var open in dto.Open ?? new List<OpenDto>())
        {
            if (string.IsNullOrEmpty(open.Instance)
                || string.IsNullOrEmpty(open.Token)
                || !Regex.IsMatch(open.Instance, "^[A-Za-z0-9_-]{1,40}$"))
            {
                continue;
            }

            Launcher.Open(open.Instance, new InstanceSettings
            {
                Name = open.Name,
                Token = open.Token,
                AutoStart = open.AutoStart,
                Windowed = open.Windowed,
                Monitor = Math.Max(1, open.Monitor),
                Width = open.Width,
                Height = open.Height
            });
        }
    }

    /// <summary>
    /// These records are bound from page JSON; a missing bool deserializes as false and a missing
    /// int as 0.
    /// </summary>
    private sealed record OpenDto(string Instance, string Token, string? Name,
        bool AutoStart, bool Windowed, int Monitor, int Width, int Height);

    private sealed record ConfigDto(string? Name,
        bool AutoStart, bool Windowed, int Monitor, int Width, int Height, List<OpenDto>? Open);

    private sealed record KioskDto(bool Lock, bool NoZoom, bool HideCursor, bool Wake);

    // ----- mode borne -----

    private void OnKiosk(string json)
    {
        // Empty or invalid JSON leaves dto null, which means a broadcast screen: no lock, cursor
        // hidden and zoom allowed.
        KioskDto? dto = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                dto = JsonSerializer.Deserialize<KioskDto>(json, Json);
            }
            catch
            {
            }
        }

        kioskLock = dto?.Lock ?? false;
        kioskHideCursor = dto?.HideCursor ?? true;
        kioskNoZoom = dto?.NoZoom ?? false;
        if (web.CoreWebView2 is { } core)
        {
            core.Settings.IsPinchZoomEnabled = !kioskNoZoom;
        }

        ApplyKioskLock();
        ApplyStyle();
        Log.Write(store, dto == null ? "écran de diffusion"
            : "borne interactive : verrou " + (kioskLock ? "oui" : "non") + ", curseur " + (kioskHideCursor ? "masqué" : "visible"));
    }

    private void ApplyKioskLock()
    {
        // The key lock applies only in fullscreen and only until a technician unlock; in every
        // other case it is released.
        if (kioskLock && !kioskUnlocked && !settings.Windowed)
        {
            KeyLock.Enable();
            Topmost = true;
        }
        else
        {
            KeyLock.Disable();
        }
    }

    private void OnKioskWipe()
    {
        try
        {
            // Historique, téléchargements et cookies.
            web.CoreWebView2?.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.BrowsingHistory
                | CoreWebView2BrowsingDataKinds.DownloadHistory | CoreWebView2BrowsingDataKinds.Cookies);
        }
        catch (Exception e)
        {
            Log.Write(store, "effacement : " + e.Message);
        }
    }

    private void OnKioskUnlock()
    {
        // This flag is never cleared, so ApplyKioskLock won't lock again until the process
        // restarts.
        kioskUnlocked = true;
        KeyLock.Disable();
        Topmost = false;
        Cursor = null;
        Log.Write(store, "accès technicien : verrou levé jusqu'au redémarrage");
    }

    private async Task InitWebAsync()
    {
        try
        {
            // The user data folder comes from the instance store. The autoplay flag lets media
            // start without a user gesture.
            var environment = await CoreWebView2Environment.CreateAsync(null, store.WebViewDir,
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Log.Write(store, "WebView2 absent");
            System.Windows.MessageBox.Show(
                "Obbevo a besoin de Microsoft Edge WebView2 Runtime.\n\n" +
                "Installez-le depuis https://developer.microsoft.com/microsoft-edge/webview2/ puis relancez le player.",
                "Obbevo", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A missing runtime exits with ExitNoRuntime; any other startup failure exits with
            // ExitBrowserCrash.
            Application.Current.Shutdown(ExitNoRuntime);
            return;
        }
        catch (Exception e)
        {
            Log.Write(store, "navigateur : " + e.Message);
            Application.Current.Shutdown(ExitBrowserCrash);
            return;
        }

        var core = web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = options.DevTools;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = options.DevTools || settings.Windowed;

        // The bridge is offered only to documents on the server's scheme, host and port: a page
        // reached elsewhere, by a link or a redirect, gets no host objects. Set in NavigationStarting,
        // the setting applies to that navigation's document.
        var origin = new Uri(server).GetLeftPart(UriPartial.Authority);
        core.NavigationStarting += (_, e) =>
        {
            core.Settings.AreHostObjectsAllowed = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                && uri.GetLeftPart(UriPartial.Authority) == origin;
        };
        // Each callback is queued with BeginInvoke rather than run inline, so the script call
        // returns before a handler or a shutdown runs. The removal callback turns off auto-start
        // before it exits.
        core.AddHostObjectToScript("bridge", new Bridge(options.Instance,
            () => Dispatcher.BeginInvoke(() => Application.Current.Shutdown(ExitRestart)),
            json => Dispatcher.BeginInvoke(() => OnConfig(json)),
            () =>
            {
                Log.Write(store, "écran supprimé dans le back-office : fermeture");
                AutoStart.Set(options.Instance, false, options.Persistent);
                Dispatcher.BeginInvoke(() => Application.Current.Shutdown(ExitRemoved));
            },
            json => Dispatcher.BeginInvoke(() => OnKiosk(json)),
            () => Dispatcher.BeginInvoke(OnKioskWipe),
            () => Dispatcher.BeginInvoke(OnKioskUnlock)));
        // Exposes the host bridge to page script as window.ObrebexNative on every document. It
        // does nothing when hostObjects is unavailable; on a page of another origin its calls fail.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(InitScript);

        // A pending pairing token is written into localStorage only on documents of the server's
        // origin. Serialize produces escaped JavaScript string literals.
        if (settings.Token is { } token)
        {
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                $"try {{ if (location.origin === {JsonSerializer.Serialize(origin)}) " +
                $"localStorage.setItem('lk_token', {JsonSerializer.Serialize(token)}); }} catch (e) {{}}");
        }

        core.NewWindowRequested += (_, e) =>
        {
            // Marking the event handled suppresses every popup or new window the page asks for.
            e.Handled = true;
        };

        core.NavigationCompleted += (_, e) =>
        {
            if (offlinePage)
            {
                return;
            }

            if (e.IsSuccess)
            {
                retry.Stop();
            }
            else
            {
                ShowOffline(e.WebErrorStatus.ToString());
            }
        };

        core.ProcessFailed += (_, e) =>
        {
            Log.Write(store, "navigateur : " + e.ProcessFailedKind);
            // If the browser process itself exits, the app ends with ExitBrowserCrash; other
            // process failures only reload the page.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Dispatcher.BeginInvoke(() => Application.Current.Shutdown(ExitBrowserCrash));
            }
            else
            {
                Dispatcher.BeginInvoke(() => core.Reload());
            }
        };

        Log.Write(store, "ouverture " + playerUrl);
        core.Navigate(playerUrl);
    }

    private void ShowOffline(string reason)
    {
        Log.Write(store, "serveur injoignable (" + reason + ")");
        offlinePage = true;
        // The host is HTML-encoded before it goes into the offline markup. The NavigationCompleted
        // raised by NavigateToString is ignored because offlinePage is already set.
        var host = WebUtility.HtmlEncode(new Uri(server).Host);
        web.CoreWebView2.NavigateToString(
            "<html><body style=\"margin:0;height:100vh;display:grid;place-items:center;" +
            "background:#0B1F3A;color:#fff;font-family:'Segoe UI',sans-serif\">" +
            "<div style=\"text-align:center\"><div style=\"font-size:4vmin;font-weight:500\">obrebex</div>" +
            $"<p style=\"font-size:2vmin;opacity:.8\">Connexion à {host} impossible. Nouvelle tentative en cours…</p></div></body></html>");
        retry.Start();
    }
}
