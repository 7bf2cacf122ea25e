/*
 * Mutable shader parameters: Direct3D 9 weight textures, a 2D offset, a half count, and unorm and
 * downscaling switches.
 */
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor
{
    public interface IShaderSettings
    {
        Texture[] TexWeights { get; set; }
        Vector2 Offset { get; set; }
        bool UnormTexture { get; set; }
        double HalfCount { get; set; }
        bool Downscaling { get; set; }
    }
}
