/*
 * Implements a track bar whose integer Value stands for a time between StartTime and EndTime, and
 * which paints itself entirely into an off-screen bitmap. Redraw renders the background, channel,
 * markers and thumb into backbuffer and then calls Refresh, and the WM_PAINT handler only copies
 * that bitmap to the window. Maximum is kept at the width minus 26 pixels, a 13-pixel margin on
 * each side, so Value is effectively a pixel offset along the channel. Internal updates go through
 * SetValue, which raises a flag that makes OnValueChanged return early. Mouse dragging sets
 * mousedown, moves Value through TrackTrackBar and shows the current time in a tooltip.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class VideoTrackBar : TrackBarBase
    {
        private Brush backBrush;
        private Color backColor;
        /// <summary>
        /// Off-screen image that Redraw draws into and OnOwnerDraw copies to the screen; it is
        /// recreated on every resize with a non-zero width.
        /// </summary>
        private CompatibleBitmap backbuffer;
        private SolidBrush brush;
        private Pen finalPen;
        private Pen pen;
        private TimeSpan endTime;
        /// <summary>
        /// True only while the left button is held after a press on the control; it selects the
        /// pressed thumb colours and makes value changes show the tooltip.
        /// </summary>
        private bool mousedown;
        /// <summary>
        /// Set by SetValue around its own assignment to Value so that OnValueChanged skips its work
        /// for changes made by the control itself.
        /// </summary>
        private bool changingValueInternally;
        private Pen minePen;
        private TimeSpan startTime;
        private TimeSpan[] markers;
        private bool darkTheme;
        private IContainer components;
        private ToolTip toolTip;

        /// <summary>
        /// Colours shared by all instances; the cached brush and pens are derived from them once
        /// and kept until disposal.
        /// </summary>
        private static readonly Color prevColor = SystemColors.HotTrack;
        private static readonly Color curColor = SystemColors.ButtonFace;

        [DefaultValue(false)]
        public bool DarkTheme
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return darkTheme; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Redraws only when the theme actually changes.
                if (darkTheme == value)
                    return;

                darkTheme = value;
                this.Redraw();
            }
        }

        [DefaultValue(0d)]
        public TimeSpan StartTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return startTime; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                startTime = value;
                // Keeps StartTime <= EndTime by pushing EndTime up; neither time setter redraws,
                // so markers drawn earlier keep their old positions until the next Redraw.
                if (endTime < startTime)
                {
                    endTime = startTime;
                }
            }
        }

        [DefaultValue(0d)]
        public TimeSpan EndTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return endTime; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                endTime = value;
                // Mirror of the StartTime rule: a smaller EndTime pulls StartTime down with it.
                if (startTime > endTime)
                {
                    startTime = endTime;
                }
            }
        }

        [DefaultValue(0d)]
        public TimeSpan CurrentTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // With a zero-length range every Value maps to StartTime.
                if (EndTime == StartTime)
                    return StartTime;

                // Linear mapping; for example Start 0, End 10 s, Value 50 and Maximum 100 give a
                // fraction of 0.5 and a result of 5 s.
                var valueFraction = (double) Value/Maximum;

                var final = TimeSpan.FromMilliseconds((EndTime.TotalMilliseconds - StartTime.TotalMilliseconds)*
                                                      valueFraction) + StartTime;
                return final;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // A zero-length range has nothing to map onto, so the position is left unchanged.
                if (EndTime == StartTime)
                    return;

                if (value < startTime)
                {
                    value = startTime;
                }
                else if (value > endTime)
                {
                    value = endTime;
                }

                // For example Start 2 s, End 12 s and a value of 7 s give (7000 - 2000) / 10000 =
                // 0.5; with Maximum 200 the value becomes 100.
                var valueFraction = (value.TotalMilliseconds - StartTime.TotalMilliseconds)/
                                    (EndTime.TotalMilliseconds - StartTime.TotalMilliseconds);

                // SetValue clamps and redraws without calling the base value-changed handling.
                SetValue((int) Math.Round(valueFraction*Maximum));
            }
        }

        [DefaultValue("hh\\:mm\\:ss\\.fff")]
        public string TimeStringFormat { get; set; }

        [DefaultValue(true)]
        public bool ShowTimeToolTip { get; set; }

        /// <summary>
        /// The array is stored by reference, so changing its elements afterwards is not drawn until
        /// the property is assigned again or another redraw happens.
        /// </summary>
        public TimeSpan[] Markers
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return markers; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                markers = value;
                this.Redraw();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VideoTrackBar()
        {
            InitializeComponent();

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Created here with the initial size because Redraw can run before the first resize.
            backbuffer = new CompatibleBitmap(this, Width, Height);

            TimeStringFormat = @"hh\:mm\:ss\.fff";

            startTime = TimeSpan.FromMilliseconds(0);
            endTime = TimeSpan.FromMilliseconds(0);

            ShowTimeToolTip = true;

            Minimum = 0;
            Value = 0;

            // Called last so Maximum is derived from the current width; with a zero width it does
            // nothing and Maximum keeps its base value.
            UpdateMaximum();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VideoTrackBar(IContainer container)
            : this()
        {
            container.Add(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // Disposes the container, which owns the tooltip created in InitializeComponent.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Releases the lazily created GDI brushes and pens and the back buffer; the null
            // assignments let later calls to the getters see them as absent.
            if (disposing)
            {
                if (backBrush != null)
                {
                    backBrush.Dispose();
                    backBrush = null;
                }

                if (brush != null)
                {
                    brush.Dispose();
                    brush = null;
                }

                if (pen != null)
                {
                    pen.Dispose();
                    pen = null;
                }

                if (finalPen != null)
                {
                    finalPen.Dispose();
                    finalPen = null;
                }

                if (minePen != null)
                {
                    minePen.Dispose();
                    minePen = null;
                }

                if (backbuffer != null)
                {
                    backbuffer.Dispose();
                    backbuffer = null;
                }
            }

            base.Dispose(disposing);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Paints by copying the back buffer instead of letting the base control draw, then
                // validates the window through the wrapper call.
                case 0x0F: // WM_PAINT
                {
                    using (var graphics = Graphics.FromHwndInternal(m.HWnd))
                    {
                        OnOwnerDraw(new PaintEventArgs(graphics, ClientRectangle));
                    }
                    Utilities.WinApi.ValidateRect(m.HWnd, IntPtr.Zero);
                    m.Result = IntPtr.Zero;
                    break;
                }

                // Returns without erasing; the copied bitmap covers the client area it was sized
                // to.
                case 0x14: // WM_ERASEBKGND
                {
                    m.Result = IntPtr.Zero;
                    break;
                }

                default:
                {
                    base.WndProc(ref m);
                    break;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);

            // The thumb and channel colours depend on Enabled, so the bitmap must be rebuilt.
            Redraw();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnOwnerDraw(PaintEventArgs e)
        {
            GraphicsHelper.DrawImageUnscaled(e.Graphics, backbuffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnResize(EventArgs e)
        {
            // Runs before the width check so Maximum follows the new width first; note that
            // base.OnResize is skipped when the width is zero.
            UpdateMaximum();

            if (Width == 0)
                return;

            if (backbuffer != null)
            {
                backbuffer.Dispose();
                backbuffer = null;
            }

            backbuffer = new CompatibleBitmap(this, Width, Height);

            Redraw();

            base.OnResize(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnValueChanged(EventArgs e)
        {
            // Internal changes from SetValue skip the base handler and the tooltip.
            if (changingValueInternally)
                return;

            base.OnValueChanged(e);

            // The tooltip follows the value only during a drag.
            if (!mousedown)
                return;

            ShowTimeToolTipAtValue(GetTimeStringFromValue());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetTimeStringFromValue()
        {
            // Same mapping as the CurrentTime getter but without the equal-times check; a zero
            // range still yields StartTime because the difference multiplies to zero.
            var valueFraction = (double) Value/Maximum;

            var final = TimeSpan.FromMilliseconds((EndTime.TotalMilliseconds - StartTime.TotalMilliseconds)*
                                                  valueFraction) + StartTime;
            var finalString = TimeSpanToString(final);
            return finalString;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button != MouseButtons.Left)
                return;

            // Set before TrackTrackBar so the value change it triggers is treated as a drag and
            // shows the tooltip.
            mousedown = true;

            TrackTrackBar(this, e);

            // Shown here as well because a click at the current position changes nothing and would
            // otherwise show no tooltip.
            ShowTimeToolTipAtValue(GetTimeStringFromValue());

            // Redraws so the thumb switches to its pressed colours.
            Redraw();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button != MouseButtons.Left)
                return;

            mousedown = false;

            toolTip.Hide(this);

            // Restores the unpressed thumb colours.
            Redraw();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (mousedown)
            {
                // Redraws only when the position actually moved.
                if (TrackTrackBar(this, e))
                {
                    Redraw();
                }
            }
        }

        /// <summary>
        /// Prepares a brush for drawing the background
        /// </summary>
        /// <returns>The background brush</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Drawing.Brush GetBackBrush()
        {
            // Compares ARGB values rather than Color instances, since Color equality also compares
            // the name, so a named and an unnamed colour with the same components do not force a
            // new brush.
            if (backBrush == null)
            {
                backColor = BackColor;
            }
            else if (backColor.ToArgb() != BackColor.ToArgb())
            {
                backBrush.Dispose();
                backBrush = null;

                backColor = BackColor;
            }

            if (backBrush == null)
            {
                backBrush = new SolidBrush(backColor);
            }
            return backBrush;
        }

        /// <summary>
        /// Prepares a brush for drawing the slider
        /// </summary>
        /// <returns>The slider's brush</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Drawing.Brush GetBrush()
        {
            if (brush != null)
                return brush;

            // Blends 20 % of prevColor with 80 % of a lightened curColor per channel; for example
            // channels of 0 and 255 give 0.2*0 + 0.8*255 = 204.
            var prev = prevColor;
            var cur = ControlPaint.LightLight(curColor);

            return brush = new SolidBrush(Color.FromArgb(prev.A,
                (int)((prev.R * 0.2) + (cur.R * 0.8)), (int)((prev.G * 0.2) + (cur.G * 0.8)), (int)((prev.B * 0.2) + (cur.B * 0.8))));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Drawing.Pen GetFinalPen()
        {
            return finalPen ?? (finalPen = new Pen(prevColor, 1f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Drawing.Pen GetPen()
        {
            return pen ?? (pen = MakeDimPen(curColor, 0.9));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Drawing.Pen GetMinePen()
        {
            return minePen ?? (minePen = MakeDimPen(curColor, 0.8));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Pen MakeDimPen(Color color, double fraction)
        {
            // Scales each RGB channel by the fraction and keeps alpha, so a channel of 200 at 0.9
            // becomes 180.
            return new Pen(Color.FromArgb(
                color.A,
                (int)(color.R * fraction),
                (int)(color.G * fraction),
                (int)(color.B * fraction)), 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Redraw()
        {
            // Order matters: background first, then channel and markers, and the thumb last so it
            // sits on top.
            using (var graphics = Graphics.FromHdc(backbuffer.Handle))
            {
                graphics.FillRectangle(darkTheme ? Brushes.Black : GetBackBrush(), ClientRectangle);
                DrawBarAndMarkers(graphics);
                DrawThumb(graphics);
            }
            // Refresh forces a repaint, which reaches the WM_PAINT case and copies the updated
            // bitmap.
            this.Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawThumb(Graphics graphics)
        {
            var height = Height;
            // The thumb scales with height but never gets narrower than 10 pixels; a height of 60
            // gives 12.
            var thumbSize = Math.Max(10, height/5);

            Brush thumbBrush;
            Pen thumbBorderPen;
            // Chooses fill and border by theme, Enabled and whether the thumb is being dragged,
            // light theme first.
            if (!darkTheme)
            {
                if (Enabled)
                {
                    if (mousedown)
                    {
                        thumbBrush = GetBrush();
                        thumbBorderPen = GetFinalPen();
                    }
                    else
                    {
                        thumbBrush = SystemBrushes.ControlLight;
                        thumbBorderPen = SystemPens.ControlDark;
                    }
                }
                else
                {
                    thumbBrush = SystemBrushes.ButtonFace;
                    thumbBorderPen = GetPen();
                }
            }
            else if (Enabled)
            {
                if (mousedown)
                {
                    thumbBrush = Brushes.WhiteSmoke;
                    thumbBorderPen = Pens.White;
                }
                else
                {
                    thumbBrush = Brushes.LightGray;
                    thumbBorderPen = Pens.DarkGray;
                }
            }
            else
            {
                thumbBrush = Brushes.DarkGray;
                thumbBorderPen = Pens.Gray;
            }

            // Centres the thumb on Value + 13, the same 13-pixel margin the channel starts at; the
            // rectangle is inset 10 pixels from top and bottom.
            var x = Value - thumbSize/2;
            var left = x + 13;
            var thumbHeight = height - 20;

            graphics.FillRectangle(thumbBrush, left, 10, thumbSize, thumbHeight);
            graphics.DrawRectangle(thumbBorderPen, left, 10, thumbSize, thumbHeight);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawBarAndMarkers(Graphics graphics)
        {
            var borderPen = darkTheme ? (Enabled ? Pens.Gray : Pens.DimGray) : (Enabled ? GetMinePen() : GetPen());
            var height = Height;
            var channelHeight = Math.Max(4, height/10);
            // After UpdateMaximum this width equals Maximum, so channel pixels and Value units
            // coincide.
            var channelWidth = Width - 26;
            var channelTop = height/2 - channelHeight/2;

            graphics.FillRectangle(darkTheme ? Brushes.DimGray : SystemBrushes.ButtonFace, 13, channelTop,
                                   channelWidth, channelHeight);
            graphics.DrawRectangle(borderPen, 13, channelTop, channelWidth, channelHeight);

            var markers = Markers;
            if (markers == null)
                return;

            var markerWidth = Math.Max(1, height/10);

            foreach (var marker in markers)
            {
                // Maps each marker time onto 0..Maximum and centres it on its width; for Start 0,
                // End 10 s, a 5 s marker, Maximum 200 and width 6 this gives 100 - 3 = 97, drawn
                // at 110.
                var markerOffset = (int) ((marker.TotalMilliseconds - this.startTime.TotalMilliseconds)*Maximum/
                                          (this.endTime.TotalMilliseconds - this.startTime.TotalMilliseconds)) -
                                   markerWidth/2;
                var markerLoc = markerOffset + 13;

                // Markers whose left edge would fall at or before the channel start are not drawn.
                if (markerLoc <= 13)
                    continue;

                graphics.FillRectangle(darkTheme ? Brushes.DarkGray : SystemBrushes.ButtonShadow, markerLoc,
                                       channelTop, markerWidth, channelHeight);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateMaximum()
        {
            if (Width == 0)
                return;

            // Keeps the thumb at the same relative position; Value 50 of 100 and a new width of
            // 226 give Maximum 200 and Value 100.
            var thisValueFraction = ((double) Value/Maximum);

            this.Maximum = Width - 26;

            // Convert.ToInt32 rounds to the nearest integer, halves to even.
            var newValue = Convert.ToInt32((this.Maximum)*(thisValueFraction));

            SetValue(newValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TrackTrackBar(TrackBarBase trackBar, MouseEventArgs e)
        {
            int trackBarWidth = trackBar.Width - 26;
            int mouseX = e.X;
            // Multiplies before dividing to keep integer precision; when Maximum equals width
            // minus 26 the ratio is 1 and this reduces to mouseX - 13, undoing the drawing offset.
            var value = mouseX*trackBar.Maximum/trackBarWidth - 13;

            value = Math.Min(trackBar.Maximum, value);
            value = Math.Max(trackBar.Minimum, value);

            if (trackBar.Value == value)
                return false;

            // Assigned directly rather than through SetValue, so OnValueChanged runs in full and
            // the base handling sees a user change.
            trackBar.Value = value;

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowTimeToolTipAtValue(string valueString)
        {
            if (!ShowTimeToolTip)
                return;

            int thickHeight;

            SizeF size;
            using (Graphics graphics = CreateGraphics())
            {
                size = graphics.MeasureString(valueString, this.Font);
                // Measures the text so the tooltip can be lifted above the control; a text height
                // of 15 gives 23 and a y of -11.
                thickHeight = (int)(size.Height) + 8;
            }

            // Anchors the tooltip horizontally at the thumb centre.
            toolTip.Show(valueString, this, Value + 13, -thickHeight + 12);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string TimeSpanToString(TimeSpan time)
        {
            // An empty or null format falls back to the default TimeSpan text; the default format
            // escapes its separators because TimeSpan custom formats need literal characters
            // escaped.
            return string.IsNullOrEmpty(TimeStringFormat) ? time.ToString() : time.ToString(TimeStringFormat);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetValue(int value)
        {
            if (value < Minimum)
            {
                value = Minimum;
            }
            else if (value > Maximum)
            {
                value = Maximum;
            }

            // Equal values skip both the assignment and the redraw.
            if (Value == value)
                return;

            // The flag must stay set through the assignment so OnValueChanged returns early;
            // Redraw runs before it is cleared.
            changingValueInternally = true;
            Value = value;
            Redraw();
            changingValueInternally = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            components = new Container();
            toolTip = new ToolTip(components);
            ((ISupportInitialize) this).BeginInit();
            SuspendLayout();
            // 
            // toolTip
            // 
            toolTip.AutoPopDelay = 1000;
            toolTip.InitialDelay = 0;
            toolTip.ReshowDelay = 0;
            ((ISupportInitialize) this).EndInit();
            ResumeLayout(false);
        }
    }
}
