/*
 * Displays a panel whose background is painted only in the designer, so at run time only its Text
 * is drawn, with default system brushes left out. The Text is drawn in ForeColor, centred
 * horizontally and placed four fifths of the way down the free vertical space. Changing Text
 * invalidates the control, and OnPaint then redraws the caption.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public sealed class VideoPanel : UserControl
    {
        private string m_Text;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Bindable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        public override string Text
        {
            // Never null: Mono's X11 windows take the text as their caption and reject null.
            get { return m_Text ?? string.Empty; }
            set
            {
                // An unchanged value returns early and does not repaint.
                if (m_Text == value)
                    return;
                m_Text = value;
                Invalidate();
            }
        }

        public VideoPanel()
        {
            InitializeComponent();

            // Both double-buffering styles are switched off, and the window paints directly.
            // UserPaint with AllPaintingInWmPaint routes background and foreground painting
            // through WM_PAINT.
            DoubleBuffered = false;
            AutoScaleMode = AutoScaleMode.None;

            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, false);

            // Applies the changed styles to the existing window.
            UpdateStyles();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Outside the designer nothing is erased. In the designer the fill gives the control a
            // visible surface.
            if (!DesignMode)
                return;
            using (var b = new SolidBrush(BackColor))
            {
                e.Graphics.FillRectangle(b, e.ClipRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Text is never null, so this check only skips an empty caption.
            if (String.IsNullOrEmpty(Text))
                return;

            Graphics g = e.Graphics;

            using (var drawingBrush = new SolidBrush(ForeColor))
            {
                SizeF size = g.MeasureString(Text, Font);
                // For a 640x480 client area and a 100x20 caption, the text is drawn at x 270 and y
                // (460*4)/5 = 368.
                g.DrawString(Text, Font, drawingBrush, (ClientSize.Width - size.Width)/2, (ClientSize.Height - size.Height)*4/5);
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

        #region Component Designer generated code

        private IContainer components;

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}
