// Stand-in for the Windows user32/shell32/dwmapi/ole32 functions the player calls, for Mono off Windows:
// window and monitor queries are answered from WinForms.
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Stubs.Windows
{
    public static class User32
    {
        public const int E_NOTIMPL = unchecked((int) 0x80004001);
        private const int WM_PAINT = 0x000F;

        public static bool IsWindow(IntPtr hWnd)
        {
            return Control.FromHandle(hWnd) != null;
        }

        /// <summary>
        /// Mono's WinForms draws at the display's own pixels and never scales a window, which is
        /// what a DPI-aware process sees.
        /// </summary>
        public static bool IsProcessDPIAware()
        {
            return true;
        }

        /// <summary>
        /// shell32's IsUserAnAdmin: the administrator here is root.
        /// </summary>
        public static bool IsUserAnAdmin()
        {
            return Environment.UserName == "root";
        }

        public static bool PostMessage(IntPtr hWnd, int msg)
        {
            var control = Control.FromHandle(hWnd);
            if (control == null)
                return false;
            if (msg == WM_PAINT)
                control.BeginInvoke((Action) control.Invalidate);
            return true;
        }

        public static IntPtr SendMessage(IntPtr hWnd, int msg)
        {
            // Messages such as WM_UPDATEUISTATE have no counterpart here.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Marks the whole client area as painted, through the toolkit's own start and end of a
        /// paint (what a control's WM_PAINT does when it calls the base handler), so no further
        /// WM_PAINT is sent for it.
        /// </summary>
        public static bool ValidateRect(IntPtr hWnd)
        {
            if (Control.FromHandle(hWnd) == null)
                return false;
            var xplatUi = typeof (Control).Assembly.GetType("System.Windows.Forms.XplatUI");
            var flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            var args = new object[] { Message.Create(hWnd, WM_PAINT, IntPtr.Zero, IntPtr.Zero), hWnd, true };
            var paint = xplatUi.GetMethod("PaintEventStart", flags).Invoke(null, args);
            xplatUi.GetMethod("PaintEventEnd", flags).Invoke(null, new[] { args[0], hWnd, true, paint });
            return true;
        }

        public static bool GetClientRect(IntPtr hWnd, out Rectangle rect)
        {
            var control = Control.FromHandle(hWnd);
            rect = control == null ? Rectangle.Empty : new Rectangle(Point.Empty, control.ClientSize);
            return control != null;
        }

        /// <summary>
        /// The monitor handle is taken as the handle of a window on it; an unknown handle gives the
        /// primary screen.
        /// </summary>
        public static void GetMonitorInfo(IntPtr hMonitor, out Rectangle bounds, out Rectangle workArea, out bool primary)
        {
            var control = Control.FromHandle(hMonitor);
            var screen = control == null ? Screen.PrimaryScreen : Screen.FromControl(control);
            bounds = screen.Bounds;
            workArea = screen.WorkingArea;
            primary = screen.Primary;
        }
    }
}
