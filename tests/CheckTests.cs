/*
 * Tests what the window shows after start-up for different service setups, the ISP and Discord
 * rows reported from the test server, and the banner raised by a running process named avp. It
 * also checks that the Discord probe ends at its timeout when a server never answers. Each window
 * test resets the machine through App, starts the app, waits for the expected texts, and stops it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Nova.Tests {
    /// <summary>The start-up checks, in the window as Program starts it, and the probe's rules.</summary>
    public class CheckTests {
        /// <summary>
        /// The executable path is wrapped in escaped quotes inside the binPath value, so a path
        /// with spaces stays one argument for sc.
        /// </summary>
        private static string ServiceBinPath(string args) {
            return "binPath= \"\\\"" + Path.Combine(AppPaths.Bin, "goodbyedpi.exe") + "\\\" " + args + "\"";
        }

        [Fact]
        public void StartShowsTheServiceState() {
            App.Reset();
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
            // A service check that finished before the window was built is shown at the title's full size.
            Assert.True(App.On(delegate {
                Engine engine = App.Field<Engine>(App.Form, "engine");
                StartupInfo info = StartupInfo.Begin(engine);
                info.Service.Wait();
                using (MainForm early = new MainForm(engine, false, info))
                    return App.Field<TextLine>(early, "title").Font == Theme.Font(19f, true);
            }));
            App.Stop();

            // A running service named Nova must show as connected, with info row 1 reading "Açık".
            App.Run("sc", "create Nova " + ServiceBinPath("-9"));
            App.Run("sc", "start Nova");
            App.Until(() => App.StubLog("goodbyedpi.args") != "");
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı" && App.Info(1) == "Açık");
            App.Stop();

            App.Run("sc", "delete Nova");
            // A running service under the other name must make the detail text offer the takeover.
            App.Run("sc", "create GoodbyeDPI " + ServiceBinPath("-5"));
            App.Run("sc", "start GoodbyeDPI");
            App.Start();
            App.Until(() => App.Text("detail").Contains("Nova devralır"));
            App.Stop();
        }

        [Fact]
        public void StartShowsTheIspAndDiscordAccess() {
            App.Reset("--open=-9 --isp \"Test Kablo\"");
            App.Start();
            App.Until(() => App.Info(0) == "Test Kablo" && App.Info(1) == "Engelli");
            App.Stop();

            // With these server arguments, the ISP row must fall back to "Bilinmiyor".
            App.Reset("--port 1");
            App.Start();
            App.Until(() => App.Info(0) == "Bilinmiyor");
            App.Stop();
        }

        [Fact]
        public void BlockingAntivirusShowsTheBanner() {
            App.Reset();
            string avp = Path.Combine(App.State, "avp");
            // A copy of sleep named avp runs for 60 seconds; the finally kills it even when an
            // assertion fails.
            File.Copy("/bin/sleep", avp, true);
            using (Process av = Process.Start(avp, "60")) {
                try {
                    App.Start();
                    App.Until(() => App.On(() => App.Field<Banner>(App.Form, "banner").Visible));
                    Assert.Contains("Kaspersky", App.Text("banner"));
                }
                finally { av.Kill(); }
            }
            App.Stop();
        }

        [Fact]
        public void ProbeOfAServerThatNeverAnswersEndsAtTheTimeout() {
            // Port 0 picks a free port. Connections are queued but never answered, so all three
            // probes must fail and the whole check must return within 2500 ms of its 1000 ms
            // timeout.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
            Settings.Current = new Settings { ApiUrl = url, GatewayUrl = url, CdnUrl = url };
            Stopwatch clock = Stopwatch.StartNew();
            DiscordCheck check = NetCheck.CheckDiscord(1000);
            Assert.True(clock.ElapsedMilliseconds < 2500);
            Assert.False(check.Api.Ok || check.Gateway.Ok || check.Cdn.Ok);
            silent.Stop();
        }
    }
}
