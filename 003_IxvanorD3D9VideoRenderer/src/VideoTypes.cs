/*
 * States a graphics device can be in, and GPU flush wait modes.
 */
namespace Ixvanor.D3D9VideoRenderer
{
    public enum DeviceState
    {
        Ok,
        Lost,
        Reset
    }

    public enum GpuFlushOption
    {
        Wait,
        DoNotWait
    }
}
