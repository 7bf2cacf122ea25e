/*
 * Event data for overlay painting and device-loss notifications.
 */
using System;
using System.Drawing;
using Ixvanor.D3D9VideoRenderer.FrameComposer;

namespace Ixvanor.D3D9VideoRenderer
{
    public class PaintOverlayEventArgs : EventArgs
    {
        public readonly Rectangle ClipRectangle;
        /// <summary>
        /// Handlers get the composer itself, so they can create quads and fonts within
        /// ClipRectangle.
        /// </summary>
        public readonly IFrameComposer FrameComposer;

        public PaintOverlayEventArgs(IFrameComposer frameComposer, Rectangle clipRectangle)
        {
            FrameComposer = frameComposer;
            ClipRectangle = clipRectangle;
        }
    }

    public class DeviceLostEventArgs : EventArgs
    {
        /// <summary>
        /// A public, writable field, so any handler can change the state that later handlers see.
        /// </summary>
        public DeviceState DeviceState;

        public DeviceLostEventArgs(DeviceState state)
        {
            DeviceState = state;
        }
    }
}
