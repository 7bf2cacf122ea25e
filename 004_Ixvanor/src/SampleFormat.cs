/*
 * Sample formats 0 to 7 for the 8-bit field that ExtendedFormat reads. FormatMask 0xff spans that
 * whole field, so a raw 255 casts to FormatMask.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public enum SampleFormat
        {
            FormatMask = 0xff,
            Unknown = 0,
            PreviousFrame = 1,
            ProgressiveFrame = 2,
            FieldInterleavedEvenFirst = 3,
            FieldInterleavedOddFirst = 4,
            FieldSingleEven = 5,
            FieldSingleOdd = 6,
            SubStream = 7
        }
    }
}
