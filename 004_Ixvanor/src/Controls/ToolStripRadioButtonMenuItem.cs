/*
 * A menu item that behaves and draws like a radio button. Checking it unchecks a checked sibling
 * radio item in the same drop-down, and clicking an item that is already checked leaves it
 * checked. The paint override draws a radio glyph whose look follows the hover, press, enabled and
 * checked states. The mouse overrides keep the two state flags that OnPaint reads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Ixvanor.Controls
{
    public class ToolStripRadioButtonMenuItem : ToolStripMenuItem
    {
        public ToolStripRadioButtonMenuItem()
        {
            CheckOnClick = true;
        }

        public ToolStripRadioButtonMenuItem(string text)
            : base(text)
        {
            CheckOnClick = true;
        }

        /// <summary>
        /// Only a change to checked does anything. When this runs for the sibling being unchecked
        /// below, Checked is false and it returns at once, so there is no recursion.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            if (!Checked)
                return;

            // Only items inside another menu item's drop-down are grouped; an item with no such
            // owner just toggles on its own.
            var owner = OwnerItem as ToolStripMenuItem;

            if (owner == null)
                return;

            // Skips non-radio items, this item and unchecked items, then unchecks the first
            // checked one. The loop stops there, so if two siblings were checked only the first
            // would be cleared.
            foreach (var item in owner.DropDownItems)
            {
                var radioItem = item as ToolStripRadioButtonMenuItem;

                if (radioItem == null || radioItem == this || !radioItem.Checked)
                    continue;

                radioItem.Checked = false;
                break;
            }
        }

        /// <summary>
        /// Turns off CheckOnClick for a checked item while the base click runs, so clicking it does not
        /// uncheck it. The finally block restores the setting even if a handler throws.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            CheckOnClick = !Checked;
            try
            {
                base.OnClick(e);
            }
            finally
            {
                CheckOnClick = true;
            }
        }

        private bool m_MouseDownState;
        private bool m_MouseHoverState;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (Image != null)
                return;

            var state = RadioButtonState.UncheckedNormal;

            if (Enabled)
            {
                if (m_MouseDownState)
                    state = Checked ? RadioButtonState.CheckedPressed : RadioButtonState.UncheckedPressed;
                else if (m_MouseHoverState)
                    state = Checked ? RadioButtonState.CheckedHot : RadioButtonState.UncheckedHot;
                else if (Checked)
                    state = RadioButtonState.CheckedNormal;
            }
            else
                state = Checked ? RadioButtonState.CheckedDisabled : RadioButtonState.UncheckedDisabled;

            // Centres the glyph vertically using integer division. For example, a 22-pixel content
            // height and a 13-pixel glyph give (22 - 13) / 2 = 4, so the glyph is drawn at X + 4,
            // Y + 4.
            int buttonOffset = (ContentRectangle.Height - RadioButtonRenderer.GetGlyphSize(e.Graphics, state).Height)/2;
            var p = new Point(ContentRectangle.Location.X + 4, ContentRectangle.Location.Y + buttonOffset);

            // When the theme's checked glyph has a partly transparent background, an ellipse in
            // the control color, one pixel smaller than the glyph, is filled first so the glyph
            // sits on a solid background.
            if (Checked && RadioButtonRenderer.IsBackgroundPartiallyTransparent(state))
            {
                var size = RadioButtonRenderer.GetGlyphSize(e.Graphics, state);
                size.Height -= 1;
                size.Width -= 1;
                var r = new Rectangle(p, size);
                e.Graphics.FillEllipse(SystemBrushes.Control, r);
            }

            RadioButtonRenderer.DrawRadioButton(e.Graphics, p, state);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            m_MouseHoverState = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            m_MouseHoverState = false;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            m_MouseDownState = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            m_MouseDownState = false;
            base.OnMouseUp(e);
        }
    }
}
