using System;

namespace Ixvanor.VideoPlayer
{
    public enum RendererErrorType
    {
        DeviceLost,
        DeviceReset
    }

    /// <summary>
    /// Carries the kind of device error the renderer ran into.
    /// </summary>
    public class RendererErrorEventArgs : EventArgs
    {
        public RendererErrorEventArgs(RendererErrorType errorType)
        {
            ErrorType = errorType;
        }

        public RendererErrorType ErrorType { get; private set; }
    }
}
