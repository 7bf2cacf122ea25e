/*
 * Bit flags that choose alignment, clipping and wrapping when fonts draw text.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    [Flags]
    public enum FontDrawFlags
    {
        Bottom = 8,
        Center = 1,
        ExpandTabs = 0x40,
        /// <summary>
        /// Left and Top are zero, so they are the result when no horizontal or vertical bit is set.
        /// </summary>
        Left = 0,
        NoClip = 0x100,
        Right = 2,
        RtlReading = 0x20000,
        SingleLine = 0x20,
        Top = 0,
        VerticalCenter = 4,
        WordBreak = 0x10
    }
}
