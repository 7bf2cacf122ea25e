using System;
using DirectShowLib;

namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// Carries the graph event that ended playback: Complete, UserAbort or ErrorAbort.
    /// </summary>
    public class DirectShowVideoEventArgs : EventArgs
    {
        public DirectShowVideoEventArgs(EventCode eventCode)
        {
            EventCode = eventCode;
        }

        public EventCode EventCode { get; private set; }
    }
}
