/*
 * Color primaries values 0 to 8, read from ExtendedFormat's 5-bit field; other field values have
 * no name.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public enum VideoPrimaries
        {
            Unknown = 0,
            Reserved = 1,
            Bt709 = 2,
            Bt470_2_SysM = 3,
            Bt470_2_SysBg = 4,
            Smpte170M = 5,
            Smpte240M = 6,
            Ebu3213 = 7,
            SmpteC = 8
        }
    }
}
