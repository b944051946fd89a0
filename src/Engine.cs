using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Nova {
    internal enum ServiceState { None, RunningOurs, RunningForeign }

    /// <summary>
    /// Finds a method that lets Discord through and keeps it running as the app's Windows service,
    /// so that the connection outlives the window.
    /// </summary>
    internal class Engine {
        public const string ServiceName = "Nova";
        private const string DriverService = "WinDivert";
        /// <summary>Services that other bypass setups install; only one tool can hold the driver.</summary>
        private static readonly string[] ForeignServices = { "GoodbyeDPI", "zapret" };
        // A started method gets this long to take hold before Discord is probed.
        private const int SettleMs = 1500;
        private const int ProbeTimeoutMs = 4000;
        private const int ScTimeoutMs = 15000;

        public readonly Settings Settings;
        /// <summary>Title, detail line and fraction done of the running scan.</summary>
        public event Action<string, string, double> Progress;
        /// <summary>Method index, method count, score (-1 trying, 0 blocked, 1-2 partly open, 3
        /// open) and method name.</summary>
        public event Action<int, int, int, string> Step;
        /// <summary>Asks the user a yes/no question; the window sets it.</summary>
        public Func<string, bool> Confirm;

        // What the running Connect has found so far.
        private Method partial;
        private int partialScore;
        private TrialResult failure;

        public Engine(Settings settings) {
            Settings = settings;
        }

        private static string ToolPath { get { return Path.Combine(AppPaths.Bin, "goodbyedpi.exe"); } }

        /// <summary>The last ISP name found, kept in the settings so it shows at once on the next
        /// start.</summary>
        public string CurrentIsp {
            get { return Settings.Isp; }
            set {
                if (Settings.Isp == value) return;
                Settings.Isp = value;
                TrySave();
            }
        }

        public Method CurrentMethod {
            get { return Method.All.FirstOrDefault(m => m.Id == Settings.MethodId); }
        }

        public ServiceState QueryService() {
            if (IsRunning(ServiceName)) return ServiceState.RunningOurs;
            return ForeignServices.Any(IsRunning) ? ServiceState.RunningForeign : ServiceState.None;
        }

        public ConnectResult Connect(bool fullScan, CancellationToken token) {
            Report("Bağlantı kuruluyor", "Hazırlanıyor…", 0);
            partial = null;
            partialScore = 0;
            failure = null;
            TakeOverForeign();

            // Without a full scan the saved method goes first, and a method that still works is kept.
            Method found = Scan(fullScan ? null : CurrentMethod, token);
            if (found == null && partial == null && (failure == null || failure.FatalError == null) && !token.IsCancellationRequested
                && Settings.DnsBackup == null && Confirm != null
                && Confirm("Hiçbir yöntem Discord'u açamadı. DNS sunucuları Cloudflare (1.1.1.1) olarak değiştirilip yeniden taransın mı?\n\nEski DNS ayarların saklanır, bağlantıyı kestiğinde geri yüklenir.")) {
                Settings.DnsBackup = DnsManager.Apply();
                TrySave();
                found = Scan(null, token);
            }

            bool cancelled = token.IsCancellationRequested;
            if (found == null && partial != null) {
                // The scan has moved past the best partial method, so it is started again and, even
                // after a stop, gets a trial's time to take hold before the window probes Discord.
                found = partial;
                StartService(found);
                Thread.Sleep(SettleMs);
            }
            if (found == null) {
                RemoveService(ServiceName);
                if (cancelled) return new ConnectResult { Cancelled = true, Title = "Bağlı değil", Message = "Tarama durduruldu." };
                if (failure != null && failure.FatalError != null)
                    return Failure("Bağlantı aracı başlatılamadı", "Bağlantı aracı başlatılamadı.\n" + failure.FatalError);
                if (failure != null)
                    return Failure("Bağlantı kurulamadı", "Bağlantı aracı çalışmayı durdurdu (hata kodu " + failure.ErrorCode + ").\n" +
                                   "Güvenlik yazılımın bağlantı sürücüsünü engelliyor olabilir.");
                return Failure("Bağlantı kurulamadı", "Hiçbir yöntem Discord'u açamadı.\n" +
                               "İnternet sağlayıcın şu an bilinen tüm yöntemleri engelliyor olabilir. Bir süre sonra yeniden dene.");
            }

            Settings.MethodId = found.Id;
            TrySave();
            Log.Info("Seçilen yöntem: " + found.Name + (found == partial ? " (kısmen)" : ""));
            return new ConnectResult {
                Success = true,
                Partial = found == partial,
                Cancelled = cancelled,
                Method = found,
                Title = found == partial ? "Kısmen bağlı" : "Bağlı",
                Message = found == partial
                    ? found.Name + " Discord'un yalnızca bir kısmını açtı. Sorun olursa \"Yeniden tara\"yı dene."
                    : "Discord erişimi kullanılabilir."
            };
        }

        /// <summary>
        /// Tries the methods in table order, the given one first, until one opens Discord fully;
        /// that one is returned and left running. The best method that opens the API alone is kept
        /// in partial.
        /// </summary>
        private Method Scan(Method first, CancellationToken token) {
            int total = Method.All.Length;
            List<Method> order = Method.All.Where(m => m != first).ToList();
            if (first != null) order.Insert(0, first);
            foreach (Method m in order) {
                if (token.IsCancellationRequested) break;
                int index = Array.IndexOf(Method.All, m);
                OnStep(index, total, -1, m.Name);
                Report("Bağlantı kuruluyor", "Yöntem " + (index + 1) + "/" + total + " · " + m.Name, (double)index / total);
                TrialResult trial = Try(m, token);
                int score = trial.Check == null ? 0 : trial.Check.Score;
                OnStep(index, total, score, m.Name);
                Log.Info(m.Name + ": " + (trial.Check != null ? trial.Check.ToString() : trial.FatalError ?? "hata kodu " + trial.ErrorCode));
                if (trial.FatalError != null || trial.ErrorCode != 0) failure = trial;
                // When the tool itself can't start, no other method can do better.
                if (trial.FatalError != null) break;
                if (trial.Check == null) continue;
                if (trial.Check.Full) return m;
                if (trial.Check.Api.Ok && score > partialScore) { partial = m; partialScore = score; }
            }
            return null;
        }

        /// <summary>Runs one method as the service, gives it a moment and probes Discord.</summary>
        private TrialResult Try(Method m, CancellationToken token) {
            TrialResult trial = new TrialResult();
            string started = StartService(m);
            if (started.Contains("FAILED")) {
                trial.FatalError = started.Trim();
                return trial;
            }
            token.WaitHandle.WaitOne(SettleMs);
            string state = Sc("query " + ServiceName);
            if (!state.Contains("RUNNING")) {
                // A tool that stopped by itself leaves its exit code; 1067 is Windows' code for a
                // process that ended unexpectedly.
                Match code = Regex.Match(state, @"WIN32_EXIT_CODE\s*:\s*(\d+)");
                trial.ErrorCode = code.Success && code.Groups[1].Value != "0" ? int.Parse(code.Groups[1].Value) : 1067;
                return trial;
            }
            trial.Check = NetCheck.CheckDiscord(ProbeTimeoutMs);
            return trial;
        }

        /// <summary>Points the app's service at the method, creating it when missing, and starts
        /// it; returns what sc said.</summary>
        private string StartService(Method m) {
            string state = Sc("query " + ServiceName);
            if (state.Contains("RUNNING")) Sc("stop " + ServiceName);
            string config = " binPath= \"\\\"" + ToolPath + "\\\" " + m.Arguments + "\" start= " + (Settings.AutoStart ? "auto" : "demand");
            Sc((state.Contains("1060") ? "create " : "config ") + ServiceName + config);
            return Sc("start " + ServiceName);
        }

        private void TakeOverForeign() {
            foreach (string name in ForeignServices.Where(IsRunning)) {
                Log.Info("Önceki kurulumun servisi devralınıyor: " + name);
                Sc("stop " + name);
                Sc("config " + name + " start= disabled");
            }
        }

        public void Disconnect() {
            RemoveService(ServiceName);
            RestoreDns();
            Log.Info("Bağlantı kesildi.");
        }

        public void SetAutoStart(bool on) {
            Settings.AutoStart = on;
            TrySave();
            if (!Sc("query " + ServiceName).Contains("1060")) Sc("config " + ServiceName + " start= " + (on ? "auto" : "demand"));
        }

        /// <summary>The engine's part of removal: its service, the driver's service, the DNS and
        /// the settings.</summary>
        public void Uninstall() {
            RemoveService(ServiceName);
            RemoveService(DriverService);
            RestoreDns();
            try { File.Delete(Settings.FilePath); }
            catch (Exception e) { Log.Info("Ayarlar silinemedi: " + e.Message); }
        }

        private void RestoreDns() {
            if (Settings.DnsBackup == null) return;
            DnsManager.Restore(Settings.DnsBackup);
            Settings.DnsBackup = null;
            TrySave();
        }

        private static void RemoveService(string name) {
            string state = Sc("query " + name);
            if (state.Contains("1060")) return;
            if (state.Contains("RUNNING")) Sc("stop " + name);
            Sc("delete " + name);
        }

        private static bool IsRunning(string service) {
            return Sc("query " + service).Contains("RUNNING");
        }

        private static string Sc(string args) {
            return Shell.Run("sc", args, ScTimeoutMs);
        }

        private static ConnectResult Failure(string title, string message) {
            return new ConnectResult { Title = title, Message = message };
        }

        private void TrySave() {
            try { Settings.Save(); }
            catch (Exception e) { Log.Info("Ayarlar kaydedilemedi: " + e.Message); }
        }

        private void Report(string title, string detail, double fraction) {
            Action<string, string, double> handler = Progress;
            if (handler != null) handler(title, detail, fraction);
        }

        private void OnStep(int index, int total, int score, string name) {
            Action<int, int, int, string> handler = Step;
            if (handler != null) handler(index, total, score, name);
        }
    }
}
