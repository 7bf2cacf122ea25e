/*
 * Draws a seek bar that maps the range StartTime to EndTime onto Value from 0 to Maximum. Maximum
 * is kept equal to the width minus both side paddings, so one unit is one pixel. DrawControl
 * renders the background, track, markers and thumb into an off-screen bitmap. WndProc answers
 * WM_PAINT by copying that bitmap to the window. Dragging with the left button moves Value and
 * shows a time tooltip. SetTrackbarPosition moves Value from code with m_UpdateTrackbar raised, so
 * OnValueChanged skips the base notification. Resizing rebuilds the bitmap and rescales Maximum
 * while keeping the relative position.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ixvanor.Utilities;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class VideoTrackBar : TrackBarBase
    {
        private static readonly Color s_HotTrackColor = SystemColors.HotTrack;
        private static readonly Color s_ButtonFaceColor = SystemColors.ButtonFace;

        /// <summary>
        /// Win32 message ids for paint and background erase.
        /// </summary>
        private const int WM_PAINT = 0x0f;
        private const int WM_ERASEBKGND = 0x14;

        /// <summary>
        /// Horizontal inset of the track on each side. Maximum and the thumb and marker positions
        /// are all offset by it.
        /// </summary>
        private const int SIDE_PADDING = 13;
        private const int TOP_BOTTOM_PADDING = 10;
        private const int MIN_TRACK_HEIGHT = 4;
        private const int MIN_THUMB_WIDTH = 10;
        private const int MIN_MARKER_WIDTH = 1;

        private const int TOOLTIP_OFFSET_Y = 12;
        private const int TOOLTIP_POPUP_PADDING = 4;

        /// <summary>
        /// Escaped separators give text such as 01:02:03.456. The hh field holds hours 0 to 23, so
        /// whole days are not in the output.
        /// </summary>
        private const string TIME_STRING_FORMAT = @"hh\:mm\:ss\.fff";

        /// <summary>
        /// Redraws only when the value actually changes.
        /// </summary>
        [DefaultValue(false)]
        public bool DarkTheme
        {
            get { return m_DarkTheme; }
            set
            {
                if (m_DarkTheme == value)
                    return;
                m_DarkTheme = value;
                DrawControl();
            }
        }

        /// <summary>
        /// Pushes EndTime up when needed, so StartTime &lt;= EndTime always holds. The setter does
        /// not redraw.
        /// </summary>
        [DefaultValue(0d)]
        public TimeSpan StartTime
        {
            get { return m_StartTime; }
            set
            {
                m_StartTime = value;
                if (m_EndTime < m_StartTime)
                    m_EndTime = m_StartTime;
            }
        }

        /// <summary>
        /// Pulls StartTime down when needed, keeping StartTime &lt;= EndTime.
        /// </summary>
        [DefaultValue(0d)]
        public TimeSpan EndTime
        {
            get { return m_EndTime; }
            set
            {
                m_EndTime = value;
                if (m_StartTime > m_EndTime)
                    m_StartTime = m_EndTime;
            }
        }

        [DefaultValue(0d)]
        public TimeSpan CurrentTime
        {
            // Interpolates linearly from Value/Maximum. With StartTime 10 s, EndTime 70 s, Maximum
            // 300 and Value 150, the fraction 0.5 gives 30 s past the start, which is 40 s.
            get
            {
                if (EndTime == StartTime)
                    return StartTime;

                var normalizedTime = (double) Value/Maximum;
                return TimeSpan.FromMilliseconds(
                    (EndTime.TotalMilliseconds - StartTime.TotalMilliseconds)*normalizedTime) +
                       StartTime;
            }
            // An empty range is ignored, since it would divide by zero. Otherwise the value is
            // clamped into the range, turned into a fraction and scaled to Maximum. With a range
            // of 0 to 60 s, Maximum 300 and 20 s, this gives position 100. That position is set
            // without the base value-changed notification.
            set
            {
                if (EndTime == StartTime)
                    return;

                if (value < m_StartTime)
                    value = m_StartTime;
                else if (value > m_EndTime)
                    value = m_EndTime;

                var newCurrent = (value.TotalMilliseconds - StartTime.TotalMilliseconds)/
                                 (EndTime.TotalMilliseconds - StartTime.TotalMilliseconds);
                SetTrackbarPosition((int) Math.Round(newCurrent*Maximum));
            }
        }

        /// <summary>
        /// A null or empty format falls back to TimeSpan's default ToString.
        /// </summary>
        [DefaultValue(TIME_STRING_FORMAT)]
        public string TimeStringFormat { get; set; }

        [DefaultValue(true)]
        public bool ShowTimeToolTip { get; set; }

        /// <summary>
        /// Times drawn as ticks on the track; null draws none. Assigning a new array redraws, but
        /// changing items in place does not.
        /// </summary>
        public TimeSpan[] Markers
        {
            get { return m_Markers; }
            set
            {
                m_Markers = value;
                DrawControl();
            }
        }

        public VideoTrackBar()
        {
            // InitializeComponent creates the tooltip. The bitmap must exist before
            // UpdateTrackBar, because UpdateTrackBar may reach DrawControl through
            // SetTrackbarPosition.
            InitializeComponent();

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            m_Bitmap = new CompatibleBitmap(this, Width, Height);

            TimeStringFormat = TIME_STRING_FORMAT;
            m_StartTime = TimeSpan.FromMilliseconds(0);
            m_EndTime = TimeSpan.FromMilliseconds(0);
            ShowTimeToolTip = true;

            Minimum = 0;
            Value = 0;

            UpdateTrackBar();
        }

        public VideoTrackBar(IContainer container) : this()
        {
            // Registers the control with the container so the container disposes it.
            container.Add(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Releases the lazily created GDI objects and the bitmap. Nulling m_Bitmap makes any
            // later DrawControl return early.
            if (disposing)
            {
                if (m_BackBrush != null)
                {
                    m_BackBrush.Dispose();
                    m_BackBrush = null;
                }

                if (m_HotBrush != null)
                {
                    m_HotBrush.Dispose();
                    m_HotBrush = null;
                }

                if (m_DarkOutlinePen != null)
                {
                    m_DarkOutlinePen.Dispose();
                    m_DarkOutlinePen = null;
                }

                if (m_DarkDarkOutlinePen != null)
                {
                    m_DarkDarkOutlinePen.Dispose();
                    m_DarkDarkOutlinePen = null;
                }

                if (m_HotBoldOutlinePen != null)
                {
                    m_HotBoldOutlinePen.Dispose();
                    m_HotBoldOutlinePen = null;
                }

                if (m_Bitmap != null)
                {
                    m_Bitmap.Dispose();
                    m_Bitmap = null;
                }
            }
            base.Dispose(disposing);
        }

        protected override void WndProc(ref Message m)
        {
            // Paints by copying the cached bitmap and skips the base handler. Because of that, the
            // window must be validated here, or it would stay invalid and WM_PAINT would keep
            // arriving.
            if (m.Msg == WM_PAINT)
            {
                using (Graphics graphics = Graphics.FromHwnd(m.HWnd))
                {
                    OnOwnerDraw(new PaintEventArgs(graphics, ClientRectangle));
                }
                Ixvanor.Utilities.WinApi.ValidateRect(m.HWnd, IntPtr.Zero);
                m.Result = IntPtr.Zero;
            }
            else if (m.Msg == WM_ERASEBKGND)
            {
                // Reports the erase as handled without erasing. The bitmap covers the whole client
                // area.
                m.Result = IntPtr.Zero;
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Redraws so the track and thumb switch to their enabled or disabled colours.
            DrawControl();
        }

        protected virtual void OnOwnerDraw(PaintEventArgs e)
        {
            // Copies the pre-rendered frame. Subclasses can override this to draw over or instead
            // of it.
            GraphicsHelper.DrawImageUnscaled(e.Graphics, m_Bitmap);
        }

        protected override void OnResize(EventArgs e)
        {
            // Rescales Maximum first, so the redraw below uses the new track width. A zero width
            // stops before a bitmap is built, and base.OnResize is then not called.
            UpdateTrackBar();

            if (Width == 0)
                return;
            if (m_Bitmap != null)
            {
                m_Bitmap.Dispose();
                m_Bitmap = null;
            }
            m_Bitmap = new CompatibleBitmap(this, Width, Height);
            DrawControl();

            base.OnResize(e);
        }

        protected override void OnValueChanged(EventArgs e)
        {
            // Positions set from code by SetTrackbarPosition raise no notification.
            if (m_UpdateTrackbar)
                return;
            base.OnValueChanged(e);
            if (!m_TrackBarMouseDown)
                return;

            ShowToolTip(GetVidPosString());
        }

        /// <summary>
        /// Uses the same mapping as the CurrentTime getter. For an empty range the product is zero,
        /// so it yields StartTime.
        /// </summary>
        private string GetVidPosString()
        {
            var normalizedTime = (double) Value/Maximum;
            TimeSpan displayedPos = TimeSpan.FromMilliseconds(
                (EndTime.TotalMilliseconds - StartTime.TotalMilliseconds)*normalizedTime) +
                                    StartTime;
            return GetTimeString(displayedPos);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button != MouseButtons.Left)
                return;
            // The flag is set before the move, so OnValueChanged shows the tooltip. The explicit
            // ShowToolTip covers a click that leaves Value unchanged. DrawControl redraws the
            // thumb in its pressed colours.
            m_TrackBarMouseDown = true;

            MoveTrackbarToMouse(this, e);
            ShowToolTip(GetVidPosString());
            DrawControl();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button != MouseButtons.Left)
                return;
            // Ends the drag, hides the tooltip and redraws the thumb in its normal colours.
            m_TrackBarMouseDown = false;

            m_ToolTip.Hide(this);
            DrawControl();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (m_TrackBarMouseDown)
            {
                // Redraws only when the pointer moved the thumb to a new value.
                if (MoveTrackbarToMouse(this, e))
                    DrawControl();
            }
        }

        #region GDI Resources

        private Brush m_BackBrush;
        private Color m_BackColor;
        private CompatibleBitmap m_Bitmap;
        private Pen m_DarkDarkOutlinePen;
        private Pen m_DarkOutlinePen;
        private TimeSpan m_EndTime;
        private SolidBrush m_HotBrush;

        private TimeSpan m_StartTime;
        /// <summary>
        /// True only between a left-button press and its release; it selects the pressed thumb
        /// colours.
        /// </summary>
        private bool m_TrackBarMouseDown;
        /// <summary>
        /// True only while SetTrackbarPosition assigns Value.
        /// </summary>
        private bool m_UpdateTrackbar;

        /// <summary>
        /// Keeps one brush and rebuilds it when BackColor changes. Colours are compared by ARGB
        /// because Color equality also compares names, so a named and an unnamed colour of the same
        /// value would count as different.
        /// </summary>
        private Brush BackBrush
        {
            get
            {
                if (m_BackBrush == null)
                {
                    m_BackColor = BackColor;
                }
                else if (m_BackColor.ToArgb() != BackColor.ToArgb())
                {
                    m_BackBrush.Dispose();
                    m_BackBrush = null;
                    m_BackColor = BackColor;
                }
                if (m_BackBrush == null)
                    m_BackBrush = new SolidBrush(m_BackColor);
                return m_BackBrush;
            }
        }

        /// <summary>
        /// Built once, as 20% hot-track colour mixed with 80% of the lightened button face, keeping
        /// the hot-track alpha. For (0, 102, 204) and white this gives (204, 224, 244).
        /// </summary>
        private Brush HotBrush
        {
            get
            {
                if (m_HotBrush == null)
                {
                    Color color1 = s_HotTrackColor;
                    Color color2 = ControlPaint.LightLight(s_ButtonFaceColor);
                    return m_HotBrush =
                               new SolidBrush(Color.FromArgb(color1.A, (int) (color1.R*0.2 + color2.R*0.8),
                                                             (int) (color1.G*0.2 + color2.G*0.8),
                                                             (int) (color1.B*0.2 + color2.B*0.8)));
                }

                return m_HotBrush;
            }
        }

        private Pen m_HotBoldOutlinePen;
        private Pen HotBoldOutlinePen
        {
            get
            {
                return m_HotBoldOutlinePen ??
                       (m_HotBoldOutlinePen = new Pen(s_HotTrackColor));
            }
        }

        private Pen DarkOutlinePen
        {
            get { return m_DarkOutlinePen ?? (m_DarkOutlinePen = CreatePen(s_ButtonFaceColor, 0.9)); }
        }

        private Pen DarkDarkOutlinePen
        {
            get { return m_DarkDarkOutlinePen ?? (m_DarkDarkOutlinePen = CreatePen(s_ButtonFaceColor, 0.8)); }
        }

        /// <summary>
        /// Scales each RGB channel by the factor and keeps alpha. A channel of 240 becomes 216 at
        /// 0.9 and 192 at 0.8.
        /// </summary>
        private static Pen CreatePen(Color color, double darkenFactor)
        {
            return new Pen(
                Color.FromArgb(color.A, (int) (color.R*darkenFactor), (int) (color.G*darkenFactor),
                               (int) (color.B*darkenFactor)));
        }

        /// <summary>
        /// Redraws the whole frame into the bitmap: background, then track with markers, then the
        /// thumb on top. Refresh then repaints the window, which goes through WM_PAINT and copies
        /// the bitmap.
        /// </summary>
        private void DrawControl()
        {
            // Under Mono, creating the handle for the bitmap resizes the control before the bitmap
            // exists; the resize that follows draws it.
            if (m_Bitmap == null)
                return;
            using (Graphics graphics = Graphics.FromHdc(m_Bitmap.Handle))
            {
                graphics.FillRectangle(m_DarkTheme ? Brushes.Black : BackBrush, ClientRectangle);
                DrawTrack(graphics);
                DrawThumb(graphics);
            }
            Refresh();
        }

        private void DrawThumb(Graphics graphics)
        {
            int height = Height;
            // The thumb is at least 10 px wide, or a fifth of the height if that is larger.
            int thumbWidth = Math.Max(MIN_THUMB_WIDTH, height/5);

            Brush fillBrush;
            Pen drawPen;
            // Colours depend on the theme, on Enabled, and on whether a drag is in progress.
            if (!m_DarkTheme)
            {
                if (Enabled)
                {
                    if (m_TrackBarMouseDown)
                    {
                        fillBrush = HotBrush;
                        drawPen = HotBoldOutlinePen;
                    }
                    else
                    {
                        fillBrush = SystemBrushes.ControlLight;
                        drawPen = SystemPens.ControlDark;
                    }
                }
                else
                {
                    fillBrush = SystemBrushes.ButtonFace;
                    drawPen = DarkOutlinePen;
                }
            }
            else
            {
                if (Enabled)
                {
                    if (m_TrackBarMouseDown)
                    {
                        fillBrush = Brushes.WhiteSmoke;
                        drawPen = Pens.White;
                    }
                    else
                    {
                        fillBrush = Brushes.LightGray;
                        drawPen = Pens.DarkGray;
                    }
                }
                else
                {
                    fillBrush = Brushes.DarkGray;
                    drawPen = Pens.Gray;
                }
            }

            // Centres the thumb on Value within the padded track. For a height of 50 and Value
            // 100, the thumb is 10 px wide, drawn from x 108 and 30 px tall starting at y 10.
            int thumbX = Value - thumbWidth/2;
            int correctedX = thumbX + SIDE_PADDING;
            int correctedHeight = height - (2*TOP_BOTTOM_PADDING);

            graphics.FillRectangle(fillBrush, correctedX, TOP_BOTTOM_PADDING, thumbWidth, correctedHeight);
            graphics.DrawRectangle(drawPen, correctedX, TOP_BOTTOM_PADDING, thumbWidth, correctedHeight);
        }

        private void DrawTrack(Graphics graphics)
        {
            Pen drawPen;
            if (m_DarkTheme)
                drawPen = Enabled ? Pens.Gray : Pens.DimGray;
            else
                drawPen = Enabled ? DarkDarkOutlinePen : DarkOutlinePen;
            int height = Height;
            // The track is at least 4 px tall, centred vertically, and spans the width less both
            // paddings.
            int trackHeight = Math.Max(MIN_TRACK_HEIGHT, height/10);
            int trackWidth = Width - (2*SIDE_PADDING);
            int startY = (height/2) - (trackHeight/2);

            graphics.FillRectangle(m_DarkTheme ? Brushes.DimGray : SystemBrushes.ButtonFace, SIDE_PADDING, startY,
                                   trackWidth, trackHeight);
            graphics.DrawRectangle(drawPen, SIDE_PADDING, startY, trackWidth, trackHeight);

            if (Markers == null)
                return;

            // Markers are at least 1 px wide.
            int markerWidth = Math.Max(MIN_MARKER_WIDTH, height/10);
            foreach (var marker in Markers)
            {
                // Scales the marker's offset from StartTime by pixels per millisecond of the range and
                // centres it there: range 600000 ms, Maximum 300, marker 120000 ms, width 3 gives
                // 58, drawn at 71.
                int relativeMarkerX = (int) (((marker.TotalMilliseconds - m_StartTime.TotalMilliseconds)*Maximum)/
                                             (m_EndTime.TotalMilliseconds - m_StartTime.TotalMilliseconds)) -
                                      (markerWidth/2);
                int markerX = relativeMarkerX + SIDE_PADDING;
                // Skips markers whose left edge reaches the track start. For example, a marker at
                // StartTime 3 px wide lands at 12 and is not drawn.
                if (markerX <= SIDE_PADDING)
                    continue;
                graphics.FillRectangle(m_DarkTheme ? Brushes.DarkGray : SystemBrushes.ButtonShadow, markerX, startY,
                                       markerWidth, trackHeight);
            }
        }

        #endregion

        /// <summary>
        /// Selects black and grey drawing in place of system colours.
        /// </summary>
        private bool m_DarkTheme;

        /// <summary>
        /// Makes Maximum equal the track width and keeps the same fraction of the range. Value 100
        /// of 300 on a width growing to 626 gives Maximum 600 and position 200. A zero width is
        /// skipped.
        /// </summary>
        private void UpdateTrackBar()
        {
            if (Width == 0)
                return;

            double currentPos = (double) Value/Maximum;

            Maximum = Width - (2*SIDE_PADDING);
            SetTrackbarPosition(Convert.ToInt32(Maximum*currentPos));
        }

        /// <summary>
        /// Maps the pointer x to a value clamped to Minimum..Maximum. It returns true only when
        /// Value changed, so callers can skip redundant redraws. Since Maximum equals the track
        /// width, this reduces to e.X - 13, so x 50 gives 37. Value is set directly, so the change
        /// notification and tooltip go through OnValueChanged.
        /// </summary>
        private bool MoveTrackbarToMouse(TrackBarBase trackBar, MouseEventArgs e)
        {
            int trackWidth = trackBar.Width - (2*SIDE_PADDING);

            int mouseX = e.X;
            int position = ((mouseX*trackBar.Maximum)/trackWidth) - SIDE_PADDING;
            position = Math.Min(trackBar.Maximum, position);
            position = Math.Max(trackBar.Minimum, position);
            if (trackBar.Value == position)
                return false;
            trackBar.Value = position;
            return true;
        }

        /// <summary>
        /// Places the tip above the thumb centre. A 15 px text height gives a y of -(15 + 8) + 12 =
        /// -11.
        /// </summary>
        private void ShowToolTip(string vidPosString)
        {
            if (!ShowTimeToolTip)
                return;

            int heightPadding;
            using (var graphics = CreateGraphics())
            {
                heightPadding = 2*TOOLTIP_POPUP_PADDING;

                SizeF size = graphics.MeasureString(vidPosString, Font);
                heightPadding = (int) size.Height + heightPadding;
            }
            m_ToolTip.Show(vidPosString, this, Value + SIDE_PADDING, -heightPadding + TOOLTIP_OFFSET_Y);
        }

        private string GetTimeString(TimeSpan current)
        {
            if (String.IsNullOrEmpty(TimeStringFormat))
                return current.ToString();
            return current.ToString(TimeStringFormat);
        }

        /// <summary>
        /// Clamps the value and does nothing if it is unchanged. The flag around the assignment
        /// makes OnValueChanged return before notifying, so moves from code raise no event and show
        /// no tooltip.
        /// </summary>
        private void SetTrackbarPosition(int value)
        {
            if (value < Minimum) value = Minimum;
            else if (value > Maximum) value = Maximum;
            if (Value == value)
                return;
            m_UpdateTrackbar = true;
            Value = value;
            DrawControl();
            m_UpdateTrackbar = false;
        }

        private TimeSpan[] m_Markers;

        #region Component Designer generated code

        private IContainer components;
        /// <summary>
        /// Shown and hidden by hand during drags. InitializeComponent gives it zero delays and a
        /// 1000 ms auto-pop.
        /// </summary>
        private ToolTip m_ToolTip;

        private void InitializeComponent()
        {
            components = new Container();
            m_ToolTip = new ToolTip(components);
            ((ISupportInitialize) (this)).BeginInit();
            SuspendLayout();

            m_ToolTip.AutoPopDelay = 1000;
            m_ToolTip.InitialDelay = 0;
            m_ToolTip.ReshowDelay = 0;
            ((ISupportInitialize) (this)).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
