/*
 * Carries a frame's sample time as a long, fixed at construction.
 */
using System;

namespace Ixvanor
{
    public class FrameEventArgs : EventArgs
    {
        public FrameEventArgs(long sampleTime)
        {
            SampleTime = sampleTime;
        }

        public long SampleTime { get; private set; }
    }
}
