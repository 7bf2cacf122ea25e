/*
 * A surface that paints its Text horizontally centered and four fifths of the way down the free
 * vertical space, using ForeColor. It turns off double buffering and does all painting in WM_PAINT
 * with user painting. The background is erased only in the designer, so at run time the client
 * area is never filled with BackColor.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public sealed class VideoPanel : UserControl
    {
        private string text;

        private System.ComponentModel.IContainer components;

        public VideoPanel()
        {
            InitializeComponent();
            DoubleBuffered = false;
            AutoScaleMode = AutoScaleMode.None;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, false);
            UpdateStyles();
        }

        /// <summary>
        /// Text is kept in its own field rather than the base property, and these attributes make
        /// it visible and serialized in the designer.
        /// </summary>
        [Bindable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        public override string Text
        {
            get { return text; }
            set
            {
                if (text == value)
                {
                    return;
                }
                text = value;
                // Changing the caption invalidates the control so OnPaint redraws it. Assigning an
                // equal string returns before this point.
                Invalidate();
            }
        }

        #region Overrides

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // At run time the erase step is skipped entirely. The fill happens only in the
            // designer, so the panel is visible there.
            if (!DesignMode)
            {
                return;
            }
            using (var brush = new SolidBrush(BackColor))
            {
                e.Graphics.FillRectangle(brush, e.ClipRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (string.IsNullOrEmpty(Text))
            {
                return;
            }

            var graphics = e.Graphics;
            using (var textBrush = new SolidBrush(ForeColor))
            {
                var textSize = graphics.MeasureString(Text, Font);
                // For a 640x480 client and text measuring 100x20, the text is drawn at x = 270 and
                // y = 460*4/5 = 368.
                graphics.DrawString(Text, Font, textBrush,
                    (ClientSize.Width - textSize.Width)/2,
                    (ClientSize.Height - textSize.Height)*4/5);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
