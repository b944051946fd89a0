using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Win32;

namespace Nova {
    internal static class DiscordApp {
        private static readonly string[] ProcessNames = { "Discord", "DiscordPTB", "DiscordCanary" };

        public static bool IsRunning() {
            return ProcessNames.Any(n => Process.GetProcessesByName(n).Length > 0);
        }

        public static void Restart() {
            foreach (string name in ProcessNames) {
                foreach (Process p in Process.GetProcessesByName(name)) {
                    // A process may already have exited between enumeration and Kill, so failures
                    // are ignored and the handle is still disposed.
                    try { p.Kill(); }
                    catch (Exception) { }
                    p.Dispose();
                }
            }
            // Gives the killed processes time to exit before Launch starts a new instance.
            Thread.Sleep(1200);
            Launch();
        }

        public static void Launch() {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         @"Microsoft\Windows\Start Menu\Programs\Discord Inc");
            string shortcut = Path.Combine(folder, "Discord.lnk");
            if (File.Exists(shortcut)) {
                // The path contains spaces ("Start Menu", "Discord Inc"), so it is quoted to reach
                // explorer as one argument.
                Explorer("\"" + shortcut + "\"");
                return;
            }
            if (HasProtocolHandler()) {
                Explorer("discord://");
                return;
            }
            Log.Info("Discord uygulaması bulunamadı, tarayıcıda açılıyor.");
            Explorer("https://discord.com/app");
        }

        private static bool HasProtocolHandler() {
            try {
                // Only the key's presence is checked; any registry error counts as no handler.
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(@"discord\shell\open\command"))
                    return k != null;
            }
            catch (Exception) { return false; }
        }

        private static void Explorer(string target) {
            try {
                Log.Info("Discord başlatılıyor: " + target);
                // Launch failures are logged, never thrown, so Restart and Launch always return
                // normally.
                Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), target);
            }
            catch (Exception e) { Log.Info("Discord başlatılamadı: " + e.Message); }
        }
    }

    internal static class DnsManager {
        private static readonly string[] V4 = { "1.1.1.1", "1.0.0.1" };
        private static readonly string[] V6 = { "2606:4700:4700::1111", "2606:4700:4700::1001" };

        // Switches every active adapter to Cloudflare DNS, remembering old settings.
        public static string Apply() {
            List<string> entries = new List<string>();
            foreach (NetworkInterface ni in ActiveAdapters()) {
                IPInterfaceProperties props = ni.GetIPProperties();
                int v4 = V4Index(props), v6 = V6Index(props);
                string oldV4 = ReadStatic("Tcpip", ni.Id), oldV6 = ReadStatic("Tcpip6", ni.Id);
                entries.Add(ni.Id + "|" + v4 + "|" + v6 + "|" + oldV4 + "|" + oldV6);
                Log.Info("DNS değiştiriliyor: " + ni.Name + " (eski: " + (oldV4 == "" ? "otomatik" : oldV4) + ")");
                // An index of -1 means that family was unavailable, so it is left unchanged.
                if (v4 >= 0) { SetServers("ipv4", v4, V4); }
                if (v6 >= 0) { SetServers("ipv6", v6, V6); }
            }
            Native.FlushDns();
            return string.Join(";", entries);
        }

        public static void Restore(string backup) {
            // A null or empty backup returns early, without flushing DNS.
            if (string.IsNullOrEmpty(backup)) { return; }
            foreach (string entry in backup.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] p = entry.Split('|');
                // Malformed entries with fewer than five fields are skipped rather than failing
                // the whole restore.
                if (p.Length < 5) { continue; }
                int v4, v6;
                int.TryParse(p[1], out v4);
                int.TryParse(p[2], out v6);
                Log.Info("DNS geri yükleniyor: arayüz " + p[1] + " -> " + (p[3] == "" ? "otomatik" : p[3]));
                // A missing or unparsable index stays 0 after TryParse, and only positive indexes
                // are restored.
                if (v4 > 0) { RestoreServers("ipv4", v4, p[3]); }
                if (v6 > 0) { RestoreServers("ipv6", v6, p[4]); }
            }
            Native.FlushDns();
        }

        private static IEnumerable<NetworkInterface> ActiveAdapters() {
            // An adapter qualifies only if it is up, is not loopback or tunnel, and has at least
            // one gateway other than the unspecified address.
            return NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)));
        }

        private static int V4Index(IPInterfaceProperties p) {
            // The returned index is what netsh receives as name= in SetServers and RestoreServers.
            try { IPv4InterfaceProperties v = p.GetIPv4Properties(); return v == null ? -1 : v.Index; }
            catch (NetworkInformationException) { return -1; }
        }
        private static int V6Index(IPInterfaceProperties p) {
            try { IPv6InterfaceProperties v = p.GetIPv6Properties(); return v == null ? -1 : v.Index; }
            catch (NetworkInformationException) { return -1; }
            // Mono has no IPv6 interface properties; the family is then left untouched.
            catch (NotImplementedException) { return -1; }
        }

        private static string ReadStatic(string service, string guid) {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service + @"\Parameters\Interfaces\" + guid)) {
                    // An empty string stands for "no static servers", shown as automatic in logs
                    // and restored as DHCP.
                    string ns = k == null ? null : k.GetValue("NameServer") as string;
                    if (string.IsNullOrWhiteSpace(ns)) { return ""; }
                    return string.Join(",", ns.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception) { return ""; }
        }

        private static void SetServers(string family, int index, string[] servers) {
            // Setting the first server as static primary replaces the whole list; the rest are
            // appended behind it.
            Shell.Run("netsh", "interface " + family + " set dnsservers name=" + index + " static " + servers[0] + " primary validate=no", 20000);
            for (int i = 1; i < servers.Length; i++) {
                // netsh positions start at 1, so the second server goes in at index=2.
                Shell.Run("netsh", "interface " + family + " add dnsservers name=" + index + " address=" + servers[i] + " index=" + (i + 1) + " validate=no", 20000);
            }
        }

        private static void RestoreServers(string family, int index, string saved) {
            // An empty saved value splits to one empty string, which IsAddress rejects, so the
            // adapter goes back to DHCP.
            string[] servers = saved.Split(',').Where(IsAddress).ToArray();
            if (servers.Length == 0) {
                Shell.Run("netsh", "interface " + family + " set dnsservers name=" + index + " source=dhcp", 20000);
            }
            else {
                SetServers(family, index, servers);
            }
        }

        private static bool IsAddress(string value) {
            IPAddress address;
            // Accepts both IPv4 and IPv6 literals, so one filter serves both families.
            return IPAddress.TryParse(value, out address);
        }
    }
}
