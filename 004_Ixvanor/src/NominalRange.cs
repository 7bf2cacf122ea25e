/*
 * Nominal range values for ExtendedFormat's 3-bit field; From0To255 shares value 1 with Normal,
 * and From16To235 shares value 2 with Wide.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public enum NominalRange
        {
            Unknown = 0,
            Normal = 1,
            Wide = 2,
            From0To255 = Normal,
            From16To235 = Wide,
            From48To208 = 3
        }
    }
}
