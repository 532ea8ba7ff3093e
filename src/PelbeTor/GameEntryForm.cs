/*
 * The entry window: finds the typed account in the catalog, checks and remembers the endpoint's
 * pinned identity (the old endpoint when the new one can't be reached), then opens the session.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelbeTor {
/// <summary>
/// Gathers account, password and resolution, and hands them to EnterSession. EnterSession resolves
/// the account, verifies the endpoint's identity, and then shows an ActionSessionForm modally over
/// this window.
/// </summary>
internal sealed class GameEntryForm : Form {
    readonly ScenePanel scene;
    internal readonly TextBox accountBox;
    readonly TextBox passwordBox;
    readonly ComboBox resolutionBox;
    /// <summary>
    /// This array runs parallel to the items in resolutionBox, so the selected index in the box is
    /// also the index into this array.
    /// </summary>
    readonly Size[] resolutions;
    readonly Button enterButton;
    internal readonly Label statusLine;

    public GameEntryForm() {
        Text = "赤域行动";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // Every coordinate below is a design value multiplied by s, with the cast truncating. At s
        // = 1.5 the 960×540 client area becomes 1440×810.
        float s = DpiSupport.Scale(this);
        ClientSize = new Size((int)(960 * s), (int)(540 * s));
        scene = new ScenePanel { Dock = DockStyle.Fill };
        Controls.Add(scene);
        accountBox = new TextBox();
        passwordBox = new TextBox { UseSystemPasswordChar = true };
        resolutionBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // The first choice is the current screen's own size, and it is the default because
        // SelectedIndex is set to 0.
        resolutions = new[] { Screen.FromControl(this).Bounds.Size, new Size(1920, 1080), new Size(1600, 900), new Size(1280, 720) };
        foreach (Size r in resolutions) resolutionBox.Items.Add(r.Width + " × " + r.Height);
        resolutionBox.SelectedIndex = 0;
        string[] captions = { "账号", "密码", "分辨率" };
        Control[] fields = { accountBox, passwordBox, resolutionBox };
        // The rows are 60 units apart, with each caption placed 20 units above its field. For
        // example, i = 2 puts the caption at 270 and the resolution box at 290.
        for (int i = 0; i < fields.Length; i++) {
            scene.Controls.Add(new Label {
                Text = captions[i], ForeColor = Color.White, BackColor = Color.Transparent,
                Bounds = new Rectangle((int)(330 * s), (int)((150 + i * 60) * s), (int)(300 * s), (int)(20 * s))
            });
            fields[i].Bounds = new Rectangle((int)(330 * s), (int)((170 + i * 60) * s), (int)(300 * s), (int)(24 * s));
            scene.Controls.Add(fields[i]);
        }
        enterButton = new Button { Text = "进入行动空间", Bounds = new Rectangle((int)(330 * s), (int)(350 * s), (int)(300 * s), (int)(36 * s)) };
        enterButton.Click += delegate { EnterSession(); };
        statusLine = new Label {
            ForeColor = Color.White, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle((int)(20 * s), (int)(400 * s), (int)(920 * s), (int)(40 * s))
        };
        scene.Controls.Add(enterButton);
        scene.Controls.Add(statusLine);
        // AcceptButton makes Enter fire the same click that the button does. The tests also go
        // through this path with PerformClick.
        AcceptButton = enterButton;
    }

    /// <summary>
    /// While busy, the button stays disabled so that a second EnterSession cannot start during an
    /// await. Invalidate repaints the scene with its new Dim state.
    /// </summary>
    void SetBusy(bool busy) {
        enterButton.Enabled = !busy;
        scene.Dim = busy;
        scene.Invalidate();
    }

    /// <summary>
    /// This is async void because it is started from a click. An exception that none of the catch
    /// clauses below accept escapes to the UI thread.
    /// </summary>
    async void EnterSession() {
        ServerEntry entry = ServerCatalog.Find(accountBox.Text);
        // An unknown or empty account returns before SetBusy, so nothing is dimmed and no network
        // call is made.
        if (entry == null) {
            statusLine.Text = "未找到该账号，请检查后重试";
            return;
        }
        // The inputs are read before the first await, so later edits to the boxes do not change
        // this attempt.
        string host = entry.NewHost, password = passwordBox.Text;
        int port = entry.NewPort;
        Size size = resolutions[resolutionBox.SelectedIndex];
        statusLine.Text = "正在核验入口…";
        SetBusy(true);
        try {
            Mutex lease;
            try {
                lease = await Attempt(entry, host, port);
            } catch (Exception ex) when ((ex is IOException || ex is SocketException) && !string.IsNullOrEmpty(entry.OldHost)) {
                host = entry.OldHost;
                port = entry.OldPort;
                lease = await Attempt(entry, host, port);
            }
            using (var session = new ActionSessionForm(entry.Account)) {
                // The session takes the lease that Attempt kept after it succeeded.
                session.HoldTrust(lease);
                // Connecting waits until the dialog is shown. A synchronous failure is stored as
                // the result and closes the dialog, so ShowDialog still returns.
                session.Shown += delegate {
                    try {
                        session.BeginConnection(host, port, entry.Account, password, size);
                    } catch (Exception ex) {
                        session.ResultMessage = ex.Message;
                        session.Close();
                    }
                };
                session.ShowDialog(this);
                statusLine.Text = session.ResultMessage;
                // After a failed session, focus goes back to the password box so the user can
                // retry.
                if (!session.LoggedIn) passwordBox.Focus();
            }
        } catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidOperationException) {
            statusLine.Text = ex.Message;
        } finally {
            SetBusy(false);
        }
    }

    // The lease is taken and released on the UI thread; only the network check runs off it.
    static async Task<Mutex> Attempt(ServerEntry entry, string host, int port) {
        // The per-host lease is taken before verification starts, and it is held only if both
        // Verify and Remember succeed.
        Mutex lease = EndpointTrust.AcquireLease(host);
        try {
            // Verify runs on the thread pool and returns the certificate's DER bytes. The await
            // resumes on the UI context.
            byte[] der = await Task.Run(() => EndpointTrust.Verify(entry, host, port));
            EndpointTrust.Remember(host, port, der);
            return lease;
        } catch {
            // Mutex ownership belongs to the thread that acquired it, so the release here has to
            // happen on that same thread. On any failure, the lease is released and disposed
            // before the exception is rethrown, so a caller only holds a lease after a success.
            lease.ReleaseMutex();
            lease.Dispose();
            throw;
        }
    }
}
}
