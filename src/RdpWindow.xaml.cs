using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SecureConnect.Models;
using SecureConnect.Services;

namespace SecureConnect;

/// <summary>
/// Full-size Remote Desktop viewer that lives inside the app.
///
/// It hosts the Windows ActiveX Remote Desktop control (mstscax.dll) – the same engine as the
/// mstsc built-in RDP client. The desktop is sized to the viewer in physical pixels and, once
/// connected, resized live when the window changes (or reconnected at the new size on request).
/// </summary>
public partial class RdpWindow
{
    /// <summary>
    /// Tried in order, newest first; CreateControl keeps the first one whose host creates a control
    /// and returns an OCX, and throws only when all three fail.
    /// </summary>
    private static readonly string[] ControlClsids =
    [
        "8b918b82-7985-4c24-89df-c33ad2bbfbcd", // RDP 10 ActiveX control (current Windows)
        "a3bc03a0-041d-42e3-ad22-882b7865c9c5", // RDP 6/7 ActiveX control
        "54d38bf7-b1ef-4479-9674-1bd6ea465258", // RDP 5.1 ActiveX control
    ];

    // Remote Desktop image quality. These settings are fixed at connect time, so switching
    // reconnects with the new flags.
    private enum Quality
    {
        /// <summary>16-bit colour, visual effects off, low-speed broadband profile.</summary>
        Fast,
        /// <summary>24-bit colour with ClearType, high-speed broadband profile.</summary>
        Balanced,
        /// <summary>32-bit colour with ClearType and desktop composition, LAN profile.</summary>
        Best
    }

    private static Quality _quality = LoadQuality();

    private static string QualityFile => Path.Combine(AppPaths.Root, "rdp-quality.txt");

    /// <summary>
    /// Any missing, unreadable or unrecognised file content falls back to Balanced; errors are
    /// swallowed so a bad file never blocks opening the window.
    /// </summary>
    private static Quality LoadQuality() { try { if (File.Exists(QualityFile) && Enum.TryParse(File.ReadAllText(QualityFile).Trim(), out Quality q)) return q; } catch { } return Quality.Balanced; }
    /// <summary>
    /// Failures to save are ignored; the choice then only lasts until the app restarts, since
    /// _quality is static and shared by every RdpWindow.
    /// </summary>
    private static void SaveQuality() { try { AppPaths.Ensure(); File.WriteAllText(QualityFile, _quality.ToString()); } catch { } }

    /// <summary>Upper bound for the desktop width handed to the control.</summary>
    private static int MaxDesktopWidth => 8192;

    /// <summary>Host adapter around the ActiveX control; exposes its COM object.</summary>
    private sealed class RdpAxHost : System.Windows.Forms.AxHost
    {
        public RdpAxHost(string clsid) : base(clsid) { }
    }

    private readonly RdpTarget _target;

    /// <summary>The remote PC this window is connected to.</summary>
    public RdpTarget Target => _target;

    private RdpAxHost? _ax;
    private dynamic? _rdp;
    private RdpEventSink? _sink;
    private System.Windows.Forms.AxHost.ConnectionPointCookie? _cookie;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _resizeTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
    private bool _dynamicResizeFailed;
    private bool _loginComplete;
    private (int width, int height) _sessionSize;
    private bool _connected;
    private int _zeroTicks;
    private bool _userDisconnect;
    private bool _ended;
    private DateTime _connectStarted;
    private bool _fullScreen;
    private WindowState _prevState;

