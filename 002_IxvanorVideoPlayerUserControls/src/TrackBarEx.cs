/*
 * Track bar that, when created, allows a transparent background and copies its parent's BackColor.
 */
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class TrackBarEx : TrackBar
    { 
        protected override void OnCreateControl()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            if (Parent != null) BackColor = Parent.BackColor;
            base.OnCreateControl();
        }
    }
}
