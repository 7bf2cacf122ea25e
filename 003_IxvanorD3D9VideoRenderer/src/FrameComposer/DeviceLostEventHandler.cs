/*
 * Declares the delegate type used for the frame composer's device-lost event.
 */
namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    public delegate void DeviceLostEventHandler(object sender, DeviceLostEventArgs e);
}
