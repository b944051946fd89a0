/*
 * Tests Engine.Connect and Disconnect directly on a freshly installed machine. It checks which
 * method wins, whether the result is partial, cancellation, a tool that fails to start, and the
 * DNS switch. Each Step event is recorded as "index:score", so the order of tries can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Nova.Tests {
    /// <summary>The scan's rules, through Engine as Program creates it.</summary>
    public class EngineTests {
        /// <summary>
        /// Steps are added under a lock.
        /// </summary>
        private readonly List<string> steps = new List<string>();

        /// <summary>
        /// Resets the machine with these server arguments and extra settings, installs the files,
        /// and wires Step recording onto a new Engine.
        /// </summary>
        private Engine Create(string serverArgs, string settings = "") {
            App.Reset(serverArgs, settings);
            Installer.Install();
            Engine engine = new Engine(Settings.Load());
            engine.Step += (index, total, score, name) => { lock (steps) steps.Add(index + ":" + score); };
            return engine;
        }

        [Fact]
        public void SavedMethodIsTriedFirstAndKeptWhenItWorks() {
            Engine engine = Create("--open=-9", ",\"MethodId\":\"alt4\"");
            // With a saved method and no full scan, only method 4 is tried: first reported at -1,
            // then at 3.
            ConnectResult result = engine.Connect(false, CancellationToken.None);
            Assert.True(result.Success && !result.Partial);
            Assert.Equal(new[] { "4:-1", "4:3" }, steps);
            Assert.Contains("RUNNING", App.Run("sc", "query Nova"));
        }

        [Fact]
        public void FullMethodWinsOverPartialAndPartialIsKeptWhenNoneIsFull() {
            Engine engine = Create("--open=-9 --api \"--set-ttl 3\"");
            // The server opens Discord fully for alt4, so the full scan must pick alt4 as a full
            // result, not a partial one.
            ConnectResult result = engine.Connect(true, CancellationToken.None);
            Assert.Equal("alt4", result.Method.Id);
            Assert.False(result.Partial);

            // No method opens Discord fully here, and the API is reachable with one setting, so
            // the scan can only end with a partial result.
            engine = Create("--open none --api \"--set-ttl 3\"");
            // A tool that takes a second to load, as the real one does with its driver.
            string tool = Path.Combine(AppPaths.Bin, "goodbyedpi.exe");
            // The real tool is moved to ".now", and a script that sleeps one second and then execs
            // it takes its place.
            File.Move(tool, tool + ".now");
            File.WriteAllText(tool, "#!/bin/bash\nsleep 1\nexec \"$0.now\" \"$@\"\n");
            App.Run("chmod", "+x " + tool);
            result = engine.Connect(true, CancellationToken.None);
            Assert.True(result.Success && result.Partial);
            Assert.Equal("alt1", result.Method.Id);
            // The partial method is saved as the setting.
            Assert.Equal("alt1", Settings.Load().MethodId);
            // The partial method runs again once the scan has moved past it, and has taken hold
            // when the window checks Discord.
            Assert.True(NetCheck.CheckDiscord(6000).Api.Ok);
        }

        [Fact]
        public void CancelStopsTheScanAndKeepsAPartialMethodFound() {
            Engine engine = Create("--open none --api \"--set-ttl 3\"");
            CancellationTokenSource later = new CancellationTokenSource();
            // Cancels as soon as method 1 reports a non-negative score; the partial method found
            // before the cancel must still be returned.
            engine.Step += (index, total, score, name) => { if (index == 1 && score >= 0) later.Cancel(); };
            ConnectResult result = engine.Connect(true, later.Token);
            Assert.True(result.Cancelled && result.Success && result.Partial);
            Assert.Equal("alt1", result.Method.Id);
        }

        [Fact]
        public void ToolThatCannotStartEndsTheScanWithItsError() {
            Engine engine = Create("--open=-9");
            // Without the execute bit, the tool cannot start at the first method, so the scan
            // stops after step 0 with the FAILED 2 text.
            App.Run("chmod", "-x " + Path.Combine(AppPaths.Bin, "goodbyedpi.exe"));
            ConnectResult result = engine.Connect(true, CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal("Bağlantı aracı başlatılamadı", result.Title);
            Assert.Contains("FAILED 2", result.Message);
            Assert.Equal(new[] { "0:-1", "0:0" }, steps);

            // Without its driver the tool starts and stops at once, leaving its exit code.
            engine = Create("--open=-9");
            // With the driver file deleted, the failure is reported with the tool's exit code.
            File.Delete(Path.Combine(AppPaths.Bin, "WinDivert64.sys"));
            result = engine.Connect(false, CancellationToken.None);
            Assert.False(result.Success);
            Assert.Contains("hata kodu 2", result.Message);
        }

        [Fact]
        public void DnsIsSwitchedOnlyWhenAskedAndRestoredOnDisconnect() {
            Engine engine = Create("--open none");
            string asked = null;
            // Confirm receives the question. Restarting the server with an open method makes the
            // scan after the switch succeed.
            engine.Confirm = question => {
                asked = question;
                // The switch "helps": the next scan finds an open method.
                App.Server("--open=-9");
                return true;
            };
            ConnectResult result = engine.Connect(false, CancellationToken.None);
            Assert.Contains("Cloudflare", asked);
            Assert.True(result.Success);
            string backup = engine.Settings.DnsBackup;
            Assert.NotNull(backup);
            string applied = App.StubLog("netsh.log");
            if (backup != "") Assert.Contains("1.1.1.1", applied);

            // Disconnect must clear the saved backup and remove the service. With a backup, it
            // also writes more netsh commands to restore the DNS.
            engine.Disconnect();
            Assert.Null(Settings.Load().DnsBackup);
            Assert.Contains("1060", App.Run("sc", "query Nova"));
            if (backup != "") Assert.True(App.StubLog("netsh.log").Length > applied.Length);
        }
    }
}
