/*
 * Event data pairing an IFrameComposer with a clip rectangle for overlay painting handlers; both
 * fields are readonly and fixed at construction, so handlers can read them but not replace them.
 */
using System;
using System.Drawing;
using Ixvanor.D3D9VideoRenderer.FrameComposer;

namespace Ixvanor.D3D9VideoRenderer
{
    public class PaintOverlayEventArgs : EventArgs
    {
        public readonly IFrameComposer FrameComposer;
        public readonly Rectangle ClipRectangle;

        public PaintOverlayEventArgs(IFrameComposer frameComposer, Rectangle clipRectangle)
        {
            FrameComposer = frameComposer;
            ClipRectangle = clipRectangle;
        }
    }
}
