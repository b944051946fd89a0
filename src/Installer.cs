using System;
using System.IO;
using System.Reflection;

namespace Nova {
    /// <summary>
    /// Puts the program into the app's folder with a desktop shortcut on the first start, and takes
    /// it all away again on uninstall.
    /// </summary>
    internal static class Installer {
        private static string InstalledProgram { get { return Path.Combine(AppPaths.Root, "Nova.exe"); } }

        private static string Shortcut {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nova.url"); }
        }

        /// <summary>
        /// Copies the program, and the bin folder of tools that ships beside it, into AppPaths.Root
        /// and adds the desktop shortcut, unless that was done before. True when it just did so.
        /// </summary>
        public static bool Install() {
            if (File.Exists(InstalledProgram)) return false;
            try {
                string program = Assembly.GetExecutingAssembly().Location;
                string tools = Path.Combine(Path.GetDirectoryName(program), "bin");
                Directory.CreateDirectory(AppPaths.Bin);
                if (Directory.Exists(tools))
                    foreach (string file in Directory.GetFiles(tools, "*", SearchOption.AllDirectories)) {
                        string target = Path.Combine(AppPaths.Bin, file.Substring(tools.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }
                File.Copy(program, InstalledProgram, true);
                Directory.CreateDirectory(Path.GetDirectoryName(Shortcut));
                File.WriteAllText(Shortcut, "[InternetShortcut]\r\nURL=" + new Uri(InstalledProgram).AbsoluteUri +
                                            "\r\nIconFile=" + InstalledProgram + "\r\nIconIndex=0\r\n");
                Log.Info("Nova kuruldu: " + AppPaths.Root);
                return true;
            }
            catch (Exception e) {
                Log.Info("Kurulum tamamlanamadı: " + e.Message);
                return false;
            }
        }

        /// <summary>Removes the shortcut and the app's folder; the engine has already removed its
        /// service and driver.</summary>
        public static void Remove() {
            Log.Info("Nova kaldırılıyor.");
            try { File.Delete(Shortcut); }
            catch (Exception e) { Log.Info("Kısayol silinemedi: " + e.Message); }
            // The log lives in this folder too, so nothing is logged after it is gone.
            try { Directory.Delete(AppPaths.Root, true); }
            catch (Exception) { }
        }
    }
}
