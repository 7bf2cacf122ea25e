/*
 * Transfer function values 0 to 8, read from bits 27 to 31 of ExtendedFormat's word.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public enum VideoTransferFunction
        {
            Unknown = 0,
            Func_10 = 1,
            Func_18 = 2,
            Func_20 = 3,
            Func_22 = 4,
            Func_22_709 = 5,
            Func_22_240M = 6,
            Func_22_8bit_sRGB = 7,
            Func_28 = 8
        }
    }
}
