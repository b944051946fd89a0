using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Nova {
    /// <summary>The few Windows calls the window and the DNS switch need.</summary>
    static class Native {
        private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_WINDOW_CORNER_PREFERENCE = 33,
            DWMWA_CAPTION_COLOR = 35, DWMWCP_ROUND = 2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("dnsapi.dll")]
        private static extern bool DnsFlushResolverCache();

        /// <summary>Lets a borderless window be dragged by handing the press to the system as a title-bar press.</summary>
        public static void DragWindow(IntPtr hwnd) {
            Try(delegate {
                ReleaseCapture();
                SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            });
        }

        /// <summary>Dark or light title bar by the caption colour's brightness, and the caption in that colour.</summary>
        public static void StyleTitleBar(IntPtr hwnd, Color caption) {
            Try(delegate {
                int dark = caption.GetBrightness() < 0.5f ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
                // COLORREF is 0x00BBGGRR.
                int colour = caption.R | caption.G << 8 | caption.B << 16;
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref colour, sizeof(int));
            });
        }

        public static void RoundCorners(IntPtr hwnd) {
            Try(delegate {
                int round = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
            });
        }

        public static void FlushDns() {
            Try(delegate { DnsFlushResolverCache(); });
        }

        private static void Try(Action call) {
            // Older Windows lacks some of these entry points and Mono lacks the DLLs; both only
            // lose cosmetics or a cache flush, so they pass quietly.
            try { call(); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }
}
