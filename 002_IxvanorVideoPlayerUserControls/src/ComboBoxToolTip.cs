/*
 * Combo box that, on mouse hover, shows the selected item's full text in a tooltip when the text
 * is too wide to fit, and hides the tooltip when the mouse leaves or the drop-down closes.
 */
using System;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class ComboBoxToolTip : ComboBoxEx
    {
        private readonly System.Windows.Forms.ToolTip m_ItemToolTip;

        public ComboBoxToolTip()
        {
            m_ItemToolTip = new System.Windows.Forms.ToolTip();
            MouseHover += OnMouseHover;
            MouseLeave += (param0, param1) => m_ItemToolTip.Hide(this);
            DropDownClosed += (param0, param1) => m_ItemToolTip.Hide(this);
        }

        private void OnMouseHover(object sender, EventArgs eventArgs)
        {
            string text = GetItemText(SelectedItem);
            var size = System.Windows.Forms.TextRenderer.MeasureText(text, Font);
            // The width minus one scroll bar width approximates the room beside the drop-down
            // arrow; the tip appears one control height above for 3000 ms.
            if (size.Width > ClientSize.Width - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth)
                m_ItemToolTip.Show(text, this, 0, -Height, 3000);
        }
    }
}
