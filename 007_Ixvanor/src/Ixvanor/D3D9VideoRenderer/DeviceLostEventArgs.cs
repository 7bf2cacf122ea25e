/*
 * Event data carrying a single DeviceState value, set by the constructor and kept in a writable
 * public field.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer
{
    public class DeviceLostEventArgs : EventArgs
    {
        public DeviceState DeviceState;

        public DeviceLostEventArgs(DeviceState state)
        {
            DeviceState = state;
        }
    }
}
