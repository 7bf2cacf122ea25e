/*
 * Text drawing contract that a frame composer hands out: draw at a point or in a rectangle with
 * flags, measure, and preload characters, glyphs or text.
 */
using System;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    public interface IFont : IDisposable
    {
        int DrawText(string text, int x, int y, Color4 color);
        int DrawText(string text, Rectangle rect, FontDrawFlags drawFlags, Color4 color);
        Rectangle MeasureText(string text, Rectangle rect, FontDrawFlags drawFlags);

        void PreloadCharacters(int first, int last);
        void PreloadGlyphs(int first, int last);
        void PreloadText(string stringRef);
    }
}
