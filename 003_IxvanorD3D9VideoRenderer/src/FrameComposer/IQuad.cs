/*
 * Drawable rectangle filled with one colour between two corner points.
 */
using System;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    public interface IQuad : IDisposable
    {
        void Draw(Vector2 start, Vector2 end, Color4 color);
    }
}
