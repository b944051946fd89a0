using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace Nova.Tests {
    /// <summary>Updates, the first-run install and uninstall, through the window as Program starts it.</summary>
    public class UpdateTests {
        private static readonly string Updates = Path.Combine(App.State, "updates");
        private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nova.url");

        /// <summary>Publishes a release of the program itself in the feed the server stand-in serves.</summary>
        private static string Publish(string version, string sha256 = null) {
            Directory.CreateDirectory(Updates);
            string program = Path.Combine(Updates, "Nova.exe");
            File.Copy(typeof(Program).Assembly.Location, program, true);
            using (SHA256 sha = SHA256.Create())
                sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(program))).Replace("-", "");
            File.WriteAllText(Path.Combine(Updates, "update.json"), "{\"version\":\"" + version + "\",\"notes\":\"Yenilikler\",\"mandatory\":false,\"url\":\"Nova.exe\",\"sha256\":\"" + sha256 + "\"}");
            return sha256;
        }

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
            App.Until(() => App.Text("detail").StartsWith("Kurulum tamam, masaüstüne kısayol eklendi"));
            Assert.True(File.Exists(Shortcut));
            App.Stop();

            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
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

            Publish("1.4.0", "00");
            Assert.Contains("Yeni sürüm: 1.4.0", CheckFromMenu("Nova güncellemesi", DialogResult.No));
            Assert.False(App.Exited(500));
            CheckFromMenu("Nova güncellemesi", DialogResult.Yes);
            Assert.Contains("Güncelleme yapılamadı", App.Answer("Nova", DialogResult.OK));

            Publish("1.4.0");
            CheckFromMenu("Nova güncellemesi", DialogResult.Yes);
            Assert.True(App.Exited(10000));
            App.Form = null;
            try {
                // The script waits for this process to exit, so it is ended before it swaps the program.
                App.Until(() => App.StubLog("cmd.log").Contains("tasklist"), 5000);
            }
            finally { App.Run("pkill", "-f " + Path.Combine(App.Stubs, "cmd")); }
            Assert.True(File.Exists(Path.Combine(AppPaths.Root, "Nova.new.exe")));
        }

        [Fact]
        public void CheckWantsANewerVersionAndDownloadAWholeFile() {
            App.Reset("--open=-9 --updates " + Updates);
            Settings.Current = Settings.Load();
            string sha = Publish("1.2.10");
            Assert.Null(Updater.Check());
            Publish("1.10.0");
            Release release = Updater.Check();
            Assert.Equal("1.10.0", release.version);

            release.sha256 = "00";
            Assert.Throws<InvalidDataException>(() => Updater.Download(release));
            Assert.False(File.Exists(Path.Combine(AppPaths.Root, "Nova.new.exe")));
            release.sha256 = sha;
            string script = File.ReadAllText(Updater.Download(release));
            Assert.Contains("move /y \"" + Path.Combine(AppPaths.Root, "Nova.new.exe") + "\" \"" + typeof(Program).Assembly.Location + "\"", script);
        }

        [Fact]
        public void UninstallRemovesServiceDnsSettingsAndShortcutThenCloses() {
            App.Reset("--open=-9", ",\"MethodId\":\"alt4\",\"DnsBackup\":\"eth0|7|-1||\"");
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
            App.Click("connectionAction");
            App.Until(() => App.Text("title") == "Bağlı");
            App.Post(delegate { App.Menu("Nova'yı tamamen kaldır"); });
            App.Answer("Nova", DialogResult.Yes);
            Assert.Equal("Nova kaldırıldı.", App.Answer("Nova", DialogResult.OK).Split('\n').First(t => t.Contains("kaldırıldı")));
            Assert.True(App.Exited(5000));
            App.Form = null;
            Assert.Contains("1060", App.Run("sc", "query Nova"));
            Assert.Contains("1060", App.Run("sc", "query WinDivert"));
            Assert.Contains("name=7 source=dhcp", App.StubLog("netsh.log"));
            Assert.False(File.Exists(Settings.FilePath) || File.Exists(Shortcut) || File.Exists(Path.Combine(AppPaths.Root, "Nova.exe")));
        }
    }
}
