using System;
using System.IO;

namespace Nova {
    /// <summary>
    /// The app's own folders: Root under LocalApplicationData holds the settings and the log, Bin the
    /// bypass tool, its driver and their licenses.
    /// </summary>
    internal static class AppPaths {
        public static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nova");
        public static readonly string Bin = Path.Combine(Root, "bin");
    }

    /// <summary>
    /// Appends timestamped lines to the log file under AppPaths.Root. Logging never throws: a line
    /// that can't be written is dropped.
    /// </summary>
    internal static class Log {
        public static readonly string File = Path.Combine(AppPaths.Root, "nova.log");
        private static readonly object Gate = new object();

        public static void Info(string text) {
            lock (Gate) {
                try {
                    Directory.CreateDirectory(AppPaths.Root);
                    System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
