/*
 * Bit flags that fit ExtendedFormat's 4-bit chroma field. The named combinations are built from
 * these bits: for example, Cosited is 0x4 | 0x2 | 0x1 = 0x7, Mpeg2 is 0x5 and DvPal is 0x6.
 */
using System;

namespace Ixvanor
{
    public partial class Dxva
    {
        [Flags]
        public enum VideoChromaSubsampling
        {
            Unknown = 0,
            ProgressiveChroma = 0x8,
            HorizontallyCosited = 0x4,
            VerticallyCosited = 0x2,
            VerticallyAlignedChromaPlanes = 0x1,

            Mpeg2 = HorizontallyCosited | VerticallyAlignedChromaPlanes,
            Mpeg1 = VerticallyAlignedChromaPlanes,
            DvPal = HorizontallyCosited | VerticallyCosited,
            Cosited = HorizontallyCosited | VerticallyCosited |
                      VerticallyAlignedChromaPlanes
        }
    }
}
