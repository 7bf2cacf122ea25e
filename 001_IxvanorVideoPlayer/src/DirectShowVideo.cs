/*
 * Plays a media file through DirectShow and hands each decoded video frame, with the subtitle
 * bitmaps delivered before it, to a caller-supplied handler while audio plays through its own
 * renderer. When frame queuing is on, video decodes in a second graph with no clock. Its callback
 * filter calls SampleCb, which blocks while m_QueueFrames frames are outstanding and starts the
 * clocked main graph once enough are buffered. Frames return to a pooled stack through
 * FreeMediaSample. Graph building, clock reads, track changes and property pages run on a
 * dedicated STA thread, and a worker thread drains graph events. Play, Pause, Stop, Seek and the
 * track selectors take m_CsLock and set m_StoppedEvent to release a decoder thread that is waiting
 * for room.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using static Ixvanor.Dxva;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Ixvanor.Threading;
using Ixvanor.Utilities;
using Timer = Ixvanor.Utilities.Timer.HighResolution.HighResTimer;
using Filter = Ixvanor.DirectShow.Filter;

namespace Ixvanor.VideoPlayer
{
    public partial class DirectShowVideo : ICallbackFilterCB, IDisposable
    {
        #region ICallbackFilterCB

        /// <summary>
        /// Integer queries from the callback filter all succeed with 0, whatever field is asked
        /// for.
        /// </summary>
        int ICallbackFilterCB.GetInt(string field, out int value)
        {
            value = 0;
            return 0;
        }

        /// <summary>
        /// Widens the frame to its picture aspect ratio at the given height. The long cast keeps
        /// the product from overflowing before the division; for example, height 1080 with ratio
        /// 16:9 gives 1080*16/9 = 1920.
        /// </summary>
        private static int GetArAdjustedWidth(int originalHeight, VideoInfo videoInfo)
        {
            return (int) (originalHeight*(long) videoInfo.PictAspectRatioX/videoInfo.PictAspectRatioY);
        }

        int ICallbackFilterCB.GetSize(string field, out WinApi.SIZE value)
        {
            // VideoInfo is read once into a local, so both fields come from the same snapshot even
            // if SaveMediaProperties replaces it meanwhile.
            var vidInfo = VideoInfo;
            var bmiHeader = vidInfo.BmiHeader;
            const int widthCanvasMultiplier = 1;
            // The value is filled with the stored frame size before the field is checked, so even
            // the E_FAIL path returns the bitmap dimensions.
            value.cx = bmiHeader.Width*widthCanvasMultiplier;
            value.cy = bmiHeader.Height;
            switch (field)
            {
                case "arAdjustedVideoSize":
                    // A zero ratio component would divide by zero in GetArAdjustedWidth, so the
                    // stored width is kept unless both components are positive.
                    if (vidInfo.PictAspectRatioX > 0 && vidInfo.PictAspectRatioY > 0)
                        value.cx = GetArAdjustedWidth(value.cy, vidInfo)*widthCanvasMultiplier;
                    return S_OK;
                case "originalVideoSize":
                    return S_OK;
            }
            return E_FAIL;
        }

        int ICallbackFilterCB.GetRect(string field, out WinApi.RECT value)
        {
            // Any field gets the same rectangle: the size of the largest screen that
            // SetSubFrameSize found, anchored at the origin.
            value = new WinApi.RECT(0, 0, m_SubFrameSize.Width, m_SubFrameSize.Height);
            return S_OK;
        }

        int ICallbackFilterCB.GetUlonglong(string field, out ulong value)
        {
            value = 0;
            if (field == "frameRate")
            {
                // VideoInfo.AvgTimePerFrame is stored in microseconds by CreateVidInfo, so
                // multiplying by 10 returns 100-nanosecond units; for example, 41708.3 becomes
                // 417083.
                double framerate = VideoInfo.AvgTimePerFrame;
                value = (ulong) (framerate*10);
                return S_OK;
            }
            return E_FAIL;
        }

        public int GetDouble(string field, out double value)
        {
            // Double queries all answer 0 with S_OK, unlike GetSize and GetUlonglong, which fail
            // on unknown fields.
            value = 0;
            return S_OK;
        }

        int ICallbackFilterCB.GetString(string field, out string value, out int chars)
        {
            // Unknown fields fall through with this empty string and succeed with a length of 0.
            value = string.Empty;
            if (field == "name")
            {
                value = "IXVANOR";
            }
            else if (field == "version")
            {
                value = Application.ProductVersion;
            }
            else if (field == "yuvMatrix")
            {
                switch (m_Colorimetric)
                {
                    // Auto reports failure, so the caller picks its own matrix rather than
                    // receiving a fixed one.
                    case YuvColorimetric.Auto:
                        chars = 0;
                        return E_FAIL;
                    case YuvColorimetric.FullRangePc601:
                        value = "PC.601";
                        break;
                    case YuvColorimetric.FullRangePc709:
                        value = "PC.709";
                        break;
                    case YuvColorimetric.FullRangePc2020:
                        value = "PC.2020";
                        break;
                    case YuvColorimetric.ItuBt601:
                        value = "TV.601";
                        break;
                    case YuvColorimetric.ItuBt709:
                        value = "TV.709";
                        break;
                    case YuvColorimetric.ItuBt2020:
                        value = "TV.2020";
                        break;
                    default:
                        // Reached only if m_Colorimetric holds a value outside the listed enum
                        // members.
                        throw new ArgumentOutOfRangeException();
                }
            }
            // The length is set on every successful path; only the Auto branch sets it itself
            // before returning early.
            chars = value.Length;
            return S_OK;
        }

        /// <summary>
        /// Called before the frame it belongs to. It replaces m_SubtitleFrames with a fresh list
        /// that the next SampleCb takes and clears, so a set of subtitles attaches to at most one
        /// frame.
        /// </summary>
        public int DeliverFrame(long sampleTimeRefTime, IntPtr subtitleFrames, int count)
        {
            m_SubtitleFrames = new List<SubFrame>();
            var type = typeof (SubtitleFrame);
            var size = Marshal.SizeOf(type);
            var subFrames = new SubtitleFrame[count];
            for (int i = 0; i < count; i++)
            {
                // The native buffer holds count structures packed back to back. The pointer is
                // stepped by the marshalled size of one SubtitleFrame after each read, so element
                // i starts at i*size bytes.
                subFrames[i] = (SubtitleFrame) Marshal.PtrToStructure(subtitleFrames, type);
                subtitleFrames += size;
                // Entries with an empty size carry nothing to draw and are left out. With count 0
                // the list stays empty, which is still distinct from the null left after SampleCb
                // consumes it.
                if (subFrames[i].Size != Size.Empty)
                {
                    m_SubtitleFrames.Add(new SubFrame(subFrames[i]));
                }
            }
            return S_OK;
        }

        /// <summary>
        /// A managed copy of one native SubtitleFrame. Only the Pixels pointer is kept; the pixel
        /// data stays in the memory the callback filter supplied.
        /// </summary>
        public class SubFrame
        {
            public Rectangle OutputRect;
            public Rectangle ClipRect;
            public ulong Id;
            public Point Position;
            public Size Size;
            public IntPtr Pixels;
            public int Pitch;

            public SubFrame(SubtitleFrame subFrame)
            {
                OutputRect = subFrame.OutputRect;
                ClipRect = subFrame.ClipRect;
                Id = subFrame.Id;
                Position = subFrame.Position;
                Size = subFrame.Size;
                Pixels = subFrame.Pixels;
                Pitch = subFrame.Pitch;
            }
        }

        /// <summary>
        /// Runs on the decoder thread of whichever graph holds the callback filter. In order, it
        /// filters out unusable samples, may block in HandleBufferedSample until the queue has
        /// room, and then copies the frame into a pooled MediaSample for the render handler.
        /// </summary>
        int ICallbackFilterCB.SampleCb(long sampleTimeRefTime, IMediaSample sample)
        {
            try
            {
                // The decoding thread is lowered so it yields to the STA thread, which runs at
                // TimeCritical, and to the event thread.
                WinApi.SetThreadPriority(WinApi.GetCurrentThread(), WinApi.ThreadPriority.Lowest);

                // The subtitle list is taken and cleared before any early return, so subtitles for
                // a discarded frame are not carried to a later one.
                var subFrames = m_SubtitleFrames;
                m_SubtitleFrames = null;

                var actualDataLength = sample.GetActualDataLength();

                // The first sample ever seen only records its data length. PlayFirstFrame polls
                // m_HasFirstFrame to know the graph has pre-rolled, and the recorded length sizes
                // the pooled buffers.
                if (!m_HasFirstFrame)
                {
                    m_HasFirstFrame = true;
                    m_FirstFrameSize = actualDataLength;
                    return S_OK; // discard first frame - might be empty
                }

                if (!m_IsRunning)
                {
                    Thread.Sleep(0);
                }

                // Every later frame must match the first frame's byte length; any other size is
                // dropped rather than copied into buffers sized by m_FirstFrameSize.
                if (actualDataLength != m_FirstFrameSize)
                    return S_OK; // discard frame - probably empty

                // IsPreroll returns S_OK (0) for a preroll sample, so this drops samples flagged
                // as preroll.
                if (sample.IsPreroll() == 0)
                    return S_OK; // discard frame

                // With queuing on, this call can block the decoder thread until a frame is
                // consumed. It returns false when m_StoppedEvent fires, and the frame is then
                // dropped.
                if (!HandleBufferedSample())
                    return S_OK; // skip frame

                // DirectShow reference time is in 100-nanosecond units; dividing by 10 gives
                // microseconds, so 10,000,000 becomes 1,000,000.
                long sampleTimeMicroSec = sampleTimeRefTime/10;
                // SelectVideoTrack and SelectSubtitleTrack read this to re-seek the buffer graph
                // after a track change.
                Atomic.Write64(ref m_LastDecodedSampleTime, sampleTimeMicroSec);

                IntPtr pSrc;
                if (sample.GetPointer(out pSrc) != 0)
                    return S_OK;

                // The count is raised before the handler runs and lowered in
                // NotifyMediaSampleConsumed when the sample is freed, so IsBufferFull measures
                // frames still held downstream.
                Interlocked.Increment(ref m_QueuedFrameCount);

                // The pixels are copied out of the DirectShow sample, which is released in the
                // finally block; the pooled MediaSample carries the data past this call.
                MediaSample mediaSample = GetFreeMediaSample(actualDataLength);
                mediaSample.Init(pSrc, sampleTimeMicroSec, subFrames);

                m_RenderFrameEventHandler(mediaSample);
            }
            finally
            {
                SafeDispose.ReleaseComObject(sample);
            }
            return S_OK;
        }

        /// <summary>
        /// Tops up the pool so it holds at least m_QueueFrames samples sized to the first frame.
        /// Unreferenced samples are collected from the stack, new ones are added until the count is
        /// reached, and the finally block pushes everything collected back even if allocation
        /// throws.
        /// </summary>
        private void PreallocateMediaSamples()
        {
            var mediaSamples = new List<MediaSample>();
            try
            {
                MediaSample mediaSample;
                while (m_FreeMediaSamples.TryPop(out mediaSample))
                {
                    if (mediaSample.IsReferenced)
                    {
                        m_FreeMediaSamples.Push(mediaSample);
                        continue;
                    }
                    mediaSamples.Add(mediaSample);
                }

                while (mediaSamples.Count < m_QueueFrames)
                {
                    mediaSamples.Add(new MediaSample(FreeMediaSample, m_FirstFrameSize));
                }
            }
            finally
            {
                foreach (MediaSample mediaSample in mediaSamples)
                {
                    m_FreeMediaSamples.Push(mediaSample);
                }
            }
        }

        /// <summary>
        /// Returns the first unreferenced sample on the stack. Referenced ones popped on the way
        /// are pushed back in the finally block, and a new sample of the requested length is
        /// allocated only when none are free.
        /// </summary>
        private MediaSample GetFreeMediaSample(int length)
        {
            var mediaSamples = new List<MediaSample>();
            try
            {
                MediaSample mediaSample;
                while (m_FreeMediaSamples.TryPop(out mediaSample))
                {
                    if (!mediaSample.IsReferenced)
                    {
                        return mediaSample;
                    }
                    mediaSamples.Add(mediaSample);
                }
            }
            finally
            {
                foreach (MediaSample mediaSample in mediaSamples)
                {
                    m_FreeMediaSamples.Push(mediaSample);
                }
            }
            return new MediaSample(FreeMediaSample, length);
        }

        /// <summary>
        /// Passed to every MediaSample as its release callback. Freeing a sample records its time
        /// as the last presented position (used by PauseAsync and Step), returns it to the pool and
        /// wakes a decoder thread waiting for room.
        /// </summary>
        private void FreeMediaSample(MediaSample mediaSample)
        {
            Atomic.Write64(ref m_LastPresentedSampleTime, mediaSample.SampleTimeMicroSec);
            m_FreeMediaSamples.Push(mediaSample);
            NotifyMediaSampleConsumed();
        }

        /// <summary>
        /// Decides whether the current frame may be delivered. Without queuing it always returns
        /// true. With queuing it first gives early playback a chance, then loops while the queue is
        /// full: it triggers the main graph and waits for either a consumed frame (m_QueueEvent) or
        /// a stop (m_StoppedEvent).
        /// </summary>
        private bool HandleBufferedSample()
        {
            if (!FrameQueuingEnabled)
                return true; // play as normal

            HandleEarlyPlay();

            while (IsBufferFull())
            {
                PlayBufferFull(BufferFullSleepUSec);

                var waitHandles = new WaitHandle[] {m_QueueEvent, m_StoppedEvent};
                // Index 0 is m_QueueEvent; any other index means m_StoppedEvent fired, so a stop,
                // seek or track change is in progress and the frame must be abandoned.
                if (WaitHandle.WaitAny(waitHandles) != 0)
                {
                    Thread.Sleep(0);
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Starts the main graph once m_EarlyPlayFrames frames (8) are queued, without waiting for
        /// the full m_QueueFrames. For example, with a queue of 30, playback can begin at the
        /// eighth queued frame.
        /// </summary>
        private void HandleEarlyPlay()
        {
            if (m_QueuedFrameCount < m_EarlyPlayFrames)
                return;
            PlayBufferFull(BufferFullSleepUSec);
        }

        /// <summary>
        /// Does nothing unless playback is requested and FillBufferAndPlay has set the play-pending
        /// flag. Otherwise it posts RunMainGraph to the STA thread and sleeps the calling thread
        /// for the delay; 50000 microseconds becomes a 50 ms sleep.
        /// </summary>
        private void PlayBufferFull(long delay)
        {
            if (!m_IsRunning)
                return;

            // The barrier makes sure the latest write of m_PlayWhenBufferFull by RunMainGraph or
            // StopAsync is seen, so a cleared flag stops repeated posts.
            Thread.MemoryBarrier();
            if (m_PlayWhenBufferFull == 0)
                return;

            m_StaThread.BeginInvoke(new MethodInvoker(() => RunMainGraph(delay)));

            Thread.Sleep((int) (delay/1000)); // delay is in usec, so divide by 1000 to get msec
        }

        /// <summary>
        /// Polls until the graph reports the target state. The -1 timeout makes each GetState call
        /// wait without limit for a pending transition, and the loop repeats until the states
        /// match.
        /// </summary>
        private static void WaitForFilterState(IMediaControl mediaControl, FilterState filterState)
        {
            FilterState fs;
            while (true)
            {
                mediaControl.GetState(-1, out fs);
                if (fs == filterState)
                    break;
                Thread.MemoryBarrier();
                Thread.Yield();
            }
        }

        /// <summary>
        /// Clears the pending flag first, so later PlayBufferFull calls post nothing more. It then
        /// waits out the delay, or returns early if m_StoppedEvent fires. Under m_CsLock it runs
        /// the main graph, waits until it is running, and records the start tick in microseconds
        /// for ReferenceTime.
        /// </summary>
        private void RunMainGraph(long delay)
        {
            m_PlayWhenBufferFull = 0;
            Thread.MemoryBarrier();
            if (!Timer.Sleep(delay, m_StoppedEvent))
                return; // stopped
            lock (m_CsLock)
            {
                // Pause, Stop or Seek may have run while this call waited in the delay; the
                // m_IsRunning check under the lock lets those win.
                if (!m_IsRunning)
                    return; // play aborted

                ThrowHr(MediaControl.Run());
                WaitForFilterState(MediaControl, FilterState.Running);
                Atomic.Write64(ref m_StartTick, InternalGetReferenceTime()/10);

                // The field is copied to a local so a concurrent AdvisePlayAsyncCompletion cannot
                // swap it between the null check and Set.
                var eventHandle = m_PlayAsyncCompletedEvent;
                if (eventHandle != null)
                    eventHandle.Set();
            }
        }

        private bool IsBufferFull()
        {
            // Compares outstanding frames with the configured queue length. With m_QueueFrames 30,
            // the 30th undelivered frame makes the buffer full.
            return m_QueuedFrameCount >= m_QueueFrames;
        }

        /// <summary>
        /// Without queuing, SampleCb never blocks, but it still raises m_QueuedFrameCount; the
        /// count is simply not lowered here in that mode.
        /// </summary>
        private void NotifyMediaSampleConsumed()
        {
            if (!FrameQueuingEnabled)
                return;

            int queuedFrameCount = Interlocked.Decrement(ref m_QueuedFrameCount);
            Trace.Assert(queuedFrameCount >= 0);
            // m_QueueEvent auto-resets, so each consumed frame releases at most one wait in
            // HandleBufferedSample.
            m_QueueEvent.Set();
        }

        #endregion ICallbackFilterCB

        #region Unmanaged code

        private const string LAV_SPLITTER_CLSID_STR = "171252A0-8820-4AFE-9DF8-5C92B2D66B04";
        private const string LAV_SPLITTER_SOURCE_CLSID_STR = "B98D13E7-55DB-4385-A33D-09FD1BA26338";
        private const string LAV_AUDIO_DECODER_CLSID_STR = "E8E73B6B-4CB3-44A4-BE99-4F7BCB96E491";
        private const string LAV_VIDEO_DECODER_CLSID_STR = "EE30215D-164F-4A92-A4EB-9D4C13390F9F";
        private const string DEFAULT_DIRECTSOUND_DEVICE_CLSID_STR = "79376820-07D0-11CF-A24D-0020AFD79767";
        private const string DIRECTVOBSUB_CLSID_STR = "93A22E7A-5091-45EF-BA61-6DA26156A5D0";
        private const string DIRECTVOBSUB_AUTOLOAD_CLSID_STR = "9852A670-F845-491B-9BE6-EBD841B8A613";
        private const string XYSUBFILTER_CLSID_STR = "2DFCB782-EC20-4A7C-B530-4577ADB33F21";
        private const string XYSUBFILTER_AUTOLOAD_CLSID_STR = "6B237877-902B-4C6C-92F6-E63169A5166C";
        private const string MADVR_CLSID_STR = "E1A8B82A-32CE-4B0D-BE0D-AA68C772E423";
        private const string MEDIATYPE_SUBTITLE_STR = "E487EB08-6B26-4be9-9DD3-993434D313FD";

        public static readonly Guid LavSplitterClsid = new Guid(LAV_SPLITTER_CLSID_STR);
        public static readonly Guid LavSplitterSourceClsid = new Guid(LAV_SPLITTER_SOURCE_CLSID_STR);
        public static readonly Guid LavAudioDecoderClsid = new Guid(LAV_AUDIO_DECODER_CLSID_STR);
        public static readonly Guid LavVideoDecoderClsid = new Guid(LAV_VIDEO_DECODER_CLSID_STR);
        public static readonly Guid DefaultDirectsoundDeviceClsid = new Guid(DEFAULT_DIRECTSOUND_DEVICE_CLSID_STR);
        public static readonly Guid DirectvobsubClsid = new Guid(DIRECTVOBSUB_CLSID_STR);
        public static readonly Guid DirectvobsubAutoloadClsid = new Guid(DIRECTVOBSUB_AUTOLOAD_CLSID_STR);
        public static readonly Guid XysubfilterClsid = new Guid(XYSUBFILTER_CLSID_STR);
        public static readonly Guid XysubfilterAutoloadClsid = new Guid(XYSUBFILTER_AUTOLOAD_CLSID_STR);
        public static readonly Guid MadvrClsid = new Guid(MADVR_CLSID_STR);
        public static readonly Guid MediatypeSubtitle = new Guid(MEDIATYPE_SUBTITLE_STR);

        /// <summary>
        /// Standard HRESULT values returned to the callback filter.
        /// </summary>
        private const int S_OK = 0;
        private const int E_FAIL = unchecked ((int) 0x80004005);
        /// <summary>
        /// In microseconds: each PlayBufferFull call delays the main graph start, and sleeps its
        /// caller, by 50 ms.
        /// </summary>
        private const int BufferFullSleepUSec = 50000;

        private string m_FileName;

        /// <summary>
        /// The clocked graph: audio and, without queuing, video too. Its clock drives
        /// ReferenceTime, and the public control, seeking and event properties all cast it.
        /// </summary>
        private IFilterGraph2 m_FilterGraph;
        /// <summary>
        /// Exists only when queuing is on: a separate video graph with its own source filter and no
        /// sync source, so it decodes ahead of the main graph.
        /// </summary>
        private IFilterGraph2 m_FilterGraphBuffer;
        /// <summary>
        /// Empty arrays rather than null, so Dispose can iterate them even when graph building
        /// fails early.
        /// </summary>
        private IEnumerable<Filter> m_VideoFilters = new Filter[0];
        private IEnumerable<Filter> m_SyncFilters = new Filter[0];

        private YuvColorimetric m_Colorimetric = YuvColorimetric.Auto;

        /// <summary>
        /// Creates the callback filter inserted into the video graph; it is disposed in Dispose
        /// after the graphs are released.
        /// </summary>
        private readonly CallbackFilter m_CallbackFilter = new CallbackFilter();
        /// <summary>
        /// Every COM call that must run on the apartment that built the graphs goes through this
        /// thread.
        /// </summary>
        private readonly StaThread m_StaThread = new StaThread();
        private readonly object m_CsLock = new object();
        private readonly List<Chapter> m_Chapters = new List<Chapter>();
        private readonly ConcurrentStack<MediaSample> m_FreeMediaSamples = new ConcurrentStack<MediaSample>();
        /// <summary>
        /// Auto-reset and set each time a queued frame is consumed, to wake one waiting decoder
        /// thread.
        /// </summary>
        private readonly AutoResetEvent m_QueueEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so one Set releases every waiter until StartBufferGraph or SeekAsync
        /// resets it.
        /// </summary>
        private readonly ManualResetEvent m_StoppedEvent = new ManualResetEvent(false);

        private List<SubFrame> m_SubtitleFrames;
        private Size m_SubFrameSize;

        /// <summary>
        /// BuildGraph sets these three flags to true at the start and clears each as its stage
        /// succeeds; the constructor reads them to pick a failure hint.
        /// </summary>
        private volatile bool m_LoadSourceError;
        private volatile bool m_AudioGraphError;
        private volatile bool m_VideoGraphError;

        private IReferenceClock m_ReferenceClock;
        private IBasicAudio m_BasicAudio;

        private IAMStreamSelect m_BufferStreamSelect;
        private IAMStreamSelect m_BufferExtStreamSelect;
        private IAMStreamSelect m_SyncStreamSelect;
        private IAMStreamSelect m_VideoStreamSelect;
        /// <summary>
        /// True once a subtitle filter is present whose stream list GetSubtitleTracks reads as
        /// external subtitles.
        /// </summary>
        private bool m_VsStreamSelect;

        private readonly Filter m_AudioRenderer;
        private readonly Filter[] m_ExtraAudioFilters;
        private readonly Filter[] m_ExtraVideoFilters;

        private bool m_Disposed;

        private readonly RenderFrameEventHandler m_RenderFrameEventHandler;
        readonly GraphNotifyEventHandler m_GraphNotifyEventHandler;

        private WorkerThread m_EventThread;

        private const string FRIENDLY_NAME_KEY = "FriendlyName";

        #endregion

        public delegate void GraphNotifyEventHandler(EventCode eventCode, IntPtr p1, IntPtr p2);

        public struct CreateParams
        {
            public RenderFrameEventHandler RenderFrameEventHandler;
            public GraphNotifyEventHandler GraphNotifyEventHandler;
            public int QueueFrames;
            public SubtitlesLoader SubtitlesLoader;
            public Filter AudioRenderer;
            public Filter[] ExtraAudioFilters;
            public Filter[] ExtraVideoFilters;
        }

        public enum SubtitlesLoader
        {
            [Description("None")]
            None = 0,
            [Description("VSFilter (DirectVobSub)")]
            VsFilter = 1,
            [Description("XySubFilter")]
            XySubFilter = 2
        }

        public enum SeekFlag
        {
            Absolute = 0,
            Relative = 1
        }

        public delegate void RenderFrameEventHandler(MediaSample sample);

        /// <summary>
        /// Validates the handlers, starts the STA thread and sizes subtitle frames before Load,
        /// because graph building runs on that thread and the callback filter may ask for GetRect
        /// during it. Load disposes this object on failure, and the exception is rethrown wrapped
        /// with a hint.
        /// </summary>
        public DirectShowVideo(string fileName, CreateParams createParams)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("File not found", "fileName");
            }
            if (createParams.RenderFrameEventHandler == null)
            {
                throw new ArgumentException("RenderFrameEventHandler cannot be null", "createParams");
            }
            if (createParams.GraphNotifyEventHandler == null)
            {
                throw new ArgumentException("GraphNotifyEventHandler cannot be null", "createParams");
            }

            m_RenderFrameEventHandler = createParams.RenderFrameEventHandler;
            m_GraphNotifyEventHandler = createParams.GraphNotifyEventHandler;

            m_QueueFrames = createParams.QueueFrames;

            // Without a configured renderer, a Filter built from DefaultDirectsoundDeviceClsid is
            // used, with no device path, so AddAudioRenderer creates it by CLSID.
            m_AudioRenderer = createParams.AudioRenderer ?? new Filter("Default DirectSound Device",
                DefaultDirectsoundDeviceClsid);

            m_ExtraAudioFilters = createParams.ExtraAudioFilters;
            m_ExtraVideoFilters = createParams.ExtraVideoFilters;

            SubtitlesLoaded = false;
            CanQueueFrames = false;

            m_StaThread.Start(WinApi.ThreadPriority.TimeCritical);

            SetSubFrameSize();

            try
            {
                Load(fileName, createParams.SubtitlesLoader);
            }
            catch (Exception ex)
            {
                string exceptionMessageSuffix = string.Empty;
                // The checks run in pipeline order, source then video then audio, so the first
                // flag still set names the stage that failed; an out-of-memory error takes
                // priority over all of them.
                if (ex is OutOfMemoryException)
                {
                    exceptionMessageSuffix =
                        "\r\n\r\nOut of memory\r\n\r\nHint:\r\nMake sure your decoder queue isn't set too high";
                }
                else if (m_LoadSourceError)
                {
                    exceptionMessageSuffix = "\r\n\r\nLoad source failed\r\n\r\n"
                        + "Hint:\r\nMake sure LAV filters are installed";
                }
                else if (m_VideoGraphError)
                {
                    exceptionMessageSuffix = "\r\n\r\nVideo graph failed to render\r\n\r\n"
                        + "Hint:\r\nMake sure video filters are installed and configured properly";
                }
                else if (m_AudioGraphError)
                {
                    exceptionMessageSuffix = "\r\n\r\nAudio graph failed to render\r\n\r\n"
                        + "Hint:\r\nMake sure audio filters are installed and configured properly, "
                        + "as well as the chosen audio renderer is available";
                }

                throw new DsGraphException(string.Format("Failed to render file '{0}'{1}", fileName,
                    exceptionMessageSuffix), ex);
            }
        }

        /// <summary>
        /// Picks the screen with the largest pixel area. For example, 1920x1080 (2,073,600) against
        /// 2560x1440 (3,686,400) selects 2560x1440; equal areas keep the earlier screen.
        /// </summary>
        private void SetSubFrameSize()
        {
            m_SubFrameSize = Screen.AllScreens[0].Bounds.Size;
            for (int i = 1; i < Screen.AllScreens.Count(); i++)
            {
                var size = Screen.AllScreens[i].Bounds.Size;
                if (size.Width*size.Height > m_SubFrameSize.Width*m_SubFrameSize.Height)
                {
                    m_SubFrameSize = size;
                }
            }
        }

        /// <summary>
        /// Reads the reference clock synchronously on the STA thread and returns its raw value in
        /// 100-nanosecond units. It throws if the clock call fails.
        /// </summary>
        private long InternalGetReferenceTime()
        {
            var rt = 0L;
            m_StaThread.Invoke(new MethodInvoker(() => ThrowHr(m_ReferenceClock.GetTime(out rt))));
            return rt;
        }

        public VideoInfo VideoInfo { get; private set; }
        public AMMediaType VideoMediaType { get; private set; }
        public bool HasAudio { get; private set; }
        public bool HasVideo { get; private set; }
        public bool CanQueueFrames { get; private set; }
        public bool SubtitlesLoaded { get; private set; }

        #region Public Buffering Parameters

        private readonly int m_QueueFrames;
        private readonly int m_EarlyPlayFrames = 8;

        public int QueueLength
        {
            get { return m_QueueFrames; }
        }

        #endregion

        private int m_QueuedFrameCount;
        private EventWaitHandle m_PlayAsyncCompletedEvent;

        public int QueuedFrames
        {
            // VolatileRead gives other threads the latest count written by Interlocked on the
            // decoder and render threads.
            get { return Thread.VolatileRead(ref m_QueuedFrameCount); }
        }

        /// <summary>
        /// Int rather than bool, set to 1 by FillBufferAndPlay and cleared to 0 by RunMainGraph,
        /// StopAsync and SeekAsync; it gates whether PlayBufferFull posts a start.
        /// </summary>
        private int m_PlayWhenBufferFull;
        private volatile bool m_IsRunning;
        private volatile bool m_HasFirstFrame;
        private volatile int m_FirstFrameSize;
        private volatile bool m_BufferGraphCompleted;

        /// <summary>
        /// The reference clock, in microseconds, at which the main graph reached Running. Zero
        /// means not started, and ReferenceTime then reports 0.
        /// </summary>
        private long m_StartTick;

        public bool FrameQueuingEnabled
        {
            // CanQueueFrames is set only when the source has a video pin, so audio-only files
            // always take the direct graph-control paths even when a queue length is given.
            get { return CanQueueFrames && m_QueueFrames > 0; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets m_StoppedEvent before stopping the graphs, so a decoder thread blocked in
        /// HandleBufferedSample returns and Stop can complete. COM references are then released and
        /// pooled samples disposed; the forced collection runs finalizers for remaining runtime
        /// callable wrappers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return here, including the finalizer after an explicit Dispose, whose
            // SuppressFinalize normally prevents it.
            if (m_Disposed)
                return;

            // Errors while stopping are only logged, so the release steps below still run.
            try
            {
                m_StoppedEvent.Set();
                if (m_FilterGraphBuffer != null)
                {
                    var mc = (IMediaControl)m_FilterGraphBuffer;
                    mc.Stop();
                }
                if (m_FilterGraph != null)
                {
                    var mc = (IMediaControl)m_FilterGraph;
                    mc.Stop();
                }
                SafeDispose.Dispose(ref m_EventThread);
            }
            catch (Exception ex)
            {
                Logging.Trace.WriteLine(ex);
            }

            foreach (var filter in m_SyncFilters)
            {
                SafeDispose.Dispose(filter);
            }
            foreach (var filter in m_VideoFilters)
            {
                SafeDispose.Dispose(filter);
            }

            SafeDispose.ReleaseComObject(ref m_ReferenceClock);
            SafeDispose.ReleaseComObject(ref m_FilterGraph);
            SafeDispose.ReleaseComObject(ref m_FilterGraphBuffer);

            MediaSample mediaSample;
            while (m_FreeMediaSamples.TryPop(out mediaSample))
            {
                mediaSample.Dispose();
            }
            m_CallbackFilter.Dispose();
            m_StaThread.Dispose();

            m_Disposed = true;

            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        ~DirectShowVideo()
        {
            Dispose(false);
        }

        /// <summary>
        /// A second Play while running is ignored. Without queuing it runs the main graph directly.
        /// With queuing it starts the buffer graph, and the main graph starts later from
        /// PlayBufferFull once enough frames are queued.
        /// </summary>
        public void Play()
        {
            lock (m_CsLock)
            {
                if (m_IsRunning)
                    return;
                m_IsRunning = true;
                if (!FrameQueuingEnabled)
                {
                    ThrowHr(MediaControl.Run());
                }
                else
                {
                    PlayAsync();
                }
            }
        }

        public void Pause()
        {
            lock (m_CsLock)
            {
                // Cleared first, so PlayBufferFull and RunMainGraph, which test it, stop starting
                // the main graph.
                m_IsRunning = false;
                if (!FrameQueuingEnabled)
                {
                    ThrowHr(MediaControl.Pause());
                }
                else
                {
                    PauseAsync();
                }
            }
        }

        private void PlayAsync()
        {
            FillBufferAndPlay(true);
        }

        /// <summary>
        /// Pauses the main graph and waits for the state. It then seeks the main graph to the later
        /// of the last presented frame and the graph position. ResetStartTick makes ReferenceTime
        /// report 0 until the next Run, with the offset ready for resumption.
        /// </summary>
        private void PauseAsync()
        {
            ThrowHr(MediaControl.Pause());
            WaitForFilterState(MediaControl, FilterState.Paused);

            long pos = Atomic.Read64(ref m_LastPresentedSampleTime);
            if (Position > pos)
                pos = Position;

            ResetStartTick(pos);
            Seek(MediaSeeking, pos, SeekFlag.Absolute);
        }

        private void ResetStartTick(long pos)
        {
            // Zeroing the start tick makes ReferenceTime return 0 until RunMainGraph records a new
            // one. The offset holds the microsecond position the clock continues from.
            Atomic.Write64(ref m_StartTick, 0);
            Atomic.Write64(ref m_Offset, pos);
        }

        private long m_Offset;

        public void Stop()
        {
            lock (m_CsLock)
            {
                m_IsRunning = false;
                if (!FrameQueuingEnabled)
                {
                    ThrowHr(MediaControl.Stop());
                }
                else
                {
                    StopAsync();
                }
            }
        }

        /// <summary>
        /// Clears the completion and pending-play flags, then sets m_StoppedEvent to free a blocked
        /// decoder thread before stopping the buffer graph and then the main graph. The event stays
        /// set until StartBufferGraph resets it.
        /// </summary>
        private void StopAsync()
        {
            m_BufferGraphCompleted = false;
            m_PlayWhenBufferFull = 0;
            Thread.MemoryBarrier();
            m_StoppedEvent.Set();
            StopBufferGraph();
            ThrowHr(MediaControl.Stop());
        }

        public void Seek(long usec, SeekFlag seekFlag)
        {
            lock (m_CsLock)
            {
                if (!FrameQueuingEnabled)
                {
                    Seek(MediaSeeking, usec, seekFlag);
                }
                else
                {
                    SeekAsync(usec, seekFlag);
                }
            }
        }

        /// <summary>
        /// Stops playback, releases any blocked decoder thread, and pauses both graphs. Both are
        /// then seeked to the same absolute position, the stop event and clock base are reset, and
        /// refilling resumes. Playback restarts only if it was running before the seek.
        /// </summary>
        private void SeekAsync(long usec, SeekFlag seekFlag)
        {
            bool wasRunning = m_IsRunning;
            m_IsRunning = false;
            m_PlayWhenBufferFull = 0;
            Thread.MemoryBarrier();

            m_StoppedEvent.Set();
            PauseBufferGraph();
            ThrowHr(MediaControl.Pause());

            // Relative positions are resolved here from the main graph's current position, so both
            // graphs get the same absolute target. For example, at 10,000,000 microseconds a
            // relative -5,000,000 becomes 5,000,000.
            long seekPos = GetAbsolutePosition(usec, seekFlag);
            Seek(MediaSeeking, seekPos, SeekFlag.Absolute);
            Seek((IMediaSeeking) m_FilterGraphBuffer, seekPos, SeekFlag.Absolute);
            // Reset after both seeks so a decoder thread woken by the flush does not block again
            // before SeekAsync returns.
            m_StoppedEvent.Reset();

            ResetStartTick(seekPos);

            m_BufferGraphCompleted = false;

            m_IsRunning = wasRunning;
            FillBufferAndPlay(wasRunning);
        }

        private long GetAbsolutePosition(long usec, SeekFlag seekFlag)
        {
            long seekPos = usec;
            if (seekFlag == SeekFlag.Relative)
                seekPos = Position + usec;

            return seekPos;
        }

        /// <summary>
        /// Converts microseconds to 100-nanosecond units and sets only the start position; the stop
        /// position is left unchanged. For a relative seek the offset is added to the current
        /// position, so 50,000,000 plus 2,000,000 microseconds gives 70,000,000. A negative
        /// absolute value throws.
        /// </summary>
        private static void Seek(IMediaSeeking seeker, long usec, SeekFlag seekFlag)
        {
            int hr;
            long currentPosition = 0;

            if (seekFlag == SeekFlag.Relative)
            {
                hr = seeker.GetCurrentPosition(out currentPosition);
                ThrowHr(hr);
            }
            else if (seekFlag == SeekFlag.Absolute && usec < 0)
            {
                throw new ArgumentOutOfRangeException("usec", "Cannot seek with a negative value in absolute mode");
            }

            hr = seeker.SetPositions(
                currentPosition + usec*10,
                AMSeekingSeekingFlags.AbsolutePositioning,
                null,
                AMSeekingSeekingFlags.NoPositioning);
            ThrowHr(hr);
        }

        private void SetPosition(long usec)
        {
            Seek(usec, SeekFlag.Absolute);
        }

        /// <summary>
        /// GetPositions returns 100-nanosecond units; dividing by 10 gives microseconds. The lock
        /// keeps the read from interleaving with seeks issued under the same lock.
        /// </summary>
        private long GetPosition()
        {
            long cur, stop;
            lock (m_CsLock)
            {
                MediaSeeking.GetPositions(out cur, out stop);
            }
            return cur/10;
        }

        private long GetDuration()
        {
            long cur, stop;
            lock (m_CsLock)
            {
                MediaSeeking.GetPositions(out cur, out stop);
            }
            // The stop position serves as the duration, converted to microseconds.
            return stop/10;
        }

        public long Position
        {
            get { return GetPosition(); }
            set { SetPosition(value); }
        }

        public long Duration
        {
            get { return GetDuration(); }
        }

        public IMediaEventEx MediaEventEx
        {
            get { return (IMediaEventEx) m_FilterGraph; }
        }

        public IMediaSeeking MediaSeeking
        {
            get { return (IMediaSeeking) m_FilterGraph; }
        }

        public IMediaControl MediaControl
        {
            get { return (IMediaControl) m_FilterGraph; }
        }

        public IVideoFrameStep VideoFrameStep
        {
            get { return (IVideoFrameStep) m_FilterGraph; }
        }

        public IBasicAudio Audio
        {
            get { return m_BasicAudio; }
        }

        private IMediaControl MediaControlBuffer
        {
            get { return (IMediaControl) m_FilterGraphBuffer; }
        }

        /// <summary>
        /// Allowed only while paused, and ignored for files without video. Without queuing the
        /// graph steps natively. With queuing both positions rewind to the last presented frame and
        /// the buffer graph refills without starting the main graph, so the handler receives the
        /// frames that follow.
        /// </summary>
        public void Step(int steps)
        {
            lock (m_CsLock)
            {
                if (!HasVideo)
                    return;
                if (m_IsRunning)
                    throw new InvalidOperationException("Step is only valid when graph is paused");
                if (!FrameQueuingEnabled)
                {
                    ThrowHr(VideoFrameStep.Step(steps, null));
                }
                else
                {
                    long pos = Atomic.Read64(ref m_LastPresentedSampleTime);
                    Seek(MediaSeeking, pos, SeekFlag.Absolute);
                    ResetStartTick(pos);
                    FillBufferAndPlay(false);
                }
            }
        }

        private double m_Rate = 1d;

        /// <summary>
        /// Reports the playback position in microseconds from the main graph clock. For example,
        /// with a start tick of 1,000,000, a current tick of 3,000,000, rate 1.5 and offset
        /// 500,000, the result is 2,000,000*1.5 + 500,000 = 3,500,000. It returns 0 before the
        /// graph has run.
        /// </summary>
        public long ReferenceTime
        {
            get
            {
                long startTick = Atomic.Read64(ref m_StartTick);
                if (startTick == 0)
                    return 0;

                double rate = Atomic.Read64(ref m_Rate);
                long offset = Atomic.Read64(ref m_Offset);

                long currentTick = ReferenceTimeRaw/10;

                return (long) ((currentTick - startTick)*rate) + offset;
            }
        }

        public long ReferenceTimeRaw
        {
            get { return InternalGetReferenceTime(); }
        }

        /// <summary>
        /// The graph may adjust the requested rate, so the value read back is both returned and
        /// stored for ReferenceTime.
        /// </summary>
        public double SetRate(double rate)
        {
            double newRate;
            lock (m_CsLock)
            {
                MediaSeeking.SetRate(rate);
                MediaSeeking.GetRate(out rate);
                Atomic.Write64(ref m_Rate, rate);
                newRate = rate;
            }
            return newRate;
        }

        public void UpdateYuvColorimetric(YuvColorimetric colorimetric)
        {
            m_Colorimetric = colorimetric;
        }

        /// <summary>
        /// Set on every later main graph start in RunMainGraph; a null handle turns the signal off.
        /// </summary>
        public void AdvisePlayAsyncCompletion(EventWaitHandle waitHandle)
        {
            m_PlayAsyncCompletedEvent = waitHandle;
        }

        /// <summary>
        /// Returns the live list, which SaveChapters clears and refills when the graph is built.
        /// </summary>
        public IList<Chapter> GetChapters()
        {
            return m_Chapters;
        }

        /// <summary>
        /// Returns the first track whose selector flags mark it enabled or exclusive, or null if
        /// none is. Every element must be a MediaTrackInternal or the cast throws.
        /// </summary>
        public MediaTrack GetActiveTrack(IEnumerable<MediaTrack> tracks)
        {
            return tracks.Where((track,
                i) => ((int) ((MediaTrackInternal) track).InfoFlags &
                       (int) (AMStreamSelectInfoFlags.Enabled | AMStreamSelectInfoFlags.Exclusive)) != 0)
                .FirstOrDefault();
        }

        public IList<MediaTrack> GetVideoTracks()
        {
            return GetMediaTracks(MediaType.Video, m_VideoStreamSelect, MediaTrackType.Video).Cast<MediaTrack>().ToList();
        }

        /// <summary>
        /// Sets m_StoppedEvent before taking the lock, so a decoder thread waiting for room
        /// abandons its frame instead of holding up the buffer graph stop. The track is enabled on
        /// the STA thread, then the buffer graph is re-seeked past the last decoded frame and
        /// restarted if playback was running.
        /// </summary>
        public void SelectVideoTrack(MediaTrack track)
        {
            if (track.Type != MediaTrackType.Video)
                throw new ArgumentException("Not a video track", "track");

            if (m_VideoStreamSelect == null)
                return;

            var mediaSeeking = (IMediaSeeking) m_FilterGraphBuffer;
            var isPlaying = m_IsRunning;

            m_StoppedEvent.Set();
            Thread.Sleep(0);

            lock (m_CsLock)
            {
                if (FrameQueuingEnabled)
                    StopBufferGraph();

                m_StaThread.Invoke(new MethodInvoker(() =>
                {
                    var mediaTrack = (MediaTrackInternal) track;
                    mediaTrack.Selector.Enable(mediaTrack.Index, AMStreamSelectEnableFlags.Enable);
                }));

                // Without queuing there is no buffer graph to bring back to the last frame.
                if (!FrameQueuingEnabled)
                    return;

                long lastSampleTime = Atomic.Read64(ref m_LastDecodedSampleTime);
                // While playing, the seek skips one frame past the last decoded frame; paused, it
                // redecodes that frame. For example, 2,000,000 plus a frame time of 41,708 gives
                // 2,041,708.
                long seekTime =
                    isPlaying ? lastSampleTime + (long) (VideoInfo.AvgTimePerFrame) : lastSampleTime;
                Seek(mediaSeeking, seekTime, SeekFlag.Absolute);

                if (isPlaying)
                {
                    StartBufferGraph();
                }
            }
        }

        public IList<MediaTrack> GetAudioTracks()
        {
            return
                GetMediaTracks(MediaType.Audio, m_SyncStreamSelect, MediaTrackType.Audio).Cast<MediaTrack>().ToList();
        }

        /// <summary>
        /// Audio streams belong to the main graph's source, so the track is enabled on the STA
        /// thread with no stop or re-seek.
        /// </summary>
        public void SelectAudioTrack(MediaTrack track)
        {
            if (track.Type != MediaTrackType.Audio)
                throw new ArgumentException("Not an audio track", "track");

            if (m_SyncStreamSelect == null)
                return;

            var mediaTrack = (MediaTrackInternal) track;
            m_StaThread.Invoke(new MethodInvoker(() =>
            {
                mediaTrack.Selector.Enable(mediaTrack.Index, AMStreamSelectEnableFlags.Enable);
            }));
        }

        private long m_LastDecodedSampleTime;
        private long m_LastPresentedSampleTime;
        /// <summary>
        /// Selector indices of the entries meaning no subtitles, recorded by GetSubtitleTracks and
        /// enabled first by SelectSubtitleTrack to clear the previous choice.
        /// </summary>
        private int m_EmbeddedSubOffIndex;
        private int m_ExternalSubOffIndex;

        /// <summary>
        /// Merges external subtitle streams from the subtitle filter with embedded subtitle streams
        /// from the buffer graph's source. If both exist, the external no-subtitles entry is
        /// dropped, because the embedded list's own last entry serves that purpose.
        /// </summary>
        public IList<MediaTrack> GetSubtitleTracks()
        {
            List<MediaTrack> mediaTracks = new List<MediaTrack>();

            if (m_BufferStreamSelect == null && m_BufferExtStreamSelect == null)
                return mediaTracks;

            if (m_VsStreamSelect)
            {
                IList<MediaTrackInternal> bufferExtMediaTracks = GetMediaTracks(MediaType.Video,
                    m_BufferExtStreamSelect, MediaTrackType.Subtitle);

                // At least three entries are needed: index 1 is read as the loaded subtitle and
                // index 2 as its off switch. The subtitle is kept only when its description
                // appears in the media file name, compared case-insensitively.
                if (bufferExtMediaTracks.Count() >= 3)
                {
                    MediaTrackInternal subTrack = bufferExtMediaTracks[1];
                    if (m_FileName.ToLower().Contains(subTrack.Description.ToLower()))
                    {
                        MediaTrackInternal offTrack = bufferExtMediaTracks[2];

                        mediaTracks.AddRange(new MediaTrackInternal[]
                        {
                            new MediaTrackInternal(subTrack.Selector, subTrack.Index, subTrack.InfoFlags,
                                MediaTrackType.Subtitle, "S: " + subTrack.Description + " (Ext)"),
                            new MediaTrackInternal(offTrack.Selector, offTrack.Index, offTrack.InfoFlags,
                                MediaTrackType.Subtitle,
                                "S: No subtitles")
                        });

                        m_ExternalSubOffIndex = offTrack.Index;
                    }
                }
            }

            IList<MediaTrackInternal> bufferMediaTracks = GetMediaTracks(MediatypeSubtitle,
                m_BufferStreamSelect, MediaTrackType.Subtitle);

            if (bufferMediaTracks.Any())
            {
                if (mediaTracks.Any())
                {
                    // The entry removed is the external no-subtitles entry added last above, so
                    // only one off entry remains.
                    mediaTracks.RemoveAt(mediaTracks.Count - 1);
                }

                // The last embedded stream is treated as the off entry and its selector index is
                // stored for SelectSubtitleTrack.
                m_EmbeddedSubOffIndex = bufferMediaTracks.Last().Index;
            }

            mediaTracks.AddRange(bufferMediaTracks);

            return mediaTracks;
        }

        /// <summary>
        /// Enables the off entries on both subtitle selectors before the chosen track, so a track
        /// from one source does not stay shown beside one from the other. The re-seek and restart
        /// then follow the same steps as SelectVideoTrack.
        /// </summary>
        public void SelectSubtitleTrack(MediaTrack track)
        {
            if (track.Type != MediaTrackType.Subtitle)
                throw new ArgumentException("Not a subtitle track", "track");

            if (m_BufferStreamSelect == null && m_BufferExtStreamSelect == null)
                return;

            var mediaSeeking = (IMediaSeeking) m_FilterGraphBuffer;
            var isPlaying = m_IsRunning;

            m_StoppedEvent.Set();
            Thread.Sleep(0);

            lock (m_CsLock)
            {
                if (FrameQueuingEnabled)
                    StopBufferGraph();

                m_StaThread.Invoke(new MethodInvoker(() =>
                {
                    if (m_BufferStreamSelect != null)
                    {
                        m_BufferStreamSelect.Enable(m_EmbeddedSubOffIndex, AMStreamSelectEnableFlags.Enable);
                    }
                    if (m_BufferExtStreamSelect != null)
                    {
                        m_BufferExtStreamSelect.Enable(m_ExternalSubOffIndex, AMStreamSelectEnableFlags.Enable);
                    }

                    var mediaTrack = (MediaTrackInternal) track;
                    mediaTrack.Selector.Enable(mediaTrack.Index, AMStreamSelectEnableFlags.Enable);
                }));

                // Without queuing there is no buffer graph to bring back to the last frame.
                if (!FrameQueuingEnabled)
                    return;

                long lastSampleTime = Atomic.Read64(ref m_LastDecodedSampleTime);
                long seekTime =
                    isPlaying ? lastSampleTime + (long) (VideoInfo.AvgTimePerFrame) : lastSampleTime;
                Seek(mediaSeeking, seekTime, SeekFlag.Absolute);

                if (isPlaying)
                {
                    StartBufferGraph();
                }
            }
        }

        public IEnumerable<Filter> ConnectedVideoFilters { get { return m_VideoFilters; } }
        public IEnumerable<Filter> ConnectedSyncFilters { get { return m_SyncFilters; } }

        /// <summary>
        /// Returns false if the filter has no property pages. Otherwise the dialog is opened
        /// asynchronously on the STA thread, so true is returned before it appears.
        /// </summary>
        public bool ShowFilterPropertyPage(IWin32Window ownerForm, Filter filter)
        {
            IntPtr ownerFormHandle = IntPtr.Zero;
            if (ownerForm != null)
            {
                ownerFormHandle = ownerForm.Handle;
            }
            var specifyPropPages = filter.Base as ISpecifyPropertyPages;
            if (specifyPropPages == null)
            {
                return false;
            }

            m_StaThread.BeginInvoke(new MethodInvoker(() => ShowPropertyPages(ownerFormHandle,
                filter.Base, filter.Name)));

            return true;
        }

        /// <summary>
        /// Runs the action on the thread that owns the graphs and waits for it; the Async variant
        /// only queues it.
        /// </summary>
        public void ComInvoke(Action action)
        {
            m_StaThread.Invoke(action);
        }

        public void ComInvokeAsync(Action action)
        {
            m_StaThread.BeginInvoke(action);
        }

        #region DirectShow Load

        private void Load(string fileName, SubtitlesLoader subtitlesLoader)
        {
            try
            {
                m_QueuedFrameCount = 0;
                try
                {
                    // Graph building must run on the STA thread. An exception from there arrives
                    // wrapped in TargetInvocationException, so its inner exception is rethrown for
                    // the constructor to classify.
                    m_StaThread.Invoke(new MethodInvoker(() => BuildGraph(fileName, subtitlesLoader)));
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }

                // Started only after the graphs exist, since it needs their event handles.
                StartEventHandler();
            }
            catch
            {
                // Any failure releases what was built; the rethrown exception reaches the
                // constructor, which wraps it.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Passing the same interface pointer through GetObjectForIUnknown raises the wrapper's
        /// count that ReleaseComObject lowers, so the returned object survives one extra release by
        /// the caller. The temporary native reference from GetIUnknownForObject is dropped in the
        /// finally block.
        /// </summary>
        private static T AddRcwRef<T>(T t)
        {
            var ptr = Marshal.GetIUnknownForObject(t);
            try
            {
                return (T) Marshal.GetObjectForIUnknown(ptr);
            }
            finally
            {
                Marshal.Release(ptr);
            }
        }

        /// <summary>
        /// Builds a Filter for each filter in the graph, holding an extra wrapper reference,
        /// because the enumerated reference is released in the finally block. Filters whose info
        /// cannot be queried are skipped. For the audio graph, only the first filter yielded has
        /// its name resolved through the registry.
        /// </summary>
        private static IEnumerable<Filter> EnumerateConnectedFilters(IFilterGraph2 graph, bool isAudioGraph = false)
        {
            bool firstFilter = isAudioGraph;
            List<Filter> filters = new List<Filter>();
            IEnumFilters enumFilters = null;
            try
            {
                ThrowHr(graph.EnumFilters(out enumFilters));
                var filter = new[] {(IBaseFilter) null};
                while (enumFilters.Next(1, filter, IntPtr.Zero) == 0)
                {
                    IBaseFilter baseFilter = filter[0];
                    try
                    {
                        FilterInfo filterInfo;
                        int hr = baseFilter.QueryFilterInfo(out filterInfo);
                        if (hr != 0)
                        {
                            continue;
                        }
                        try
                        {
                            if (firstFilter)
                            {
                                firstFilter = false;
                                filterInfo.achName = GetAudioRendererFriendlyNameFromAchName(filterInfo.achName);
                            }

                            Guid classId;
                            ThrowHr(baseFilter.GetClassID(out classId));

                            filters.Add(new Filter(AddRcwRef(baseFilter), graph, filterInfo.achName, classId));
                        }
                        finally
                        {
                            // QueryFilterInfo returns a reference to the owning graph, which must
                            // be released for each filter.
                            SafeDispose.ReleaseComObject(filterInfo.pGraph);
                        }
                    }
                    finally
                    {
                        SafeDispose.ReleaseComObject(baseFilter);
                    }
                }
            }
            finally
            {
                SafeDispose.ReleaseComObject(enumFilters);
            }
            return filters;
        }

        #region WorkerThread

        /// <summary>
        /// Marks playback as pending, wakes any waiting decoder thread and runs the buffer graph.
        /// If play is requested and the buffer is already full or the buffer graph has finished,
        /// the main graph is started at once. Otherwise SampleCb starts it once enough frames
        /// arrive.
        /// </summary>
        private void FillBufferAndPlay(bool play)
        {
            if (!FrameQueuingEnabled) return;
            m_PlayWhenBufferFull = 1;
            Thread.MemoryBarrier();
            m_QueueEvent.Set();
            StartBufferGraph();
            if (play && (m_BufferGraphCompleted || IsBufferFull()))
                PlayBufferFull(BufferFullSleepUSec);
        }

        private void StartBufferGraph()
        {
            m_StoppedEvent.Reset();
            ThrowHr(MediaControlBuffer.Run());
        }

        private void StopBufferGraph()
        {
            ThrowHr(MediaControlBuffer.Stop());
        }

        private void PauseBufferGraph()
        {
            ThrowHr(MediaControlBuffer.Pause());
        }

        /// <summary>
        /// Replaces any earlier event thread. It passes the main graph's event handle and, with
        /// queuing on, the buffer graph's; zero stands for no buffer graph.
        /// </summary>
        private void StartEventHandler()
        {
            SafeDispose.Dispose(ref m_EventThread);

            IntPtr h1;
            int hr = MediaEventEx.GetEventHandle(out h1);
            ThrowHr(hr);

            IntPtr h2 = IntPtr.Zero;
            if (FrameQueuingEnabled)
            {
                hr = ((IMediaEventEx) m_FilterGraphBuffer).GetEventHandle(out h2);
                ThrowHr(hr);
            }

            var tuple = Tuple.Create(h1, h2);
            m_EventThread = new WorkerThread(HandleEvents);
            m_EventThread.Start(tuple);
        }

        private void HandleEvents(object o)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            Thread.CurrentThread.Name = "Event Thread";
            EventWaitHandle auto = null;
            var tuple = (Tuple<IntPtr, IntPtr>) o;
            try
            {
                // The handles belong to the graphs, so the wrappers are created with ownsHandle
                // false and disposing them does not close the handles.
                using (var safeHandle1 = new SafeWaitHandle(tuple.Item1, false))
                {
                    IntPtr h2 = tuple.Item2;
                    // With no buffer graph, an event that is never signalled takes its place, so
                    // WaitAny always has the same three slots.
                    if (h2 == IntPtr.Zero)
                    {
                        auto = new AutoResetEvent(false);
                        h2 = auto.SafeWaitHandle.DangerousGetHandle();
                    }
                    using (var safeHandle2 = new SafeWaitHandle(h2, false))
                    {
                        HandleEvents(safeHandle1, safeHandle2);
                    }
                }
            }
            finally
            {
                SafeDispose.Dispose(auto);
            }
        }

        /// <summary>
        /// Slot 0 is the main graph, slot 1 the buffer graph and slot 2 termination; any other
        /// result ends the thread.
        /// </summary>
        private void HandleEvents(SafeWaitHandle h1, SafeWaitHandle h2)
        {
            var events = new WaitHandle[] {new NativeWaitHandle(h1), new NativeWaitHandle(h2), m_EventThread.TerminateEvent};
            while (!m_EventThread.Terminated)
            {
                switch (WaitHandle.WaitAny(events))
                {
                    case 0:
                        GraphNotifyEvent();
                        break;
                    case 1:
                        GraphBufferNotifyEvent();
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Drains every pending buffer-graph event with a zero timeout. When decoding completes or
        /// aborts, the buffer is marked complete and PlayBufferFull(0) starts the main graph at
        /// once, so a file shorter than the queue still plays.
        /// </summary>
        private void GraphBufferNotifyEvent()
        {
            var eventEx = (IMediaEventEx) m_FilterGraphBuffer;
            EventCode ec;
            IntPtr p1, p2;
            int hr = eventEx.GetEvent(out ec, out p1, out p2, 0);
            while (hr == 0)
            {
                switch (ec)
                {
                    case EventCode.Complete:
                    case EventCode.UserAbort:
                    case EventCode.ErrorAbort:
                    case EventCode.ErrorStPlaying:
                    case EventCode.ErrorAbortEx:
                        lock (m_CsLock)
                        {
                            if (FrameQueuingEnabled)
                            {
                                m_BufferGraphCompleted = true;
                                PlayBufferFull(0);
                            } // else handle in main graph event
                        }
                        break;
                    default:
                        break;
                }
                eventEx.FreeEventParams(ec, p1, p2);
                hr = eventEx.GetEvent(out ec, out p1, out p2, 0);
            }
        }

        /// <summary>
        /// Drains main graph events with a zero timeout. End or abort marks playback stopped and,
        /// with queuing, tears down both graphs through StopAsync. Every event is then forwarded to
        /// the handler before its parameters are freed, so the handler must not keep p1 or p2.
        /// </summary>
        private void GraphNotifyEvent()
        {
            var eventEx = MediaEventEx;
            EventCode ec;
            IntPtr p1, p2;
            int hr = eventEx.GetEvent(out ec, out p1, out p2, 0);
            while (hr == 0)
            {
                switch (ec)
                {
                    case EventCode.Complete:
                    case EventCode.UserAbort:
                    case EventCode.ErrorAbort:
                    case EventCode.ErrorStPlaying:
                    case EventCode.ErrorAbortEx:
                        lock (m_CsLock)
                        {
                            m_IsRunning = false;
                            if (FrameQueuingEnabled)
                            {
                                StopAsync();
                            }
                        }
                        break;
                    default:
                        break;
                }
                m_GraphNotifyEventHandler(ec, p1, p2);
                eventEx.FreeEventParams(ec, p1, p2);
                hr = eventEx.GetEvent(out ec, out p1, out p2, 0);
            }
        }

        #endregion WorkerThread

        /// <summary>
        /// Builds the graphs according to the pins the source exposes. With queuing on, video is
        /// placed in a separate buffer graph with its own source filter while the main graph plays
        /// audio, or, for video-only files, feeds a null renderer for timing. Without queuing
        /// everything goes into the main graph.
        /// </summary>
        private void BuildGraph(string fileName, SubtitlesLoader subtitlesLoader)
        {
            m_FileName = fileName;

            IBaseFilter sourceFilter = null;
            IBaseFilter videoFilter = null;
            try
            {
                CanQueueFrames = false;
                m_LoadSourceError = true;
                m_AudioGraphError = true;
                m_VideoGraphError = true;
                m_FilterGraph = (IFilterGraph2) new FilterGraph();
                sourceFilter = LoadSourceFilter(m_FilterGraph, fileName);
                m_LoadSourceError = false;
                SaveChapters(sourceFilter);
                HasVideo = HasPin(sourceFilter, "Video");
                HasAudio = HasPin(sourceFilter, "Audio");

                // ThrowDsGraphException always throws, so neither graph is built for a file
                // without video or audio.
                if (!HasVideo && !HasAudio)
                {
                    ThrowDsGraphException("Media file contains neither video nor audio");
                }
                else if (HasVideo && HasAudio)
                {
                    CanQueueFrames = true;
                    if (FrameQueuingEnabled)
                    {
                        m_FilterGraphBuffer = (IFilterGraph2) new FilterGraph();
                        videoFilter = LoadSourceFilter(m_FilterGraphBuffer, fileName);
                        m_VideoFilters = BuildVideoGraph(m_FilterGraphBuffer, videoFilter, subtitlesLoader, false);
                        m_VideoGraphError = false;
                        m_SyncFilters = BuildAudioGraph(m_FilterGraph, sourceFilter);
                        m_AudioGraphError = false;
                    }
                    else
                    {
                        m_VideoFilters = BuildVideoGraph(m_FilterGraph, sourceFilter, subtitlesLoader);
                        m_VideoGraphError = false;
                        m_SyncFilters = BuildAudioGraph(m_FilterGraph, sourceFilter);
                        m_AudioGraphError = false;
                    }
                }
                else if (HasVideo)
                {
                    CanQueueFrames = true;
                    if (FrameQueuingEnabled)
                    {
                        m_FilterGraphBuffer = (IFilterGraph2) new FilterGraph();
                        videoFilter = LoadSourceFilter(m_FilterGraphBuffer, fileName);
                        m_VideoFilters = BuildVideoGraph(m_FilterGraphBuffer, videoFilter, subtitlesLoader, false);
                        m_SyncFilters = BuildNullVideoGraph(m_FilterGraph, sourceFilter);
                    }
                    else
                    {
                        m_VideoFilters = BuildVideoGraph(m_FilterGraph, sourceFilter, subtitlesLoader);
                        // Video alone without queuing keeps timing in the same graph, so the sync
                        // filter list is the video filter list.
                        m_SyncFilters = m_VideoFilters;
                    }
                    m_VideoGraphError = false;
                    m_AudioGraphError = false;
                }
                else if (HasAudio)
                {
                    m_SyncFilters = BuildAudioGraph(m_FilterGraph, sourceFilter);
                    m_VideoGraphError = false;
                    m_AudioGraphError = false;
                }
            }
            finally
            {
                SafeDispose.ReleaseComObject(sourceFilter);
                SafeDispose.ReleaseComObject(videoFilter);
            }
        }

        #region Chapters

        /// <summary>
        /// Reads markers numbered from 1 until the name or time query first fails. Times are in
        /// seconds and stored in microseconds, so 90.5 becomes 90,500,000.
        /// </summary>
        private void SaveChapters(IBaseFilter source)
        {
            m_Chapters.Clear();
            var extendedSeeking = (IAMExtendedSeeking) source;
            int markerNumber = 1;
            while (true)
            {
                string name;
                if (extendedSeeking.GetMarkerName(markerNumber, out name) != 0)
                {
                    return;
                }
                double time;
                if (extendedSeeking.GetMarkerTime(markerNumber, out time) != 0)
                {
                    return;
                }
                long usec = (long) (time*1000000.0);
                m_Chapters.Add(new Chapter(name, usec));
                ++markerNumber;
            }
        }

        #endregion

        #region Base Graph

        /// <summary>
        /// Creates the splitter source and loads the file into it; a creation failure is rethrown
        /// as DsGraphException with the cause attached.
        /// </summary>
        private static IBaseFilter LoadSourceFilter(IFilterGraph2 graph, string fileName)
        {
            IBaseFilter source = null;
            try
            {
                source = (IBaseFilter) new LAVSplitterSource();
            }
            catch (Exception ex)
            {
                SafeDispose.ReleaseComObject(source);
                ThrowDsGraphException("Failed to load LAV Splitter Source DirectShow filter", ex);
                throw;
            }
            LoadSourceFile(graph, source, fileName);
            return source;
        }

        private static void LoadSourceFile(IFilterGraph2 graph, IBaseFilter source, string fileName)
        {
            // The filter is added to the graph before Load, and a failed HRESULT from Load throws.
            var fileSource = (IFileSourceFilter) source;
            AddFilter(graph, source, "LAV Splitter Source");
            ThrowHr(fileSource.Load(fileName, null));
        }

        /// <summary>
        /// Probes the pin by name and releases it straight away; only its presence is reported.
        /// </summary>
        private static bool HasPin(IBaseFilter source, string pinName)
        {
            IPin pin = DsFindPin.ByName(source, pinName);
            bool hasPin = false;
            if (pin != null)
            {
                hasPin = true;
                SafeDispose.ReleaseComObject(pin);
            }
            return hasPin;
        }

        /// <summary>
        /// Chains source, decoder, optional subtitle filter, extra video filters, callback filter
        /// and null renderer. It pre-rolls one frame to read formats and size the pool, and records
        /// stream selectors for track lists. The final clock step removes the clock from the buffer
        /// graph, or takes the graph's clock for the main graph.
        /// </summary>
        private IEnumerable<Filter> BuildVideoGraph(IFilterGraph2 graph, IBaseFilter source,
                                                    SubtitlesLoader subtitlesLoader, bool useRefClock = true)
        {
            ICaptureGraphBuilder2 captureGraphBuilder = null;
            IBaseFilter lavVideo = null;
            IBaseFilter nullRenderer = null;
            IBaseFilter directVobSub = null;
            IBaseFilter xySubFilter = null;
            ICallbackFilter callbackFilter = null;

            try
            {
                //Get the Graph Builder object
                captureGraphBuilder = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
                ThrowHr(captureGraphBuilder.SetFiltergraph(graph as IGraphBuilder));

                bool hasSubtitlePin = HasPin(source, "Subtitle");
                if (subtitlesLoader == SubtitlesLoader.VsFilter)
                {
                    directVobSub = AddSubtitlesFilter(graph, DirectvobsubAutoloadClsid);
                }
                else if (subtitlesLoader == SubtitlesLoader.XySubFilter)
                {
                    xySubFilter = AddSubtitlesFilter(graph, XysubfilterClsid);
                }

                try
                {
                    lavVideo = (IBaseFilter) GetFilter(graph, LavVideoDecoderClsid);
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to load LAV Video Decoder DirectShow filter", ex);
                    throw;
                }
                AddFilter(graph, lavVideo, GetFilterFriendlyNameFromRegistry(LavVideoDecoderClsid));

                try
                {
                    callbackFilter = m_CallbackFilter.CreateInstance();
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to load CallbackFilter DirectShow filter", ex);
                    throw;
                }

                var baseCallbackFilter = (IBaseFilter) callbackFilter;
                AddFilter(graph, baseCallbackFilter, "CallbackFilter");
                // Registers this object, so SampleCb, DeliverFrame and the field queries are
                // called by the filter from here on.
                callbackFilter.SetCallback(this);

                try
                {
                    nullRenderer = (IBaseFilter) new NullRenderer();
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to load Null Renderer DirectShow filter", ex);
                    throw;
                }
                AddFilter(graph, nullRenderer, NULL_RENDERER_DISPLAY_NAME);

                ConnectPins(graph, source, "Video", lavVideo, "Input");

                bool directVobSubConnected = false;
                if (directVobSub != null)
                {
                    // The VSFilter path inserts the subtitle filter between decoder and callback
                    // filter; if that connection fails, directVobSubConnected stays false and the
                    // decoder is wired directly instead.
                    ConnectDirectVobSub(graph, captureGraphBuilder, source, directVobSub,
lavVideo, baseCallbackFilter, hasSubtitlePin, out directVobSubConnected);
                }

                if (!directVobSubConnected)
                {
                    // ConnectToCallbackFilter may release the filter it starts from once an extra
                    // filter joins the chain, and the finally block releases lavVideo too, so an
                    // extra reference is added first.
                    AddRcwRef(lavVideo);
                    ConnectToCallbackFilter(graph, captureGraphBuilder, lavVideo, baseCallbackFilter);
                }

                ConnectPins(graph, baseCallbackFilter, nullRenderer);

                if (xySubFilter != null)
                {
                    // XySubFilter receives only the subtitle pin; it is not placed in the video
                    // path.
                    if (hasSubtitlePin)
                    {
                        ConnectPins(graph, source, "Subtitle", xySubFilter, "Input");
                    }
                }

                // The media type and format of the callback filter's input pin are saved;
                // UpdateMediaProperties then replaces VideoInfo with the decoder output format.
                SaveMediaProperties(baseCallbackFilter,
                    PinDirection.Input,
                    0,
                    SaveMediaProperty.All);

                UpdateMediaProperties(graph, lavVideo);

                m_VsStreamSelect = false;
                var videoStreamSelect = (IAMStreamSelect) source;
                m_VideoStreamSelect = videoStreamSelect;

                List<MediaTrackInternal> mediaTracks = new List<MediaTrackInternal>();
                // A selector is kept for embedded subtitles only when the source lists at least
                // one subtitle stream.
                GetMediaTracks(MediatypeSubtitle, videoStreamSelect, MediaTrackType.Subtitle, mediaTracks);
                if (mediaTracks.Any())
                {
                    m_BufferStreamSelect = videoStreamSelect;
                }
                if (directVobSub != null)
                {
                    m_BufferExtStreamSelect = (IAMStreamSelect) directVobSub;
                    m_VsStreamSelect = true;
                }
                else if (xySubFilter != null)
                {
                    m_BufferExtStreamSelect = (IAMStreamSelect) xySubFilter;
                    m_VsStreamSelect = true;
                }

                if (!useRefClock)
                {
                    // With no sync source, the buffer graph streams samples as fast as SampleCb
                    // accepts them, and HandleBufferedSample paces it instead.
                    var filter = (IMediaFilter) graph;
                    ThrowHr(filter.SetSyncSource(null));
                }
                else
                {
                    SetReferenceClock(graph);
                }

                return EnumerateConnectedFilters(graph);
            }
            finally
            {
                SafeDispose.ReleaseComObject(captureGraphBuilder);
                SafeDispose.ReleaseComObject(lavVideo);
                SafeDispose.ReleaseComObject(callbackFilter);
                SafeDispose.ReleaseComObject(nullRenderer);
                SafeDispose.ReleaseComObject(directVobSub);
                SafeDispose.ReleaseComObject(xySubFilter);
            }
        }

        /// <summary>
        /// Tries to connect the decoder output to the subtitle filter's video input. A COMException
        /// means the filter cannot take this stream and the method returns with the flag false; any
        /// other failure propagates.
        /// </summary>
        private void ConnectDirectVobSub(IFilterGraph2 graph, ICaptureGraphBuilder2 videoGraphBuilder, IBaseFilter source,
                                         IBaseFilter directVobSub, IBaseFilter videoDecoder,
                                         IBaseFilter baseCallbackFilter, bool hasSubtitlePin,
                                         out bool directVobSubConnected)
        {
            directVobSubConnected = false;
            try
            {
                ConnectPins(graph, videoDecoder, "Output", directVobSub, "Video");
            }
            catch (COMException)
            {
                return;
            }

            AddRcwRef(directVobSub);
            ConnectToCallbackFilter(graph, videoGraphBuilder, directVobSub, baseCallbackFilter);
            directVobSubConnected = true;

            if (hasSubtitlePin)
            {
                ConnectPins(graph, source, "Subtitle", directVobSub, "Input");
            }
        }

        /// <summary>
        /// A creation failure leaves the result null and SubtitlesLoaded unchanged, so a missing
        /// subtitle filter does not stop playback.
        /// </summary>
        private IBaseFilter AddSubtitlesFilter(IFilterGraph2 graph, Guid clsId)
        {
            IBaseFilter subtitlesFilter = null;
            bool success = true;
            try
            {
                subtitlesFilter = (IBaseFilter) GetFilter(graph, clsId);
            }
            catch (COMException)
            {
                success = false;
            }

            if (success)
            {
                AddFilter(graph, subtitlesFilter, GetFilterFriendlyNameFromRegistry(clsId));
                SubtitlesLoaded = true;
            }

            return subtitlesFilter;
        }

        /// <summary>
        /// Chains the configured extra video filters after fromFilter and connects the last of
        /// them, or fromFilter itself when none join, to the callback filter's first input.
        /// </summary>
        private void ConnectToCallbackFilter(IFilterGraph2 graph,
                                             ICaptureGraphBuilder2 graphBuilder,
                                             IBaseFilter fromFilter,
                                             IBaseFilter callbackFilter)
        {
            IBaseFilter lastFilter = null;
            try
            {
                try
                {
                    lastFilter = AddExtraFilters(graph, graphBuilder, MediaType.Video, m_ExtraVideoFilters, fromFilter);
                    ConnectPins(graph, lastFilter, callbackFilter);
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to connect filter to graph", ex);
                    throw;
                }
            }
            finally
            {
                SafeDispose.ReleaseComObject(lastFilter);
            }
        }

        /// <summary>
        /// The clock is removed while pre-rolling so the paused graph delivers its first sample
        /// without waiting on stream time. The decoder output format and the pool are read before
        /// the original clock is restored in the finally block.
        /// </summary>
        private void UpdateMediaProperties(IFilterGraph2 graph, IBaseFilter filter)
        {
            var mediaFilter = (IMediaFilter) graph;
            IReferenceClock sync;
            ThrowHr(mediaFilter.GetSyncSource(out sync));
            ThrowHr(mediaFilter.SetSyncSource(null));
            try
            {
                PlayFirstFrame(graph);
                SaveMediaProperties(filter, PinDirection.Output, 0, SaveMediaProperty.MediaInfo);
                PreallocateMediaSamples();
            }
            finally
            {
                mediaFilter.SetSyncSource(sync);
            }
        }

        /// <summary>
        /// Pausing makes the graph push its first sample into SampleCb, which sets m_HasFirstFrame.
        /// The loop polls every 15 ms with no time limit, and the graph is stopped whether or not
        /// waiting throws.
        /// </summary>
        private void PlayFirstFrame(IFilterGraph2 graph)
        {
            var mediaControl = (IMediaControl) graph;
            ThrowHr(mediaControl.Pause());
            try
            {
                while (!m_HasFirstFrame)
                {
                    Thread.Sleep(15);
                }
            }
            finally
            {
                ThrowHr(mediaControl.Stop());
            }
        }

        /// <summary>
        /// The source's video pin feeds a null renderer, so the main graph carries the video stream
        /// without showing frames; the graph's clock becomes m_ReferenceClock.
        /// </summary>
        private IEnumerable<Filter> BuildNullVideoGraph(IFilterGraph2 graph, IBaseFilter source)
        {
            IBaseFilter nullRenderer = null;
            try
            {
                try
                {
                    nullRenderer = (IBaseFilter)new NullRenderer();
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to load Null Renderer DirectShow filter", ex);
                }
                AddFilter(graph, nullRenderer, NULL_RENDERER_DISPLAY_NAME);

                ConnectPins(graph, source, "Video", nullRenderer, "In");

                SetReferenceClock(graph);

                return EnumerateConnectedFilters(graph);
            }
            finally
            {
                SafeDispose.ReleaseComObject(nullRenderer);
            }
        }

        #endregion

        #region Audio Graph

        private const string NULL_RENDERER_DISPLAY_NAME = "Null Renderer";

        /// <summary>
        /// Adds the decoder and renderer and builds the extra-filter chain, then lets RenderStream
        /// join the source's audio output through that chain to the renderer. It keeps the volume
        /// interface and the source's stream selector for audio tracks, and takes the graph's
        /// clock.
        /// </summary>
        private IEnumerable<Filter> BuildAudioGraph(IFilterGraph2 graph, IBaseFilter sourceFilter)
        {
            ICaptureGraphBuilder2 captureGraphBuilder = null;
            IBaseFilter lavAudio = null;
            IBaseFilter sampleGrabber = null;
            IBaseFilter renderer = null;

            try
            {
                //Get the Graph Builder object
                captureGraphBuilder = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
                ThrowHr(captureGraphBuilder.SetFiltergraph(graph as IGraphBuilder));

                try
                {
                    lavAudio = (IBaseFilter) GetFilter(graph, LavAudioDecoderClsid);
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to load LAV Audio Decoder DirectShow filter", ex);
                }
                AddFilter(graph, lavAudio, GetFilterFriendlyNameFromRegistry(LavAudioDecoderClsid));

                // Returns the last extra filter, or null when none are configured; RenderStream
                // then connects source to renderer without an intermediate filter.
                sampleGrabber = AddExtraFilters(graph, captureGraphBuilder, MediaType.Audio, m_ExtraAudioFilters, null);

                renderer = AddAudioRenderer(graph);

                ThrowHr(captureGraphBuilder.RenderStream(null, MediaType.Audio,
                    sourceFilter, sampleGrabber, renderer));

                GetBasicAudio(captureGraphBuilder, renderer);

                m_SyncStreamSelect = (IAMStreamSelect) sourceFilter;

                SetReferenceClock(graph);

                return EnumerateConnectedFilters(graph, true);
            }
            finally
            {
                SafeDispose.ReleaseComObject(sampleGrabber);
                SafeDispose.ReleaseComObject(captureGraphBuilder);
                SafeDispose.ReleaseComObject(lavAudio);
                SafeDispose.ReleaseComObject(renderer);
            }
        }

        /// <summary>
        /// A configured device path is bound by moniker first. If that throws, a null renderer is
        /// added and the code falls through to create the renderer by CLSID.
        /// </summary>
        private IBaseFilter AddAudioRenderer(IGraphBuilder graph)
        {
            if (!string.IsNullOrEmpty(m_AudioRenderer.DevicePath))
            {
                try
                {
                    return AddFilter(graph, m_AudioRenderer.DevicePath);
                }
                catch
                {
                    IBaseFilter nullRenderer = (IBaseFilter) new NullRenderer();
                    AddFilter(graph, nullRenderer, NULL_RENDERER_DISPLAY_NAME);
                }
            }

            IBaseFilter audioRenderer = GetFilter(graph, m_AudioRenderer.ClsId);
            AddFilter(graph, audioRenderer,
                GetAudioRendererFriendlyNameFromRegistry(m_AudioRenderer.ClsId, string.Format("{{{0}}}", m_AudioRenderer.ClsId)));
            return audioRenderer;
        }

        /// <summary>
        /// On failure or no interface found, m_BasicAudio keeps its previous value, and Audio may
        /// return null.
        /// </summary>
        private void GetBasicAudio(ICaptureGraphBuilder2 graph, IBaseFilter renderer)
        {
            object o;
            int hr = graph.FindInterface(null, null, renderer, typeof (IBasicAudio).GUID, out o);
            if (hr != 0)
            {
                return;
            }
            if (o != null)
            {
                m_BasicAudio = (IBasicAudio) o;
            }
        }

        #endregion Audio Graph

        #region Misc

        /// <summary>
        /// Chains filters in order. Each is created and added, and connected from the previous last
        /// filter when there is one. On success the previous filter's reference is released and the
        /// new one becomes last; a COMException skips it. With no initial filter, the first one is
        /// only added and becomes the start of the chain.
        /// </summary>
        private static IBaseFilter AddExtraFilters(IGraphBuilder graph,
            ICaptureGraphBuilder2 graphBuilder,
            Guid mediaType,
            IEnumerable<Filter> extraFilters,
            IBaseFilter lastFilter)
        {
            if (extraFilters == null)
                return lastFilter;
            foreach (Filter filter in extraFilters)
            {
                bool success = false;
                IBaseFilter extraFilter = GetFilter(graph, filter.ClsId);
                try
                {
                    // The format string wraps the CLSID in braces, and that text is used as the
                    // name when the registry has no friendly name.
                    string friendlyName = GetFilterFriendlyNameFromRegistry(filter.ClsId, string.Format("{{{0}}}", filter.ClsId));
                    AddFilter(graph, extraFilter, friendlyName);

                    try
                    {
                        if (lastFilter != null)
                        {
                            ThrowHr(graphBuilder.RenderStream(null, mediaType, lastFilter, null, extraFilter));
                        }
                        success = true;
                    }
                    catch (COMException)
                    {
                        SafeDispose.ReleaseComObject(extraFilter);
                    }
                }
                finally
                {
                    if (success)
                    {
                        SafeDispose.ReleaseComObject(ref lastFilter);
                        lastFilter = extraFilter;
                    }
                }
            }
            return lastFilter;
        }

        private static string GetFilterFriendlyNameFromRegistry(Guid clsId, string defaultName)
        {
            string friendlyName = GetFilterFriendlyNameFromRegistry(clsId);
            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                friendlyName = defaultName;
            }
            return friendlyName;
        }

        private const string FILTER_REGISTRY_PATH = @"CLSID\{{083863F1-70DE-11d0-BD40-00A0C911CE86}}\Instance\{{{0}}}\";

        /// <summary>
        /// Reads FriendlyName from the filter's instance key under HKEY_CLASSES_ROOT; a missing key
        /// yields an empty string.
        /// </summary>
        private static string GetFilterFriendlyNameFromRegistry(Guid clsId)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(string.Format(FILTER_REGISTRY_PATH, clsId)))
            {
                if (key != null)
                {
                    return (string)key.GetValue(FRIENDLY_NAME_KEY);
                }
            }
            return string.Empty;
        }

        private static string GetAudioRendererFriendlyNameFromRegistry(Guid clsId, string defaultName)
        {
            string friendlyName = GetAudioRendererFriendlyNameFromRegistry(clsId);
            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                return friendlyName;
            }
            return defaultName;
        }

        /// <summary>
        /// Takes the text after the last backslash, so "a\b\c" gives "c"; an empty or blank result
        /// becomes "Unknown Audio Renderer".
        /// </summary>
        private static string GetAudioRendererFriendlyNameFromDevicePath(string devicePath)
        {
            string friendlyName = devicePath.Split('\\').LastOrDefault();
            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                return friendlyName;
            }
            return "Unknown Audio Renderer";
        }

        private const string AUDIO_RENDERER_FILTER_REGISTRY_PATH = @"CLSID\{{{0}}}\";
        /// <summary>
        /// Placeholder {1} takes " 64-bit" in a 64-bit process and is empty otherwise; {0} takes
        /// the renderer's filter name.
        /// </summary>
        private const string AUDIO_RENDERER_DEVICE_REGISTRY_PATH = @"Software\Microsoft\ActiveMovie\devenum{1}\{{E0F158E1-CB04-11D0-BD4E-00A0C911CE86}}\{0}";

        private static string GetAudioRendererFriendlyNameFromRegistry(Guid clsId)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(string.Format(AUDIO_RENDERER_FILTER_REGISTRY_PATH, clsId)))
            {
                if (key != null)
                {
                    return (string) key.GetValue(null);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks up the renderer name under the current user's device key first. Failing that, a
        /// name that parses as a GUID is resolved through the CLSID key, and any other name is
        /// returned unchanged.
        /// </summary>
        private static string GetAudioRendererFriendlyNameFromAchName(string achName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(string.Format(AUDIO_RENDERER_DEVICE_REGISTRY_PATH,
                achName, Environment.Is64BitProcess ? " 64-bit" : string.Empty)))
            {
                if (key != null)
                {
                    return (string)key.GetValue(FRIENDLY_NAME_KEY);
                }
            }

            Guid clsId;
            if (!Guid.TryParse(achName, out clsId))
            {
                return achName;
            }

            return GetAudioRendererFriendlyNameFromRegistry(clsId);
        }

        /// <summary>
        /// Pausing lets the graph choose its default sync source, which is read back. A graph with
        /// no clock throws. Each call overwrites m_ReferenceClock, so the graph built last sets it.
        /// </summary>
        private void SetReferenceClock(IFilterGraph2 graph)
        {
            ((IMediaControl)graph).Pause();

            IReferenceClock refClock;
            ThrowHr(((IMediaFilter) graph).GetSyncSource(out refClock));
            if (refClock == null)
            {
                ThrowDsGraphException("Failed to get reference clock");
            }
            m_ReferenceClock = refClock;
        }

        #endregion

        #region Graph helpers

        /// <summary>
        /// ConnectDirect joins the two named pins with no intermediate filters and no preset media
        /// type; a missing pin throws before any connection is attempted.
        /// </summary>
        private static void ConnectPins(IGraphBuilder graphBuilder,
            IBaseFilter fromFilter, string fromPinName,
            IBaseFilter toFilter, string toPinName)
        {
            IPin fromPin = null;
            IPin toPin = null;
            try
            {
                fromPin = GetPin(fromFilter, fromPinName);
                toPin = GetPin(toFilter, toPinName);
                int hr = graphBuilder.ConnectDirect(fromPin, toPin, null);
                ThrowHr(hr);
            }
            finally
            {
                SafeDispose.ReleaseComObject(toPin);
                SafeDispose.ReleaseComObject(fromPin);
            }
        }

        /// <summary>
        /// Connects the first output pin of one filter to the first input pin of the other.
        /// </summary>
        private static void ConnectPins(IGraphBuilder graphBuilder,
            IBaseFilter fromFilter, IBaseFilter to)
        {
            ConnectPins(graphBuilder, fromFilter, 0, to, 0);
        }

        private static void ConnectPins(IGraphBuilder graphBuilder,
            IBaseFilter fromFilter, int fromPinIndex,
            IBaseFilter toFilter, int toPinIndex)
        {
            IPin fromPin = null;
            IPin toPin = null;
            try
            {
                fromPin = GetPin(fromFilter, PinDirection.Output, fromPinIndex);
                toPin = GetPin(toFilter, PinDirection.Input, toPinIndex);
                ThrowHr(graphBuilder.ConnectDirect(fromPin, toPin, null));
            }
            finally
            {
                SafeDispose.ReleaseComObject(toPin);
                SafeDispose.ReleaseComObject(fromPin);
            }
        }

        private static IPin GetPin(IBaseFilter filter, string pinName)
        {
            IPin pin = DsFindPin.ByName(filter, pinName);
            if (pin == null)
            {
                throw new DsGraphException("Failed to get DirectShow filter pin " + pinName);
            }
            return pin;
        }

        /// <summary>
        /// DsFindPin counts only pins of the given direction, so index 0 is the first input or
        /// first output.
        /// </summary>
        private static IPin GetPin(IBaseFilter filter, PinDirection dir, int pinIndex = 0)
        {
            IPin pin = DsFindPin.ByDirection(filter, dir, pinIndex);
            if (pin == null)
            {
                throw new DsGraphException("Failed to get DirectShow filter pin index " + pinIndex);
            }
            return pin;
        }

        /// <summary>
        /// The graph argument is only checked for null; the filter is created by CLSID and still
        /// has to be added to a graph.
        /// </summary>
        private static IBaseFilter GetFilter(IGraphBuilder graphBuilder, Guid clsid)
        {
            if (graphBuilder == null)
            {
                throw new ArgumentNullException("graphBuilder");
            }

            var baseSource = (IBaseFilter) WinApi.CoCreateInstance(clsid);

            return baseSource;
        }

        /// <summary>
        /// Parses the device path into a moniker, then creates and adds the filter from it in one
        /// step, naming it after the last segment of the path.
        /// </summary>
        private static IBaseFilter AddFilter(IGraphBuilder graphBuilder, string devicePath)
        {
            if (graphBuilder == null)
            {
                throw new ArgumentNullException("graphBuilder");
            }
            IBindCtx context = null;
            IMoniker mon = null;
            try
            {
                ThrowHr(WinApi.CreateBindCtx(0, out context));
                int lEaten = 0;
                ThrowHr(WinApi.MkParseDisplayName(context, devicePath, ref lEaten, out mon));

                IBaseFilter baseSource;
                ThrowHr(((IFilterGraph2)graphBuilder).AddSourceFilterForMoniker(mon, context,
                    GetAudioRendererFriendlyNameFromDevicePath(devicePath), out baseSource));

                return baseSource;
            }
            finally
            {
                SafeDispose.ReleaseComObject(context);
                SafeDispose.ReleaseComObject(mon);
            }
        }

        private static void AddFilter(IGraphBuilder graphBuilder, IBaseFilter filter, string name)
        {
            int hr = graphBuilder.AddFilter(filter, name);
            ThrowHr(hr);
        }

        #endregion

        [Flags]
        private enum SaveMediaProperty
        {
            MediaType = 0x1,
            MediaInfo = 0x2,
            /// <summary>
            /// Both flags together: record the connection media type and decode the video format.
            /// </summary>
            All = 0x3
        }

        /// <summary>
        /// Reads the connection media type of one pin and requires a format block. It can store the
        /// type and can decode VideoInfo from it, using VIDEOINFOHEADER2 or VIDEOINFOHEADER
        /// layouts; any other format throws.
        /// </summary>
        private void SaveMediaProperties(IBaseFilter filter,
            PinDirection pinDir, int pinIndex, SaveMediaProperty saveMediaProperty)
        {
            var mediaType = new AMMediaType();
            IPin pin = null;
            try
            {
                int hr;
                try
                {
                    pin = GetPin(filter, pinDir, pinIndex);
                    hr = pin.ConnectionMediaType(mediaType);
                    ThrowHr(hr);
                }
                catch (Exception ex)
                {
                    ThrowDsGraphException("Failed to get media format", ex);
                }
                if (mediaType.formatPtr == IntPtr.Zero)
                {
                    ThrowDsGraphException("Unknown media format");
                }

                bool saveMediaType = saveMediaProperty.HasFlag(SaveMediaProperty.MediaType);
                bool saveMediaInfo = saveMediaProperty.HasFlag(SaveMediaProperty.MediaInfo);

                if (saveMediaType)
                {
                    VideoMediaType = mediaType;
                }

                if (saveMediaInfo)
                {
                    // Only the VIDEOINFOHEADER2 layout carries a picture aspect ratio.
                    if (mediaType.formatType == FormatType.Mpeg2Video || mediaType.formatType == FormatType.VideoInfo2)
                    {
                        var v = (VideoInfoHeader2) Marshal.PtrToStructure(mediaType.formatPtr, typeof (VideoInfoHeader2));
                        VideoInfo = CreateVidInfo(v);
                    }
                    else if (mediaType.formatType == FormatType.MpegVideo || mediaType.formatType == FormatType.VideoInfo)
                    {
                        var v1 = (VideoInfoHeader) Marshal.PtrToStructure(mediaType.formatPtr, typeof (VideoInfoHeader));
                        VideoInfo = CreateVidInfo(v1);
                        // VIDEOINFOHEADER has no aspect ratio, so it is derived from the bitmap
                        // dimensions, which treats pixels as square.
                        SetAspectRatio(v1);
                    }
                    else
                    {
                        ThrowDsGraphException("Unsupported media format");
                    }
                }
            }
            finally
            {
                DsUtils.FreeAMMediaType(mediaType);
                SafeDispose.ReleaseComObject(pin);
            }
        }

        private static VideoInfo CreateVidInfo(VideoInfoHeader vidInfo)
        {
            var info = new VideoInfo
            {
                AvgTimePerFrame = vidInfo.AvgTimePerFrame/10.0,
                BitErrorRate = vidInfo.BitErrorRate,
                BitRate = vidInfo.BitRate,
                BmiHeader = vidInfo.BmiHeader,
                SrcRect = vidInfo.SrcRect,
                TargetRect = vidInfo.TargetRect,
                DxvaExtendedFormat = new ExtendedFormat(0),
                CopyProtectFlags = AMCopyProtect.None,
                InterlaceFlags = AMInterlace.None,
            };
            return info;
        }

        private static VideoInfo CreateVidInfo(VideoInfoHeader2 vidInfo)
        {
            var info = new VideoInfo
            {
                AvgTimePerFrame = vidInfo.AvgTimePerFrame/10.0,
                BitErrorRate = vidInfo.BitErrorRate,
                BitRate = vidInfo.BitRate,
                BmiHeader = vidInfo.BmiHeader,
                SrcRect = vidInfo.SrcRect,
                TargetRect = vidInfo.TargetRect,
                PictAspectRatioX = vidInfo.PictAspectRatioX,
                PictAspectRatioY = vidInfo.PictAspectRatioY,
                DxvaExtendedFormat = new ExtendedFormat((uint)vidInfo.ControlFlags),
                CopyProtectFlags = vidInfo.CopyProtectFlags,
                InterlaceFlags = vidInfo.InterlaceFlags,
            };
            return info;
        }

        /// <summary>
        /// Reduces the frame dimensions by their greatest common divisor. For 1920x1080 the divisor
        /// is 120, giving 16:9. If both dimensions are 0, the divisor is 0 and the division throws
        /// DivideByZeroException.
        /// </summary>
        private void SetAspectRatio(VideoInfoHeader vidInfo)
        {
            int height = vidInfo.BmiHeader.Height;
            int width = vidInfo.BmiHeader.Width;

            int gcd = Gcd(width, height);

            VideoInfo.PictAspectRatioX = width/gcd;
            VideoInfo.PictAspectRatioY = height/gcd;
        }

        /// <summary>
        /// Euclid's algorithm. For Gcd(1920, 1080), the remainders run 840, 240, 120, 0, and the
        /// result is 120.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int temp = a;
                a = b;
                b = temp%b;
            }
            return a;
        }

        /// <summary>
        /// Returns an empty list when there is no selector; otherwise the streams are queried on
        /// the STA thread.
        /// </summary>
        private IList<MediaTrackInternal> GetMediaTracks(Guid type, IAMStreamSelect streamSelect,
                                                         MediaTrackType trackType)
        {
            var result = new List<MediaTrackInternal>();

            if (streamSelect == null)
                return result;

            m_StaThread.Invoke(new MethodInvoker(() => GetMediaTracks(type, streamSelect, trackType, result)));

            return result;
        }

        private static void GetMediaTracks(Guid type, IAMStreamSelect streamSelect, MediaTrackType trackType,
                                           List<MediaTrackInternal> result)
        {
            int getCount;
            ThrowHr(streamSelect.Count(out getCount));
            for (int i = 0; i < getCount; ++i)
            {
                AMMediaType mt;
                AMStreamSelectInfoFlags flags;
                int l1, l2;
                string name;
                object o, o2;
                ThrowHr(streamSelect.Info(i, out mt, out flags, out l1, out l2, out name, out o, out o2));
                try
                {
                    // Streams whose media type is null are included along with those of the
                    // requested major type. The stream's position i is kept as Index for later
                    // Enable calls.
                    if (mt == null || mt.majorType == type)
                    {
                        result.Add(new MediaTrackInternal(streamSelect, i, flags, trackType, name));
                    }
                }
                finally
                {
                    DsUtils.FreeAMMediaType(mt);
                }
            }
        }

        private class MediaTrackInternal : MediaTrack
        {
            public readonly IAMStreamSelect Selector;
            public readonly int Index;
            public readonly AMStreamSelectInfoFlags InfoFlags;

            public MediaTrackInternal(IAMStreamSelect selector, int index, AMStreamSelectInfoFlags infoFlags,
                MediaTrackType type, string description)
                : base(type, description)
            {
                Selector = selector;
                Index = index;
                InfoFlags = infoFlags;
            }

            /// <summary>
            /// Tracks from this class are equal only if the base comparison and the selector index
            /// both match.
            /// </summary>
            protected override bool Equals(MediaTrack other)
            {
                var mediaTrack = other as MediaTrackInternal;
                if (mediaTrack == null)
                {
                    return base.Equals(other);
                }
                return base.Equals(mediaTrack) && Index == mediaTrack.Index;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((MediaTrackInternal) obj);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode() * 397 ^ Index;
            }
        }

        /// <summary>
        /// Filters without property pages fall back to the VfW configuration dialog when they offer
        /// one. Otherwise the filter's pages are combined with those of its first input and output
        /// pins, and shown in one modal property frame.
        /// </summary>
        private static void ShowPropertyPages(IntPtr ownerFormHandle, IBaseFilter filter, string filterName)
        {
            var pProp = filter as ISpecifyPropertyPages;
            if (pProp == null) {
                var deprecatedDialogs = filter as IAMVfwCompressDialogs;
                if (deprecatedDialogs != null) {
                    ThrowHr(deprecatedDialogs.ShowDialog(VfwCompressDialogs.Config, IntPtr.Zero));
                }
                return;
            }

            FilterInfo filterInfo;
            ThrowHr(filter.QueryFilterInfo(out filterInfo));
            try
            {
                DsCAUUID caGuid;
                ThrowHr(pProp.GetPages(out caGuid));
                try
                {
                    IPin inputPin = null;
                    IPin outputPin = null;
                    try
                    {
                        inputPin = AddPinPages(filter, PinDirection.Input, ref caGuid);
                        outputPin = AddPinPages(filter, PinDirection.Output, ref caGuid);

                        object[] o = { filter };

                        ThrowHr(WinApi.OleCreatePropertyFrame(ownerFormHandle, 0, 0, filterName, 1, o,
                                                              caGuid.cElems, caGuid.pElems, 0, 0, IntPtr.Zero));
                    }
                    finally
                    {
                        SafeDispose.ReleaseComObject(inputPin);
                        SafeDispose.ReleaseComObject(outputPin);
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(caGuid.pElems);
                }
            }
            finally
            {
                SafeDispose.ReleaseComObject(filterInfo.pGraph);
            }
        }

        /// <summary>
        /// The pin is returned, even when it has no pages, so the caller can release it after the
        /// frame closes.
        /// </summary>
        private static IPin AddPinPages(IBaseFilter dev, PinDirection pinDir, ref DsCAUUID caGuid)
        {
            IPin outputPin = DsFindPin.ByDirection(dev, pinDir, 0);
            var pOut = outputPin as ISpecifyPropertyPages;
            if (pOut != null) caGuid = AddPropertyPage(pOut, caGuid);

            return outputPin;
        }

        /// <summary>
        /// Appends the pin's page CLSIDs to the filter's list in a new task-memory buffer and frees
        /// both old buffers. For example, 2 and 3 pages become 5 entries of 16 bytes each, 80 bytes
        /// in all. An empty pin list leaves caGuid unchanged.
        /// </summary>
        private static DsCAUUID AddPropertyPage(ISpecifyPropertyPages pProp2, DsCAUUID caGuid)
        {
            DsCAUUID caGuid2;
            ThrowHr(pProp2.GetPages(out caGuid2));
            if (caGuid2.cElems > 0)
            {
                int dwGuidSize = Marshal.SizeOf(typeof (Guid));
                IntPtr iptrNew = Marshal.AllocCoTaskMem((caGuid.cElems + caGuid2.cElems)*dwGuidSize);
                for (int i = 0; i < caGuid.cElems*dwGuidSize; ++i)
                {
                    Marshal.WriteByte(iptrNew, i, Marshal.ReadByte(caGuid.pElems, i));
                }
                for (int i = 0; i < caGuid2.cElems*dwGuidSize; ++i)
                {
                    Marshal.WriteByte(iptrNew, i + caGuid.cElems*dwGuidSize, Marshal.ReadByte(caGuid2.pElems, i));
                }
                Marshal.FreeCoTaskMem(caGuid.pElems);
                Marshal.FreeCoTaskMem(caGuid2.pElems);
                caGuid.pElems = iptrNew;
                caGuid.cElems = caGuid.cElems + caGuid2.cElems;
            }
            return caGuid;
        }

        private static void ThrowDsGraphException(string message)
        {
            throw new DsGraphException(message);
        }

        private static void ThrowDsGraphException(string message, Exception inner)
        {
            throw new DsGraphException(message, inner);
        }

        /// <summary>
        /// Marshal.ThrowExceptionForHR throws only for failure HRESULTs; success codes such as
        /// S_FALSE pass through.
        /// </summary>
        private static void ThrowHr(int hr)
        {
            Marshal.ThrowExceptionForHR(hr);
        }

        #endregion
    }
}
