/*
 * User control that combines a track bar, a label showing its value through a format string, and +
 * and - buttons that step the value by one. Holding a button auto-repeats through a timer whose
 * first delay and repeat rate come from the system keyboard delay and speed settings. The label
 * refreshes on every ValueChanged from the track bar.
 */
using System;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public partial class TrackBarLabel : UserControl
    {
        private string m_LabelFormattedText;

        public int TrackBarWidth
        {
            get { return m_TrackBar.Width; }
            set { m_TrackBar.Width = value;
                // Keeps the label panel filling whatever width is left over.
                ResizeControls(); }
        }

        public TrackBar TrackBar
        {
            get { return m_TrackBar; }
        }

        public Label Label
        {
            get { return m_Label; }
        }

        public TrackBarLabel()
        {
            InitializeComponent();
            // Places the label at 17/40 of the spare height; with the designer's heights of 45 and
            // 13 that is 32*17/40 = 13.
            m_Label.Top = ((m_TrackBar.Height - m_Label.Height)*17)/40;
            Height = m_TrackBar.Height;
            UpdateLabel();
            ResizeControls();
        }

        public string LabelFormattedText
        {
            get { return m_LabelFormattedText; }
            set
            {
                m_LabelFormattedText = value;
                UpdateLabel();
            }
        }

        public void Init(int minimum, int maximum, int value, int smallChange, int largeChange)
        {
            m_TrackBar.Maximum = maximum;
            m_TrackBar.SmallChange = smallChange;
            m_TrackBar.LargeChange = largeChange;
            m_TrackBar.Minimum = minimum;
            // When the value is already current and differs from maximum, moving to maximum first
            // makes the final assignment raise ValueChanged, so the label updates.
            if (m_TrackBar.Value == value)
                m_TrackBar.Value = maximum;
            m_TrackBar.Value = value;
        }

        private void TrackBarValueChanged(object sender, EventArgs e)
        {
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            // Without a format string the label keeps its current text.
            if (string.IsNullOrEmpty(LabelFormattedText))
                return;
            m_Label.Text = string.Format(LabelFormattedText, m_TrackBar.Value);
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            ResizeControls();
        }

        private void ResizeControls()
        {
            // For example, 326 wide minus 151 for the track bar and 30 for the buttons leaves 145.
            m_Panel.Width = ClientSize.Width - m_TrackBar.Width - panel1.Width;
        }

        private void UpDownButtonMouseDown(object sender)
        {
            // KeyboardDelay 0 to 3 maps to 250 to 1000 ms; for example, 1 gives 500 ms before the
            // first repeat.
            m_Timer.Interval = 250 + (SystemInformation.KeyboardDelay*(1000 - 250))/3;
            // Tag remembers which button is held, so TimerTick knows the direction.
            m_Timer.Tag = sender;
            m_Timer.Start();
        }

        private void UpDownButtonMouseUp(object sender, MouseEventArgs e)
        {
            m_Timer.Stop();
        }

        private void TimerTick(object sender, EventArgs e)
        {
            var timer = (Timer) sender;
            // KeyboardSpeed 0 to 31 maps to 400 down to 33 ms between repeats; for example, 31
            // gives 33 ms.
            timer.Interval = 33 + ((31 - SystemInformation.KeyboardSpeed)*(400 - 33))/31;
            DoUpDownButtonClicked(timer.Tag);
        }

        private void DoUpDownButtonClicked(object button)
        {
            if (button == buttonUp)
            {
                // Bounds are checked here, so holding a button at the limit does nothing.
                if (m_TrackBar.Value < m_TrackBar.Maximum)
                    m_TrackBar.Value += 1;
                return;
            }
            if (button == buttonDown)
                if (m_TrackBar.Value > m_TrackBar.Minimum)
                    m_TrackBar.Value -= 1;
        }

        private void UpDownButtonMouseDown(object sender, MouseEventArgs e)
        {
            UpDownButtonMouseDown(sender);
        }

        private void UpDownButtonClick(object sender, EventArgs e)
        {
            // A click steps once immediately, in addition to any timer repeats from holding the
            // button.
            DoUpDownButtonClicked(sender);
        }
    }
}
