/*
 * A control that holds an integer Value within Minimum and Maximum, 0 to 10 by default. Every
 * assignment is clamped into that range, and ValueChanged is raised only when the clamped result
 * differs from the previous value. Changing Minimum or Maximum does not re-clamp Value. Through
 * ISupportInitialize, EndInit clamps once after both bounds have been set, and BeginInit does
 * nothing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class TrackBarBase : Control, ISupportInitialize
    {
        public TrackBarBase()
        {
            Maximum = 10;
            Minimum = 0;
            value = 0;
        }

        #region Public

        int maximum;

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; }
        }

        int minimum;

        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; }
        }

        int value;

        public int Value
        {
            get { return this.value; }
            set
            {
                // Assigning the value already stored skips clamping and raises no event.
                if (this.value == value)
                {
                    return;
                }
                var oldValue = this.value;
                this.value = value;
                RoundValue();
                // If clamping brings the value back to the old one, no change is reported. For
                // example, with Maximum 10 and Value 10, setting 15 stores 10 and raises nothing.
                if (this.value == oldValue)
                {
                    return;
                }
                OnValueChanged(EventArgs.Empty);
            }
        }

        public event EventHandler ValueChanged;

        protected virtual void OnValueChanged(EventArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            var handler = ValueChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            RoundValue();
        }

        private void RoundValue()
        {
            // The upper bound is applied first, so Minimum wins if the bounds cross. With Minimum
            // 5, Maximum 3 and value 4, the steps are min(4,3)=3, then max(3,5)=5.
            value = Math.Max(Math.Min(value, Maximum),
                                Minimum);
        }
    }
}
