/*
 * Draws a button whose face is overlaid with a bitmap stretched to fill the whole control:
 * NormalImage while enabled and DisabledImage while disabled. No overlay is drawn when the
 * matching image is null. OnPaint keeps one scaled copy and rebuilds it only when the size, the
 * Enabled state or the source image changes, and Dispose releases that copy. DarkTheme swaps the
 * background and the flat-style hover and press colors and repaints. Enabling or disabling the
 * button also forces a repaint, so the other image appears at once.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class ButtonEx : Button
    {
        /// <summary>
        /// The cached copy is valid only for the current size, for the Enabled state recorded in
        /// m_ResizedImageEnabled and for the image it was scaled from (the images can be swapped).
        /// </summary>
        private Image m_ResizedImage;
        private bool m_ResizedImageEnabled;
        private Image m_ResizedImageSource;

        public Image DisabledImage { get; set; }
        public Image NormalImage { get; set; }

        [System.ComponentModel.DefaultValue(TextRenderingHint.AntiAlias)]
        public TextRenderingHint TextRenderingHint { get; set; }

        private bool m_DarkTheme;

        [System.ComponentModel.DefaultValue(false)]
        public bool DarkTheme
        {
            get { return m_DarkTheme; }
            set
            {
                // Returning early avoids a needless repaint when the value is unchanged.
                if (m_DarkTheme == value)
                    return;
                m_DarkTheme = value;
                RefreshDarkTheme();
            }
        }

        public ButtonEx()
        {
            TextRenderingHint = TextRenderingHint.AntiAlias;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DisposeImage();

            base.Dispose(disposing);
        }

        private void DisposeImage()
        {
            if (m_ResizedImage == null)
                return;

            m_ResizedImage.Dispose();
            m_ResizedImage = null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Set before base.OnPaint so the button's own text is drawn with this hint.
            e.Graphics.TextRenderingHint = TextRenderingHint;

            base.OnPaint(e);

            if (Enabled)
            {
                if (NormalImage == null)
                    return;
            }
            else
            {
                if (DisabledImage == null)
                    return;
            }

            var g = e.Graphics;
            // The cache is reused only if all four conditions hold; for example, resizing from
            // 24x24 to 32x32 fails the size test and forces a rescale.
            if (m_ResizedImage != null && m_ResizedImage.Width == Width && m_ResizedImage.Height == Height &&
                m_ResizedImageEnabled == Enabled && m_ResizedImageSource == (Enabled ? NormalImage : DisabledImage))
            {
                g.DrawImageUnscaled(m_ResizedImage, ClientRectangle);
                return;
            }

            // Frees the stale copy before a new one replaces it.
            DisposeImage();

            var resizedImage = new Bitmap(Width, Height);
            using (var gr = Graphics.FromImage(resizedImage))
            {
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.HighQuality;
                // Stretches the source to the full control size without keeping its aspect ratio,
                // so the result can be drawn unscaled on later paints.
                gr.DrawImage(Enabled ? NormalImage : DisabledImage, new Rectangle(0, 0, Width, Height));
            }
            m_ResizedImage = resizedImage;
            m_ResizedImageEnabled = Enabled;
            m_ResizedImageSource = Enabled ? NormalImage : DisabledImage;
            g.DrawImageUnscaled(m_ResizedImage, ClientRectangle);
        }

        protected override void OnEnabledChanged(System.EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Repaints immediately so OnPaint picks the image for the new state.
            Refresh();
        }

        private void RefreshDarkTheme()
        {
            if (m_DarkTheme)
            {
                BackColor = Color.Black;
                // These hover and press colors only show when FlatStyle is Flat.
                FlatAppearance.MouseDownBackColor = Color.FromArgb(40, 40, 40);
                FlatAppearance.MouseOverBackColor = Color.FromArgb(64, 64, 64);
            }
            else
            {
                BackColor = DefaultBackColor;
                FlatAppearance.MouseDownBackColor = Color.Empty;
                FlatAppearance.MouseOverBackColor = Color.Empty;
            }
            Refresh();
        }
    }
}
