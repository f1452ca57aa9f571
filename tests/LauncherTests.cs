/*
 * Exercises the private static members of RDPTunneler's Launcher through reflection, calling
 * methods by name and reading or resetting its static fields. Those fields are shared by every
 * test, so Dispose stops the forwarded port, disposes the client and clears the fields after each
 * test. Tests also start and kill outside processes (pkill, far-side, python3, mono, xwininfo) and
 * use WinForms timers to click through dialogs that block the calling thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet;
using Xunit;

namespace RDPTunneler.Tests
{
    // Runs against the far end of stubs/far-side, with stubs/ first on PATH and a display (README's test command).
    public class LauncherTests : IDisposable
    {
        const string Password = "tunnelpass";
        /// <summary>
        /// Only non-public static members are found; a name that matches nothing gives null, and
        /// the null-forgiving call then throws.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// With throwOnError true, a missing assembly or type fails here, during type
        /// initialization, before any test body runs.
        /// </summary>
        static readonly Type Launcher = Type.GetType("RDPTunneler.Launcher, RDPTunneler", true)!;

        /// <summary>
        /// The target is null because the members are static; a bool result comes back boxed, so
        /// callers cast it.
        /// </summary>
        static object? Call(string name, params object?[] args) => Launcher.GetMethod(name, Private)!.Invoke(null, args);
        static object? Get(string name) => Launcher.GetField(name, Private)!.GetValue(null);
        static void Set(string name, object? value) => Launcher.GetField(name, Private)!.SetValue(null, value);

        // TryConnect ends whatever process listens on :3390, so no test leaves a listener of its own there.
        public void Dispose()
        {
            (Get("forwardedPort") as ForwardedPortLocal)?.Stop();
            (Get("client") as SshClient)?.Dispose();
            // Clearing the fields after Stop and Dispose means the next test starts with empty
            // fields.
            Set("forwardedPort", null);
            Set("client", null);
            Set("trustedHostKey", null);
        }

        [Fact]
        public void TunnelCarriesBytesWithTheRightPasswordOnly()
        {
            // Bytes sent into :3390 should return unchanged only if the tunnel reaches this
            // listener on :3389, which writes each chunk back.
            var echo = new TcpListener(IPAddress.Loopback, 3389);
            echo.Start();
            try
            {
                Task.Run(() =>
                {
                    using var peer = echo.AcceptTcpClient();
                    var stream = peer.GetStream();
                    var buffer = new byte[64];
                    int read;
                    // Read returns 0 once the peer closes, ending the echo loop.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        stream.Write(buffer, 0, read);
                });

                // With the far side down, the right password is not counted as a wrong one.
                Process.Start("pkill", "-f rdptunneler_sshd_config")!.WaitForExit();
                // The assertion waits until far-side is restarted, so a failure here leaves the
                // server running for later tests.
                var withoutServer = Call("TryConnect", Password);
                Process.Start("far-side")!.WaitForExit();
                Assert.Null(withoutServer);

                // TryConnect has three outcomes, null, false or true; only the non-null ones are
                // cast.
                Assert.False((bool)Call("TryConnect", "wrong password")!);
                Assert.True((bool)Call("TryConnect", Password)!);

                using var local = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    ReceiveTimeout = 5000,
                };
                local.Connect("127.0.0.1", 3390);
                var sent = new byte[] { 1, 2, 3, 4, 5 };
                local.Send(sent);
                var received = new byte[sent.Length];
                // Receive can return fewer bytes than asked, so this loop gathers all five;
                // ReceiveTimeout makes a stalled tunnel throw instead of hanging.
                for (int n = 0; n < received.Length;)
                    n += local.Receive(received, n, received.Length - n, SocketFlags.None);
                Assert.Equal(sent, received);
            }
            finally
            {
                echo.Stop();
            }
        }

        [Fact]
        public void AnotherHostKeyThanThePinnedOneIsRefused()
        {
            // A three-byte key cannot match the server's key, so the connection is expected to
            // give null, the same result as an unreachable server.
            Set("trustedHostKey", new byte[] { 1, 2, 3 });
            Assert.Null(Call("TryConnect", Password));
        }

        [Fact]
        public async Task KeepAliveDropsALostSessionButNotOneStillConnecting()
        {
            // The 200 ms sleep lets TryConnect start on the worker thread before OnKeepAlive runs,
            // and the connection must still succeed.
            var connecting = Task.Run(() => (bool)Call("TryConnect", Password)!);
            Thread.Sleep(200);
            Call("OnKeepAlive", null, EventArgs.Empty);
            Assert.True(await connecting);

            var client = (SshClient)Get("client")!;
            // This pattern ends the server-side session process for tunneluser while the listening
            // sshd stays up.
            Process.Start("pkill", "-f \"^sshd: tunneluser\"")!.WaitForExit();
            // Polls for up to 10 s until the client notices the loss; only then is OnKeepAlive
            // expected to clear the field.
            Assert.True(SpinWait.SpinUntil(() => !client.IsConnected, 10_000));
            Call("OnKeepAlive", null, EventArgs.Empty);
            Assert.Null(Get("client"));
        }

        [Fact]
        public void PortGuardSeesAForeignListenerAndTheCleanupEndsIt()
        {
            Assert.False((bool)Call("IsPortOccupied")!);
            // SO_REUSEADDR lets the bind succeed while an earlier socket on :3390 lingers; accept
            // then blocks until the peer connects.
            using var squatter = Python("s = socket.socket(); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); "
                + "s.bind(('127.0.0.1', 3390)); s.listen(); c = s.accept()");
            Process? peer = null;
            try
            {
                Assert.True(SpinWait.SpinUntil(() => (bool)Call("IsPortOccupied")!, 5000));
                // The peer adds an established connection on :3390 beside the listener, and only
                // the listener's owner should be ended.
                peer = Python("c = socket.create_connection(('127.0.0.1', 3390))");
                Thread.Sleep(500);
                Call("KillLocalListener", 3390);
                Assert.True(squatter.WaitForExit(5000));

                // The peer's connection to :3390 is neither ended nor, once closed, seen as a listener.
                Assert.False(peer.WaitForExit(500));
                Assert.False((bool)Call("IsPortOccupied")!);
            }
            finally
            {
                foreach (var process in new[] { squatter, peer })
                {
                    if (process is not null && !process.HasExited)
                        process.Kill();
                }
                peer?.Dispose();
            }
        }

        static Process Python(string code)
        {
            // The script sleeps 60 s to keep its sockets open; code must avoid double quotes,
            // which would end the -c argument.
            return Process.Start(new ProcessStartInfo("python3", $"-c \"import socket, time; {code}; time.sleep(60)\"")
            {
                UseShellExecute = false,
            })!;
        }

        [Fact]
        public void PromptReturnsTheTypedPasswordAndNullWhenEmpty()
        {
            Assert.Equal("secret", Prompt("secret"));
            Assert.Null(Prompt(""));
        }

        static string? Prompt(string typed)
        {
            // This timer ticks on the message loop that runs while the modal prompt is shown,
            // retrying every 200 ms until a form is open.
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form is null)
                    return;
                timer.Stop();
                // Single throws unless the prompt has exactly one TextBox.
                form.Controls.OfType<TextBox>().Single().Text = typed;
                ((Button)form.AcceptButton).PerformClick();
            };
            timer.Start();
            return (string?)Call("PromptPassword");
        }

        [Fact]
        public void TrayExitStopsTheTunnel()
        {
            Call("SetupTrayIcon");
            var items = ((NotifyIcon)Get("trayIcon")!).ContextMenuStrip.Items.Cast<ToolStripItem>();

            // A second Reconnect while the first one's prompt is open opens no second prompt.
            int prompts = 0;
            // The again timer clicks Reconnect a second time at 300 ms; the close timer records
            // how many forms are open, then closes the newest, so the modal loop ends.
            using (var again = new System.Windows.Forms.Timer { Interval = 300 })
            using (var close = new System.Windows.Forms.Timer { Interval = 1000 })
            {
                again.Tick += (s, e) =>
                {
                    again.Stop();
                    items.First().PerformClick();
                };
                close.Tick += (s, e) =>
                {
                    prompts = Math.Max(prompts, Application.OpenForms.Count);
                    if (Application.OpenForms.Count > 0)
                        Application.OpenForms[Application.OpenForms.Count - 1].Close();
                };
                again.Start();
                close.Start();
                // This click blocks inside the modal prompt until the close timer closes it.
                items.First().PerformClick();
            }
            Assert.Equal(1, prompts);

            Assert.True((bool)Call("TryConnect", Password)!);
            items.Last().PerformClick();
            // After Exit, the last menu item, a connection to :3390 must be refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 3390));
        }

        [Fact]
        public void StartShowsThePromptInTheSystemLanguage()
        {
            // CodeBase is a file URI; LocalPath turns it into a path for mono.
            var exe = new Uri(Launcher.Assembly.CodeBase).LocalPath;
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
            start.EnvironmentVariables["LANG"] = "vi_VN.UTF-8";
            // LC_ALL would override LANG, so it is removed.
            start.EnvironmentVariables.Remove("LC_ALL");
            using var program = Process.Start(start)!;
            try
            {
                // timeout stops the search after 30 s with a non-zero code; 0 means grep found the
                // Vietnamese window title.
                using var search = Process.Start("timeout",
                    "30 sh -c 'until xwininfo -root -tree | grep -q \"Mật khẩu SSH\"; do sleep 1; done'")!;
                search.WaitForExit();
                Assert.Equal(0, search.ExitCode);
            }
            finally
            {
                program.Kill();
            }
        }
    }
}
