/*
 * List view that raises SelectedIndexChanged only when the set of selected indices really changes
 * to a non-empty one, and remembers that set in LastSelectedIndices. It also drops mouse button
 * messages whose hit test falls outside any item, so clicking empty space never reaches the base
 * list view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class ListViewEx : ListView
    {
        [Browsable(false)]
        public List<int> LastSelectedIndices { get; private set; }

        public ListViewEx()
        {
            LastSelectedIndices = new List<int>();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            var selectedIndices = SelectedIndices.Cast<int>().ToList();

            if (LastSelectedIndices.SequenceEqual(selectedIndices))
                return;

            // An empty selection raises no event and leaves LastSelectedIndices at the previous
            // non-empty set.
            if (selectedIndices.Count == 0) return;

            base.OnSelectedIndexChanged(e);

            LastSelectedIndices = selectedIndices;
        }

        protected override void WndProc(ref Message m)
        {
            const Int32 WM_LBUTTONDOWN = 0x0201;
            const Int32 WM_LBUTTONDBLCLK = 0x0203;
            const Int32 WM_RBUTTONDOWN = 0x0204;
            const Int32 WM_RBUTTONDBLCLK = 0x0206;
            const Int32 WM_MBUTTONDOWN = 0x0207;
            const Int32 WM_MBUTTONDBLCLK = 0x0209;

            // The range covers the down, up and double-click messages for the left, right and
            // middle buttons.
            if (m.Msg >= WM_LBUTTONDOWN && m.Msg <= WM_MBUTTONDBLCLK)
            {
                const int LoWordMask = 0xFFFF;
                var loWord = m.LParam.ToInt32() & LoWordMask;
                // lParam packs x in its low 16 bits and y in its high 16 bits; the shift is
                // sizeof(short)*8 = 16.
                var hiWord = m.LParam.ToInt32() >> (Marshal.SizeOf(typeof (short))*8);
                var hit = HitTest(new System.Drawing.Point(loWord, hiWord));
                switch (hit.Location)
                {
                    case ListViewHitTestLocations.None:
                    case ListViewHitTestLocations.AboveClientArea:
                    case ListViewHitTestLocations.LeftOfClientArea:
                    case ListViewHitTestLocations.RightOfClientArea:
                    case ListViewHitTestLocations.BelowClientArea:
                        // Returning without calling base discards the message entirely.
                        return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
