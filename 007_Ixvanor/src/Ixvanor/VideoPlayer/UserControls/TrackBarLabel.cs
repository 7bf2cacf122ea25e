/*
 * A composite control made of a TrackBarEx, a panel with increment and decrement buttons, and a
 * panel whose label shows the track bar value through a format string. A click on a button moves
 * the value by one. Holding the button down starts a timer that keeps stepping until mouse up: the
 * first delay follows the system keyboard delay, and later ticks follow the keyboard repeat speed.
 * The label panel's width is recalculated whenever the control or the track bar is resized, so the
 * three parts fill the client width.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class TrackBarLabel : UserControl
    {
        private string labelFormattedText;

        private System.ComponentModel.IContainer components;
        private TrackBarEx trackBar;
        private System.Windows.Forms.Panel labelPanel;
        private System.Windows.Forms.Label labelText;
        private System.Windows.Forms.Panel buttonPanel;
        private System.Windows.Forms.Button incButton;
        private System.Windows.Forms.Button decButton;
        private System.Windows.Forms.Timer repeatButtonTimer;

        public TrackBarLabel()
        {
            InitializeComponent();

            // Places the label 17/40 of the way into the height the track bar leaves free. With a
            // track bar height of 45 and a label height of 13, this gives 32*17/40 = 13.
            this.labelText.Top = (this.trackBar.Height - this.labelText.Height)*17/40;

            Height = trackBar.Height;

            // LabelFormattedText is still null at this point, so the label keeps its designer text
            // until a format is assigned.
            UpdateLabelText();
            UpdateLabelPanelWidth();
        }

        public int TrackBarWidth
        {
            get { return trackBar.Width; }
            set
            {
                trackBar.Width = value;
                UpdateLabelPanelWidth();
            }
        }

        public TrackBar TrackBar
        {
            get { return trackBar; }
        }

        public Label Label
        {
            get { return labelText; }
        }

        public string LabelFormattedText
        {
            get { return labelFormattedText; }
            set
            {
                labelFormattedText = value;
                UpdateLabelText();
            }
        }

        /// <summary>
        /// If the track bar already holds the target value, it is first moved to maximum so that
        /// setting the target raises ValueChanged and refreshes the label. When the target equals
        /// maximum, neither assignment changes anything.
        /// </summary>
        public void Init(int minimum, int maximum, int value, int smallChange, int largeChange)
        {
            trackBar.Maximum = maximum;
            trackBar.SmallChange = smallChange;
            trackBar.LargeChange = largeChange;
            trackBar.Minimum = minimum;
            if (trackBar.Value == value)
            {
                trackBar.Value = maximum;
            }
            trackBar.Value = value;
        }

        private void OnTrackBarValueChanged(object sender, EventArgs e)
        {
            UpdateLabelText();
        }

        private void UpdateLabelText()
        {
            if (string.IsNullOrEmpty(LabelFormattedText))
            {
                return;
            }
            // The format receives the value as {0}. For example, "{0} %" with a value of 50 gives
            // "50 %".
            labelText.Text = string.Format(LabelFormattedText, trackBar.Value);
        }

        #region Overrides

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            UpdateLabelPanelWidth();
        }

        private void UpdateLabelPanelWidth()
        {
            // The label panel takes whatever width remains. With a client width of 326, a track
            // bar of 151 and a button panel of 30, it gets 145.
            labelPanel.Width = ClientSize.Width - trackBar.Width - buttonPanel.Width;
        }

        private void OnRepeatButtonDown(object sender)
        {
            // KeyboardDelay ranges from 0 to 3, so the first repeat waits between 250 and 1000 ms.
            // A delay setting of 1 gives 500 ms.
            repeatButtonTimer.Interval = 250 + SystemInformation.KeyboardDelay*(750/3);
            // The pressed button is stored so that each tick knows which direction to step.
            repeatButtonTimer.Tag = sender;
            repeatButtonTimer.Start();
        }

        private void OnRepeatButtonUp(object sender, MouseEventArgs e)
        {
            repeatButtonTimer.Stop();
        }

        private void OnRepeatButtonTimerTick(object sender, EventArgs e)
        {
            var timer = (Timer) sender;
            // After the first tick, the interval follows KeyboardSpeed (0 to 31): 31 gives 33 ms
            // and 0 gives 400 ms.
            timer.Interval = 33 + (31 - SystemInformation.KeyboardSpeed)*(400 - 33)/31;
            RepeatButtonTimerTick(timer.Tag);
        }

        private void RepeatButtonTimerTick(object sender)
        {
            if (sender == incButton)
            {
                // The bound checks keep the value inside the track bar's range, which rejects
                // values outside it.
                if (trackBar.Value < trackBar.Maximum)
                {
                    trackBar.Value++;
                }
            }
            else if (sender == decButton)
            {
                if (trackBar.Value > trackBar.Minimum)
                {
                    trackBar.Value--;
                }
            }
        }

        private void RepeatButtonDown(object sender, MouseEventArgs e)
        {
            OnRepeatButtonDown(sender);
        }

        /// <summary>
        /// Button clicks use this path as well, passing the button as sender, so a single click
        /// steps once.
        /// </summary>
        private void RepeatButtonTimerTick(object sender, EventArgs e)
        {
            RepeatButtonTimerTick(sender);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docked controls are laid out from the last one added to the first. The label panel
        /// therefore takes the far right, the track bar the left, and the button panel sits between
        /// them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelPanel = new System.Windows.Forms.Panel();
            this.labelText = new System.Windows.Forms.Label();
            this.buttonPanel = new System.Windows.Forms.Panel();
            this.decButton = new System.Windows.Forms.Button();
            this.incButton = new System.Windows.Forms.Button();
            this.repeatButtonTimer = new System.Windows.Forms.Timer(this.components);
            this.trackBar = new Ixvanor.VideoPlayer.UserControls.TrackBarEx();
            this.labelPanel.SuspendLayout();
            this.buttonPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar)).BeginInit();
            this.SuspendLayout();

            this.labelPanel.Controls.Add(this.labelText);
            this.labelPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.labelPanel.Location = new System.Drawing.Point(182, 0);
            this.labelPanel.Name = "labelPanel";
            this.labelPanel.Size = new System.Drawing.Size(144, 45);
            this.labelPanel.TabIndex = 1;

            this.labelText.AutoSize = true;
            this.labelText.Location = new System.Drawing.Point(0, 0);
            this.labelText.Name = "labelText";
            this.labelText.Size = new System.Drawing.Size(35, 13);
            this.labelText.TabIndex = 0;
            this.labelText.Text = "label1";

            this.buttonPanel.AutoSize = true;
            this.buttonPanel.Controls.Add(this.decButton);
            this.buttonPanel.Controls.Add(this.incButton);
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.buttonPanel.Location = new System.Drawing.Point(152, 0);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Padding = new System.Windows.Forms.Padding(0, 0, 5, 0);
            this.buttonPanel.Size = new System.Drawing.Size(30, 45);
            this.buttonPanel.TabIndex = 2;

            this.decButton.FlatAppearance.BorderSize = 0;
            this.decButton.FlatAppearance.CheckedBackColor = System.Drawing.SystemColors.ControlLightLight;
            this.decButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.decButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.decButton.Location = new System.Drawing.Point(0, 22);
            this.decButton.Name = "decButton";
            this.decButton.Size = new System.Drawing.Size(22, 22);
            this.decButton.TabIndex = 2;
            this.decButton.Text = "<";
            this.decButton.UseVisualStyleBackColor = true;
            this.decButton.Click += new System.EventHandler(this.RepeatButtonTimerTick);
            this.decButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.RepeatButtonDown);
            this.decButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnRepeatButtonUp);

            this.incButton.FlatAppearance.BorderSize = 0;
            this.incButton.FlatAppearance.CheckedBackColor = System.Drawing.SystemColors.ControlLightLight;
            this.incButton.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.incButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.incButton.Location = new System.Drawing.Point(0, 0);
            this.incButton.Name = "incButton";
            this.incButton.Size = new System.Drawing.Size(22, 22);
            this.incButton.TabIndex = 1;
            this.incButton.Text = ">";
            this.incButton.UseVisualStyleBackColor = true;
            this.incButton.Click += new System.EventHandler(this.RepeatButtonTimerTick);
            this.incButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.RepeatButtonDown);
            this.incButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnRepeatButtonUp);

            this.repeatButtonTimer.Tick += new System.EventHandler(this.OnRepeatButtonTimerTick);

            this.trackBar.BackColor = System.Drawing.SystemColors.Control;
            this.trackBar.Dock = System.Windows.Forms.DockStyle.Left;
            this.trackBar.Location = new System.Drawing.Point(0, 0);
            this.trackBar.Name = "trackBar";
            this.trackBar.Size = new System.Drawing.Size(151, 45);
            this.trackBar.TabIndex = 0;
            this.trackBar.TickFrequency = 100000000;
            this.trackBar.TickStyle = System.Windows.Forms.TickStyle.Both;
            this.trackBar.ValueChanged += OnTrackBarValueChanged;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonPanel);
            this.Controls.Add(this.trackBar);
            this.Controls.Add(this.labelPanel);
            this.Name = "TrackBarLabel";
            this.Size = new System.Drawing.Size(326, 45);
            this.labelPanel.ResumeLayout(false);
            this.labelPanel.PerformLayout();
            this.buttonPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.trackBar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
