/*
 * Implements the no-dithering choice: it reports DitherType.None, and both Set and SetSeed leave
 * the shader untouched.
 */
using System.Drawing;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public class DitherNone : IDitherer
    {
        public DitherType DitherType
        {
            get { return DitherType.None; }
        }

        public void Set(IShader shader, int ditherTargetBits)
        {
        }

        public void SetSeed(IShader shader, Size resolution)
        {
        }
    }
}
