/*
 * Picture box that applies its InterpolationMode to the Graphics before the base paint, so the
 * image is scaled with that mode.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class PictureBoxEx : PictureBox
    {
        public InterpolationMode InterpolationMode { get; set; }

        protected override void OnPaint(PaintEventArgs paintEventArgs)
        {
            paintEventArgs.Graphics.InterpolationMode = InterpolationMode;
            base.OnPaint(paintEventArgs);
        }
    }
}
