using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Nova {
    /// <summary>
    /// The user's choices and what the app remembers between starts, kept as JSON in AppPaths.Root.
    /// The Discord and ISP lookup addresses default to the real public ones; the update feed has no
    /// known address, so it stays empty until a settings file sets one.
    /// </summary>
    internal class Settings {
        /// <summary>The settings loaded at start; the static checks and the updater read their
        /// addresses from it.</summary>
        public static Settings Current = new Settings();

        public string Theme = "dark";
        public bool AutoStart;
        public string MethodId;
        public string Isp;
        /// <summary>DnsManager's backup of the adapters' old DNS servers while Cloudflare is
        /// applied; null when the DNS is untouched.</summary>
        public string DnsBackup;

        public string ApiUrl = "https://discord.com/api/v9/gateway";
        public string GatewayUrl = "https://gateway.discord.gg/";
        public string CdnUrl = "https://cdn.discordapp.com/";
        public string IspUrl = "http://ip-api.com/json/?fields=isp";
        public string UpdateUrl = "";

        public static string FilePath { get { return Path.Combine(AppPaths.Root, "settings.json"); } }

        public static Settings Load() {
            Settings loaded = null;
            try {
                if (File.Exists(FilePath)) loaded = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath));
            }
            // A damaged file is logged and replaced by the defaults on the next save.
            catch (Exception e) { Log.Info("Ayarlar okunamadı: " + e.Message); }
            Current = loaded ?? new Settings();
            return Current;
        }

        public void Save() {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }
    }
}