    public RdpWindow(RdpTarget target, string? titleSuffix = null)
    {
        InitializeComponent();
        _target = target;
        Title = $"{target.Name}{titleSuffix} – Remote Desktop – ALTALIX SecureDesk";
        TitleText.Text = target.Name + titleSuffix;
        StatusText.Text = target.Route;

        _timer.Tick += (_, _) => Poll();
        QualityButton.Content = $"Quality: {_quality}";

        // Resizing the viewer re-fits the desktop (live if the server allows it).
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); FitToWindow(); };
        SizeChanged += (_, _) =>
        {
            // Debounce resizes: only meaningful after connect settles.
            if (!_connected || _ended || DateTime.UtcNow - _connectStarted < TimeSpan.FromSeconds(5)) return;
            // Stop then Start restarts the 900 ms wait, so a drag produces one FitToWindow after
            // the last size change.
            _resizeTimer.Stop();
            _resizeTimer.Start();
        };

        // Deferred to ApplicationIdle after the first render so the host has real
        // ActualWidth/ActualHeight when ViewerPixelSize is measured.
        ContentRendered += (_, _) =>
            Dispatcher.InvokeAsync(StartSession, DispatcherPriority.ApplicationIdle);
    }

    // ---- Session lifecycle ------------------------------------------------------------

    private void StartSession()
    {
        try
        {
            CreateControl();
            Connect();
        }
        catch (Exception ex)
        {
            Log($"start failed: {ex}");
            Ended("Built-in Remote Desktop could not start",
                ex.Message + "\n\nYou can still use \"Open in Windows RDP\" – it goes through the same encrypted tunnel.");
        }
    }

    // ---- Control setup ----------------------------------------------------------------

    private void CreateControl()
    {
        // Any previous control is disconnected and disposed first; StartSession is also how
        // reconnect and quality changes rebuild the session.
        DisposeControl();

        Exception? lastError = null;
        foreach (var clsid in ControlClsids)
        {
            RdpAxHost? created = null;
            try
            {
                created = new RdpAxHost(clsid) { Dock = System.Windows.Forms.DockStyle.Fill };
                // The AxHost must be parented in the WindowsFormsHost before CreateControl,
                // otherwise it has no window handle to create the ActiveX control in.
                Host.Child = created;
                created.CreateControl();
                var ocx = created.GetOcx() ?? throw new InvalidOperationException("Remote Desktop control did not initialise.");
                _ax = created;
                _rdp = ocx;
                Log($"control {clsid} created");
                AttachEvents(ocx);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Log($"control {clsid} not usable: {ex.Message}");
                // A failed candidate is detached and disposed so the next CLSID starts with an
                // empty host.
                Host.Child = null;
                created?.Dispose();
            }
        }
        throw new InvalidOperationException("The Windows Remote Desktop control (mstscax.dll) is not available on this PC.", lastError);
    }

    private void AttachEvents(object ocx)
    {
        try
        {
            RdpEventSink? sink = null;
            // Each sink's callbacks compare against the current _sink, so events from a control
            // that has since been replaced (reconnect, quality change) are ignored. The local is
            // declared first so the lambdas can capture it.
            sink = new RdpEventSink
            {
                Connecting = () => Ui(() => { if (ReferenceEquals(_sink, sink)) SetStatus("Connecting…", "Warn"); }),
                Connected = () => Ui(() => { if (ReferenceEquals(_sink, sink)) OnConnected(); }),
                LoginComplete = () => Ui(() => { if (ReferenceEquals(_sink, sink)) OnLoginComplete(); }),
                Disconnected = reason => Ui(() => { if (ReferenceEquals(_sink, sink)) OnDisconnected(reason); }),
                FatalError = code => Ui(() => { if (ReferenceEquals(_sink, sink)) Ended("Remote Desktop error", $"The Remote Desktop control reported a fatal error (code {code})."); }),
                Warning = code => Log($"warning {code}"),
            };
            _sink = sink;

            // If the event connection point can't be attached, the session still works: Poll reads
            // Connected every second and drives OnConnected/OnDisconnected instead.
            _cookie = new System.Windows.Forms.AxHost.ConnectionPointCookie(ocx, _sink, typeof(IMsTscAxEvents));
            Log("events attached");
        }
        catch (Exception ex)
        {
            _sink = null;
            _cookie = null;
            Log("events not available, using polling: " + ex.Message);
        }
    }

    private void Connect()
    {
        if (_rdp is null) return;
        dynamic rdp = _rdp;

        var (width, height) = ViewerPixelSize();
        _sessionSize = (width, height);
        bool useNla = _target.UseNla;
        int authLevel = _target.AuthenticationLevel;

        rdp.Server = _target.Host;
        // Set right after Server; if no settings interface accepts the port, this throws and
        // StartSession shows the start-failed overlay instead of connecting.
        SetPortVerified(rdp, _target.Port);
        if (!string.IsNullOrEmpty(_target.Username))
        {
            // Domain\user needs the split form so Windows parses the right account.
            var backslash = _target.Username.IndexOf('\\');
            if (backslash > 0)
            {
                string domain = _target.Username[..backslash];
                Try("Domain", () => rdp.Domain = domain);
                rdp.UserName = _target.Username[(backslash + 1)..];
            }
            else
            {
                rdp.UserName = _target.Username;
            }
        }

        // Must fit what the window is showing.
        rdp.DesktopWidth = width;
        rdp.DesktopHeight = height;

        // Colour depth, visual effects and bandwidth profile for the selected quality.
        ApplyQuality(rdp);

        // SmartSizing scales the remote desktop into the viewer until a live resize sizes it
        // exactly.
        Try("SmartSizing", () => rdp.AdvancedSettings2.SmartSizing = true);
        Try("RedirectDrives", () => rdp.AdvancedSettings2.RedirectDrives = false);

        // CredSSP (NLA) is only enabled when the target asks for it; each setting is tried on
        // the newest settings interface the control offers first.
        TryAny("AuthenticationLevel", () => rdp.AdvancedSettings9.AuthenticationLevel = authLevel,
            () => rdp.AdvancedSettings7.AuthenticationLevel = authLevel,
            () => rdp.AdvancedSettings5.AuthenticationLevel = authLevel);

        TryAny("EnableCredSspSupport", () => rdp.AdvancedSettings9.EnableCredSspSupport = useNla,
            () => rdp.AdvancedSettings7.EnableCredSspSupport = useNla);
        TryAny("RedirectClipboard", () => rdp.AdvancedSettings9.RedirectClipboard = true,
            () => rdp.AdvancedSettings7.RedirectClipboard = true);
        TryAny("KeyboardHookMode", () => rdp.SecuredSettings3.KeyboardHookMode = 1,
            () => rdp.SecuredSettings2.KeyboardHookMode = 1);

        if (!string.IsNullOrEmpty(_target.ProtectedPassword))
        {
            try
            {
                var password = KeyVault.Unprotect(_target.ProtectedPassword);
                ((IMsTscNonScriptable)rdp).SetClearTextPassword(password);
            }
            catch (Exception ex) { Log("password not applied: " + ex.Message); }
        }

        // Per-attempt state is reset just before Connect; _connectStarted also identifies this
        // attempt, and delayed callbacks compare it to drop work belonging to an older attempt.
        _connected = false;
        _dynamicResizeFailed = false;
        _loginComplete = false;
        _zeroTicks = 0;
        // Cleared here so a disconnect from this new attempt is reported as a failure rather than
        // as "You closed the session".
        _userDisconnect = false;
        _ended = false;
        _connectStarted = DateTime.UtcNow;
        HideOverlay();
        ReconnectButton.Visibility = Visibility.Collapsed;
        FitButton.Visibility = Visibility.Collapsed;
        SetStatus("Connecting…", "Warn");
        Log($"connecting to {_target.Host}:{_target.Port} ({width}x{height}, user {(_target.Username ?? "-")}, NLA {useNla}, {_target.Route})");
        rdp.Connect();

        _timer.Start();
    }

    /// <summary>
    /// Sets the control's port and re-reads it, retrying through the control's different
    /// settings interfaces. The session can't launch on a port the control doesn't accept,
    /// so a silent failure there would just give a generic connect error later.
    /// </summary>
    private void SetPortVerified(dynamic rdp, int port)
    {
        // getters[i] reads back through the same interface as setters[i], so a setter that
        // silently ignores the value is detected and the next interface is tried.
        Func<int>[] getters =
        {
            () => (int)rdp.AdvancedSettings2.RDPPort,
            () => (int)rdp.AdvancedSettings.RDPPort,
            () => (int)rdp.AdvancedSettings9.RDPPort,
        };
        Action[] setters =
        {
            () => rdp.AdvancedSettings2.RDPPort = port,
            () => rdp.AdvancedSettings.RDPPort = port,
            () => rdp.AdvancedSettings9.RDPPort = port,
        };

        for (var i = 0; i < setters.Length; i++)
        {
            try
            {
                setters[i]();
                if (getters[i]() == port)
                {
                    Log($"RDPPort set to {port} (method {i + 1})");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log($"RDPPort method {i + 1} failed: {ex.Message}");
            }
        }

        throw new InvalidOperationException($"Could not set the tunnel port ({port}) on the Remote Desktop control.");
    }

    /// <summary>
    /// Applies the selected image quality to the control BEFORE connect (these properties are
    /// fixed at connect time, which is why changing it reconnects). PerformanceFlags bits:
    /// 0x01 no wallpaper · 0x02 no full-window drag · 0x04 no menu animation · 0x08 no themes ·
    /// 0x20 no cursor shadow · 0x40 no cursor blinking · 0x80 font smoothing (ClearType) ·
    /// 0x100 desktop composition.
    /// </summary>
    private void ApplyQuality(dynamic rdp)
    {
        int depth;
        int flags;
        int network;
        switch (_quality)
        {
            case Quality.Fast:
                depth = 16;
                // 0x6F; all visual-effect bits set, no ClearType or composition.
                flags = 0x01 | 0x02 | 0x04 | 0x08 | 0x20 | 0x40; // every visual effect off
                network = 0x02;                                 // low-speed broadband profile
                break;
            case Quality.Balanced:
                depth = 24;
                // 0xA7; like Fast but keeps themes (0x08 cleared) and adds ClearType.
                flags = 0x01 | 0x02 | 0x04 | 0x20 | 0x80;       // themes kept, ClearType on
                network = 0x04;                                 // high-speed broadband profile
                break;
            default:
                depth = 32;
                flags = 0x80 | 0x100;                           // ClearType and composition
                network = 0x06;                                 // LAN profile
                break;
        }

        Try("ColorDepth", () => rdp.ColorDepth = depth);
        Try("PerformanceFlags", () => rdp.AdvancedSettings2.PerformanceFlags = flags);
        Try("Compress", () => rdp.AdvancedSettings2.Compress = 1);                  // bulk compression
        // Both spellings are tried; the first one the control accepts wins.
        TryAny("BitmapCaching", () => rdp.AdvancedSettings2.BitmapPeristence = 1,     // persistent bitmap cache
            () => rdp.AdvancedSettings2.BitmapPersistence = 1);
        TryAny("NetworkConnectionType", () => rdp.AdvancedSettings9.NetworkConnectionType = (uint)network,
            () => rdp.AdvancedSettings8.NetworkConnectionType = (uint)network);

        Log($"quality {_quality}: {depth}-bit, flags 0x{flags:X}, max width {MaxDesktopWidth}");
    }

    /// <summary>Cycles the image quality, saves it, and reconnects to apply.</summary>
    private void Quality_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Balanced → Fast → Best → Balanced.
        _quality = _quality switch
        {
            Quality.Fast => Quality.Best,
            Quality.Balanced => Quality.Fast,
            _ => Quality.Balanced,
        };
        SaveQuality();
        QualityButton.Content = $"Quality: {_quality}";
        Log($"quality changed to {_quality}");
        // Reconnects only once signed in and still running; before that the new value just applies
        // to the next connect. _userDisconnect is set so the old session's drop isn't reported as
        // an error.
        if (_loginComplete && !_ended) { _userDisconnect = true; StartSession(); }
    }

    private void OnConnected()
    {
        // Reached from both the event sink and Poll every second, so only the first call per
        // attempt does the work.
        if (_connected)
            return;
        _connected = true;
        SetStatus("Connected", "Ok");
        Log("connected");
        UpdateFitButton();

        // Once the session has settled, turn on scaling and size the desktop to the viewer.
        var sizeAttempt = _connectStarted;
        Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Ui(() =>
        {
            if (sizeAttempt != _connectStarted || _ended || _rdp is null) return;
            dynamic rdp = _rdp;
            Try("SmartSizing (after connect)", () => rdp.AdvancedSettings2.SmartSizing = true);
            // Cleared so the forced resize is seen as a change; afterwards it records the viewer
            // size even if the resize failed.
            _sessionSize = (0, 0);
            ResizeSession(true);
            _sessionSize = ViewerPixelSize();
        }));

        // Servers that never report a login still get the fit button after a while.
        var attempt = _connectStarted;
        Task.Delay(TimeSpan.FromSeconds(12)).ContinueWith(_ => Ui(() =>
        {
            // After 12 s without a login event the session is treated as signed in, so later code
            // that waits for _loginComplete still runs.
            if (attempt != _connectStarted || _loginComplete || _ended) return;
            _loginComplete = true;
            UpdateFitButton();
        }));
    }

    /// <summary>Login finished – marks the session signed in and refreshes the toolbar.</summary>
    private void OnLoginComplete()
    {
        OnConnected();
        // OnConnected runs first because a login event can arrive before, or instead of, a
        // connected event.
        if (_loginComplete) return;
        _loginComplete = true;
        SetStatus("Signed in", "Ok");
        Log("login complete");
        _ = FitAfterLoginAsync();

        var attempt = _connectStarted;
        Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => Ui(() =>
        {
            if (attempt == _connectStarted) UpdateFitButton();
        }));
    }

    private void UpdateFitButton()
    {
        FitButton.Visibility = _connected && !_ended ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Resizes the session to the viewer. If live resize isn't available, a user request
    /// reconnects at the new size instead.
    /// </summary>
    private void FitToWindow(bool userRequested = false)
    {
        if (_rdp is null || !_connected || _ended)
        {
            return;
        }

        if (!_dynamicResizeFailed)
        {
            ResizeSession(userRequested);
            // ResizeSession may have just set _dynamicResizeFailed; only then does a user request
            // fall through to reconnecting.
            if (!_dynamicResizeFailed) return;
        }

        if (!userRequested) return;

        Log("live resize not available – reconnecting at the new size");
        _userDisconnect = true;
        StartSession();
    }

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        Log("fit to window");
        // The button is a deliberate request: force a re-measure/size update.
        FitToWindow(userRequested: true);
    }

    /// <summary>
    /// Two delayed resizes after login, skipped once a newer connection attempt has started.
    /// </summary>
    private async Task FitAfterLoginAsync()
    {
        var attempt = _connectStarted;
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        if (attempt != _connectStarted) return;
        ResizeSession(true);
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (attempt != _connectStarted) return;
        ResizeSession(true);
    }

    /// <summary>
    /// The viewer area in DPI-aware pixels. WPF reports DPI-independent units; the control's
    /// DesktopWidth/DesktopHeight are physical pixels.
    /// </summary>
    private (int width, int height) ViewerPixelSize()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Below 100 DIPs the host is assumed not yet laid out, and the window size minus rough
        // chrome allowances is used instead.
        var w = Host.ActualWidth > 100 ? Host.ActualWidth : ActualWidth - 16;
        var h = Host.ActualHeight > 100 ? Host.ActualHeight : ActualHeight - Toolbar.ActualHeight - 40;

        // Width is kept to a multiple of 4 and height even, within 640x480 .. 8192x8192.
        var width = Math.Clamp((int)(w * dpi.DpiScaleX) & ~3, 640, 8192);
        var height = Math.Clamp((int)(h * dpi.DpiScaleY) & ~1, 480, 8192);

        // Width is already clamped to 8192, which equals MaxDesktopWidth, so this branch is
        // entered only if the cap is lowered below 8192.
        if (width > MaxDesktopWidth)
        {
            // Preserve the viewer aspect ratio when applying the width cap.
            var scale = (double)MaxDesktopWidth / width;
            width = MaxDesktopWidth & ~3;
            height = Math.Max(480, (int)(height * scale) & ~1);
        }

        return (width, height);
    }

    private void ResizeSession(bool force = false)
    {
        if (_rdp is null || !_connected || _ended || _dynamicResizeFailed)
        {
            return;
        }

        var (width, height) = ViewerPixelSize();
        // Without force, a resize is sent only when the pixel size actually changed.
        if (!force && width == _sessionSize.width && height == _sessionSize.height)
        {
            return;
        }

        // The display settings take the physical size in millimetres.
        var mmWidth = (uint)(width * 25.4 / 96.0);
        var mmHeight = (uint)(height * 25.4 / 96.0);
        try
        {
            // The trailing arguments are orientation 0 and desktop/device scale 100, so the remote
            // side does no extra scaling.
            _rdp.UpdateSessionDisplaySettings((uint)width, (uint)height, mmWidth, mmHeight, 0u, 100u, 100u);
            _sessionSize = (width, height);
            Log($"resized session to {width}x{height}");
        }
        catch (Exception ex)
        {
            // The display-update channel isn't available; the control keeps scaling the desktop.
            _dynamicResizeFailed = true;
            Log("dynamic resize not supported (" + ex.Message + ") – scaling instead");
        }
    }

    private void OnDisconnected(int reason)
    {
        // Once ended, further disconnect reports (event and poll both) are ignored so the first
        // message shown stays.
        if (_ended)
            return;

        _timer.Stop();
        var detail = Describe(reason);
        Log($"disconnected: reason {reason} {detail}");

        if (_userDisconnect) { Ended("Disconnected", "You closed the Remote Desktop session."); return; }

        var title = _connected ? "Remote Desktop session ended" : "Could not connect";
        // Arms are checked top to bottom: 2308 and 264 read as an interruption once connected, but
        // as unreachable before a connection exists.
        var text = reason switch
        {
            1 or 2 or 3 when _connected =>
                "The session was logged off or closed on the server.",
            2308 or 264 when _connected =>
                "The connection was interrupted (the server restarted Remote Desktop, or the network dropped). Click Reconnect.",
            516 or 1028 or 3332 or 2308 or 264 =>
                _target.ViaTunnel
                    ? "The tunnel did not reach the remote desktop. Check the server is still connected in SecureDesk, the tunnel is running, and xrdp is running on the server (Set up Remote Desktop…)."
                    : $"Could not reach {_target.Host}:{_target.Port}. Check the address/port, that Remote Desktop is enabled there, and that a firewall allows it from this PC.",
            2055 or 2567 or 2823 or 3591 or 7943 =>
                "Sign-in was rejected – check the username/password.",
            _ => _connected ? "The connection dropped." : "The remote desktop did not accept the connection."
        };

        Ended(title, text + $"\n\n{detail} (code {reason})");
    }

    /// <summary>Turns the control's extended disconnect code into readable text.</summary>
    private string Describe(int reason)
    {
        if (_rdp is null) return "";
        try
        {
            uint ext = 0;
            try
            {
                // The extended reason is optional; if it can't be read, 0 is passed and the
                // description uses the main code alone.
                ext = (uint)(int)_rdp.ExtendedDisconnectReason;
            }
            catch { }
            string? description = _rdp.GetErrorDescription((uint)reason, ext);
            return description?.Trim() ?? "";
        }
        catch { return ""; }
    }

    private void Poll()
    {
        if (_rdp is null || _ended)
        {
            return;
        }

        int connected;
        try { connected = (int)_rdp.Connected; }
        catch (Exception ex) { Log("poll failed: " + ex.Message); return; }

        if (connected == 1)
        {
            _zeroTicks = 0;
            OnConnected();
        }
        else if (connected == 0 && (_connected || DateTime.UtcNow - _connectStarted > TimeSpan.FromSeconds(10)))
        {
            // Two "not connected" readings in a row count as a drop.
            if (++_zeroTicks >= 2) OnDisconnected(0);
        }
        else
        {
            _zeroTicks = 0;
        }
    }

    private void Ended(string title, string text)
    {
        _ended = true;
        _timer.Stop();
        SetStatus("Disconnected", "Muted");
        ReconnectButton.Visibility = Visibility.Visible;
        OverlayTitle.Text = title;
        OverlayText.Text = text;
        // Hidden, not collapsed, so the host keeps its layout size for the next ViewerPixelSize
        // measurement.
        Host.Visibility = Visibility.Hidden;
        Overlay.Visibility = Visibility.Visible;
    }

    private void HideOverlay()
    {
        Overlay.Visibility = Visibility.Collapsed;
        Host.Visibility = Visibility.Visible;
    }

    // ---- Teardown ---------------------------------------------------------------------

    private void DisposeControl()
    {
        _timer.Stop();
        _sink = null;
        try { _cookie?.Disconnect(); } catch { }
        _cookie = null;
        try
        {
            if (_rdp is not null)
            {
                // Disconnect is called only while Connected is non-zero.
                if ((int)_rdp.Connected != 0)
                    _rdp.Disconnect();
            }
        }
        catch { }
        _rdp = null;
        if (_ax is not null) { Host.Child = null; _ax.Dispose(); _ax = null; }
    }

    private void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text + " · " + _target.Route;
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
        // The Disconnect button is disabled only by the exact status text "Disconnected".
        DisconnectButton.IsEnabled = text != "Disconnected";
    }

    // ---- Toolbar / chrome -------------------------------------------------------------

    private void Window_SourceInitialized(object? sender, EventArgs e) =>
        ThemeManager.ApplyTitleBar(this);

    private void Reconnect_Click(object sender, RoutedEventArgs e) => StartSession();

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        _userDisconnect = true;
        try
        {
            // Only a live control disconnects through the control, whose event then reports the
            // drop. Otherwise, or if that throws, the user-closed message is shown directly.
            if (_rdp is not null && (int)_rdp.Connected != 0)
            {
                _rdp.Disconnect();
            }
            else OnDisconnected(1);
        }
        catch { OnDisconnected(1); }
    }

    private void External_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RdpService.Launch(_target);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        _fullScreen = !_fullScreen;
        if (_fullScreen)
        {
            _prevState = WindowState;
            WindowStyle = WindowStyle.None;
            // Going to Normal before Maximized makes a window that is already maximized
            // re-maximize under the borderless style, so it covers the taskbar.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            FullScreenButton.Content = "Exit full screen";
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _prevState;
            FullScreenButton.Content = "Full screen";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Disconnects and tears down the ActiveX control before the window goes.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        _userDisconnect = true;
        DisposeControl();
    }

    /// <summary>
    /// Control events and Task.Delay continuations can run off the UI thread, so all UI work is
    /// posted to the window's dispatcher.
    /// </summary>
    private void Ui(Action a) => Dispatcher.InvokeAsync(a);

    private void Log(string message) => AppLog.Write($"[RDP {_target.Name}] {message}");

    /// <summary>Applies a COM property, ignoring controls that don't support it.</summary>
    private void Try(string name, Action set)
    {
        try { set(); }
        catch (Exception ex) { Log($"{name} not applied: {ex.Message}"); }
    }

    /// <summary>Applies the first setter an interface version offers.</summary>
    private void TryAny(string name, params Action[] options)
    {
        foreach (var option in options)
        {
            try
            {
                option();
                return;
            }
            catch
            {
                // Failures are expected on older interface versions; only the case where every
                // option fails is logged.
                continue;
            }
        }

        Log($"{name} not applied (no supported interface)");
    }
}
