/*
 * Track bar that, each time it gets focus, sends WM_UPDATEUISTATE so its focus rectangle is
 * hidden.
 */
using System;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class NoFocusTrackBar : TrackBar
    {
        private static int MakeParam(int loWord, int hiWord)
        {
            // Packs two words into one message parameter; for example, (1, 2) gives 0x00020001.
            return (hiWord << 16) | (loWord & 0xffff);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Ixvanor.Utilities.WinApi.SendMessage(Handle, Ixvanor.Utilities.WinApi.WindowsMessages.WM_UPDATEUISTATE,
                                              MakeParam(1, Ixvanor.Utilities.WinApi.UISF_HIDEFOCUS), 0);
        }
    }
}
