/*
 * Tests the Discord button launching and then relaunching the client, and the preview start
 * showing a fixed busy state.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Nova.Tests {
    /// <summary>The Discord button and the preview start, through MainForm as Program starts it.</summary>
    public class DiscordTests {
        /// <summary>
        /// Lists the ids of every process named Discord.
        /// </summary>
        private static int[] Clients() { return Process.GetProcessesByName("Discord").Select(p => p.Id).ToArray(); }

        [Fact]
        public void DiscordButtonStartsTheClientThenRestartsIt() {
            App.Reset();
            App.Start();
            // No client runs before the button, so each one seen after it is the test's.
            int[] started = { };
            try {
                App.Until(() => App.Text("discordBtn") == "Discord'u başlat");
                App.Click("discordBtn");
                // The ids are kept in started so the finally can kill them even if a later wait
                // fails.
                App.Until(() => (started = Clients()).Length == 1, 5000);
                App.Until(() => App.Text("discordBtn") == "Discord'u yeniden aç", 3500);
                int first = started[0];
                // The explorer log must record the web address the button opened.
                Assert.Contains("https://discord.com/app", App.StubLog("explorer.log"));

                App.Click("discordBtn");
                // A restart leaves exactly one client, with an id different from the first.
                App.Until(() => (started = Clients()).Length == 1 && started[0] != first, 8000);
            }
            finally { foreach (int id in started) App.Run("kill", id.ToString()); }
            App.Stop();
        }

        [Fact]
        public void PreviewShowsAStateStill() {
            App.Reset();
            App.Start("--preview", "busy");
            App.Until(() => App.Text("statusPill") == "TARANIYOR");
            Assert.Equal("Bağlantı kuruluyor", App.Text("title"));
            Assert.Equal("Alternatif 3", App.Info(2));
            // Only the first three steps are compared.
            Assert.Equal(new[] { 0, 2, -1 }, App.On(() => App.Field<int[]>(App.Field<LoopButton>(App.Form, "loop"), "steps")).Take(3));
            App.Stop();
        }
    }
}
