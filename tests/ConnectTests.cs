/*
 * Tests connecting, stopping, rescanning and disconnecting by clicking the window's controls and
 * reading its private fields through App. It covers the scan reaching alt4, the DNS question and
 * error dialogs, the saved method, and the auto-start setting.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Nova.Tests {
    /// <summary>The connection jobs of the window, through MainForm as Program starts it.</summary>
    public class ConnectTests {
        /// <summary>
        /// The state field is read through reflection and compared by its enum name.
        /// </summary>
        private static string State() { return App.On(() => App.Field<object>(App.Form, "state").ToString()); }

        /// <summary>
        /// The loop button's step array stays null until a scan begins.
        /// </summary>
        private static int[] Steps() { return App.On(() => App.Field<int[]>(App.Field<LoopButton>(App.Form, "loop"), "steps")); }

        private static void Ready() {
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
        }

        [Fact]
        public void ConnectScansToTheOpenMethodAndStaysConnectedAfterARestart() {
            App.Reset("--open=-9");
            Ready();
            App.Click("connectionAction");
            App.Until(() => State() == "Busy" && Steps() != null);
            App.Until(() => Steps() != null && Steps()[3] == 0);
            App.Until(() => State() == "Active");
            // Info row 2 names the method in use.
            Assert.Equal("Alternatif 4", App.Info(2));
            App.Stop();

            // The service outlives the process, so a fresh start must still show the connection
            // and the same method.
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı" && App.Info(2) == "Alternatif 4");
            App.Stop();
        }

        [Fact]
        public void NoOpenMethodAsksForDnsThenShowsTheError() {
            App.Reset("--open none");
            Ready();
            App.Click("connectionAction");
            // Two dialogs appear in order: the DNS question, answered No, then the error.
            Assert.Contains("Cloudflare", App.Answer("Nova", DialogResult.No));
            Assert.Contains("Hiçbir yöntem", App.Answer("Nova · Bağlantı kurulamadı", DialogResult.OK));
            Assert.Equal("Error", State());
            Assert.Equal("Hiçbir yöntem Discord'u açamadı.", App.Text("detail"));
            App.Stop();
        }

        [Fact]
        public void StopEndsAScanAndRescanTriesEveryMethod() {
            App.Reset("--open=-9", ",\"MethodId\":\"alt4\"");
            Ready();
            App.Click("rescanBtn");
            // Stop is clicked while the rescan is still running, when its first step reads -1.
            App.Until(() => Steps() != null && Steps()[0] == -1);
            App.Click("connectionAction");
            App.Until(() => State() == "Idle");
            // Error 1060 from sc means the service does not exist, so stopping has removed it.
            Assert.Contains("1060", App.Run("sc", "query Nova"));

            App.Click("rescanBtn");
            App.Until(() => State() == "Active");
            Assert.Equal("Alternatif 4", App.Info(2));
            App.Stop();
        }

        [Fact]
        public void DisconnectStopsTheServiceAndAutoStartIsKept() {
            App.Reset("--open=-9", ",\"MethodId\":\"alt4\"");
            Ready();
            App.Click("connectionAction");
            App.Until(() => State() == "Active");
            App.Click("autoCard");
            // The toggle must set the service to AUTO_START and save AutoStart in the settings.
            App.Until(() => App.Run("sc", "qc Nova").Contains("AUTO_START"), 5000);
            Assert.True(Settings.Load().AutoStart);

            // The click opens a modal confirmation, so it is posted; a direct Do would block until
            // that dialog closed.
            App.Post(delegate { App.Click("connectionAction"); });
            Assert.Contains("Bağlantı kesilsin mi?", App.Answer("Nova", DialogResult.Yes));
            App.Until(() => State() == "Idle");
            Assert.Contains("1060", App.Run("sc", "query Nova"));
            App.Stop();

            App.Start();
            // The toggle must come back checked after a restart.
            Assert.True(App.On(() => App.Field<ToggleCard>(App.Form, "autoCard").Checked));
            App.Stop();
        }
    }
}
