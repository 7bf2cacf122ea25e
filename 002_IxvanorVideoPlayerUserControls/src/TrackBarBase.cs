/*
 * Minimal track bar model that keeps Value clamped between Minimum and Maximum and raises
 * ValueChanged only when the stored value actually changes. Setting Minimum or Maximum does not
 * re-clamp; EndInit does, after designer initialization.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class TrackBarBase : Control, ISupportInitialize
    {
        private int m_Value;

        public int Maximum { get; set; }
        public int Minimum { get; set; }

        public event EventHandler ValueChanged;

        public int Value
        {
            get { return m_Value; }
            set
            {
                if (m_Value == value)
                    return;
                var oldValue = m_Value;
                m_Value = value;
                ConstraintValue();
                // Checked again after clamping: with a range of 0..10 and Value at 10, setting 15
                // clamps back to 10 and raises nothing.
                if (m_Value == oldValue)
                    return;
                OnValueChanged(EventArgs.Empty);
            }
        }

        public TrackBarBase()
        {
            Maximum = 10;
            Minimum = 0;
            m_Value = 0;
        }

        protected virtual void OnValueChanged(EventArgs e)
        {
            var handler = ValueChanged;
            if (handler != null)
                handler(this, e);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            ConstraintValue();
        }

        private void ConstraintValue()
        {
            // If Minimum exceeds Maximum, Minimum wins.
            m_Value = Math.Max(System.Math.Min(m_Value, Maximum), Minimum);
        }
    }
}
