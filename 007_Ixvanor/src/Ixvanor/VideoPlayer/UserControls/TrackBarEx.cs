/*
 * A TrackBar that takes its parent's BackColor when it is created, so it matches the surrounding
 * container.
 */
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class TrackBarEx : TrackBar
    {
        #region Overrides

        protected override void OnCreateControl()
        {
            // This style must be on before a parent's transparent color is assigned, or setting
            // BackColor would throw.
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            if (Parent != null)
            {
                BackColor = Parent.BackColor;
            }
            base.OnCreateControl();
        }

        #endregion
    }
}
