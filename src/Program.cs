using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Nova {
    internal static class Program {
        /// <summary>
        /// Starts the app: the first-run install, the engine on the saved settings, the saved theme
        /// and the start-up checks, then the window. "--preview NAME" shows the window still in one
        /// state and "--demo" plays a made-up scan, both through the window's preview engine.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            // The start-up checks block pool threads while their requests need pool threads of
            // their own to finish; enough threads from the start keeps them from waiting on each other.
            System.Threading.ThreadPool.SetMinThreads(16, 16);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string mode = args.Length > 0 ? args[0] : null;
            bool preview = mode == "--preview" || mode == "--demo";
            bool justInstalled = !preview && Installer.Install();
            Engine engine = new Engine(Settings.Load());
            Theme.SetMode(engine.Settings.Theme == "light" ? AppTheme.Light : AppTheme.Dark);
            if (!preview) {
                Log.Info("Nova " + Updater.CurrentVersion + " başladı.");
                Application.Run(new MainForm(engine, justInstalled, StartupInfo.Begin(engine)));
                return;
            }

            MainForm.PreviewMode = true;
            // A still preview has no motion at all.
            Anim.Frozen = mode == "--preview";
            MainForm form = new MainForm(engine, false, null);
            // The preview is applied once the window is shown, since its banner only reads as
            // visible from then on.
            if (mode == "--preview") form.Shown += delegate { form.ApplyPreview(args.Length > 1 ? args[1] : "idle"); };
            else form.Shown += delegate { PlayDemo(form); };
            Application.Run(form);
        }

        /// <summary>The demo: the intro, a scan that steps through the method table until
        /// Alternatif 4 opens Discord, then the active state.</summary>
        private static void PlayDemo(MainForm form) {
            int total = Method.All.Length;
            int found = Array.FindIndex(Method.All, m => m.Id == "alt4");
            List<Action> steps = new List<Action> { delegate { form.DemoState("busy"); } };
            for (int i = 0; i <= found; i++) {
                int index = i;
                string name = Method.All[i].Name;
                steps.Add(delegate { form.DemoStep(index, total, -1, name); });
                // The methods before the working one are blocked or partly open in turn.
                steps.Add(delegate { form.DemoStep(index, total, index == found ? 3 : index % 3, name); });
            }
            steps.Add(delegate { form.DemoState("active"); });

            form.DemoIntro();
            Timer timer = new Timer { Interval = 700 };
            int next = 0;
            timer.Tick += delegate {
                if (next < steps.Count) steps[next++]();
                else timer.Dispose();
            };
            timer.Start();
        }
    }
}
