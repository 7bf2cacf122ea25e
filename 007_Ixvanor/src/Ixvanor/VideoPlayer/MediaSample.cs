/*
 * Holds one video frame and its subframes in pinned, aligned managed buffers. It either copies
 * pixel data into buffers the sample owns or shares another sample's buffers. Init copies a frame
 * into the owned buffers after dropping any sharing. Copy points the sample at another sample's
 * frame and subframe buffers and raises that sample's ReferenceCount, so IsReferenced reports it
 * is in use. Dispose releases the shared reference and unpins the owned arrays, and Free passes
 * the sample to the callback given at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using static Ixvanor.VideoPlayer.DirectShowVideo;
using Ixvanor.Threading;
using Ixvanor.VideoFrameServices;

namespace Ixvanor.VideoPlayer
{
    public class MediaSample : IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Receives the sample when Free is called; it is null with the parameterless constructor,
        /// which makes Free do nothing.
        /// </summary>
        readonly Action<MediaSample> m_FreeMediaSampleCallback;

        bool m_Disposed;

        GCHandle m_FramePin;
        /// <summary>
        /// Frame pointer the sample currently exposes: the owned buffer after Init, or another
        /// sample's buffer after Copy.
        /// </summary>
        IntPtr m_FrameBufferPtr;
        /// <summary>
        /// Aligned address inside the array held by m_FramePin; it is set only in the length
        /// constructor and Init restores the exposed pointer to it.
        /// </summary>
        IntPtr m_OwnFrameBufferPtr;

        readonly List<GCHandle> m_SubFramePinList;
        /// <summary>
        /// Points at m_OwnSubFrameBuffers, or at another sample's list while sharing through Copy.
        /// </summary>
        IList<IntPtr> m_SubFrameBuffers;
        readonly List<IntPtr> m_OwnSubFrameBuffers;
        /// <summary>
        /// Number of other samples whose Copy currently points at this one; only those samples
        /// change it, and always through Interlocked.
        /// </summary>
        int ReferenceCount = 0;
        MediaSample RefSample;

        #endregion

        #region Properties

        public bool IsReferenced
        {
            // Swapping -1 for -1 leaves the count unchanged in every case, so this is an atomic
            // read; it is true while at least one sample shares this one's buffers.
            get { return Interlocked.CompareExchange(ref ReferenceCount, -1, -1) > 0; }
        }

        public IntPtr FrameBuffer
        {
            get { return m_FrameBufferPtr; }
        }

        public IList<IntPtr> SubFrameBuffers
        {
            get { return m_SubFrameBuffers; }
        }

        /// <summary>
        /// Builds a new array on each read; it gives an empty array when no subframes are set.
        /// </summary>
        public IList<Size> SubFrameSizes
        {
            get
            {
                if (SubFrames == null)
                    return new Size[0];

                var subFrameSizes = new Size[SubFrames.Count];
                for (int i = 0; i < SubFrames.Count; i++)
                    subFrameSizes[i] = SubFrames[i].Size;

                return subFrameSizes;
            }
        }

        public IList<SubFrame> SubFrames { get; private set; }

        public long SampleTimeMicroSec { get; private set; }

        public bool DropFrame { get; set; }

        public bool PresentFrame { get; set; }

        public int DataLength { get; private set; }

        #endregion

        #region Constructors

        public MediaSample()
        {
            m_SubFramePinList = new List<GCHandle>();
            m_SubFrameBuffers = m_OwnSubFrameBuffers = new List<IntPtr>();
        }

        /// <summary>
        /// Allocates a 16-byte aligned pinned buffer of length bytes, which every later Init copies
        /// into.
        /// </summary>
        public MediaSample(Action<MediaSample> freeMediaSampleCallback, int length)
        {
            m_SubFramePinList = new List<GCHandle>();
            m_SubFrameBuffers = m_OwnSubFrameBuffers = new List<IntPtr>();

            m_FreeMediaSampleCallback = freeMediaSampleCallback;

            DataLength = length;
            m_FrameBufferPtr = m_OwnFrameBufferPtr = AllocAlignedPinnedBuffer(length, 16, out m_FramePin);
        }

        /// <summary>
        /// Copies DataLength bytes from buffer, so the source must hold at least that many;
        /// subframes are copied by InitSubFrames.
        /// </summary>
        public void Init(IntPtr buffer, long sampleTimeuSec, IList<SubFrame> subFrame)
        {
            SampleTimeMicroSec = sampleTimeuSec;
            DropFrame = false;
            PresentFrame = true;

            var length = (uint)DataLength;

            // Releasing the shared sample and then restoring the owned pointers must come before
            // InitSubFrames, which would otherwise clear another sample's subframe list.
            Copy(null);
            m_FrameBufferPtr = m_OwnFrameBufferPtr;
            m_SubFrameBuffers = m_OwnSubFrameBuffers;

            Native.CopyMemorySSE2(m_FrameBufferPtr, buffer, length);

            InitSubFrames(subFrame);
        }

        /// <summary>
        /// Makes this sample share other's frame and subframe buffers without copying bytes; null
        /// drops the current sharing, and DataLength is left as it is.
        /// </summary>
        public void Copy(MediaSample other)
        {
            // Returning on the same sample keeps a repeated call from incrementing other's
            // ReferenceCount twice.
            if (RefSample == other) return;

            if (RefSample != null)
                Interlocked.Decrement(ref RefSample.ReferenceCount);

            RefSample = other;

            // With null only the reference is released; the frame pointers stay as they were until
            // the caller resets them, as Init does.
            if (other == null)
            {
                return;
            }
            Interlocked.Increment(ref other.ReferenceCount);
            SampleTimeMicroSec = other.SampleTimeMicroSec;
            m_FrameBufferPtr = other.m_FrameBufferPtr;

            DropFrame = false;
            PresentFrame = true;

            SubFrames = other.SubFrames;
            m_SubFrameBuffers = other.SubFrameBuffers;
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Replaces the subframe copies: the previous arrays are unpinned and the list cleared
        /// first, so pointers from an earlier Init are no longer backed by this sample.
        /// </summary>
        void InitSubFrames(IList<SubFrame> subFrame)
        {
            foreach (var handle in m_SubFramePinList)
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
            m_SubFramePinList.Clear();
            m_SubFrameBuffers.Clear();

            SubFrames = subFrame;
            if (subFrame == null)
                return;

            if (subFrame.Count == 0)
                return;
            for (int i = 0; i < subFrame.Count; ++i)
            {
                var frame = subFrame[i];
                // Four bytes per pixel are assumed; for 100 by 50 pixels this allocates 100*4*50 =
                // 20,000 bytes.
                var bufferSize = frame.Size.Width * 4 * frame.Size.Height;

                GCHandle framePin;
                m_SubFrameBuffers.Add(AllocAlignedPinnedBuffer(bufferSize, 1, out framePin));
                m_SubFramePinList.Add(framePin);

                var src = frame.Pixels;
                var dest = m_SubFrameBuffers[i];

                var dataSize = frame.Size.Width * 4;
                // Tightly packed rows go in one copy; otherwise each row of Width*4 bytes is
                // copied and src advances by Pitch, e.g. 400 bytes copied per row, then a 512-byte
                // step.
                if (dataSize == frame.Pitch)
                {
                    Native.CopyMemorySSE2(dest, src, (uint)(dataSize * frame.Size.Height));
                }
                else
                {
                    for (int y = 0; y < frame.Size.Height; y++)
                    {
                        Native.CopyMemorySSE2(dest, src, (uint)dataSize);
                        dest += dataSize;
                        src += frame.Pitch;
                    }
                }

                // The caller's SubFrame objects are rewritten to point at the copy with packed
                // rows, so afterwards they refer to this sample's buffers.
                SubFrames[i].Pixels = m_SubFrameBuffers[i];
                SubFrames[i].Pitch = frame.Size.Width * 4;
            }
        }

        /// <summary>
        /// Allocates size+align bytes, pins them and rounds the address up to a multiple of align,
        /// which the mask handles only for powers of two such as 16 and 1; address 0x1003 with
        /// align 16 gives (0x1003+15)&amp;~15 = 0x1010, still leaving size bytes in the array.
        /// </summary>
        static IntPtr AllocAlignedPinnedBuffer(int size, int align, out GCHandle pin)
        {
            var dataBuffer = new byte[size + align];
            pin = GCHandle.Alloc(dataBuffer, GCHandleType.Pinned);
            var original = pin.AddrOfPinnedObject();
            var numAligned = original.ToInt64() + align - 1 & ~(align - 1);
            return new IntPtr(numAligned);
        }
        #endregion
        #region IDisposable Implementation

        /// <summary>
        /// The finalizer runs the same cleanup, so an undisposed sample still unpins its arrays and
        /// releases its shared reference.
        /// </summary>
        ~MediaSample()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_Disposed)
                return;
            // A sample always frees the buffers it owns; a sharing sample also releases its
            // reference.
            Copy(null);

            foreach (var handle in m_SubFramePinList)
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
            m_SubFramePinList.Clear();
            m_OwnSubFrameBuffers.Clear();

            if (m_FramePin.IsAllocated)
                m_FramePin.Free();
            
            m_Disposed = true;
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Hands the sample to the constructor's callback instead of disposing it, so its buffers
        /// stay allocated.
        /// </summary>
        public void Free()
        {
            if (m_FreeMediaSampleCallback == null)
                return;

            m_FreeMediaSampleCallback(this);
        }
    }
}
