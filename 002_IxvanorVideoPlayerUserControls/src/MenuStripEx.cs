/*
 * Menu strip that gives focus to its parent whenever a mouse click is about to activate it, then
 * continues with default handling.
 */
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class MenuStripEx : MenuStrip
    {
        protected override void WndProc(ref Message m)
        {
            const int WM_MOUSEACTIVATE = 0x0021;
            if (m.Msg == WM_MOUSEACTIVATE)
                Parent.Focus();
            base.WndProc(ref m);
        }
    }
}
