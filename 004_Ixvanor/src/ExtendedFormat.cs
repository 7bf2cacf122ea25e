/*
 * Unpacks a 32-bit extended video format word into its seven fields. Each property shifts the
 * stored word right by the field's offset, masks it to the field's width, and casts the result to
 * the matching enum without a range check. Undefined values therefore pass through as unnamed enum
 * values.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public class ExtendedFormat
        {
            /// <summary>
            /// Set once in the constructor and never changed, so every read decodes the same word.
            /// </summary>
            private readonly uint m_Value;

            public SampleFormat SampleFormat
            {
                // For example, the value 0x00002002 gives SampleFormat 2 (ProgressiveFrame) from
                // bits 0 to 7, and NominalRange 2 (Wide) from (0x2002 >> 12) & 0x07.
                get { return (SampleFormat) ((m_Value >> Offsets.SAMPLE_FORMAT) & BitMasks.SAMPLE_FORMAT); }
            }

            public VideoChromaSubsampling VideoChromaSubsampling
            {
                get
                {
                    return
                        (VideoChromaSubsampling)
                        ((m_Value >> Offsets.VIDEO_CHROMA_SUB_SAMPLING) & BitMasks.VIDEO_CHROMA_SUB_SAMPLING);
                }
            }

            public NominalRange NominalRange
            {
                get { return (NominalRange) ((m_Value >> Offsets.NOMINAL_RANGE) & BitMasks.NOMINAL_RANGE); }
            }

            public VideoTransferMatrix VideoTransferMatrix
            {
                get
                {
                    return
                        (VideoTransferMatrix) ((m_Value >> Offsets.VIDEO_TRANSFER_MATRIX) & BitMasks.VIDEO_TRANSFER_MATRIX);
                }
            }

            public VideoLighting VideoLighting
            {
                get { return (VideoLighting) ((m_Value >> Offsets.VIDEO_LIGHTING) & BitMasks.VIDEO_LIGHTING); }
            }

            public VideoPrimaries VideoPrimaries
            {
                get { return (VideoPrimaries) ((m_Value >> Offsets.VIDEO_PRIMARIES) & BitMasks.VIDEO_PRIMARIES); }
            }

            public VideoTransferFunction VideoTransferFunction
            {
                get
                {
                    return
                        (VideoTransferFunction)
                        ((m_Value >> Offsets.VIDEO_TRANSFER_FUNCTION) & BitMasks.VIDEO_TRANSFER_FUNCTION);
                }
            }

            public ExtendedFormat(uint value)
            {
                m_Value = value;
            }

            /// <summary>
            /// The field widths are 8, 4, 3, 3, 4, 5 and 5 bits; each mask is all ones across its
            /// field's width.
            /// </summary>
            private struct BitMasks
            {
                public const uint SAMPLE_FORMAT = 0xff;
                public const uint VIDEO_CHROMA_SUB_SAMPLING = 0x0f;
                public const uint NOMINAL_RANGE = 0x07;
                public const uint VIDEO_TRANSFER_MATRIX = 0x07;
                public const uint VIDEO_LIGHTING = 0x0f;
                public const uint VIDEO_PRIMARIES = 0x1f;
                public const uint VIDEO_TRANSFER_FUNCTION = 0x1f;
            }

            /// <summary>
            /// The start bit of each field. Combined with the widths above, the fields cover bits 0
            /// to 31 with no gap or overlap, and the transfer function takes bits 27 to 31.
            /// </summary>
            private struct Offsets
            {
                public const byte SAMPLE_FORMAT = 0;
                public const byte VIDEO_CHROMA_SUB_SAMPLING = 8;
                public const byte NOMINAL_RANGE = 12;
                public const byte VIDEO_TRANSFER_MATRIX = 15;
                public const byte VIDEO_LIGHTING = 18;
                public const byte VIDEO_PRIMARIES = 22;
                public const byte VIDEO_TRANSFER_FUNCTION = 27;
            }
        }
    }
}
