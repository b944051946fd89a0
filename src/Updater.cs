using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Nova {
    /// <summary>A release as the update feed describes it (JSON field names).</summary>
    internal class Release {
        public string version;
        public string notes;
        public bool mandatory;
        /// <summary>The new program's address, absolute or relative to the feed.</summary>
        public string url;
    }

    internal static class Updater {
        public const string CurrentVersion = "1.3.0";

        /// <summary>Reads the update feed; returns its release when it is newer than this one.</summary>
        public static Release Check() {
            using (WebClient web = new WebClient()) {
                web.Encoding = System.Text.Encoding.UTF8;
                Release release = new JavaScriptSerializer().Deserialize<Release>(web.DownloadString(Settings.Current.UpdateUrl));
                Version offered;
                if (release == null || !Version.TryParse(release.version, out offered)) return null;
                return offered > new Version(CurrentVersion) ? release : null;
            }
        }

        /// <summary>
        /// Fetches the new program into the app's folder and writes the script that swaps it in
        /// once this process has exited. Returns the script's path.
        /// </summary>
        public static string Download(Release release) {
            Directory.CreateDirectory(AppPaths.Root);
            string fresh = Path.Combine(AppPaths.Root, "Nova.new.exe");
            using (WebClient web = new WebClient())
                web.DownloadFile(new Uri(new Uri(Settings.Current.UpdateUrl), release.url ?? ""), fresh);

            string program = Assembly.GetExecutingAssembly().Location;
            string pid = Process.GetCurrentProcess().Id.ToString();
            string script = Path.Combine(AppPaths.Root, "update.cmd");
            File.WriteAllText(script, string.Join("\r\n",
                "@echo off",
                "rem Nova update: waits for the app to exit, puts the new version in place and starts it.",
                ":wait",
                "tasklist /fi \"PID eq " + pid + "\" | find \"" + pid + "\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                "move /y \"" + fresh + "\" \"" + program + "\" >nul",
                "start \"\" \"" + program + "\"",
                "del \"%~f0\"") + "\r\n");
            Log.Info("Güncelleme indirildi: " + release.version);
            return script;
        }

        /// <summary>Starts the update script hidden; it waits for this process to exit.</summary>
        public static void InstallAfterExit(string script) {
            Process.Start(new ProcessStartInfo("cmd", "/c \"" + script + "\"") {
                UseShellExecute = false,
                CreateNoWindow = true
            }).Dispose();
        }
    }
}
