/*
 * Turns dithering off: it reports DitherType.None, and Set and SetSeed return without writing any
 * shader constant, so it can stand in wherever an IDitherer is expected.
 */
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public class DitherNone : IDitherer
    {
        #region IDitherer Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(IShader shader, int ditherTargetBits)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSeed(IShader shader, Size resolution)
        {
        }

        public DitherType DitherType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return DitherType.None; }
        }

        #endregion
    }
}
