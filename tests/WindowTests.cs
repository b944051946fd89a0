/*
 * Drives the real main window through the App helper, which resets state, starts MainForm and runs
 * reads and actions on the UI thread. The tests check the window's size and fade-in, that each
 * visible painted control draws, that a theme switch fades and is kept for the next start, that
 * minimize and close work with a fade, and the three menu items. Theme mode is static and outlives
 * a run, so the theme test sets it back to Dark.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nova.Tests {
    /// <summary>The window's own jobs, through MainForm as Program starts it.</summary>
    public class WindowTests {
        [Fact]
        public void OpensAtItsSizePlaysItsIntroAndPaintsEveryControl() {
            App.Reset();
            MainForm form = App.Start();
            App.Until(() => App.On(() => form.Opacity) >= 1.0);
            // Width scales with Theme.Scale and is rounded; a scale of 1.25 gives 1075.
            Assert.Equal((int)Math.Round(860 * Theme.Scale), App.On(() => form.ClientSize.Width));
            PaintedControl[] controls = App.On(() => form.Controls.OfType<PaintedControl>().Where(c => c.Visible).ToArray());
            Assert.Equal(19, controls.Length);
            // Waits until every control's private reveal field reaches 1, so the snapshots show
            // finished drawing.
            App.Until(() => App.On(() => controls.All(c => App.Field<float>(c, "reveal") >= 1f)), 5000);
            // Each control draws something of its own over the backdrop behind it.
            App.Do(delegate {
                foreach (PaintedControl c in controls)
                    using (Bitmap shot = new Bitmap(c.Width, c.Height)) {
                        c.DrawToBitmap(shot, new Rectangle(0, 0, c.Width, c.Height));
                        // The top-left pixel stands for the backdrop.
                        Color first = shot.GetPixel(0, 0);
                        bool drawn = false;
                        // Samples every second pixel each way and stops at the first one that
                        // differs.
                        for (int x = 0; x < c.Width && !drawn; x += 2)
                            for (int y = 0; y < c.Height && !drawn; y += 2) drawn = shot.GetPixel(x, y) != first;
                        Assert.True(drawn, c.GetType().Name + " paints nothing");
                    }
            });
            App.Stop();
        }

        [Fact]
        public void ThemeSwitchFadesAndIsKeptForTheNextStart() {
            App.Reset();
            App.Start();
            Assert.Equal(AppTheme.Dark, Theme.Mode);
            App.Click("themeBtn");
            Assert.Equal(AppTheme.Light, Theme.Mode);
            // The switch is shown by a FadeOverlay form, open right after the click.
            Assert.True(App.On(() => Application.OpenForms.OfType<FadeOverlay>().Any()));
            App.Stop();
            // Resetting the static mode shows that the next start reads the saved Light choice.
            Theme.SetMode(AppTheme.Dark);

            App.Start();
            Assert.Equal(AppTheme.Light, Theme.Mode);
            App.Stop();
            Theme.SetMode(AppTheme.Dark);
        }

        [Fact]
        public void MinimizesAndClosesWithAFade() {
            App.Reset();
            MainForm form = App.Start();
            // Under Mono each opacity step of the fade-in restores a minimized window.
            App.Until(() => App.On(() => form.Opacity) >= 1.0);
            App.Click("minimizeBtn");
            App.Until(() => App.On(() => form.WindowState) == FormWindowState.Minimized, 5000);
            App.Do(delegate { form.WindowState = FormWindowState.Normal; });
            App.Click("closeBtn");
            // Close fades first, so the app is still running after 50 but has exited by 3000.
            Assert.False(App.Exited(50));
            Assert.True(App.Exited(3000));
            // App.Stop is not called because the app has already exited.
            App.Form = null;
        }

        [Fact]
        public void MenuShowsTheLogOpensTheFolderAndTellsAboutTheApp() {
            App.Reset();
            App.Start();
            App.Until(() => App.Text("title") == "Bağlı değil");
            App.Menu("Kayıtları göster");
            string log = App.On(() => Application.OpenForms.OfType<LogForm>().Single().Controls.OfType<TextBox>().Single().Text);
            Assert.Contains("Nova 1.3.0 başladı.", log);

            App.Menu("Kayıt klasörünü aç");
            // Opening the folder goes through a stub, whose log must name AppPaths.Root.
            App.Until(() => App.StubLog("explorer.log").Contains(AppPaths.Root), 5000);

            // Posted because the about box blocks until App.Answer dismisses it with OK.
            App.Post(delegate { App.Menu("Hakkında"); });
            Assert.Contains("Nova 1.3.0", App.Answer("Hakkında", DialogResult.OK));
            App.Stop();
        }
    }
}
