using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Nova {
    /// <summary>One probed part of Discord and whether it answered.</summary>
    internal class DiscordProbe {
        public string Name;
        public bool Ok;
    }

    /// <summary>The reachability of Discord's API, gateway and CDN, probed at the same moment.</summary>
    internal class DiscordCheck {
        public DiscordProbe Api, Gateway, Cdn;

        public bool Full { get { return Api.Ok && Gateway.Ok && Cdn.Ok; } }

        /// <summary>How many of the three parts answered: 0 blocked, 1-2 partly open, 3 open.</summary>
        public int Score { get { return new[] { Api, Gateway, Cdn }.Count(p => p.Ok); } }

        public override string ToString() {
            return string.Join(", ", new[] { Api, Gateway, Cdn }.Select(p => p.Name + " " + (p.Ok ? "açık" : "engelli")));
        }
    }

    internal static class NetCheck {
        /// <summary>
        /// Probes the API, gateway and CDN addresses from the settings at once. A part is open when
        /// it answers with any HTTP status within timeoutMs; DPI blocking shows as a reset, a
        /// time-out or a failed lookup instead.
        /// </summary>
        public static DiscordCheck CheckDiscord(int timeoutMs) {
            Settings s = Settings.Current;
            DiscordCheck check = new DiscordCheck {
                Api = new DiscordProbe { Name = "API" },
                Gateway = new DiscordProbe { Name = "Gateway" },
                Cdn = new DiscordProbe { Name = "CDN" }
            };
            // Each probe gets a thread of its own: the checks are often started from the thread
            // pool, and waiting there for pool work can starve it.
            Thread[] probes = { Probe(check.Api, s.ApiUrl, timeoutMs), Probe(check.Gateway, s.GatewayUrl, timeoutMs), Probe(check.Cdn, s.CdnUrl, timeoutMs) };
            // A probe still running at the deadline keeps Ok false.
            foreach (Thread probe in probes) probe.Join(timeoutMs + 500);
            return check;
        }

        private static Thread Probe(DiscordProbe probe, string url, int timeoutMs) {
            Thread thread = new Thread(delegate() { probe.Ok = Answers(url, timeoutMs); }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private static bool Answers(string url, int timeoutMs) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (request.GetResponse()) return true;
            }
            // An error status is still an answer from the server, so the path is open.
            catch (WebException e) { return e.Response != null; }
            catch (Exception) { return false; }
        }

        /// <summary>Asks the ISP lookup address from the settings; null when it doesn't answer.</summary>
        public static string LookupIsp(int timeoutMs) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Settings.Current.IspUrl);
                request.Timeout = timeoutMs;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    var fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    object isp;
                    return fields != null && fields.TryGetValue("isp", out isp) && !string.IsNullOrWhiteSpace(isp as string) ? (string)isp : null;
                }
            }
            catch (Exception e) { Log.Info("İnternet sağlayıcı bulunamadı: " + e.Message); return null; }
        }
    }

    /// <summary>
    /// The checks the window needs at start, begun together before it opens so that they run while
    /// it builds itself.
    /// </summary>
    internal class StartupInfo {
        /// <summary>Security products whose protection is known to block the bypass driver, by the
        /// process name each one runs under.</summary>
        private static readonly string[,] BlockingAntivirus = {
            { "avp", "Kaspersky" }, { "ekrn", "ESET" }, { "AvastSvc", "Avast" }, { "AVGSvc", "AVG" },
            { "bdagent", "Bitdefender" }, { "vsserv", "Bitdefender" }, { "mcshield", "McAfee" }, { "NortonSecurity", "Norton" }
        };

        public Task<string> Antivirus;
        public Task<ServiceState> Service;
        public Task<string> Isp;
        public Task<DiscordCheck> Discord;

        public static StartupInfo Begin(Engine engine) {
            return new StartupInfo {
                Antivirus = Task.Run(delegate { return FindAntivirus(); }),
                Service = Task.Run(delegate { return engine.QueryService(); }),
                Isp = Task.Run(delegate { return NetCheck.LookupIsp(6000); }),
                Discord = Task.Run(delegate { return NetCheck.CheckDiscord(6000); })
            };
        }

        /// <summary>
        /// The task's result when it finished well, else the fallback. A task still running is
        /// given a moment, since the window reads the quick checks while it builds itself.
        /// </summary>
        public static T ValueOr<T>(Task<T> task, T fallback) {
            try { return task.Wait(1500) ? task.Result : fallback; }
            catch (AggregateException) { return fallback; }
        }

        private static string FindAntivirus() {
            for (int i = 0; i < BlockingAntivirus.GetLength(0); i++) {
                Process[] found = Process.GetProcessesByName(BlockingAntivirus[i, 0]);
                foreach (Process p in found) p.Dispose();
                if (found.Length > 0) return BlockingAntivirus[i, 1];
            }
            return null;
        }
    }
}
