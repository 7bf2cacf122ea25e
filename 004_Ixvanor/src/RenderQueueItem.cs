/*
 * Pairs a target texture with a microsecond timestamp and a Present flag that starts true. The
 * item owns the frame: the constructor throws on null, and Dispose disposes the frame only once,
 * so later calls do nothing.
 */
using System;

namespace Ixvanor
{
    public class RenderQueueItem : IDisposable
    {
        public ITargetTexture Frame { get; private set; }
        public long TimeStampMicrosec { get; set; }
        public bool Present { get; set; }

        public RenderQueueItem(ITargetTexture frame)
        {
            Present = true;
            if (frame == null)
                throw new ArgumentNullException("frame");
            Frame = frame;
        }

        private bool m_Disposed = false;

        public void Dispose()
        {
            if (m_Disposed)
                return;
            m_Disposed = true;
            Frame.Dispose();
        }
    }
}
