using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nova.Tests {
    /// <summary>
    /// Runs Nova as Program starts it, on one UI thread for the whole run, against the stand-ins in
    /// stubs/ (tests/run puts them on PATH and gives the app a temporary data folder).
    /// </summary>
    internal static class App {
        public const int Port = 18765;
        public static readonly string Base = "http://127.0.0.1:" + Port;
        public static readonly string State = Environment.GetEnvironmentVariable("STUB_STATE");
        public static readonly string Stubs;
        public static MainForm Form;
        private static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
        private static ManualResetEventSlim exited = new ManualResetEventSlim(true);
        private static Process server;

        static App() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            Stubs = Path.Combine(dir, "stubs");
            // The tool ships beside the program, where the first-run install finds it.
            string tools = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "bin");
            Directory.CreateDirectory(tools);
            foreach (string f in Directory.GetFiles(Path.Combine(Stubs, "bin"))) File.Copy(f, Path.Combine(tools, Path.GetFileName(f)), true);
            Run("chmod", "+x " + Path.Combine(tools, "goodbyedpi.exe"));
            Thread ui = new Thread(delegate() { foreach (Action job in Jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>A clean machine: no services, no app folder, the server stand-in started with
        /// these arguments and the settings pointed at it.</summary>
        public static void Reset(string serverArgs = "--open=-9", string settings = "") {
            if (Form != null) Stop();
            MainForm.PreviewMode = false;
            Anim.Frozen = false;
            string services = Path.Combine(State, "services");
            if (Directory.Exists(services))
                foreach (string s in Directory.GetDirectories(services)) Run("sc", "delete " + Path.GetFileName(s));
            if (Directory.Exists(AppPaths.Root)) Directory.Delete(AppPaths.Root, true);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nova.url"));
            foreach (string f in Directory.GetFiles(State, "*.log")) File.Delete(f);
            Server(serverArgs);
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(Settings.FilePath, "{\"ApiUrl\":\"" + Base + "/api/v9/gateway\",\"GatewayUrl\":\"" + Base + "/gateway\",\"CdnUrl\":\"" +
                Base + "/cdn/\",\"IspUrl\":\"" + Base + "/isp\",\"UpdateUrl\":\"" + Base + "/updates/update.json\"" + settings + "}");
        }

        /// <summary>(Re)starts the server stand-in with these arguments.</summary>
        public static void Server(string args) {
            if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(); }
            server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Stubs, "server.py") + " --port " + Port + " --state " + State + " " + args) {
                UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
        }

        /// <summary>Runs Program.Main on the UI thread and returns its window once shown.</summary>
        public static MainForm Start(params string[] args) {
            exited = new ManualResetEventSlim();
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Form = null;
            Jobs.Add(delegate {
                try { main.Invoke(null, new object[] { args }); }
                finally { exited.Set(); }
            });
            Until(() => (Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && Form.IsHandleCreated);
            Until(() => On(() => Form.Visible));
            return Form;
        }

        /// <summary>Closes the app's window without its closing fade and waits for Main to return.</summary>
        public static void Stop() {
            if (!exited.IsSet) Do(delegate {
                typeof(MainForm).GetField("closeConfirmed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, true);
                Form.Close();
            });
            Assert.True(exited.Wait(10000), "Nova did not exit");
            Form = null;
        }

        public static bool Exited(int ms) { return exited.Wait(ms); }

        /// <summary>Runs f on the UI thread; a UI thread that doesn't answer fails the test.</summary>
        public static T On<T>(Func<T> f) {
            IAsyncResult call = Form.BeginInvoke(f);
            Assert.True(call.AsyncWaitHandle.WaitOne(15000), "the UI thread does not answer");
            return (T)Form.EndInvoke(call);
        }

        public static void Do(Action a) { On(() => { a(); return true; }); }

        /// <summary>Runs a, which calls the UI thread itself, on a worker thread without waiting,
        /// for actions that open a modal dialog.</summary>
        public static void Post(Action a) { System.Threading.Tasks.Task.Run(a); }

        public static void Until(Func<bool> condition, int ms = 40000) {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(clock.ElapsedMilliseconds < ms, "timed out; the app's log:\n" + (File.Exists(Log.File) ? File.ReadAllText(Log.File) : ""));
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits for the dialog with this caption, answers it, and returns its text.</summary>
        public static string Answer(string caption, DialogResult answer) {
            Form dialog = null;
            Until(() => (dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f != Form && f.Text == caption && f.Visible)) != null);
            string text = On(() => string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text)));
            Do(delegate { dialog.DialogResult = answer; });
            // Closed, so that the next step runs outside its modal loop and no later call finds it.
            Until(() => dialog.IsDisposed, 5000);
            return text;
        }

        public static T Field<T>(object owner, string name) {
            for (Type t = owner.GetType(); t != null; t = t.BaseType) {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(owner);
            }
            throw new MissingFieldException(name);
        }

        public static string Info(int row) { return On(() => Field<string[]>(Form, "infoText")[row]); }

        public static string Text(string field) { return On(() => Field<Control>(Form, field).Text); }

        public static void Click(string field) {
            Do(delegate {
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Field<Control>(Form, field), new object[] { EventArgs.Empty });
            });
        }

        public static void Menu(string item) {
            Do(delegate { Field<ContextMenuStrip>(Form, "menu").Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick(); });
        }

        public static string Run(string file, string args) {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static string StubLog(string name) {
            string path = Path.Combine(State, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
