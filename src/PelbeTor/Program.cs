/*
 * Connects to a remote desktop session after first checking the server's identity, then shows that
 * session in a window that can switch to full screen. EndpointTrust opens a raw socket, exchanges
 * a fixed handshake, upgrades to TLS 1.2, and accepts the server only if the SHA-256 of its
 * certificate matches the value ServerCatalog holds for that host and port. Remember then stores a
 * SHA-1 of the same certificate in the per-user registry, and logs any change to a history file.
 * AcquireLease gives a per-user, per-host mutex that ActionSessionForm holds until login completes
 * or the form closes. DirectRdpControl hosts the ActiveX client, turns its COM events into .NET
 * events, and checks that every connection setting took effect.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelbeTor {
static class Program {
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [STAThread]
    static void Main() {
        // The DPI setting comes first so that the window metrics read afterwards match what the
        // monitor really shows.
        DpiSupport.Enable();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new GameEntryForm());
    }
}

static class EndpointTrust {
    /// <summary>
    /// Returns the hash as upper-case hex with no separators; the comparisons against it elsewhere
    /// are case-sensitive, so pinned values must use the same form.
    /// </summary>
    public static string Sha256(byte[] bytes) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", ""); }
    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops until exactly n bytes have
    /// arrived; a zero or negative read means the peer closed early and throws.
    /// </summary>
    static byte[] ReadExact(Stream s, int n) { var b = new byte[n]; int o = 0; while (o < n) { int r = s.Read(b, o, n - o); if (r <= 0) throw new IOException("入口未完成协商"); o += r; } return b; }
    /// <summary>
    /// Returns the server certificate's DER bytes only when its SHA-256 equals the value pinned for
    /// this host and port; a timeout, a bad reply or a mismatch throws instead.
    /// </summary>
    public static byte[] Verify(ServerEntry e, string host, int port) {
        ServerCatalog.RequireIdentity(e);
        string want = e.CertificateFor(host, port);
        using (var c = new TcpClient()) {
            var r = c.BeginConnect(host, port, null, null);
            // The connect is bounded at 10 seconds by waiting on the async handle; the send and
            // receive timeouts set below give the same bound to every later read and write.
            if (!r.AsyncWaitHandle.WaitOne(10000)) throw new IOException("入口连接超时，请稍后重试");
            c.EndConnect(r); c.ReceiveTimeout = 10000; c.SendTimeout = 10000;
            var ns = c.GetStream();
            var request = new byte[] { 3,0,0,19, 14,224,0,0,0,0,0, 1,0,8,0, 3,0,0,0 };
            ns.Write(request, 0, request.Length);
            var header = ReadExact(ns, 4);
            // Length is the big-endian value in header bytes 2 and 3; for example 0,0 then 0,19
            // gives 19, and ReadExact then fetches the remaining 15 bytes.
            int length = header[2] * 256 + header[3];
            // Lengths are kept between 19 and 512 so that the offsets read below exist and a
            // hostile value cannot force a large allocation.
            if (header[0] != 3 || length < 19 || length > 512) throw new IOException("入口协议不匹配");
            var response = ReadExact(ns, length - 4);
            // TLS is started only if the reply holds 2 at offset 7 and 1 or 2 at offset 11.
            if (response[7] != 2 || (response[11] != 1 && response[11] != 2)) throw new IOException("入口安全协商失败");
            byte[] der = null;
            // The validation callback ignores chain and name errors and decides on the pin alone;
            // it also captures the DER so the pin can be checked again once the handshake is over.
            using (var ssl = new SslStream(ns, false, (s, cert, chain, errors) => {
                if (cert == null) return false; der = cert.GetRawCertData(); return Sha256(der) == want;
            })) {
                ssl.ReadTimeout = 10000; ssl.WriteTimeout = 10000;
                try {
                    // Only TLS 1.2 is offered, and revocation checking is turned off; a failed pin
                    // makes the handshake throw AuthenticationException, which is reported as a
                    // changed identity.
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                } catch (AuthenticationException) {
                    throw new InvalidOperationException("入口身份已变化，已停止连接，请联系管理员更新客户端");
                }
            }
            // Checked again because the callback may never have run, which would leave der null.
            if (der == null || Sha256(der) != want) throw new InvalidOperationException("入口身份核验失败");
            return der;
        }
    }
    /// <summary>
    /// The name joins the current user's SID and the host, so a second connect to the same host by
    /// the same user fails at once and does not wait; WaitOne(0) does not block.
    /// </summary>
    public static Mutex AcquireLease(string host) {
        var m = new Mutex(false, @"Local\ZALSAVIK-Redline-Connect-" + WindowsIdentity.GetCurrent().User.Value + "-" + host);
        bool locked = false;
        try { locked = m.WaitOne(0); }
        catch (AbandonedMutexException) { locked = true; }
        // The caller owns the returned mutex; because mutex ownership belongs to a thread,
        // ReleaseMutex must run on the thread that acquired it.
        if (!locked) { m.Dispose(); throw new InvalidOperationException("另一个入口正在连接，请稍后重试"); }
        return m;
    }
    public static bool CanReplaceCached(string host, string previous, string next) {
        // A new identity is accepted only if it is in the catalog; an existing one must be absent
        // or also in the catalog.
        return ServerCatalog.KnownCertificate(host, next) && (previous == null || ServerCatalog.KnownCertificate(host, previous));
    }
    public static string RecordTrust(string directory, string host, int port, string previous, string next, DateTime recordedAt) {
        Directory.CreateDirectory(directory);
        // The name is a UTC timestamp down to 100 ns plus a GUID, so names sort in time order and
        // never collide; CreateNew makes an existing path throw rather than be overwritten.
        string p = Path.Combine(directory, recordedAt.ToUniversalTime().ToString("yyyyMMddTHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".txt");
        using (var f = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var w = new StreamWriter(f, Encoding.UTF8)) { w.Write("Target=" + host + "\r\nPreviousSHA256=" + (previous ?? "absent") + "\r\nNewSHA256=" + next + "\r\nPort=" + port + "\r\n"); w.Flush(); f.Flush(true); }
        return p;
    }
    public static void Remember(string host, int port, byte[] der) {
        string certificate = Sha256(der);
        bool authenticated = false;
        // The certificate must match either the new or the old host, port and pin triple in the
        // catalog before anything is written.
        foreach (var server in ServerCatalog.Items) {
            if ((server.NewHost == host && server.NewPort == port && server.Certificate == certificate) ||
                (server.OldHost == host && server.OldPort == port && server.OldCertificate == certificate)) {
                authenticated = true;
                break;
            }
        }
        if (!authenticated) throw new InvalidOperationException("未核验的入口不能写入信任记录");
        byte[] hash;
        using (var sha = SHA1.Create()) hash = sha.ComputeHash(der);
        const string baseKey = @"Software\Microsoft\Terminal Server Client\Servers\";
        using (var key = Registry.CurrentUser.CreateSubKey(baseKey + host)) {
            object stored = key.GetValue("CertHash");
            // A CertHash value of some other registry type is refused rather than replaced.
            if (stored != null && !(stored is byte[])) throw new InvalidOperationException("此入口的信任记录格式不同，请联系管理员核对");
            var existing = stored as byte[];
            // If the stored bytes equal this certificate's SHA-1, the previous identity is
            // reported as its SHA-256 so CanReplaceCached can find it in the catalog; any other
            // stored bytes are passed on as their own hex.
            string existingHash = existing == null ? null : Equal(existing, hash) ? certificate : BitConverter.ToString(existing).Replace("-", "");
            if (!CanReplaceCached(host, existingHash, certificate)) throw new InvalidOperationException("此入口的已记住身份不同，请联系管理员核对");
            // When the stored hash already matches, nothing is written, so repeated connects add
            // no history files.
            if (existing == null || !Equal(existing, hash)) {
                string trustDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALSAVIK-Redline", "TrustHistory");
                // The history record is written before the registry value, so every change made to
                // the registry has a file on disk first.
                RecordTrust(trustDirectory, host, port, existingHash, certificate, DateTime.UtcNow);
                key.SetValue("CertHash", hash, RegistryValueKind.Binary);
            }
        }
    }
    /// <summary>
    /// Plain byte comparison that stops at the first mismatch; arrays of different length are
    /// unequal.
    /// </summary>
    static bool Equal(byte[] a, byte[] b) {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}

internal sealed class DirectRdpControl : AxHost {
    /// <summary>
    /// The COM event interface whose dispatch IDs are wired to the .NET events below.
    /// </summary>
    static readonly Guid EventInterface = new Guid("336d5562-efa8-482e-8cb3-c5c0fc7a7db6");
    /// <summary>
    /// The delegates are kept in fields so that DetachSink can pass the very same instances to
    /// ComEventsHelper.Remove.
    /// </summary>
    SimpleEvent _connectedHandler;
    SimpleEvent _loginHandler;
    CodeEvent _disconnectedHandler;
    CodeEvent _fatalHandler;
    object _ocx;

    public event Action ConnectedToHost;
    public event Action LoginCompleted;
    public event Action<int> DisconnectedFromHost;
    public event Action<int> FatalError;
    public event Action RequestFullScreen;
    public event Action RequestWindowed;
    public event Action RequestMinimize;
    SimpleEvent _goFullScreenHandler;
    SimpleEvent _leaveFullScreenHandler;
    SimpleEvent _minimizeHandler;

    /// <summary>
    /// AxHost creates the ActiveX control from this CLSID.
    /// </summary>
    public DirectRdpControl() : base("8b918b82-7985-4c24-89df-c33ad2bbfbcd") {}

    public MSTSCLib.IMsRdpClient Client { get { return (MSTSCLib.IMsRdpClient)GetOcx(); } }
    public MSTSCLib.IMsRdpClientNonScriptable5 Credentials {
        get { return (MSTSCLib.IMsRdpClientNonScriptable5)GetOcx(); }
    }

    /// <summary>
    /// Runs when AxHost connects to the control; it caches the COM object and binds dispatch IDs 2,
    /// 3, 4 and 10 to connect, login, disconnect and fatal error, and 8, 9 and 14 to the
    /// full-screen, windowed and minimize requests.
    /// </summary>
    protected override void CreateSink() {
        base.CreateSink();
        _ocx = GetOcx();
        _connectedHandler = () => { if (ConnectedToHost != null) ConnectedToHost(); };
        _loginHandler = () => { if (LoginCompleted != null) LoginCompleted(); };
        _disconnectedHandler = code => { if (DisconnectedFromHost != null) DisconnectedFromHost(code); };
        _fatalHandler = code => { if (FatalError != null) FatalError(code); };
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 2, _connectedHandler);
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 3, _loginHandler);
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 4, _disconnectedHandler);
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 10, _fatalHandler);
        _goFullScreenHandler = () => { if (RequestFullScreen != null) RequestFullScreen(); };
        _leaveFullScreenHandler = () => { if (RequestWindowed != null) RequestWindowed(); };
        _minimizeHandler = () => { if (RequestMinimize != null) RequestMinimize(); };
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 8, _goFullScreenHandler);
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 9, _leaveFullScreenHandler);
        System.Runtime.InteropServices.ComEventsHelper.Combine(_ocx, EventInterface, 14, _minimizeHandler);
    }

    /// <summary>
    /// Unbinds the same IDs that CreateSink bound; COM errors are ignored so the base detach always
    /// runs.
    /// </summary>
    protected override void DetachSink() {
        if (_ocx != null) {
            try {
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 2, _connectedHandler);
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 3, _loginHandler);
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 4, _disconnectedHandler);
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 10, _fatalHandler);
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 8, _goFullScreenHandler);
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 9, _leaveFullScreenHandler);
                System.Runtime.InteropServices.ComEventsHelper.Remove(_ocx, EventInterface, 14, _minimizeHandler);
            } catch (System.Runtime.InteropServices.COMException) { }
            _ocx = null;
        }
        base.DetachSink();
    }

    /// <summary>
    /// Applies every setting, then reads the key ones back and throws if any did not take effect,
    /// so a half-configured client never connects.
    /// </summary>
    public void Configure(string host, int port, string account, string password, Size size) {
        MSTSCLib.IMsRdpClient c = Client;
        MSTSCLib.IMsRdpClientNonScriptable5 cred = Credentials;
        c.Server = host;
        c.UserName = account;
        c.Domain = "";
        c.DesktopWidth = size.Width;
        c.DesktopHeight = size.Height;
        c.ColorDepth = 32;
        c.FullScreen = false;
        c.ConnectingText = "正在进入行动空间…";
        c.DisconnectedText = "连接已结束，请返回入口重试";
        ((MSTSCLib.IMsRdpClient4)c).AdvancedSettings5.AuthenticationLevel = 2;
        MSTSCLib.IMsRdpClientAdvancedSettings5 advanced = (MSTSCLib.IMsRdpClientAdvancedSettings5)c.AdvancedSettings2;
        // With ContainerHandledFullScreen on, the control leaves full screen to this container,
        // which handles it through RequestFullScreen and RequestWindowed.
        advanced.ContainerHandledFullScreen = 1;
        advanced.DisplayConnectionBar = true;
        advanced.ConnectionBarShowMinimizeButton = true;
        advanced.ConnectionBarShowRestoreButton = true;
        advanced.AudioRedirectionMode = 0; // play on the local PC
        advanced.PerformanceFlags = 0x80;
        ((MSTSCLib.IMsRdpClientAdvancedSettings8)advanced).BandwidthDetection = true;
        c.FullScreenTitle = "赤域行动 · " + account;
        c.AdvancedSettings2.RDPPort = port;
        c.AdvancedSettings2.SmartSizing = false;
        c.AdvancedSettings2.RedirectDrives = false;
        c.AdvancedSettings2.RedirectPrinters = false;
        c.AdvancedSettings2.RedirectPorts = false;
        // Credential prompts and saving are turned off, so only the supplied password is used; the
        // read-back below throws if any prompt flag is still on.
        cred.EnableCredSspSupport = true;
        cred.NegotiateSecurityLayer = true;
        cred.AllowCredentialSaving = false;
        cred.PromptForCredentials = false;
        cred.PromptForCredsOnClient = false;
        cred.AllowPromptingForCredentials = false;
        cred.ClearTextPassword = password;
        if (cred.AllowCredentialSaving || cred.PromptForCredentials || cred.PromptForCredsOnClient
            || cred.AllowPromptingForCredentials || !cred.EnableCredSspSupport || !cred.NegotiateSecurityLayer
            || c.Server != host || c.UserName != account || c.AdvancedSettings2.RDPPort != port)
            throw new InvalidOperationException("连接参数未能完整应用");
        if (((MSTSCLib.IMsRdpClient4)c).AdvancedSettings5.AuthenticationLevel != 2)
            throw new InvalidOperationException("连接身份校验未能启用");
        if (c.DesktopWidth != size.Width || c.DesktopHeight != size.Height || c.ColorDepth != 32
            || c.AdvancedSettings2.SmartSizing)
            throw new InvalidOperationException("屏幕参数未能应用");
    }

    delegate void CodeEvent(int code);
    delegate void SimpleEvent();
}

internal sealed class ActionSessionForm : Form {
    readonly DirectRdpControl _rdp;
    readonly ToolStrip windowTools;
    public bool LoggedIn { get { return logged; } }
    /// <summary>
    /// closing blocks later display changes and event handling; changingDisplay guards
    /// SetFullScreen against the resize events it raises itself; restoreQueued allows only one
    /// pending restore; wasMinimized remembers a minimize until the next resize.
    /// </summary>
    bool closing, logged, fullScreen, changingDisplay, restoreQueued, wasMinimized;
    Rectangle windowedBounds;
    Size requestedResolution;
    Screen fullScreenMonitor;
    /// <summary>
    /// Held from HoldTrust until login completes or the form closes.
    /// </summary>
    Mutex trustLease;
    public string ResultMessage = "连接已关闭";

    public ActionSessionForm(string account) {
        Text = "赤域行动 · " + account;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 700);
        MinimumSize = new Size(640, 480);
        BackColor = Color.Black;
        KeyPreview = true;
        windowTools = new ToolStrip {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden
        };
        var restore = new ToolStripButton("恢复全屏");
        restore.Click += delegate { QueueDisplay(delegate { SetFullScreen(true); }); };
        windowTools.Items.Add(restore);
        _rdp = new DirectRdpControl { Dock = DockStyle.Fill };
        ((System.ComponentModel.ISupportInitialize)_rdp).BeginInit();
        Controls.Add(_rdp);
        Controls.Add(windowTools);
        ((System.ComponentModel.ISupportInitialize)_rdp).EndInit();
        // Login releases the per-host lease so another connect to that host can begin, then moves
        // to full screen.
        _rdp.LoginCompleted += delegate { logged = true; ReleaseTrust(); QueueDisplay(delegate { SetFullScreen(true); }); };
        _rdp.RequestFullScreen += delegate { QueueDisplay(delegate { SetFullScreen(true); }); };
        _rdp.RequestWindowed += delegate { QueueDisplay(delegate { SetFullScreen(false); }); };
        _rdp.RequestMinimize += delegate { QueueDisplay(delegate { WindowState = FormWindowState.Minimized; }); };
        _rdp.DisconnectedFromHost += c => {
            // Once closing is set, the disconnect caused by OnFormClosing neither overwrites
            // ResultMessage nor calls Close a second time.
            if (closing) return;
            ResultMessage = logged ? "已退出行动空间，可以重新登录" : "登录未完成（代码 " + c + "），请检查账号或密码";
            // Close is posted rather than called directly, so the form is not closed from inside
            // the ActiveX event callback.
            BeginInvoke((Action)Close);
        };
        _rdp.FatalError += c => {
            if (closing) return;
            ResultMessage = "连接异常（代码 " + c + "）";
            BeginInvoke((Action)Close);
        };
    }

    /// <summary>
    /// Defers the action through the message loop and checks closing and disposal again when it
    /// runs; it does nothing before the handle exists, because BeginInvoke needs one.
    /// </summary>
    void QueueDisplay(Action action) {
        if (closing || IsDisposed || !IsHandleCreated) return;
        BeginInvoke((Action)delegate { if (!closing && !IsDisposed) action(); });
    }

    void SetFullScreen(bool value) {
        // Changing WindowState, FormBorderStyle or Bounds raises OnResize, and changingDisplay
        // stops that from starting a nested display change.
        if (closing || changingDisplay) return;
        changingDisplay = true;
        try {
            if (value) {
                if (!fullScreen) {
                    // Windowed bounds are saved only on the switch from windowed mode;
                    // RestoreBounds gives the normal size when the form is maximized or minimized.
                    windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    fullScreenMonitor = Screen.FromControl(this);
                }
                fullScreen = true;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                windowTools.Visible = false;
                // The monitor is found again by device name; if it has been unplugged, the monitor
                // now holding the form is used.
                var monitor = Screen.AllScreens.FirstOrDefault(s => fullScreenMonitor != null
                    && s.DeviceName == fullScreenMonitor.DeviceName) ?? Screen.FromControl(this);
                fullScreenMonitor = monitor;
                Bounds = monitor.Bounds;
                if (!_rdp.Client.FullScreen) _rdp.Client.FullScreen = true;
                // Entering full screen can change the remote desktop size, so the chosen
                // resolution is requested again.
                RestoreSelectedResolution();
            } else {
                fullScreen = false;
                _rdp.Client.FullScreen = false;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.Sizable;
                windowTools.Visible = true;
                // Empty bounds mean full screen has never been entered, so the current size is
                // kept.
                if (!windowedBounds.IsEmpty) Bounds = windowedBounds;
            }
            _rdp.Focus();
        } finally {
            changingDisplay = false;
        }
    }

    void RestoreSelectedResolution() {
        // Works only after login while connected (Connected == 1), and only when the size differs;
        // for example, a request of 1920×1080 against a current 1280×720 sends an update, and an
        // equal size sends nothing.
        if (!logged || _rdp.Client.Connected != 1 || requestedResolution.IsEmpty) return;
        if (_rdp.Client.DesktopWidth == requestedResolution.Width
            && _rdp.Client.DesktopHeight == requestedResolution.Height) return;
        try {
            ((MSTSCLib.IMsRdpClient9)_rdp.Client).UpdateSessionDisplaySettings(
                (uint)requestedResolution.Width, (uint)requestedResolution.Height, 0, 0, 0, 100, 100);
        } catch (System.Runtime.InteropServices.COMException) {
            // A failed resize leaves the session running and records the message for when the form
            // closes.
            ResultMessage = "全屏已恢复，但所选分辨率未能应用，请重新进入行动空间";
        }
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (_rdp == null || closing || changingDisplay) return;
        // A minimize is only remembered here, so the next resize can tell a taskbar restore apart
        // from a user resize.
        if (WindowState == FormWindowState.Minimized) { wasMinimized = true; return; }
        bool restoringFromTaskbar = wasMinimized;
        wasMinimized = false;
        // The in-session connection bar/remote UI can restore the host window.
        // When that happens, return to the same display as native fullscreen.
        if (logged && ((restoringFromTaskbar && fullScreen) || WindowState == FormWindowState.Maximized)) {
            // Resize events can fire several times during one restore; restoreQueued makes sure
            // only one full-screen switch is queued.
            if (!restoreQueued) {
                restoreQueued = true;
                QueueDisplay(delegate {
                    restoreQueued = false;
                    SetFullScreen(true);
                });
            }
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // After login, Ctrl+Alt+Enter, Ctrl+Alt+Cancel and Ctrl+Alt+Pause toggle full screen and
        // are not passed on.
        if (logged && (keyData == (Keys.Enter | Keys.Control | Keys.Alt)
                || keyData == (Keys.Cancel | Keys.Control | Keys.Alt)
                || keyData == (Keys.Pause | Keys.Control | Keys.Alt))) {
            QueueDisplay(delegate { SetFullScreen(!fullScreen); });
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Takes ownership of a lease from EndpointTrust.AcquireLease; the form releases it.
    /// </summary>
    public void HoldTrust(Mutex lease) { trustLease = lease; }
    /// <summary>
    /// Setting the field to null makes a second call do nothing, so login and closing can both call
    /// this.
    /// </summary>
    void ReleaseTrust() {
        if (trustLease != null) {
            trustLease.ReleaseMutex();
            trustLease.Dispose();
            trustLease = null;
        }
    }

    public void BeginConnection(string host, int port, string account, string password, Size resolution) {
        requestedResolution = resolution;
        _rdp.Configure(host, port, account, password, resolution);
        // The form goes to full screen before Connect, so the session starts at the monitor size.
        SetFullScreen(true);
        _rdp.Client.Connect();
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // closing is set first so the disconnect event raised by Disconnect below is ignored by
        // the handlers.
        closing = true;
        ReleaseTrust();
        // The control may already have failed or not be active; those COM and ActiveX state errors
        // are ignored so the form still closes.
        try { if (_rdp.Client.Connected != 0) _rdp.Client.Disconnect(); }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (AxHost.InvalidActiveXStateException) { }
        base.OnFormClosing(e);
    }
}
}
