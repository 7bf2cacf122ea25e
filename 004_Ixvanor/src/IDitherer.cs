/*
 * Dithering contract: reports its DitherType and sets shader state from a target bit count and a
 * resolution-based seed.
 */
namespace Ixvanor
{
    using System.Drawing;

    public interface IDitherer
    {
        DitherType DitherType { get; }

        void Set(IShader shader, int ditherTargetBits);
        void SetSeed(IShader shader, Size resolution);
    }
}
