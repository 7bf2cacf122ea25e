/*
 * Transfer matrix values 0 to 3, read from ExtendedFormat's 3-bit field.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public enum VideoTransferMatrix
        {
            Unknown = 0,
            Bt709 = 1,
            Bt601 = 2,
            Smpte240M = 3
        }
    }
}
