/*
 * Lighting values 0 to 4, read from ExtendedFormat's 4-bit field.
 */
namespace Ixvanor
{
    public partial class Dxva
    {
        public enum VideoLighting
        {
            Unknown = 0,
            Bright = 1,
            Office = 2,
            Dim = 3,
            Dark = 4
        }
    }
}
