/*
 * Combo box that copies SelectedIndex into LastSelectedIndex after each selection change; it stays
 * -1 until the first change.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class ComboBoxEx : ComboBox
    {
        [Browsable(false)]
        public int LastSelectedIndex { get; private set; }

        public ComboBoxEx()
        {
            LastSelectedIndex = -1;
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // Assigned after base raises the event, so handlers still read the previous index
            // here.
            LastSelectedIndex = SelectedIndex;
        }
    }
}
