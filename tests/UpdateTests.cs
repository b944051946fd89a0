/*
 * Tests the first-run install, the menu update check and its install path, and the full uninstall
 * through the running window. Releases are published into a folder the test server serves. Each
 * menu action that opens a modal dialog is posted and then answered through App.Answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nova.Tests {
    /// <summary>Updates, the first-run install and uninstall, through the window as Program starts it.</summary>
    public class UpdateTests {
        /// <summary>
        /// The folder the server is started with through --updates.
        /// </summary>
        private static readonly string Updates = Path.Combine(App.State, "updates");
        private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nova.url");

        /// <summary>Publishes a release of the program itself, under this name, in the feed the
        /// server stand-in serves.</summary>
        private static void Publish(string version, string url = "Nova.exe") {
            Directory.CreateDirectory(Updates);
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(Updates, "Nova.exe"), true);
            File.WriteAllText(Path.Combine(Updates, "update.json"), "{\"version\":\"" + version + "\",\"notes\":\"Yenilikler\",\"mandatory\":false,\"url\":\"" + url + "\"}");
        }

        /// <summary>
        /// Waits until no check is running, posts the menu click, then answers the dialog with this
        /// caption and returns its text.
        /// </summary>
        private static string CheckFromMenu(string caption, DialogResult answer) {
            // A check already running, such as the one at start, makes the menu's check a no-op.
            App.Until(() => !App.On(() => App.Field<bool>(App.Form, "updating")));
            App.Post(delegate { App.Menu("Güncellemeleri kontrol et"); });
            return App.Answer(caption, answer);
        }

        [Fact]
        public void FirstStartInstallsWithAShortcutOnce() {
            App.Reset();
            Assert.False(File.Exists(Shortcut));
            App.Start();
            // The first start installs and adds the desktop shortcut.
            App.Until(() => App.Text("detail").StartsWith("Kurulum tamam, masaüstüne kısayol eklendi"));
            Assert.True(File.Exists(Shortcut));
            App.Stop();

            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
            // A second start must not report the install again.
            Assert.DoesNotContain("Kurulum", App.Text("detail"));
            App.Stop();
        }

        [Fact]
        public void MenuCheckTellsCurrentAsksForANewerOneAndInstallsIt() {
            Publish("1.3.0");
            App.Reset("--open=-9 --updates " + Updates);
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
            Assert.Contains("güncel", CheckFromMenu("Uygulama güncel", DialogResult.OK));

            // The feed names a file that it lacks.
            Publish("1.4.0", "Yok.exe");
            Assert.Contains("Yeni sürüm: 1.4.0", CheckFromMenu("Nova güncellemesi", DialogResult.No));
            // Answering No must leave the app running.
            Assert.False(App.Exited(500));
            CheckFromMenu("Nova güncellemesi", DialogResult.Yes);
            // A feed naming a missing file ends in the failure dialog instead of an exit.
            Assert.Contains("Güncelleme yapılamadı", App.Answer("Nova", DialogResult.OK));

            Publish("1.4.0");
            CheckFromMenu("Nova güncellemesi", DialogResult.Yes);
            // Installing a published release exits the app within 10 seconds. Form is cleared so a
            // later Stop does not wait on a window that is gone.
            Assert.True(App.Exited(10000));
            App.Form = null;
            // The script waits for this process to exit; the stand-in running it, found by the
            // script's path, is ended before it swaps the test host's program.
            string script = Path.Combine(AppPaths.Root, "update.cmd");
            // Once the script has reached tasklist, every process whose command line holds the
            // script path is killed, and the wait continues until pgrep finds none.
            try { App.Until(() => App.StubLog("cmd.log").Contains("tasklist"), 5000); }
            finally {
                App.Run("pkill", "-f " + script);
                App.Until(() => App.Run("pgrep", "-f " + script) == "", 5000);
            }
            Assert.True(File.Exists(Path.Combine(AppPaths.Root, "Nova.new.exe")));
            // The script must move the downloaded executable over the test host's program file.
            Assert.Contains("move /y \"" + Path.Combine(AppPaths.Root, "Nova.new.exe") + "\" \"" + typeof(Program).Assembly.Location + "\"", File.ReadAllText(script));
        }

        [Fact]
        public void UninstallRemovesServiceDnsSettingsAndShortcutThenCloses() {
            // A saved DnsBackup makes the uninstall restore DNS settings, which the netsh log must
            // then show.
            App.Reset("--open=-9", ",\"MethodId\":\"alt4\",\"DnsBackup\":\"eth0|7|-1||\"");
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
            App.Click("connectionAction");
            App.Until(() => App.Text("title") == "Bağlı");
            App.Post(delegate { App.Menu("Nova'yı tamamen kaldır"); });
            App.Answer("Nova", DialogResult.Yes);
            // Only the text line that contains "kaldırıldı" is compared.
            Assert.Equal("Nova kaldırıldı.", App.Answer("Nova", DialogResult.OK).Split('\n').First(t => t.Contains("kaldırıldı")));
            Assert.True(App.Exited(5000));
            App.Form = null;
            // After the exit, both services must be gone, and the settings, shortcut and installed
            // executable must all be deleted.
            Assert.Contains("1060", App.Run("sc", "query Nova"));
            Assert.Contains("1060", App.Run("sc", "query WinDivert"));
            Assert.Contains("name=7 source=dhcp", App.StubLog("netsh.log"));
            Assert.False(File.Exists(Settings.FilePath) || File.Exists(Shortcut) || File.Exists(Path.Combine(AppPaths.Root, "Nova.exe")));
        }
    }
}
