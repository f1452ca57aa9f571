/*
 * Runs as a single tray-resident instance that asks for an SSH password, opens an SSH session and
 * forwards local port 3390 to port 3389 on the server's own localhost, then starts the Remote
 * Desktop client against that local port. Main rejects a second instance with a named mutex and
 * refuses to start when another program already listens on the port. It then shows the tray icon
 * and starts the connect flow. StartConnectFlow prompts on the UI thread and runs TryConnect on a
 * worker, and both share the static client, forwardedPort and trustedHostKey fields. A five-second
 * timer drops a dead client and warns through a balloon, and double-click or Reconnect restarts
 * the flow.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace RDPTunneler
{
    static class Launcher
    {
        const string Host = "tunnel.example";
        const int SshPort = 22;
        const string User = "tunneluser";
        const int LocalPort = 3390;
        const string RemoteTargetHost = "localhost";
        const int RemoteTargetPort = 3389;
        const int MaxAttempts = 3;
        const int ConnectTimeoutMs = 15_000;

        static SshClient? client;
        static ForwardedPortLocal? forwardedPort;
        static NotifyIcon? trayIcon;
        static System.Windows.Forms.Timer? keepAlive;
        static Mutex? instanceMutex;
        /// <summary>
        /// Holds the first host key seen in this process. Every later connection must present the
        /// same bytes or the handshake is refused.
        /// </summary>
        static byte[]? trustedHostKey;
        /// <summary>
        /// Stops overlapping flows when double-click, Reconnect and startup fire close together. It
        /// is reset only when the loop ends without exiting the app.
        /// </summary>
        static bool connectFlowRunning;

        /// <summary>
        /// Chooses by the OS installation UI culture, not the current user's: "zh" gives the zh
        /// text, "vi" the vi text, and any other code falls back to English.
        /// </summary>
        static string L(string en, string zh, string vi)
        {
            var lang = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            if (lang == "zh") return zh;
            if (lang == "vi") return vi;
            return en;
        }

        static string PromptTitle => L("SSH Password", "SSH 密碼", "Mật khẩu SSH");
        static string PromptLabel => L("Password to connect to tunnel.example:", "連線至 tunnel.example 的密碼：", "Mật khẩu để kết nối tới tunnel.example:");
        static string RetryBubble => L("Authentication failed. Please try again.", "驗證失敗，請再試一次。", "Xác thực thất bại. Vui lòng thử lại.");
        static string TunnelLost => L("SSH tunnel lost. Click tray icon to retry.", "SSH 隧道已中斷，請按系統匣圖示重試。", "Tunnel SSH bị mất. Nhấp vào biểu tượng khay để thử lại.");
        static string TooMany => L("Too many wrong passwords. Application will close.", "輸入密碼錯誤次數過多，應用程式即將關閉。", "Quá nhiều lần nhập sai mật khẩu. Ứng dụng sẽ đóng.");
        static string AppTitle => L("RDPTunneler", "RDPTunneler", "RDPTunneler");
        static string Reconnect => L("Reconnect", "重新連線", "Kết nối lại");
        static string Exit => L("Exit", "結束", "Thoát");
        static string Cancel => L("Cancel", "取消", "Hủy");
        static string AlreadyRunning => L(
            "RDPTunneler is already running in the system tray.\nThe Remote Desktop connection has been opened.",
            "RDPTunneler 已在系統匣中執行。\n已開啟遠端桌面連線。",
            "RDPTunneler đang chạy trên khay hệ thống.\nKết nối Màn hình Từ xa đã được mở.");
        static string PortOccupied => L(
            $"Port {LocalPort} is already in use by another program, and no RDPTunneler is running.\nPlease close the program using port {LocalPort} and try again.",
            $"連接埠 {LocalPort} 已被其他程式佔用，而且沒有執行中的 RDPTunneler。\n請關閉使用連接埠 {LocalPort} 的程式後再試一次。",
            $"Cổng {LocalPort} đang được chương trình khác sử dụng và không có RDPTunneler nào đang chạy.\nVui lòng đóng chương trình đang dùng cổng {LocalPort} rồi thử lại.");

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Owns the mutex from creation. isNew is false only when another process already holds
            // this name, so the second copy just reopens mstsc against the existing tunnel and
            // quits.
            instanceMutex = new Mutex(true, "RDPTunneler_SingleInstance", out bool isNew);
            if (!isNew)
            {
                MessageBox.Show(
                    AlreadyRunning,
                    AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                Process.Start("mstsc", $"/v:localhost:{LocalPort}");
                instanceMutex.Dispose();
                return;
            }

            // Reached only when no other instance holds the mutex, so a listener on LocalPort here
            // belongs to some other program.
            if (IsPortOccupied())
            {
                MessageBox.Show(
                    PortOccupied,
                    AppTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                instanceMutex.Dispose();
                return;
            }

            SetupTrayIcon();
            ShowTrayIcon(true);
            StartConnectFlow();

            keepAlive = new System.Windows.Forms.Timer { Interval = 5000 };
            keepAlive.Tick += OnKeepAlive;
            keepAlive.Start();

            // Runs a message loop with no main form. It returns only after Application.Exit in
            // CleanupAndExit.
            Application.Run();

            keepAlive.Tick -= OnKeepAlive;
            keepAlive.Dispose();
            instanceMutex.Dispose();
        }

        /// <summary>
        /// Reports a loss only when a client exists but is no longer connected. Nulling it makes
        /// the balloon appear once per loss, and no reconnect is attempted here.
        /// </summary>
        static void OnKeepAlive(object? s, EventArgs e)
        {
            if (client is null || !client.IsConnected)
            {
                if (client is not null)
                {
                    client.Dispose();
                    client = null;
                    ShowBalloon(TunnelLost);
                }
            }
        }

        /// <summary>
        /// Async void lets the tray handlers fire it and move on. Each await resumes on the UI
        /// thread, so dialogs and balloons stay there. Cancel or an empty password ends quietly.
        /// With MaxAttempts 3, two wrong passwords each show the retry balloon and the third closes
        /// the app.
        /// </summary>
        static async void StartConnectFlow()
        {
            if (connectFlowRunning)
                return;
            connectFlowRunning = true;
            int attempts = 0;
            while (true)
            {
                string? password = PromptPassword();
                if (password is null)
                    break;

                bool? ok = await Task.Run(() => TryConnect(password));
                if (ok == true)
                {
                    Process.Start("mstsc", $"/v:localhost:{LocalPort}");
                    break;
                }
                if (ok is null)
                {
                    ShowBalloon(TunnelLost);
                    break;
                }

                attempts++;
                if (attempts >= MaxAttempts)
                {
                    MessageBox.Show(
                        TooMany,
                        AppTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    CleanupAndExit();
                    return;
                }
                ShowBalloon(RetryBubble);
            }
            connectFlowRunning = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread and reports three outcomes: true when forwarding started,
        /// false for a rejected password, and null for any other failure, which the caller treats
        /// as a lost tunnel rather than a wrong password.
        /// </summary>
        static bool? TryConnect(string password)
        {
            try
            {
                var authMethod = new PasswordAuthenticationMethod(User, password);
                var newClient = new SshClient(
                    new ConnectionInfo(Host, SshPort, User, authMethod)
                    {
                        Timeout = TimeSpan.FromMilliseconds(ConnectTimeoutMs),
                    });
                newClient.HostKeyReceived += (sender, e) =>
                {
                    // Trust on first use: the first key received is stored, and comparing it with
                    // itself passes, so the first connection always succeeds.
                    trustedHostKey ??= e.HostKey;
                    e.CanTrust = trustedHostKey.AsSpan().SequenceEqual(e.HostKey);
                };
                newClient.Connect();
                // Publishes the session only after Connect succeeds, so OnKeepAlive never sees a
                // half-built client.
                client = newClient;

                // Clears whatever still holds LocalPort, such as a listener left from an earlier
                // session, waiting at most 1.5 s. Forwarding proceeds even if the kill has not
                // finished.
                Task.Run(() => KillLocalListener(LocalPort)).Wait(1500);

                forwardedPort = new ForwardedPortLocal(
                    "127.0.0.1", (uint)LocalPort, RemoteTargetHost, (uint)RemoteTargetPort);
                client.AddForwardedPort(forwardedPort);
                forwardedPort.Start();
                // Pauses half a second before the caller launches mstsc.
                Thread.Sleep(500);
                return true;
            }
            catch (SshAuthenticationException)
            {
                CloseSession();
                return false;
            }
            catch (SshConnectionException)
            {
                CloseSession();
                return null;
            }
            catch (Exception)
            {
                CloseSession();
                return null;
            }
        }

        /// <summary>
        /// Swallows errors from both calls and clears client so the keep-alive timer does not
        /// report this deliberate close as a lost tunnel.
        /// </summary>
        static void CloseSession()
        {
            try { client?.Disconnect(); } catch { }
            try { client?.Dispose(); } catch { }
            client = null;
        }

        /// <summary>
        /// Stops forwarding before disconnecting and hides the icon so it does not linger in the
        /// tray. Application.Exit then ends the loop in Main.
        /// </summary>
        static void CleanupAndExit()
        {
            try { forwardedPort?.Stop(); } catch { }
            try { client?.Disconnect(); } catch { }
            try { client?.Dispose(); } catch { }
            ShowTrayIcon(false);
            Application.Exit();
        }

        static void SetupTrayIcon()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(Reconnect, null, (s, e) =>
            {
                // Ignored while the session is up and the local port accepts a connection.
                // Otherwise a new password flow starts.
                if (client is not null && client.IsConnected && IsTunnelUp())
                    return;
                StartConnectFlow();
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Exit, null, (s, e) => CleanupAndExit());

            trayIcon = new NotifyIcon
            {
                Text = $"{User}@{Host}\nlocalhost:{LocalPort} -> {RemoteTargetHost}:{RemoteTargetPort}",
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!,
                ContextMenuStrip = menu,
                Visible = false,
            };

            // Double-click opens Remote Desktop if the tunnel answers, and otherwise starts the
            // password flow.
            trayIcon.DoubleClick += (s, e) =>
            {
                if (client is not null && client.IsConnected && IsTunnelUp())
                {
                    Process.Start("mstsc", $"/v:localhost:{LocalPort}");
                    return;
                }
                StartConnectFlow();
            };
        }

        static void ShowTrayIcon(bool visible)
        {
            trayIcon!.Visible = visible;
        }

        static bool IsTunnelUp()
        {
            try
            {
                using var sock = new TcpClient();
                bool connected = sock.ConnectAsync("127.0.0.1", LocalPort).Wait(500);
                return connected && sock.Connected;
            }
            catch { }
            return false;
        }

        static bool IsPortOccupied()
        {
            try
            {
                var psi = new ProcessStartInfo("netstat", "-ano")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using var p = Process.Start(psi)!;
                string output = p.StandardOutput.ReadToEnd();
                foreach (string line in output.Split('\n'))
                {
                    // The trailing space keeps ports such as 33901 from matching.
                    if (line.Contains($":{LocalPort} "))
                    {
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 5 && parts[0] == "TCP" && parts[1].EndsWith($":{LocalPort}") && parts[3] == "LISTENING")
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        static void ShowBalloon(string text)
        {
            try
            {
                trayIcon!.ShowBalloonTip(5000, AppTitle, text, ToolTipIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Shows a modal, always-on-top dialog. It returns null when the user cancels, closes the
        /// window or leaves the box empty, and returns the typed text otherwise.
        /// </summary>
        static string? PromptPassword()
        {
            var form = new Form
            {
                Text = PromptTitle,
                Size = new Size(380, 150),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                TopMost = true,
            };

            var label = new Label
            {
                Text = PromptLabel,
                Location = new Point(10, 15),
                Size = new Size(350, 20),
            };
            form.Controls.Add(label);

            var textBox = new TextBox
            {
                Location = new Point(10, 45),
                Size = new Size(350, 20),
                UseSystemPasswordChar = true,
            };
            form.Controls.Add(textBox);

            var okButton = new Button
            {
                Text = "OK",
                Location = new Point(180, 80),
                Size = new Size(75, 25),
                DialogResult = DialogResult.OK,
            };
            form.Controls.Add(okButton);

            var cancelButton = new Button
            {
                Text = Cancel,
                Location = new Point(265, 80),
                Size = new Size(75, 25),
                DialogResult = DialogResult.Cancel,
            };
            form.Controls.Add(cancelButton);

            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            textBox.Focus();

            var result = form.ShowDialog();
            // Read before Dispose, since the controls are destroyed with the form.
            string? pwd = textBox.Text;
            form.Dispose();

            if (result != DialogResult.OK || pwd.Length == 0)
                return null;

            return pwd;
        }

        /// <summary>
        /// Unlike IsPortOccupied, it matches any TCP row whose local address ends in :port,
        /// whatever its state. It kills the PID in the fifth column of each match, so one call can
        /// end several processes.
        /// </summary>
        static void KillLocalListener(int port)
        {
            try
            {
                var psi = new ProcessStartInfo("netstat", "-ano")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using var p = Process.Start(psi)!;
                string output = p.StandardOutput.ReadToEnd();
                foreach (string line in output.Split('\n'))
                {
                    if (!line.Contains($":{port} "))
                        continue;
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 5 || parts[0] != "TCP" || !parts[1].EndsWith($":{port}"))
                        continue;
                    // int.Parse accepts the trailing '\r' left by splitting Windows output on
                    // '\n', since trailing whitespace is allowed. A failed parse or kill skips
                    // just that row.
                    try { Process.GetProcessById(int.Parse(parts[4]))?.Kill(); } catch { }
                }
            }
            catch { }
        }
    }
}
