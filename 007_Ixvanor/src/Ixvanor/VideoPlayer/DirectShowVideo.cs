/*
 * Plays a media file through DirectShow, either in a single filter graph or, when frame queuing is
 * enabled, in two graphs. One graph decodes video as fast as the queue allows into a callback
 * filter. The other renders audio, or drops video into a null renderer, and supplies the reference
 * clock. Graph building and stream selection are marshalled to an STA thread, while a worker
 * thread drains graph events. Decoded frames arrive through ICallbackFilterCB.SampleCb, are copied
 * into pooled MediaSample objects and passed to the frame handler; releasing a sample returns it
 * to the pool and frees a queue slot. The clock graph is started on the COM thread once enough
 * frames are buffered or the video graph has ended, and ReferenceTime extrapolates the position
 * from that clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Ixvanor.DirectShow;
using Ixvanor.Logging;
using Ixvanor.Threading;
using Ixvanor.Utilities;
using Ixvanor.Utilities.Timer.HighResolution;
using DirectShowUtils = DirectShowLib.DsUtils;
using Filter = Ixvanor.DirectShow.Filter;

namespace Ixvanor.VideoPlayer
{
    public partial class DirectShowVideo : ICallbackFilterCB, IDisposable
    {
        /// <summary>
        /// Receives every event read from the main graph; its two raw parameters stay valid only
        /// until the handler returns, because FreeEventParams runs after it.
        /// </summary>
        public delegate void GraphNotifyEventHandler(EventCode eventCode, IntPtr p1, IntPtr p2);

        /// <summary>
        /// Receives each queued video frame; the sample stays counted in QueuedFrames and out of
        /// the pool until its release callback runs.
        /// </summary>
        public delegate void RenderFrameEventHandler(MediaSample sample);

        /// <summary>
        /// Relative adds the value to the current position; Absolute treats it as an offset from
        /// the start and SeekGraph rejects negative values.
        /// </summary>
        public enum SeekFlag
        {
            Absolute,
            Relative
        }

        /// <summary>
        /// Chooses which subtitle filter RenderVideo tries to insert; if that filter class cannot
        /// be created, loading continues without it.
        /// </summary>
        public enum SubtitlesLoader
        {
            [Description("None")]
            None,
            [Description("VSFilter (DirectVobSub)")]
            VsFilter,
            [Description("XySubFilter")]
            XySubFilter
        }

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

        /// <summary>
        /// Managed copy of one native subtitle bitmap delivered through DeliverFrame; Pixels is the
        /// native pointer as received, not a copy of the pixel data.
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
                OutputRect = (Rectangle) subFrame.OutputRect;
                ClipRect = (Rectangle) subFrame.ClipRect;
                Id = subFrame.Id;
                Position = (Point) subFrame.Position;
                Size = (Size) subFrame.Size;
                Pixels = subFrame.Pixels;
                Pitch = subFrame.Pitch;
            }
        }

        /// <summary>
        /// Track entry that remembers which IAMStreamSelect produced it and its stream index, so
        /// selecting the track is a single Enable call on that index. Flags holds the selection
        /// state read at enumeration time, which IsTrackActive inspects.
        /// </summary>
        private class PinfoEx : MediaTrack
        {
            public readonly IAMStreamSelect Ass;
            public readonly int AssIndex;
            public readonly AMStreamSelectInfoFlags Flags;

            public PinfoEx(IAMStreamSelect ass, int assIndex, AMStreamSelectInfoFlags flags, MediaTrackType type,
                string name) : base(type, name)
            {
                Ass = ass;
                AssIndex = assIndex;
                Flags = flags;
            }

            /// <summary>
            /// Two entries are equal only if the base comparison matches and they share a stream
            /// index, so same-named streams at different indices stay distinct.
            /// </summary>
            protected override bool Equals(MediaTrack other)
            {
                var otherEx = other as PinfoEx;
                if (otherEx == null)
                    return base.Equals(other);
                return base.Equals(otherEx) && AssIndex == otherEx.AssIndex;
            }

            public override bool Equals(object other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                if (other.GetType() != GetType()) return false;
                return Equals((PinfoEx) other);
            }

            /// <summary>
            /// Combines the base hash with the stream index using the usual 397 multiplier;
            /// unchecked lets the product wrap instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked {
                    return (base.GetHashCode()*397) ^ AssIndex;
                }
            }
        }

        /// <summary>
        /// Class IDs used to create filters through COM activation and, in GetFilters, to leave
        /// these filters out of filtered enumerations.
        /// </summary>
        public static readonly Guid LavSplitterClsid = new Guid(ao.gn.ega(39618));
        public static readonly Guid LavSplitterSourceClsid = new Guid(ao.gn.ega(39694));
        public static readonly Guid LavAudioDecoderClsid = new Guid(ao.gn.ega(39770));
        public static readonly Guid LavVideoDecoderClsid = new Guid(ao.gn.ega(39846));
        public static readonly Guid DefaultDirectsoundDeviceClsid = new Guid(ao.gn.ega(39922));

        public static readonly Guid DirectvobsubClsid = new Guid(ao.gn.ega(39998));
        public static readonly Guid DirectvobsubAutoloadClsid = new Guid(ao.gn.ega(40074));
        public static readonly Guid XysubfilterClsid = new Guid(ao.gn.ega(40150));
        public static readonly Guid XysubfilterAutoloadClsid = new Guid(ao.gn.ega(40226));

        public static readonly Guid MadvrClsid = new Guid(ao.gn.ega(40302));

        /// <summary>
        /// Major type that EnumerateTracks matches to pick subtitle streams out of the splitter's
        /// stream list.
        /// </summary>
        public static readonly Guid MediatypeSubtitle = new Guid(ao.gn.ega(40378));

        private string m_FileName;
        /// <summary>
        /// Main graph: holds the audio chain, or everything when queuing is off, and backs
        /// Position, Duration, seeking and the public media interfaces.
        /// </summary>
        private IFilterGraph2 m_FilterGraph;
        /// <summary>
        /// Second graph, created only when frame queuing is enabled; it decodes video with no sync
        /// source, so frames are delivered as fast as the queue accepts them.
        /// </summary>
        private IFilterGraph2 m_RenderGraph;
        /// <summary>
        /// Clock taken from the last graph passed through PauseAndGetClock; GetClockTime reads it
        /// on the COM thread.
        /// </summary>
        private IReferenceClock m_ReferenceClock;
        private IBasicAudio m_BasicAudio;
        private IAMStreamSelect m_SubtitleStreamSelect;
        private IAMStreamSelect m_ExtSubtitleStreamSelect;
        private IAMStreamSelect m_AudioStreamSelect;
        private IAMStreamSelect m_VideoStreamSelect;
        private bool m_HasExtSubtitles;
        /// <summary>
        /// Filters of the video chain; m_SyncFilters holds those of the graph that drives timing.
        /// Dispose disposes both lists.
        /// </summary>
        private IEnumerable<Filter> m_VideoFilters;
        private IEnumerable<Filter> m_SyncFilters;
        private readonly Filter m_AudioRenderer;
        private readonly Filter[] m_ExtraAudioFilters;
        private readonly Filter[] m_ExtraVideoFilters;
        private bool m_Disposed;
        private readonly CallbackFilter m_CallbackFilter;
        private readonly RenderFrameEventHandler m_RenderFrameHandler;
        private readonly GraphNotifyEventHandler m_GraphNotifyHandler;
        private WorkerThread m_EventThread;
        private readonly StaThread m_ComThread;

        /// <summary>
        /// Serialises the public transport controls, DelayedRun and the end-of-stream handlers.
        /// </summary>
        private readonly object m_Lock = new object();
        private readonly int m_QueueLength;
        /// <summary>
        /// Frames handed to the frame handler and not yet released; SampleCb increments it and
        /// OnFrameDequeued decrements it.
        /// </summary>
        private int m_QueuedFrames;
        /// <summary>
        /// Reusable frame buffers; a sample is pushed back on release, and Dispose disposes
        /// whatever is left in it.
        /// </summary>
        private readonly ConcurrentStack<MediaSample> m_SamplePool = new ConcurrentStack<MediaSample>();
        /// <summary>
        /// Signalled on each release so a streaming thread blocked in WaitForQueueSpace rechecks
        /// the queue.
        /// </summary>
        private readonly AutoResetEvent m_FrameDequeuedEvent = new AutoResetEvent(false);
        /// <summary>
        /// While set, WaitForQueueSpace drops frames and DelayedRun's sleep can end early;
        /// RunRenderGraph and QueuedSeek reset it.
        /// </summary>
        private readonly ManualResetEvent m_AbortEvent = new ManualResetEvent(false);
        private EventWaitHandle m_PlayCompletionHandle;
        /// <summary>
        /// 1 while a started playback still wants the clock graph run; an int fenced with
        /// MemoryBarrier because several threads read and write it.
        /// </summary>
        private int m_PlayRequested;
        private volatile bool m_Playing;
        private volatile bool m_FirstSampleReceived;
        private volatile int m_SampleSize;
        private volatile bool m_RenderGraphEnded;
        private volatile bool m_GraphEnded;
        /// <summary>
        /// Clock time in microseconds when the clock graph last reached Running; 0 means not
        /// started, and ReferenceTime then reports 0.
        /// </summary>
        private long m_PlayStartTime;
        private long m_PlayStartPosition;
        /// <summary>
        /// Stream indices recorded by GetSubtitleTracks and enabled in SelectSubtitleTrack before
        /// the chosen track; both stay 0 until GetSubtitleTracks has run.
        /// </summary>
        private int m_InternalSubLastIndex;
        private int m_ExtNoSubIndex;
        private YuvColorimetric m_YuvColorimetric;
        /// <summary>
        /// Subtitle bitmaps from the latest DeliverFrame, taken and cleared by the next SampleCb.
        /// </summary>
        private List<SubFrame> m_SubtitleFrames;
        /// <summary>
        /// Largest screen by area, reported to the callback filter through GetRect.
        /// </summary>
        private Size m_MaxScreenSize;
        private readonly List<Chapter> m_Chapters = new List<Chapter>();
        private volatile bool m_LoadingSource;
        private volatile bool m_LoadingAudio;
        private volatile bool m_LoadingVideo;
        /// <summary>
        /// Time of the last frame queued by SampleCb, in microseconds; track switches resume from
        /// it, while pause and step use m_LastRenderedPosition, the last frame released by the
        /// consumer.
        /// </summary>
        private long m_LastSamplePosition;
        private long m_LastRenderedPosition;
        /// <summary>
        /// Rate as read back from the graph after SetRate; scales elapsed clock time in
        /// ReferenceTime.
        /// </summary>
        private double m_Rate;

        public VideoInfo VideoInfo { get; private set; }
        public AMMediaType VideoMediaType { get; private set; }

        public bool HasAudio { get; private set; }
        public bool HasVideo { get; private set; }
        public bool CanQueueFrames { get; private set; }
        public int QueueLength => m_QueueLength;
        /// <summary>
        /// Volatile read because the count changes on the streaming thread and in release
        /// callbacks.
        /// </summary>
        public int QueuedFrames => Thread.VolatileRead(ref m_QueuedFrames);
        /// <summary>
        /// Queuing needs both a graph layout that allows it, set during BuildGraphs, and a positive
        /// queue length.
        /// </summary>
        public bool FrameQueuingEnabled => CanQueueFrames && m_QueueLength > 0;
        public bool SubtitlesLoaded { get; private set; }

        public long Position {
            get => GetPosition();
            set => SetPosition(value);
        }

        public long Duration => GetDuration();
        public IMediaEventEx MediaEventEx => (IMediaEventEx) m_FilterGraph;
        public IMediaSeeking MediaSeeking => (IMediaSeeking) m_FilterGraph;
        public IMediaControl MediaControl => (IMediaControl) m_FilterGraph;
        public IVideoFrameStep VideoFrameStep => (IVideoFrameStep) m_FilterGraph;
        public IBasicAudio Audio => m_BasicAudio;

        /// <summary>
        /// Position extrapolated from the clock rather than asked from the graph: elapsed clock
        /// time since playback started, times the rate, plus the start position. Example: start at
        /// 1,000,000 µs, clock now 1,500,000 µs, rate 2.0 and start position 10,000,000 µs give
        /// 11,000,000 µs.
        /// </summary>
        public long ReferenceTime {
            get {
                var totalReferenceTime = Atomic.Read64(ref m_PlayStartTime);
                if (totalReferenceTime == 0)
                    return 0;
                var rate = Atomic.Read64(ref m_Rate);
                var playReferenceTime = Atomic.Read64(ref m_PlayStartPosition);
                // The clock runs in 100-nanosecond units; dividing by 10 matches the microsecond
                // start time.
                var systemTime = GetClockTime()/10;
                return (long) ((systemTime - totalReferenceTime)*rate) + playReferenceTime;
            }
        }

        /// <summary>
        /// Clock value in 100-nanosecond units, with no start offset or rate applied.
        /// </summary>
        public long ReferenceTimeRaw => GetClockTime();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting the abort event first releases a streaming thread waiting for queue space and a
        /// DelayedRun sleeping on it, so the graphs can stop. The event thread is ended before the
        /// graphs it reads from are released. Failures while stopping are traced and do not prevent
        /// the rest of the release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            try {
                m_AbortEvent.Set();
                if (m_RenderGraph != null)
                    ((IMediaControl) m_RenderGraph).Stop();
                if (m_FilterGraph != null)
                    ((IMediaControl) m_FilterGraph).Stop();
                SafeDispose.Dispose(ref m_EventThread);
            } catch (Exception e) {
                Trace.WriteLine(e);
            }
            if (m_SyncFilters != null) {
                foreach (var filter in m_SyncFilters)
                    SafeDispose.Dispose(filter);
            }
            if (m_VideoFilters != null) {
                foreach (var filter in m_VideoFilters)
                    SafeDispose.Dispose(filter);
            }
            SafeDispose.ReleaseComObject(ref m_ReferenceClock);
            SafeDispose.ReleaseComObject(ref m_FilterGraph);
            SafeDispose.ReleaseComObject(ref m_RenderGraph);
            // Disposes the samples currently in the pool; samples still held by the consumer are
            // not in the stack.
            MediaSample sample;
            while (m_SamplePool.TryPop(out sample))
                sample.Dispose();
            m_CallbackFilter.Dispose();
            m_ComThread.Dispose();
            m_Disposed = true;

            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        /// <summary>
        /// The finalizer takes the same release path; m_Disposed turns a second call into a no-op.
        /// </summary>
        ~DirectShowVideo()
        {
            Dispose(false);
        }

        /// <summary>
        /// A call while already playing returns at once. Without queuing the graph runs directly;
        /// with queuing only the render graph starts here, and the clock graph follows once frames
        /// are buffered.
        /// </summary>
        public void Play()
        {
            lock (m_Lock) {
                if (m_Playing)
                    return;
                m_Playing = true;
                if (!FrameQueuingEnabled)
                    ThrowIfFailed(MediaControl.Run());
                else 
                    QueuedPlay();
            }
        }

        public void Pause()
        {
            lock (m_Lock) {
                // Cleared first so RequestPlayback and DelayedRun stop trying to start the clock
                // graph.
                m_Playing = false;
                if (!FrameQueuingEnabled) {
                    ThrowIfFailed(MediaControl.Pause());
                } else {
                    QueuedPause();
                }
            }
        }

        public void Stop()
        {
            lock (m_Lock) {
                m_Playing = false;
                if (!FrameQueuingEnabled) {
                    ThrowIfFailed(MediaControl.Stop());
                } else {
                    QueuedStop();
                }
            }
        }

        /// <summary>
        /// Takes a position in microseconds; with queuing both graphs are paused, moved together
        /// and restarted in the previous play state.
        /// </summary>
        public void Seek(long usec, SeekFlag seekFlag)
        {
            lock (m_Lock) {
                if (!FrameQueuingEnabled) {
                    SeekGraph(MediaSeeking, usec, seekFlag);
                } else {
                    QueuedSeek(usec, seekFlag);
                }
            }
        }

        /// <summary>
        /// Steps forward while paused; calling it during playback throws. In queued mode the main
        /// graph is moved back to the last released frame and only the render graph is restarted,
        /// without a play request, so it refills the queue without starting the clock graph.
        /// </summary>
        public void Step(int steps)
        {
            lock (m_Lock) {
                if (!HasVideo)
                    return;
                if (m_Playing)
                    throw new InvalidOperationException(ao.gn.ega(36842));

                if (!FrameQueuingEnabled) {
                    ThrowIfFailed(VideoFrameStep.Step(steps, null));
                } else { 
                    var lastFramePts = Atomic.Read64(ref m_LastRenderedPosition);

                    SeekGraph(MediaSeeking, lastFramePts, SeekFlag.Absolute);
                    ResetReferenceTime(lastFramePts);

                    StartRendering(false);
                }
            }
        }

        /// <summary>
        /// The graph may clamp or refuse the requested rate, so the value read back is what gets
        /// stored and returned.
        /// </summary>
        public double SetRate(double rate)
        {
            lock (m_Lock) {
                MediaSeeking.SetRate(rate);
                MediaSeeking.GetRate(out rate);
                Atomic.Write64(ref m_Rate, rate);
                return rate;
            }
        }

        public void UpdateYuvColorimetric(YuvColorimetric colorimetric)
        {
            m_YuvColorimetric = colorimetric;
        }

        public void AdvisePlayAsyncCompletion(EventWaitHandle waitHandle)
        {
            m_PlayCompletionHandle = waitHandle;
        }

        public IList<Chapter> GetChapters()
        {
            return m_Chapters;
        }

        /// <summary>
        /// First track whose flags mark it enabled or exclusive, or null when none are.
        /// </summary>
        public MediaTrack GetActiveTrack(IEnumerable<MediaTrack> tracks)
        {
            return tracks.Where(IsTrackActive).FirstOrDefault();
        }

        public IList<MediaTrack> GetVideoTracks()
        {
            return GetTracks(MediaType.Video, m_VideoStreamSelect, MediaTrackType.Video).Cast<MediaTrack>().ToList();
        }

        /// <summary>
        /// Without queuing, Enable is sent on the COM thread. With queuing, the render graph is
        /// stopped, switched, seeked and restarted under m_Lock.
        /// </summary>
        public void SelectVideoTrack(MediaTrack track)
        {
            if (track.Type != MediaTrackType.Video)
                throw new ArgumentException(ao.gn.ega(36924), ao.gn.ega(36962));

            if (m_VideoStreamSelect == null)
                return;

            if (!FrameQueuingEnabled) {
                var pt = (PinfoEx) track;
                m_ComThread.Invoke(() =>
                {
                    pt.Ass.Enable(pt.AssIndex, AMStreamSelectEnableFlags.Enable);
                });
                return;
            }

            var mediaSeeking = (IMediaSeeking) m_RenderGraph;
            // Captured before the lock so the restart decision reflects the state at the time of
            // the call.
            var wasPlaying = m_Playing;

            // Setting abort before taking the lock releases a streaming thread blocked in
            // WaitForQueueSpace, so StopRenderGraph does not wait on it; Sleep(0) gives that
            // thread a chance to run.
            m_AbortEvent.Set();
            Thread.Sleep(0);

            lock (m_Lock) {
                StopRenderGraph();

                m_ComThread.Invoke(() =>
                {
                    var t = (PinfoEx) track;
                    t.Ass.Enable(t.AssIndex, AMStreamSelectEnableFlags.Enable);
                });

                // Resume point in microseconds: the last queued frame, moved one frame ahead when
                // playing. Example: 5,000,000 µs and 40,000 µs per frame give 5,040,000 µs.
                var position = Atomic.Read64(ref m_LastSamplePosition) + (wasPlaying ? (long) VideoInfo.AvgTimePerFrame : 0);

                SeekGraph(mediaSeeking, position, SeekFlag.Absolute);

                // RunRenderGraph also resets the abort event; when paused, abort stays set until
                // the next run or seek.
                if (wasPlaying)
                    RunRenderGraph();
            }
        }

        public IList<MediaTrack> GetAudioTracks()
        {
            return GetTracks(MediaType.Audio, m_AudioStreamSelect, MediaTrackType.Audio).Cast<MediaTrack>().ToList();
        }

        /// <summary>
        /// Audio switching goes straight to the selector on the COM thread, with no graph restart,
        /// in either mode.
        /// </summary>
        public void SelectAudioTrack(MediaTrack track)
        {
            if (track.Type != MediaTrackType.Audio)
                throw new ArgumentException(ao.gn.ega(36976), ao.gn.ega(36962));

            if (m_AudioStreamSelect == null)
                return;

            var t = (PinfoEx) track;
            m_ComThread.Invoke(() =>
            {
                t.Ass.Enable(t.AssIndex, AMStreamSelectEnableFlags.Enable);
            });
        }

        /// <summary>
        /// Builds a combined list: an external subtitle entry and a companion entry when the
        /// external filter's name appears in the file name, then the splitter's own subtitle
        /// streams. It also records the indices SelectSubtitleTrack enables before each choice.
        /// </summary>
        public IList<MediaTrack> GetSubtitleTracks()
        {
            var subTracks = new List<MediaTrack>();

            if (m_SubtitleStreamSelect == null && m_ExtSubtitleStreamSelect == null)
                return subTracks;

            if (m_HasExtSubtitles) {
                PinfoEx exSubTrack;
                // Entries are matched by the Video major type or by a missing media type.
                var exSubStreams = GetTracks(MediaType.Video, m_ExtSubtitleStreamSelect, MediaTrackType.Subtitle);
                // Needs at least three entries; index 1 is used as the subtitle and index 2 as the
                // companion. Example: entries [A, B, C] yield a relabelled B and C.
                if (exSubStreams.Count() >= 3) {
                    exSubTrack = exSubStreams[1];
                    // Case-insensitive: the entries are only added when the file path contains the
                    // entry's description.
                    if (m_FileName.ToLower().Contains(exSubTrack.Description.ToLower())) {
                        var exNoSubTrack = exSubStreams[2];
                        subTracks.AddRange(new[] {
                            new PinfoEx(exSubTrack.Ass,
                                exSubTrack.AssIndex,
                                exSubTrack.Flags,
                                MediaTrackType.Subtitle, ao.gn.ega(37016) + exSubTrack.Description + ao.gn.ega(37026)),
                            new PinfoEx(exNoSubTrack.Ass,
                                exNoSubTrack.AssIndex,
                                exNoSubTrack.Flags,
                                MediaTrackType.Subtitle, ao.gn.ega(37042))
                        });

                        m_ExtNoSubIndex = exNoSubTrack.AssIndex;
                    }
                }
            }
            
            var subStreams = GetTracks(MediatypeSubtitle, m_SubtitleStreamSelect, MediaTrackType.Subtitle);
            if (subStreams.Any()) {
                // When the splitter has its own subtitle streams, the last external entry (the
                // companion) is dropped. Example: external [B, C] plus internal [S1, S2] gives [B,
                // S1, S2], and S2's index is recorded.
                if (subTracks.Any())
                    subTracks.RemoveAt(subTracks.Count - 1);
                m_InternalSubLastIndex = subStreams.Last().AssIndex;
            }

            subTracks.AddRange(subStreams);

            return subTracks;
        }

        /// <summary>
        /// Both selectors are first switched to the recorded indices, then the chosen stream is
        /// enabled, so a choice from one selector replaces whatever the other had active. Those
        /// indices come from GetSubtitleTracks, which must have run first.
        /// </summary>
        public void SelectSubtitleTrack(MediaTrack track)
        {
            if (track.Type != MediaTrackType.Subtitle)
                throw new ArgumentException(ao.gn.ega(37076), ao.gn.ega(36962));

            if (m_SubtitleStreamSelect == null && m_ExtSubtitleStreamSelect == null)
                return;

            if (!FrameQueuingEnabled) {
                m_ComThread.Invoke(() =>
                {
                    if (m_SubtitleStreamSelect != null)
                        m_SubtitleStreamSelect.Enable(m_InternalSubLastIndex, AMStreamSelectEnableFlags.Enable);
                    if (m_ExtSubtitleStreamSelect != null)
                        m_ExtSubtitleStreamSelect.Enable(m_ExtNoSubIndex, AMStreamSelectEnableFlags.Enable);
                    var pt = (PinfoEx) track;
                    pt.Ass.Enable(pt.AssIndex, AMStreamSelectEnableFlags.Enable);
                });
                return;
            }

            // The queued path follows SelectVideoTrack: abort, stop the render graph, switch, seek
            // and resume.
            var mediaSeeking = (IMediaSeeking) m_RenderGraph;
            var wasPlaying = m_Playing;

            m_AbortEvent.Set();
            Thread.Sleep(0);

            lock (m_Lock) {
                StopRenderGraph();

                m_ComThread.Invoke(() =>
                {
                    if (m_SubtitleStreamSelect != null)
                        m_SubtitleStreamSelect.Enable(m_InternalSubLastIndex, AMStreamSelectEnableFlags.Enable);
                    if (m_ExtSubtitleStreamSelect != null)
                        m_ExtSubtitleStreamSelect.Enable(m_ExtNoSubIndex, AMStreamSelectEnableFlags.Enable);
                    var t = (PinfoEx) track;
                    t.Ass.Enable(t.AssIndex, AMStreamSelectEnableFlags.Enable);
                });

                var position = Atomic.Read64(ref m_LastSamplePosition) + (wasPlaying ? (long) VideoInfo.AvgTimePerFrame : 0);

                SeekGraph(mediaSeeking, position, SeekFlag.Absolute);

                if (wasPlaying)
                    RunRenderGraph();
            }
        }

        /// <summary>
        /// Lists filters registered in a device category; with filtered set, the class IDs and
        /// names blocklisted in GetFilters are left out. Both enumerators are released on every
        /// path.
        /// </summary>
        public static IEnumerable<Filter> EnumerateDsFilters(Guid filterCategory, bool filtered)
        {
            ICreateDevEnum createDevEnum = null;
            IEnumMoniker enumMoniker = null;
            try {
                createDevEnum = (ICreateDevEnum) new CreateDevEnum();
                ThrowIfFailed(createDevEnum.CreateClassEnumerator(filterCategory, out enumMoniker, CDef.None));
                // CreateClassEnumerator gives a null enumerator for an empty category, which
                // yields an empty array.
                return enumMoniker == null ? new Filter[] {} : GetFilters(enumMoniker, filtered);
            } finally {
                SafeDispose.ReleaseComObject(createDevEnum);
                SafeDispose.ReleaseComObject(enumMoniker);
            }
        }

        public IEnumerable<Filter> ConnectedVideoFilters => m_VideoFilters;
        public IEnumerable<Filter> ConnectedSyncFilters => m_SyncFilters;

        /// <summary>
        /// Returns false when the filter has no property-page interface; otherwise it queues the
        /// dialog on the COM thread and returns before the dialog closes.
        /// </summary>
        public bool ShowFilterPropertyPage(IWin32Window ownerForm, Filter filter)
        {
            var handle = IntPtr.Zero;
            if (ownerForm != null)
                handle = ownerForm.Handle;

            if (filter.Base as ISpecifyPropertyPages == null)
                return false;

            m_ComThread.BeginInvoke(() => ShowPropertyPage(handle, filter.Base, filter.Name));
            return true;
        }

        /// <summary>
        /// Runs the action on the STA thread and waits for it; ComInvokeAsync queues the action
        /// without waiting.
        /// </summary>
        public void ComInvoke(Action action)
        {
            m_ComThread.Invoke(action);
        }

        public void ComInvokeAsync(Action action)
        {
            m_ComThread.BeginInvoke(action);
        }

        /// <summary>
        /// Compiled only in DEBUG builds; calls to it vanish elsewhere.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void AssertGraphCreated()
        {
            if (m_FilterGraph == null)
                throw new DsGraphException(ao.gn.ega(37120));
        }

        /// <summary>
        /// Keeps the screen with the largest pixel area. Example: 1920x1080 then 2560x1440 keeps
        /// 2560x1440; equal areas keep the earlier screen.
        /// </summary>
        private void UpdateMaxScreenSize()
        {
            m_MaxScreenSize = Screen.AllScreens[0].Bounds.Size;
            for (var i = 1; i < Screen.AllScreens.Count(); i ++) {
                var screenBounds = Screen.AllScreens[i].Bounds;
                var screenSize = screenBounds.Size;
                if (screenSize.Width*screenSize.Height > m_MaxScreenSize.Width*m_MaxScreenSize.Height)
                    m_MaxScreenSize = screenSize;
            }
        }

        /// <summary>
        /// Reads the reference clock on the COM thread and blocks until done; the result is in
        /// 100-nanosecond units.
        /// </summary>
        private long GetClockTime()
        {
            var result = 0L;
            m_ComThread.Invoke(() => ThrowIfFailed(m_ReferenceClock.GetTime(out result)));
            return result;
        }

        private void QueuedPlay()
        {
            StartRendering(true);
        }

        /// <summary>
        /// Pauses the clock graph and freezes the reference point; the render graph is left
        /// running.
        /// </summary>
        private void QueuedPause()
        {
            // Cleared before pausing so a pending RequestPlayback does not post another run.
            m_PlayRequested = 0;
            Thread.MemoryBarrier();
            ThrowIfFailed(MediaControl.Pause());
            WaitForState(MediaControl, FilterState.Paused);
            // Takes the later of the last released frame and the graph position, then resets the
            // reference time and seeks the clock graph to that point.
            var lastFramePts = Atomic.Read64(ref m_LastRenderedPosition);
            if (Position > lastFramePts)
                lastFramePts = Position;
            ResetReferenceTime(lastFramePts);
            SeekGraph(MediaSeeking, lastFramePts, SeekFlag.Absolute);
        }

        /// <summary>
        /// A zero start time makes ReferenceTime return 0 until OnPlaybackStarted records a new
        /// one; the position is the base for the next extrapolation.
        /// </summary>
        private void ResetReferenceTime(long position)
        {
            Atomic.Write64(ref m_PlayStartTime, 0);
            Atomic.Write64(ref m_PlayStartPosition, position);
        }

        /// <summary>
        /// Clears the end-of-stream flags so a later play runs both graphs again, then aborts waits
        /// and stops the render graph before the main graph.
        /// </summary>
        private void QueuedStop()
        {
            m_RenderGraphEnded = false;
            m_GraphEnded = false;
            m_PlayRequested = 0;
            Thread.MemoryBarrier();
            m_AbortEvent.Set();
            StopRenderGraph();
            ThrowIfFailed(MediaControl.Stop());
        }

        /// <summary>
        /// Both graphs are paused and seeked to the same absolute position; a relative offset is
        /// resolved from Position before seeking. m_Playing stays false meanwhile so DelayedRun
        /// cannot start the clock graph mid-seek.
        /// </summary>
        private void QueuedSeek(long position, SeekFlag seekFlag)
        {
            var wasPlaying = m_Playing;
            m_Playing = false;
            m_PlayRequested = 0;
            Thread.MemoryBarrier();
            m_AbortEvent.Set();
            PauseRenderGraph();
            ThrowIfFailed(MediaControl.Pause());

            var usec = GetAbsolutePosition(position, seekFlag);

            SeekGraph(MediaSeeking, usec, SeekFlag.Absolute);
            SeekGraph((IMediaSeeking) m_RenderGraph, usec, SeekFlag.Absolute);

            // Reset before restarting, or WaitForQueueSpace would drop the newly decoded frames.
            m_AbortEvent.Reset();

            ResetReferenceTime(usec);

            m_RenderGraphEnded = false;
            m_GraphEnded = false;

            // When paused, StartRendering(false) still runs the render graph so the queue refills
            // at the new position.
            m_Playing = wasPlaying;
            StartRendering(wasPlaying);
        }

        /// <summary>
        /// Example: Position 3,000,000 µs with a relative offset of -500,000 gives 2,500,000.
        /// </summary>
        private long GetAbsolutePosition(long usec, SeekFlag seekFlag)
        {
            var result = usec;
            if (seekFlag == SeekFlag.Relative) {
                result = Position + usec;
            }
            return result;
        }

        /// <summary>
        /// Converts microseconds to 100-nanosecond units by multiplying by 10 and always sets an
        /// absolute current position, leaving the stop position alone. For Relative the graph's
        /// current position, already in 100 ns, is the base: 40,000,000 plus 2,000,000 µs gives
        /// 60,000,000. Negative absolute values throw; negative relative results are passed to the
        /// graph.
        /// </summary>
        private static void SeekGraph(IMediaSeeking mediaSeeking, long usec, SeekFlag seekFlag)
        {
            var now = 0L;
            int num;
            if (seekFlag == SeekFlag.Relative) {
                num = mediaSeeking.GetCurrentPosition(out now);
                ThrowIfFailed(num);
            } else if (seekFlag == SeekFlag.Absolute && usec < 0) {
                throw new ArgumentOutOfRangeException(ao.gn.ega(37198), ao.gn.ega(37210));
            }
            num = mediaSeeking.SetPositions(now + usec*10,
                    AMSeekingSeekingFlags.AbsolutePositioning, null, AMSeekingSeekingFlags.NoPositioning);
            ThrowIfFailed(num);
        }

        private void SetPosition(long position)
        {
            Seek(position, SeekFlag.Absolute);
        }

        /// <summary>
        /// Graph positions are in 100 ns; dividing by 10 gives microseconds, so 25,000,000 becomes
        /// 2,500,000.
        /// </summary>
        private long GetPosition()
        {
            long position;
            long stopPosition;
            GetPositions(out position, out stopPosition);
            return position/10;
        }

        private long GetDuration()
        {
            long position;
            long stopPosition;
            GetPositions(out position, out stopPosition);
            return stopPosition/10;
        }

        /// <summary>
        /// The outputs default to zero when there is no main graph.
        /// </summary>
        private void GetPositions(out long position, out long stopPosition)
        {
            var localPosition = 0L;
            var localStopPosition = 0L;
            position = localPosition;
            stopPosition = localStopPosition;

            var mediaSeeking = (IMediaSeeking) m_FilterGraph;

            if (mediaSeeking == null)
                return;
            mediaSeeking.GetPositions(out localPosition, out localStopPosition);
            position = localPosition;
            stopPosition = localStopPosition;
        }

        /// <summary>
        /// Graph building runs on the STA thread, and the reflection wrapper is removed so callers
        /// see the inner exception. Any failure, including starting the event thread, disposes the
        /// instance before rethrowing.
        /// </summary>
        private void LoadFile(string fileName, SubtitlesLoader subtitlesLoader)
        {
            Action action = () => BuildGraphs(fileName, subtitlesLoader);
            try {
                m_QueuedFrames = 0;
                try {
                    m_ComThread.Invoke(action);
                } catch (TargetInvocationException e) {
                    throw e.InnerException;
                }
                StartEventThread();
            } catch {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the runtime wrapper obtained from the object's IUnknown; the reference
        /// GetIUnknownForObject adds is released in finally.
        /// </summary>
        private static T DuplicateComObject<T>(T t)
        {
            var unknown = Marshal.GetIUnknownForObject(t);
            try {
                return (T) Marshal.GetObjectForIUnknown(unknown);
            } finally {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Wraps each filter in the graph with its name and class ID. When first is true, only the
        /// first enumerated filter has its name replaced through GetRegisteredFilterName. Filters
        /// whose info query fails are skipped.
        /// </summary>
        private static IEnumerable<Filter> GetGraphFilters(IFilterGraph2 fg, bool first = false)
        {
            var returnFilterWithFriendlyName = first;

            var list = new List<Filter>();
            IEnumFilters ppEnum = null;
            try {
                ThrowIfFailed(fg.EnumFilters(out ppEnum));
                var filter = new IBaseFilter[1];

                // Next returns S_FALSE (1) at the end, so only S_OK keeps the loop going.
                while (ppEnum.Next(1, filter, IntPtr.Zero) == 0) {
                    var baseFilter = filter[0];
                    try {
                        FilterInfo pInfo;
                        var num = baseFilter.QueryFilterInfo(out pInfo);
                        if (num != 0)
                            continue;
                        try {
                            if (returnFilterWithFriendlyName) {
                                returnFilterWithFriendlyName = false;
                                pInfo.achName = GetRegisteredFilterName(pInfo.achName);
                            }
                            Guid guid;
                            ThrowIfFailed(baseFilter.GetClassID(out guid));
                            // The graph reference in pInfo is released in the finally block
                            // whatever happens.
                            list.Add(new Filter(DuplicateComObject(baseFilter), fg, pInfo.achName, guid));
                        } finally {
                            SafeDispose.ReleaseComObject(pInfo.pGraph);
                        }
                    } finally {
                        SafeDispose.ReleaseComObject(baseFilter);
                    }
                }
            } finally {
                SafeDispose.ReleaseComObject(ppEnum);
            }
            return list;
        }

        /// <summary>
        /// Reads each moniker's property bag: the first value is the name used for the Filter and
        /// for the name blocklist, and the second must parse as a GUID class ID. Entries missing
        /// either value, with an unparsable ID, or matching a blocklisted class ID or lowercase
        /// name substring are skipped. Unfiltered calls use empty lists and keep every parsable
        /// entry.
        /// </summary>
        private static IEnumerable<Filter> GetFilters(IEnumMoniker ppEnum, bool filtered)
        {
            var blacklistedClsIds = filtered
                ? new[] {
                    DirectvobsubClsid,
                    DirectvobsubAutoloadClsid,
                    XysubfilterClsid,
                    XysubfilterAutoloadClsid,
                    LavVideoDecoderClsid,
                    LavAudioDecoderClsid,
                    LavSplitterClsid,
                    LavSplitterSourceClsid,
                    MadvrClsid
                }
                : new Guid[]{};

            var blacklistedNames = filtered
                ? new[] {
                    ao.gn.ega(26526),
                    ao.gn.ega(37314),
                    ao.gn.ega(37334),
                    ao.gn.ega(37352),
                    ao.gn.ega(37370),
                    ao.gn.ega(37400),
                    ao.gn.ega(37334),
                    ao.gn.ega(37428),
                    ao.gn.ega(37452),
                    ao.gn.ega(37468),
                    ao.gn.ega(37484)
                }
                : new string[] {};

            var list = new List<Filter>();
            var array = new IMoniker[1];
            while (ppEnum.Next(1, array, IntPtr.Zero) == 0) {
                var moniker = array[0];
                try {
                    var iid = typeof (IPropertyBag).GUID;
                    object source;
                    moniker.BindToStorage(null, null, ref iid, out source);
                    try {
                        var propertyBag = (IPropertyBag) source;
                        object value;
                        if (propertyBag.Read(ao.gn.ega(37504), out value, null) != 0)
                            continue;
                        object obj;
                        if (propertyBag.Read(ao.gn.ega(37532), out obj, null) != 0)
                            continue;
                        string displayName;
                        moniker.GetDisplayName(null, null, out displayName);
                        var result = Guid.Empty;
                        if (!Guid.TryParse((string) obj, out result))
                            continue;
                        if (blacklistedClsIds.Contains(result))
                            continue;
                        var str2 = (string) value;
                        var str3 = str2.ToLowerInvariant();
                        // Substring test on the lowercased name; the blocklist entries are
                        // compared exactly as given.
                        if (blacklistedNames.Any(str3.Contains))
                            continue;
                        list.Add(new Filter(str2, result, displayName));
                    } finally {
                        SafeDispose.ReleaseComObject(source);
                    }
                } finally {
                    SafeDispose.ReleaseComObject(moniker);
                }
            }
            return list;
        }

        /// <summary>
        /// Queued mode only: records whether playback is wanted, wakes any waiting streaming thread
        /// and runs the render graph. When playing with a full queue or an already ended render
        /// graph, the clock graph is requested here as well, because no new frame may come to
        /// trigger it.
        /// </summary>
        private void StartRendering(bool play)
        {
            if (!FrameQueuingEnabled)
                return;
            m_PlayRequested = play ? 1 : 0;
            Thread.MemoryBarrier();
            m_FrameDequeuedEvent.Set();
            RunRenderGraph();
            if (play)
                if (m_RenderGraphEnded || IsQueueFull())
                    RequestPlayback(50000);
        }

        private IMediaControl RenderMediaControl => (IMediaControl) m_RenderGraph;

        /// <summary>
        /// Reset first; otherwise frames from the restarted graph would be dropped at once.
        /// </summary>
        private void RunRenderGraph()
        {
            m_AbortEvent.Reset();
            ThrowIfFailed(RenderMediaControl.Run());
        }

        private void StopRenderGraph()
        {
            ThrowIfFailed(RenderMediaControl.Stop());
        }

        private void PauseRenderGraph()
        {
            ThrowIfFailed(RenderMediaControl.Pause());
        }

        /// <summary>
        /// Replaces any previous event thread. The main graph's event handle is always waited on;
        /// the render graph's is fetched only when queuing is enabled, and otherwise a zero handle
        /// is passed.
        /// </summary>
        private void StartEventThread()
        {
            SafeDispose.Dispose(ref m_EventThread);

            IntPtr waitHandle;
            var num = MediaEventEx.GetEventHandle(out waitHandle);
            ThrowIfFailed(num);

            var renderWaitHandle = IntPtr.Zero;
            if (FrameQueuingEnabled) {
                num = ((IMediaEventEx) m_RenderGraph).GetEventHandle(out renderWaitHandle);
                ThrowIfFailed(num);
            }

            var tupple = Tuple.Create(waitHandle, renderWaitHandle);

            m_EventThread = new WorkerThread(EventThreadProc);
            m_EventThread.Start(tupple);
        }

        /// <summary>
        /// Runs at highest priority. The graph handles are wrapped without ownership so the graphs
        /// keep them. Without a render graph, an unsignalled local event fills the second slot, so
        /// WaitAny never reports it; that event is disposed when the thread ends.
        /// </summary>
        private void EventThreadProc(object param)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            Thread.CurrentThread.Name = ao.gn.ega(37546);

            EventWaitHandle tempWaitHandle = null;
            try {
                var tupple = (Tuple<IntPtr, IntPtr>) param;

                using (var safeHandle = new SafeWaitHandle(tupple.Item1, false)) {
                    var rawRenderWaitHandle = tupple.Item2;

                    if (rawRenderWaitHandle == IntPtr.Zero) {
                        tempWaitHandle = new AutoResetEvent(false);
                        rawRenderWaitHandle = tempWaitHandle.SafeWaitHandle.DangerousGetHandle();
                    }

                    using (var safeRenderHandle = new SafeWaitHandle(rawRenderWaitHandle, false)) {
                        ProcessEvents(safeHandle, safeRenderHandle);
                    }
                }
            } finally {
                SafeDispose.Dispose(tempWaitHandle);
            }
        }

        /// <summary>
        /// Blocks until something is signalled: index 0 is the main graph, 1 the render graph, and
        /// anything else, the terminate event, ends the loop.
        /// </summary>
        private void ProcessEvents(SafeWaitHandle waitHandle, SafeWaitHandle renderWaitHandle)
        {
            var waitHandles = new WaitHandle[] {
                new NativeWaitHandle(waitHandle),
                new NativeWaitHandle(renderWaitHandle),
                m_EventThread.TerminateEvent
            };

            while (!m_EventThread.Terminated) {
                var num = WaitHandle.WaitAny(waitHandles, -1);
                switch (num) {
                    case 0:
                        HandleGraphEvents();
                        break;
                    case 1:
                        HandleRenderGraphEvents();
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Drains the render graph's queue with a zero timeout. An end or abort of video decoding
        /// marks the render graph ended and queues an immediate playback request, so the clock
        /// graph can start even though the queue will not fill again.
        /// </summary>
        private void HandleRenderGraphEvents()
        {
            Action render = RequestImmediatePlayback;

            var mediaEventEx = (IMediaEventEx) m_RenderGraph;
            EventCode eventCode;
            IntPtr param1;
            IntPtr param2;
            var hr = mediaEventEx.GetEvent(out eventCode, out param1, out param2, 0);
            while (hr == 0) {
                switch (eventCode) {
                    case EventCode.Complete:
                    case EventCode.UserAbort:
                    case EventCode.ErrorAbort:
                    case EventCode.ErrorStPlaying:
                    case EventCode.ErrorAbortEx:
                        lock (m_Lock) {
                            // If queuing is off, the handler returns without draining further
                            // events.
                            if (!FrameQueuingEnabled)
                                return;
                            m_RenderGraphEnded = true;
                            m_ComThread.BeginInvoke(render);
                        }
                        break;
                }

                mediaEventEx.FreeEventParams(eventCode, param1, param2);
                hr = mediaEventEx.GetEvent(out eventCode, out param1, out param2, 0);
            }
        }

        /// <summary>
        /// Drains with a zero timeout until GetEvent fails. End and abort codes clear the playing
        /// state under the lock; every event, handled or not, goes to the notify handler before its
        /// parameters are freed.
        /// </summary>
        private void HandleGraphEvents()
        {
            var mediaEventEx = MediaEventEx;
            EventCode eventCode;
            IntPtr param1;
            IntPtr param2;
            var hr = mediaEventEx.GetEvent(out eventCode, out param1, out param2, 0);
            while (hr == 0) {
                switch (eventCode) {
                    case EventCode.Complete:
                    case EventCode.UserAbort:
                    case EventCode.ErrorAbort:
                    case EventCode.ErrorStPlaying:
                    case EventCode.ErrorAbortEx:
                        lock (m_Lock) {
                            m_Playing = false;
                            // m_GraphEnded makes DelayedRun skip Run while still recording the
                            // start time.
                            m_GraphEnded = true;
                        }
                        break;
                }

                m_GraphNotifyHandler(eventCode, param1, param2);
                mediaEventEx.FreeEventParams(eventCode, param1, param2);
                hr = mediaEventEx.GetEvent(out eventCode, out param1, out param2, 0);
            }
        }

        /// <summary>
        /// Builds the graphs for one file: source, chapters, stream detection, then one of three
        /// layouts. With video and queuing, video decodes in m_RenderGraph from a second source
        /// instance, while m_FilterGraph holds the audio, or a null renderer on the video pin, and
        /// provides the clock. Without queuing, or for audio only, everything is in m_FilterGraph.
        /// The local source references are released at the end; the graphs hold their own.
        /// </summary>
        private void BuildGraphs(string fileName, SubtitlesLoader subtitlesLoader)
        {
            m_FileName = fileName;
            IBaseFilter filter = null;
            IBaseFilter filter2 = null;
            try {
                CanQueueFrames = false;
                m_LoadingSource = true;
                m_LoadingAudio = true;
                m_LoadingVideo = true;
                m_FilterGraph = (IFilterGraph2) new FilterGraph();

                filter = CreateSourceFilter(m_FilterGraph, fileName);

                m_LoadingSource = false;
                ReadChapters(filter);

                // Streams are detected by the splitter's output pin names.
                HasVideo = HasPin(filter, ao.gn.ega(22456));
                HasAudio = HasPin(filter, ao.gn.ega(22470));

                // ThrowGraphException always throws, so the return is never reached.
                if (!HasVideo && !HasAudio) {
                    ThrowGraphException(ao.gn.ega(37574));
                    return;
                }

                // CanQueueFrames is set first because FrameQueuingEnabled reads it.
                if (HasVideo && HasAudio) {
                    CanQueueFrames = true;
                    if (FrameQueuingEnabled) {
                        m_RenderGraph = (IFilterGraph2) new FilterGraph();

                        filter2 = CreateSourceFilter(m_RenderGraph, fileName);

                        m_VideoFilters = RenderVideo(m_RenderGraph, filter2, subtitlesLoader, false);
                        m_LoadingVideo = false;
                        m_SyncFilters = RenderAudio(m_FilterGraph, filter);
                        m_LoadingAudio = false;
                    } else {
                        m_VideoFilters = RenderVideo(m_FilterGraph, filter, subtitlesLoader, true);
                        m_LoadingVideo = false;
                        m_SyncFilters = RenderAudio(m_FilterGraph, filter);
                        m_LoadingAudio = false;
                    }

                    return;
                }

                if (HasVideo) {
                    CanQueueFrames = true;
                    if (FrameQueuingEnabled) {
                        m_RenderGraph = (IFilterGraph2) new FilterGraph();

                        filter2 = CreateSourceFilter(m_RenderGraph, fileName);

                        m_VideoFilters = RenderVideo(m_RenderGraph, filter2, subtitlesLoader, false);
                        // For video only with queuing, the main graph plays the video pin into a
                        // null renderer so there is still a clock and a position.
                        m_SyncFilters = RenderNullVideo(m_FilterGraph, filter);
                    } else {
                        m_VideoFilters = RenderVideo(m_FilterGraph, filter, subtitlesLoader, true);
                        // Without queuing the video filters also serve as sync filters; Dispose
                        // iterates both lists.
                        m_SyncFilters = m_VideoFilters;
                    }
                    m_LoadingVideo = false;
                    m_LoadingAudio = false;
                } else if (HasAudio) {
                    m_SyncFilters = RenderAudio(m_FilterGraph, filter);
                    m_LoadingVideo = false;
                    m_LoadingAudio = false;
                }
            } finally {
                SafeDispose.ReleaseComObject(filter);
                SafeDispose.ReleaseComObject(filter2);
            }
        }

        /// <summary>
        /// Marker indices start at 1 and are read until the name or time call fails. Times in
        /// seconds become microseconds: 12.5 gives 12,500,000. The cast throws if the source filter
        /// lacks IAMExtendedSeeking.
        /// </summary>
        private void ReadChapters(IBaseFilter filter)
        {
            m_Chapters.Clear();

            var extSeek = (IAMExtendedSeeking) filter;
            var index = 1;
            while (true) {
                string name;
                if (extSeek.GetMarkerName(index, out name) != 0)
                    break;
                double time;
                if (extSeek.GetMarkerTime(index, out time) != 0)
                    break;
                var position = (long) (time*1000000);
                m_Chapters.Add(new Chapter(name, position));
                index++;
            }
        }

        /// <summary>
        /// Creates the splitter source by COM class and wraps a creation failure in a
        /// DsGraphException; the filter is then added to the graph and loaded with the file.
        /// </summary>
        private static IBaseFilter CreateSourceFilter(IFilterGraph2 graphBuilder, string fileName)
        {
            IBaseFilter filter = null;
            try {
                filter = (IBaseFilter) new LAVSplitterSource();
            } catch (Exception ex) {
                SafeDispose.ReleaseComObject(filter);
                ThrowGraphException(ao.gn.ega(37664), ex);
                throw;
            }
            LoadSourceFilter(graphBuilder, filter, fileName);
            return filter;
        }

        private static void LoadSourceFilter(IFilterGraph2 graphBuilder, IBaseFilter filter, string fileName)
        {
            var fileSourceFilter = (IFileSourceFilter) filter;
            AddFilter(graphBuilder, filter, ao.gn.ega(37858));
            ThrowIfFailed(fileSourceFilter.Load(fileName, null));
        }

        /// <summary>
        /// Releases the found pin at once; only its existence matters.
        /// </summary>
        private static bool HasPin(IBaseFilter f, string pinName)
        {
            var pin = DsFindPin.ByName(f, pinName);
            var result = false;
            if (pin != null) {
                result = true;
                SafeDispose.ReleaseComObject(pin);
            }
            return result;
        }

        /// <summary>
        /// Builds this chain: source video pin, then decoder, then an optional subtitle filter,
        /// then extra video filters, then the callback filter and a null renderer. One subtitle
        /// filter kind is placed in the chain; the other only receives the source's subtitle pin.
        /// Afterwards it reads the media type and frame info, sets up the stream selectors, and
        /// either detaches the graph from any clock (the queued render graph) or pauses it and
        /// keeps its clock.
        /// </summary>
        private IEnumerable<Filter> RenderVideo(IFilterGraph2 graph, IBaseFilter filter, SubtitlesLoader subtitlesLoader,
            bool preRenderVideo = true)
        {
            ICaptureGraphBuilder2 captureGraphBuilder2 = null;
            IBaseFilter value1 = null;
            IBaseFilter baseFilter1 = null;
            IBaseFilter filter2 = null;
            IBaseFilter baseFilter2 = null;
            ICallbackFilter callbackFilter = null;
            try {
                captureGraphBuilder2 = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
                ThrowIfFailed(captureGraphBuilder2.SetFiltergraph(graph));

                // Whether the source has a subtitle output pin; this decides if subtitle pins are
                // connected.
                var flag = HasPin(filter, ao.gn.ega(22484));
                // CreateSubtitleFilter returns null when the class is not registered, so these
                // stay null and the plain chain is used.
                if (subtitlesLoader == SubtitlesLoader.VsFilter)
                    baseFilter1 = CreateSubtitleFilter(graph, DirectvobsubAutoloadClsid);
                else if (subtitlesLoader == SubtitlesLoader.XySubFilter)
                    baseFilter2 = CreateSubtitleFilter(graph, XysubfilterClsid);
                try {
                    value1 = CreateFilter(graph, LavVideoDecoderClsid);
                } catch (Exception e) {
                    ThrowGraphException(ao.gn.ega(37900), e);
                    throw;
                }
                AddFilter(graph, value1, GetFilterFriendlyName(LavVideoDecoderClsid));

                try {
                    callbackFilter = m_CallbackFilter.CreateInstance();
                } catch (Exception e) {
                    ThrowGraphException(ao.gn.ega(38060), e);
                    throw;
                }
                // The callback filter calls back into this instance through SampleCb, DeliverFrame
                // and the getter methods.
                var baseFilter3 = (IBaseFilter) callbackFilter;
                AddFilter(graph, baseFilter3, ao.gn.ega(1746));
                callbackFilter.SetCallback(this);

                try {
                    filter2 = (IBaseFilter) new NullRenderer();
                } catch (Exception e) {
                    ThrowGraphException(ao.gn.ega(38158), e);
                    throw;
                }
                AddFilter(graph, filter2, ao.gn.ega(1778));
                ConnectPins(graph, filter, ao.gn.ega(22456), value1, ao.gn.ega(38254));

                var subtitleFilterUsed = false;
                if (baseFilter1 != null)
                    AttachSubtitleFilter(graph, captureGraphBuilder2, filter, baseFilter1, value1, baseFilter3, flag,
                        out subtitleFilterUsed);
                // The decoder feeds the extra filters directly when no subtitle filter was put
                // into the chain.
                if (!subtitleFilterUsed) {
                    DuplicateComObject(value1);
                    ConnectVideoChain(graph, captureGraphBuilder2, value1, baseFilter3);
                }

                ConnectFilters(graph, baseFilter3, filter2);

                // The second subtitle filter kind only gets the source's subtitle stream; it is
                // not part of the video chain.
                if (baseFilter2 != null && flag) {
                    ConnectPins(graph, filter, ao.gn.ega(22484), baseFilter2, ao.gn.ega(38254));
                }

                // The callback filter's negotiated input type becomes VideoMediaType and a first
                // VideoInfo; ReadVideoInfo then replaces VideoInfo with the decoder's output
                // format.
                ReadMediaType(baseFilter3, PinDirection.Input, 0,
                    DshowSpecialVideoInfo.VideoType | DshowSpecialVideoInfo.VideoInfo);
                ReadVideoInfo(graph, value1);

                // The splitter is the video selector, and also the internal subtitle selector when
                // it lists any subtitle stream.
                m_HasExtSubtitles = false;
                var ass = (IAMStreamSelect) filter;
                m_VideoStreamSelect = ass;
                var result = new List<PinfoEx>();
                EnumerateTracks(MediatypeSubtitle, ass, MediaTrackType.Subtitle, result);
                if (result.Any())
                    m_SubtitleStreamSelect = ass;
                if (baseFilter1 != null) {
                    m_ExtSubtitleStreamSelect = (IAMStreamSelect) baseFilter1;
                    m_HasExtSubtitles = true;
                } else if (baseFilter2 != null) {
                    m_ExtSubtitleStreamSelect = (IAMStreamSelect) baseFilter2;
                    m_HasExtSubtitles = true;
                }

                // The render graph gets no sync source, so samples are delivered without waiting
                // for presentation times; otherwise the graph is paused and its clock kept.
                if (!preRenderVideo) {
                    var mediaFilter = (IMediaFilter) graph;
                    ThrowIfFailed(mediaFilter.SetSyncSource(null));
                } else {
                    PauseAndGetClock(graph);
                }
                return GetGraphFilters(graph, false);
            } finally {
                SafeDispose.ReleaseComObject(captureGraphBuilder2);
                SafeDispose.ReleaseComObject(value1);
                SafeDispose.ReleaseComObject(callbackFilter);
                SafeDispose.ReleaseComObject(filter2);
                SafeDispose.ReleaseComObject(baseFilter1);
                SafeDispose.ReleaseComObject(baseFilter2);
            }
        }

        /// <summary>
        /// Tries to connect the decoder output to the subtitle filter input; a COM failure leaves
        /// attached false and the caller falls back to the plain chain. On success the subtitle
        /// filter starts the extra-filter chain and, when the source has a subtitle pin, that pin
        /// is connected to it too.
        /// </summary>
        private void AttachSubtitleFilter(IFilterGraph2 graph, ICaptureGraphBuilder2 captureGraphBuilder2, IBaseFilter videoSource,
            IBaseFilter subtitleFilter, IBaseFilter videoDecoder, IBaseFilter callbackFilterBase, bool flag,
            out bool attached)
        {
            attached = false;

            try {
                ConnectPins(graph, videoDecoder, ao.gn.ega(38268), subtitleFilter, ao.gn.ega(22456));
            } catch (COMException) {
                return;
            }

            DuplicateComObject(subtitleFilter);
            ConnectVideoChain(graph, captureGraphBuilder2, subtitleFilter, callbackFilterBase);

            attached = true;

            if (flag) {
                ConnectPins(graph, videoSource, ao.gn.ega(22484), subtitleFilter, ao.gn.ega(38254));
            }
        }

        /// <summary>
        /// Returns null without error when activation throws COMException; otherwise it adds the
        /// filter under its registry name and sets SubtitlesLoaded.
        /// </summary>
        private IBaseFilter CreateSubtitleFilter(IFilterGraph2 graph, Guid clsid)
        {
            IBaseFilter baseFilter = null;
            var created = true;
            try {
                baseFilter = CreateFilter(graph, clsid);
            } catch (COMException) {
                created = false;
            }
            if (created) {
                AddFilter(graph, baseFilter, GetFilterFriendlyName(clsid));
                SubtitlesLoaded = true;
            }
            return baseFilter;
        }

        /// <summary>
        /// Chains the configured extra video filters after videoDecoder and connects the last one
        /// to the renderer through first output and first input pins; the decoder itself is
        /// connected when none attached. Any failure is rethrown as a DsGraphException.
        /// </summary>
        private void ConnectVideoChain(IFilterGraph2 graph, ICaptureGraphBuilder2 captureGraphBuilder2, IBaseFilter videoDecoder,
            IBaseFilter renderer)
        {
            IBaseFilter filter = null;
            try {
                filter = AddExtraFilters(
                    graph,
                    captureGraphBuilder2,
                    MediaType.Video,
                    m_ExtraVideoFilters, 
                    videoDecoder);

                ConnectFilters(graph, filter, renderer);
            } catch (Exception e) {
                ThrowGraphException(ao.gn.ega(38284), e);
                throw;
            } finally {
                SafeDispose.ReleaseComObject(filter);
            }
        }

        /// <summary>
        /// Detaches the clock so the paused graph delivers its first sample at once, waits for that
        /// sample, reads the decoder output format and sizes the sample pool from the recorded
        /// sample length. The original clock is restored even on failure.
        /// </summary>
        private void ReadVideoInfo(IFilterGraph2 graph, IBaseFilter filter)
        {
            var mediaFilter = (IMediaFilter) graph;
            IReferenceClock tempSyncSource;
            ThrowIfFailed(mediaFilter.GetSyncSource(out tempSyncSource));
            ThrowIfFailed(mediaFilter.SetSyncSource(null));
            try {
                WaitForFirstSample(graph);
                ReadMediaType(filter, PinDirection.Output, 0, DshowSpecialVideoInfo.VideoInfo);
                FillSamplePool();
            } finally {
                mediaFilter.SetSyncSource(tempSyncSource);
            }
        }

        /// <summary>
        /// Pausing cues a sample into the callback filter, and SampleCb sets the flag for it. The
        /// wait has no timeout, and the graph is stopped afterwards in every case.
        /// </summary>
        private void WaitForFirstSample(IFilterGraph2 graph)
        {
            var mediaControl = (IMediaControl) graph;
            ThrowIfFailed(mediaControl.Pause());
            try {
                while (!m_FirstSampleReceived)
                    Thread.Sleep(15);
            } finally {
                ThrowIfFailed(mediaControl.Stop());
            }
        }

        /// <summary>
        /// Connects the source's video pin straight to a null renderer so the main graph keeps
        /// video timing without decoding, then pauses the graph and takes its clock.
        /// </summary>
        private IEnumerable<Filter> RenderNullVideo(IFilterGraph2 graph, IBaseFilter source)
        {
            IBaseFilter nullRenderer = null;
            try {
                try {
                    nullRenderer = (IBaseFilter) new NullRenderer();
                } catch (Exception e) {
                    ThrowGraphException(ao.gn.ega(38158), e);
                }
                AddFilter(graph, nullRenderer, ao.gn.ega(1778));

                ConnectPins(graph, source, ao.gn.ega(22456), nullRenderer, ao.gn.ega(38354));
                PauseAndGetClock(graph);

                return GetGraphFilters(graph);
            } finally {
                SafeDispose.ReleaseComObject(nullRenderer);
            }
        }

        /// <summary>
        /// Adds the audio decoder, chains the extra audio filters and creates the renderer;
        /// RenderStream then builds the path from the source through the intermediate filter to the
        /// renderer, using filters already in the graph where they fit. It also stores the volume
        /// interface and the source as audio selector, pauses the graph for its clock, and returns
        /// its filters with the first one renamed from the registry.
        /// </summary>
        private IEnumerable<Filter> RenderAudio(IFilterGraph2 graph, IBaseFilter source)
        {
            ICaptureGraphBuilder2 captureGraphBuilder2 = null;
            IBaseFilter value1 = null;
            IBaseFilter baseFilter = null;
            IBaseFilter filter = null;
            try {
                captureGraphBuilder2 = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
                ThrowIfFailed(captureGraphBuilder2.SetFiltergraph(graph));

                try {
                    value1 = CreateFilter(graph, LavAudioDecoderClsid);
                } catch (Exception e) {
                    ThrowGraphException(ao.gn.ega(38362), e);
                }
                AddFilter(graph, value1, GetFilterFriendlyName(LavAudioDecoderClsid));

                // With a null start, the first extra filter becomes the start without a connection
                // and later ones are rendered from it. With no extras the result is null, and
                // RenderStream connects source to renderer with no intermediate.
                filter = AddExtraFilters(
                    graph,
                    captureGraphBuilder2,
                    MediaType.Audio,
                    m_ExtraAudioFilters,
                    null);

                baseFilter = CreateAudioRenderer(graph);

                ThrowIfFailed(captureGraphBuilder2.RenderStream(null, MediaType.Audio, source, filter, baseFilter));

                // m_BasicAudio stays unset if the renderer chain exposes no IBasicAudio.
                FindBasicAudio(captureGraphBuilder2, baseFilter);

                m_AudioStreamSelect = (IAMStreamSelect) source;
                PauseAndGetClock(graph);

                return GetGraphFilters(graph, true);
            } finally {
                SafeDispose.ReleaseComObject(filter);
                SafeDispose.ReleaseComObject(captureGraphBuilder2);
                SafeDispose.ReleaseComObject(value1);
                SafeDispose.ReleaseComObject(baseFilter);
            }
        }

        /// <summary>
        /// A device path is opened as a moniker; if that fails, a null renderer is added and the
        /// class-ID path below still runs. Without a path, the renderer is created from its class
        /// ID and named from the registry or a formatted default.
        /// </summary>
        private IBaseFilter CreateAudioRenderer(IGraphBuilder graph)
        {
            if (!string.IsNullOrEmpty(m_AudioRenderer.DevicePath)) {
                try {
                    return CreateFilterFromMoniker(graph, m_AudioRenderer.DevicePath);
                } catch {
                    var nullRenderer = (IBaseFilter) new NullRenderer();
                    AddFilter(graph, nullRenderer, ao.gn.ega(1778));
                }
            }
            var renderer = CreateFilter(graph, m_AudioRenderer.ClsId);
            AddFilter(graph, renderer,
                GetClsidNameOrDefault(m_AudioRenderer.ClsId, string.Format(ao.gn.ega(38522), m_AudioRenderer.ClsId)));
            return renderer;
        }

        private void FindBasicAudio(ICaptureGraphBuilder2 captureGraphBuilder2, IBaseFilter bf)
        {
            object o;
            if (captureGraphBuilder2.FindInterface(null, null, bf, typeof (IBasicAudio).GUID, out o) != 0)
                return;
            if (o != null)
                m_BasicAudio = (IBasicAudio) o;
        }

        /// <summary>
        /// For each extra filter: create it, add it and render from the current start into it. On
        /// success the previous start reference is released and the new filter becomes the start. A
        /// filter that fails to connect is released but stays in the graph. Returns the last
        /// attached filter, or the original start if none attached; creation failures propagate.
        /// </summary>
        private static IBaseFilter AddExtraFilters(IGraphBuilder graph, ICaptureGraphBuilder2 builder, Guid mediaType,
            IEnumerable<Filter> extraFilters, IBaseFilter start)
        {
            if (extraFilters == null)
                return start;

            foreach (var extraFilter in extraFilters) {
                var attached = false;
                var nextFilter = CreateFilter(graph, extraFilter.ClsId);
                try {
                    var filterName = GetFilterFriendlyNameOrDefault(extraFilter.ClsId, string.Format(ao.gn.ega(38522), extraFilter.ClsId));
                    AddFilter(graph, nextFilter, filterName);

                    try {
                        // A null start attaches the filter without connecting it.
                        if (start != null)
                            ThrowIfFailed(builder.RenderStream(null, mediaType, start, null, nextFilter));
                        attached = true;
                    } catch (COMException) {
                        SafeDispose.ReleaseComObject(nextFilter);
                    }
                } finally {
                    if (attached) {
                        SafeDispose.ReleaseComObject(ref start);
                        start = nextFilter;
                    }
                }
            }
            return start;
        }

        /// <summary>
        /// Falls back when the registry value is missing, empty or whitespace.
        /// </summary>
        private static string GetFilterFriendlyNameOrDefault(Guid clsid, string defaultName)
        {
            var str = GetFilterFriendlyName(clsid);
            if (string.IsNullOrWhiteSpace(str))
                str = defaultName;
            return str;
        }

        /// <summary>
        /// Reads a named value under a class-ID key in the classes root; returns an empty string
        /// when the key is absent.
        /// </summary>
        private static string GetFilterFriendlyName(Guid clsid)
        {
            using (var registryKey = Registry.ClassesRoot.OpenSubKey(string.Format(ao.gn.ega(38540), clsid))) {
                if (registryKey != null)
                    return (string) registryKey.GetValue(ao.gn.ega(37504));
            }
            return string.Empty;
        }

        private static string GetClsidNameOrDefault(Guid newClsid, string name)
        {
            var persistentName = GetClsidName(newClsid);
            if (!string.IsNullOrWhiteSpace(persistentName))
                return persistentName;
            return name;
        }

        /// <summary>
        /// Takes the text after the last backslash, so a\b\c gives c; an empty or whitespace tail
        /// gives the fallback name.
        /// </summary>
        private static string GetDisplayNameTail(string displayName)
        {
            var str = displayName.Split('\\').LastOrDefault();
            if (!string.IsNullOrWhiteSpace(str))
                return str;
            return ao.gn.ega(38672);
        }

        /// <summary>
        /// Default value of the class key, or an empty string when the key is absent.
        /// </summary>
        private static string GetClsidName(Guid clsid)
        {
            using (var registryKey = Registry.ClassesRoot.OpenSubKey(string.Format(ao.gn.ega(38720), clsid))) {
                if (registryKey != null)
                    return (string) registryKey.GetValue(null);
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks up a per-user key built from the name, with an extra path part in 64-bit
        /// processes. Without that key, a GUID-shaped name becomes its registered class name and
        /// any other name is returned unchanged.
        /// </summary>
        private static string GetRegisteredFilterName(string filterNameOrGuid)
        {
            using (var registryKey =
                Registry.CurrentUser.OpenSubKey(string.Format(ao.gn.ega(38752), filterNameOrGuid,
                    Environment.Is64BitProcess ? ao.gn.ega(38928) : string.Empty))) {
                if (registryKey != null)
                    return (string) registryKey.GetValue(ao.gn.ega(37504));
            }
            Guid guid;
            if (!Guid.TryParse(filterNameOrGuid, out guid))
                return filterNameOrGuid;
            return GetClsidName(guid);
        }

        /// <summary>
        /// Pauses the graph and keeps its sync source as the shared clock, replacing any clock
        /// stored earlier; a graph with no clock throws.
        /// </summary>
        private void PauseAndGetClock(IFilterGraph2 graph)
        {
            ((IMediaControl) graph).Pause();
            IReferenceClock pClock;
            ThrowIfFailed(((IMediaFilter) graph).GetSyncSource(out pClock));
            if (pClock == null)
                ThrowGraphException(ao.gn.ega(38946));
            m_ReferenceClock = pClock;
        }

        /// <summary>
        /// Connects two named pins with no media type, so the pins negotiate one; both pins are
        /// released whether or not the connection succeeds.
        /// </summary>
        private static void ConnectPins(IGraphBuilder graph, IBaseFilter up, string upPinName, IBaseFilter down,
            string downPinName)
        {
            IPin upPin = null;
            IPin downPin = null;
            try {
                upPin = GetPinByName(up, upPinName);
                downPin = GetPinByName(down, downPinName);
                var num = graph.ConnectDirect(upPin, downPin, null);
                ThrowIfFailed(num);
            } finally {
                SafeDispose.ReleaseComObject(downPin);
                SafeDispose.ReleaseComObject(upPin);
            }
        }

        /// <summary>
        /// Uses the first output pin of up and the first input pin of down.
        /// </summary>
        private static void ConnectFilters(IGraphBuilder graph, IBaseFilter up, IBaseFilter down)
        {
            ConnectFilters(graph, up, 0, down, 0);
        }

        private static void ConnectFilters(IGraphBuilder graph, IBaseFilter up, int upPinNum, IBaseFilter down, int downPinNum)
        {
            IPin upPin = null;
            IPin downPin = null;
            try {
                upPin = GetPinByDirection(up, PinDirection.Output, upPinNum);
                downPin = GetPinByDirection(down, PinDirection.Input, downPinNum);
                ThrowIfFailed(graph.ConnectDirect(upPin, downPin, null));
            } finally {
                SafeDispose.ReleaseComObject(downPin);
                SafeDispose.ReleaseComObject(upPin);
            }
        }

        /// <summary>
        /// Throws a DsGraphException that includes the missing pin's name.
        /// </summary>
        private static IPin GetPinByName(IBaseFilter f, string pinName)
        {
            var pin = DsFindPin.ByName(f, pinName);
            if (pin == null)
                throw new DsGraphException(ao.gn.ega(39008) + pinName);
            return pin;
        }

        private static IPin GetPinByDirection(IBaseFilter f, PinDirection dir, int pinNum = 0)
        {
            var pin = DsFindPin.ByDirection(f, dir, pinNum);
            if (pin == null)
                throw new DsGraphException(ao.gn.ega(39084) + pinNum);
            return pin;
        }

        /// <summary>
        /// Type.GetTypeFromCLSID returns a type even for an unregistered class, so a missing class
        /// surfaces as a COMException from CreateInstance, which CreateSubtitleFilter catches.
        /// </summary>
        private static IBaseFilter CreateFilter(IGraphBuilder graph, Guid clsid)
        {
            if (graph == null)
                throw new ArgumentNullException(ao.gn.ega(39172));
            var typeFromClsid = Type.GetTypeFromCLSID(clsid);
            return (IBaseFilter) Activator.CreateInstance(typeFromClsid);
        }

        /// <summary>
        /// Parses the display name into a moniker and has the graph add the filter bound from it,
        /// named after the tail of the display name; the bind context and moniker are released
        /// afterwards.
        /// </summary>
        private static IBaseFilter CreateFilterFromMoniker(IGraphBuilder graph, string moniker)
        {
            if (graph == null)
                throw new ArgumentNullException(ao.gn.ega(39172));
            IBindCtx bindCtx = null;
            IMoniker ppmk = null;
            try {
                ThrowIfFailed(WinApi.CreateBindCtx(0U, out bindCtx));
                var pchEaten = 0;
                ThrowIfFailed(WinApi.MkParseDisplayName(bindCtx, moniker, ref pchEaten, out ppmk));
                IBaseFilter ppFilter;
                ThrowIfFailed(((IFilterGraph2) graph)
                    .AddSourceFilterForMoniker(ppmk, bindCtx, GetDisplayNameTail(moniker), out ppFilter));
                return ppFilter;
            } finally {
                SafeDispose.ReleaseComObject(bindCtx);
                SafeDispose.ReleaseComObject(ppmk);
            }
        }

        private static void AddFilter(IGraphBuilder graph, IBaseFilter filter, string name)
        {
            var num = graph.AddFilter(filter, name);
            ThrowIfFailed(num);
        }

        /// <summary>
        /// Reads a pin's connected media type and, according to the flags, stores it as
        /// VideoMediaType and/or turns its format block into VideoInfo. A failure reading the pin,
        /// a missing format block or an unknown format type throws DsGraphException.
        /// </summary>
        private void ReadMediaType(IBaseFilter filter, PinDirection direction, int pinNum, DshowSpecialVideoInfo specialVideoInfo)
        {
            var amMediaType = new AMMediaType();
            var pin = (IPin) null;
            try {
                int hr;
                try {
                    pin = GetPinByDirection(filter, direction, pinNum);
                    hr = pin.ConnectionMediaType(amMediaType);
                    ThrowIfFailed(hr);
                } catch (Exception e) {
                    ThrowGraphException(ao.gn.ega(39200), e);
                }
                if (amMediaType.formatPtr == IntPtr.Zero) {
                    ThrowGraphException(ao.gn.ega(39256));
                }

                var flag = specialVideoInfo.HasFlag(DshowSpecialVideoInfo.VideoType);
                var flag2 = specialVideoInfo.HasFlag(DshowSpecialVideoInfo.VideoInfo);

                if (flag) {
                    VideoMediaType = amMediaType;
                }
                if (flag2) {
                    // Formats built on VIDEOINFOHEADER2 carry their own picture aspect; plain
                    // VIDEOINFOHEADER formats get an aspect derived from the pixel size.
                    if (amMediaType.formatType == FormatType.Mpeg2Video ||
                        (amMediaType.formatType == FormatType.VideoInfo2)) {
                        var structure =
                            (VideoInfoHeader2)
                                Marshal.PtrToStructure(amMediaType.formatPtr, typeof (VideoInfoHeader2));
                        VideoInfo = ToVideoInfo(structure);
                    } else if (amMediaType.formatType == FormatType.MpegVideo ||
                               (amMediaType.formatType == FormatType.VideoInfo)) {
                        var structure =
                            (VideoInfoHeader) Marshal.PtrToStructure(amMediaType.formatPtr, typeof (VideoInfoHeader));
                        VideoInfo = ToVideoInfo(structure);
                        SetAspectRatio(structure);
                    } else {
                        ThrowGraphException(ao.gn.ega(39300));
                    }
                }
            } finally {
                // The media type and pin are freed on every path.
                DirectShowUtils.FreeAMMediaType(amMediaType);
                SafeDispose.ReleaseComObject(pin);
            }
        }

        /// <summary>
        /// AvgTimePerFrame goes from 100 ns to microseconds: 400,000 becomes 40,000.0, which is 25
        /// frames per second. The aspect fields are filled later by SetAspectRatio.
        /// </summary>
        private static VideoInfo ToVideoInfo(VideoInfoHeader header)
        {
            var videoInfo1 = new VideoInfo {
                AvgTimePerFrame = header.AvgTimePerFrame/10.0,
                BitErrorRate = header.BitErrorRate,
                BitRate = header.BitRate,
                BmiHeader = header.BmiHeader,
                SrcRect = header.SrcRect,
                TargetRect = header.TargetRect,
                DxvaExtendedFormat = new Dxva.ExtendedFormat(0),
                CopyProtectFlags = AMCopyProtect.None,
                InterlaceFlags = AMInterlace.None
            };
            return videoInfo1;
        }

        /// <summary>
        /// Same time conversion; the control flags feed the extended format value, and the
        /// copy-protect and interlace flags are kept.
        /// </summary>
        private static VideoInfo ToVideoInfo(VideoInfoHeader2 header2)
        {
            var videoInfo = new VideoInfo();
            videoInfo.AvgTimePerFrame = header2.AvgTimePerFrame/10.0;
            videoInfo.BitErrorRate = header2.BitErrorRate;
            videoInfo.BitRate = header2.BitRate;
            videoInfo.BmiHeader = header2.BmiHeader;
            videoInfo.SrcRect = header2.SrcRect;
            videoInfo.TargetRect = header2.TargetRect;
            videoInfo.PictAspectRatioX = header2.PictAspectRatioX;
            videoInfo.PictAspectRatioY = header2.PictAspectRatioY;
            videoInfo.DxvaExtendedFormat = new Dxva.ExtendedFormat((uint) header2.ControlFlags);
            videoInfo.CopyProtectFlags = header2.CopyProtectFlags;
            videoInfo.InterlaceFlags = header2.InterlaceFlags;
            return videoInfo;
        }

        /// <summary>
        /// Reduces the pixel size by its greatest common divisor: 1920x1080 has a divisor of 120
        /// and gives 16:9.
        /// </summary>
        private void SetAspectRatio(VideoInfoHeader header)
        {
            var height = header.BmiHeader.Height;
            var width = header.BmiHeader.Width;
            var num = Gcd(width, height);
            VideoInfo.PictAspectRatioX = width/num;
            VideoInfo.PictAspectRatioY = height/num;
        }

        /// <summary>
        /// Euclid's algorithm by remainder: (1920, 1080), (1080, 840), (840, 240), (240, 120),
        /// (120, 0) gives 120.
        /// </summary>
        private static int Gcd(int n, int d)
        {
            while (d != 0) {
                var num = n;
                n = d;
                d = num%d;
            }
            return n;
        }

        /// <summary>
        /// The anonymous object bundles the arguments for the lambda run on the COM thread; the
        /// list is filled there and returned afterwards. A null selector gives an empty list
        /// without a thread hop.
        /// </summary>
        private IList<PinfoEx> GetTracks(Guid type, IAMStreamSelect streamSelect, MediaTrackType trackType)
        {
            var parameters = new {
                Result = new List<PinfoEx>(),
                Type = type,
                TrackType = trackType,
                StreamSelect = streamSelect
            };
            if (parameters.StreamSelect == null)
                return parameters.Result;
            m_ComThread.Invoke(() => EnumerateTracks(parameters.Type, parameters.StreamSelect, parameters.TrackType, parameters.Result));
            return parameters.Result;
        }

        /// <summary>
        /// Walks every stream index and adds entries that have no media type or the requested major
        /// type, with their flags and name; each media type is freed after inspection. Example:
        /// streams video, audio and subtitle, queried for subtitle, give one entry at index 2.
        /// </summary>
        private static void EnumerateTracks(Guid type, IAMStreamSelect streamSelect, MediaTrackType trackType,
            ICollection<PinfoEx> result)
        {
            int num;
            ThrowIfFailed(streamSelect.Count(out num));
            for (var index = 0; index < num; ++index) {
                AMMediaType amMediaType;
                AMStreamSelectInfoFlags dwFlags;
                int lcid;
                int group;
                string ppszName;
                object ppObject;
                object ppUnk;
                ThrowIfFailed(streamSelect.Info(index, out amMediaType, out dwFlags, out lcid, out group, out ppszName,
                    out ppObject, out ppUnk));
                try {
                    if ((amMediaType == null) || (amMediaType.majorType == type))
                        result.Add(new PinfoEx(streamSelect, index, dwFlags, trackType, ppszName));
                } finally {
                    DirectShowUtils.FreeAMMediaType(amMediaType);
                }
            }
        }

        /// <summary>
        /// Without ISpecifyPropertyPages, a configuration dialog is shown if the filter supports
        /// one, and otherwise nothing happens. With it, the filter's pages and those of its first
        /// input and output pins are merged and shown in one modal frame owned by handle; the page
        /// array, pins and graph reference are freed afterwards.
        /// </summary>
        private static void ShowPropertyPage(IntPtr handle, IBaseFilter filter, string filterName)
        {
            var specifyPropertyPages = filter as ISpecifyPropertyPages;
            if (specifyPropertyPages == null) {
                var dlgs = filter as IAMVfwCompressDialogs;
                if (dlgs != null)
                    ThrowIfFailed(dlgs.ShowDialog(VfwCompressDialogs.Config, IntPtr.Zero));
            } else {
                FilterInfo filterInfo;
                ThrowIfFailed(filter.QueryFilterInfo(out filterInfo));
                try {
                    DsCAUUID pages;
                    var hr = specifyPropertyPages.GetPages(out pages);
                    ThrowIfFailed(hr);
                    try {
                        IPin input = null;
                        IPin output = null;
                        try {
                            input = AddPinPropertyPages(filter, PinDirection.Input, ref pages);
                            output = AddPinPropertyPages(filter, PinDirection.Output, ref pages);

                            hr = WinApi.OleCreatePropertyFrame(
                                handle,
                                0,
                                0,
                                filterName,
                                1,
                                new object[] {filter},
                                pages.cElems,
                                pages.pElems,
                                0,
                                0,
                                IntPtr.Zero);

                            ThrowIfFailed(hr);
                        } finally {
                            SafeDispose.ReleaseComObject(input);
                            SafeDispose.ReleaseComObject(output);
                        }
                    } finally {
                        Marshal.FreeCoTaskMem(pages.pElems);
                    }
                } finally {
                    SafeDispose.ReleaseComObject(filterInfo.pGraph);
                }
            }
        }

        /// <summary>
        /// Returns the pin even when it has no pages, so the caller can release it after the frame
        /// closes; returns null when there is no pin.
        /// </summary>
        private static IPin AddPinPropertyPages(IBaseFilter source, PinDirection direction, ref DsCAUUID pages)
        {
            var inputPin = DsFindPin.ByDirection(source, direction, 0);
            var specifyPropertyPages = inputPin as ISpecifyPropertyPages;
            if (specifyPropertyPages != null)
                pages = MergePropertyPages(specifyPropertyPages, pages);
            return inputPin;
        }

        /// <summary>
        /// Concatenates two CoTaskMem GUID arrays byte by byte into a new block and frees both
        /// originals. Example: 3 plus 2 pages allocate 5 × 16 = 80 bytes, copying 48 bytes and then
        /// 32 at offset 48. Returns pages unchanged when the pin has none.
        /// </summary>
        private static DsCAUUID MergePropertyPages(ISpecifyPropertyPages base1, DsCAUUID pages)
        {
            DsCAUUID pages2;
            ThrowIfFailed(base1.GetPages(out pages2));
            if (pages2.cElems > 0) {
                var size = Marshal.SizeOf(typeof (Guid));
                var num1 = Marshal.AllocCoTaskMem((pages.cElems + pages2.cElems)*size);
                for (var index = 0; index < pages.cElems*size; ++index)
                    Marshal.WriteByte(num1, index, Marshal.ReadByte(pages.pElems, index));
                var num2 = 0;
                while (num2 < pages2.cElems*size) {
                    Marshal.WriteByte(num1, num2 + pages.cElems*size, Marshal.ReadByte(pages2.pElems, num2));
                    ++num2;
                }
                Marshal.FreeCoTaskMem(pages.pElems);
                Marshal.FreeCoTaskMem(pages2.pElems);
                pages.pElems = num1;
                pages.cElems = pages.cElems + pages2.cElems;
            }
            return pages;
        }

        private static void ThrowGraphException(string message)
        {
            throw new DsGraphException(message);
        }

        private static void ThrowGraphException(string message, Exception innerException)
        {
            throw new DsGraphException(message, innerException);
        }

        /// <summary>
        /// ThrowExceptionForHR throws only for failure codes, so S_FALSE and other positive success
        /// codes pass.
        /// </summary>
        private static void ThrowIfFailed(int hr)
        {
            Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Every integer field request succeeds with 0.
        /// </summary>
        int ICallbackFilterCB.GetInt(string field, out int value)
        {
            value = 0;
            return 0;
        }

        /// <summary>
        /// Widens to long before multiplying so large heights cannot overflow: 1080 × 16 / 9 =
        /// 1920.
        /// </summary>
        private static int GetAspectWidth(int height, VideoInfo videoInfo)
        {
            return (int) ((long) height*videoInfo.PictAspectRatioX/videoInfo.PictAspectRatioY);
        }

        /// <summary>
        /// Starts from the decoded frame size. One field name gets its width recomputed from the
        /// picture aspect when both parts are positive, another gets the raw size, and any other
        /// name gets a failing HRESULT.
        /// </summary>
        int ICallbackFilterCB.GetSize(string field, out WinApi.SIZE value)
        {
            var videoInfo = VideoInfo;
            var bmiHeader = videoInfo.BmiHeader;
            value.cx = bmiHeader.Width;
            value.cy = bmiHeader.Height;
            if (field == ao.gn.ega(39352)) {
                if (videoInfo.PictAspectRatioX > 0 && videoInfo.PictAspectRatioY > 0)
                    value.cx = GetAspectWidth(value.cy, videoInfo);
                return 0;
            }
            if (field == ao.gn.ega(39394))
                return 0;
            return -2147467259;
        }

        /// <summary>
        /// Every rectangle request gets the largest screen's size.
        /// </summary>
        int ICallbackFilterCB.GetRect(string field, out WinApi.RECT value)
        {
            value = new WinApi.RECT(0, 0, m_MaxScreenSize.Width, m_MaxScreenSize.Height);
            return 0;
        }

        /// <summary>
        /// Returns the frame duration in 100 ns: 40,000 µs × 10 = 400,000; other fields fail.
        /// </summary>
        int ICallbackFilterCB.GetUlonglong(string field, out ulong value)
        {
            value = 0UL;
            if (field == ao.gn.ega(39432)) {
                var avgTimePerFrame = VideoInfo.AvgTimePerFrame;
                value = (ulong) (avgTimePerFrame*10);
                return 0;
            }
            return -2147467259;
        }

        /// <summary>
        /// Every double field request succeeds with 0.
        /// </summary>
        public int GetDouble(string field, out double value)
        {
            value = 0.0;
            return 0;
        }

        /// <summary>
        /// Answers fixed string queries: a constant, the application version, or a colorimetry name
        /// for the current setting. Original and unknown field names return a failing HRESULT with
        /// a zero length, and an enum value outside the listed cases throws. chars is the length of
        /// the returned string.
        /// </summary>
        int ICallbackFilterCB.GetString(string field, out string value, out int chars)
        {
            value = string.Empty;
            if (field == ao.gn.ega(39454)) {
                value = ao.gn.ega(39466);
            } else if (field == ao.gn.ega(39478)) {
                value = Application.ProductVersion;
            } else if (field == ao.gn.ega(39496)) {
                switch (m_YuvColorimetric) {
                    case YuvColorimetric.Auto:
                        value = ao.gn.ega(39518);
                        break;
                    case YuvColorimetric.Bt601:
                        value = ao.gn.ega(39534);
                        break;
                    case YuvColorimetric.Bt709:
                        value = ao.gn.ega(39550);
                        break;
                    case YuvColorimetric.Smpte240M:
                        value = ao.gn.ega(39568);
                        break;
                    case YuvColorimetric.Bt2020:
                        value = ao.gn.ega(39584);
                        break;
                    case YuvColorimetric.FccTitle47:
                        value = ao.gn.ega(39600);
                        break;
                    case YuvColorimetric.Original:
                        chars = 0;
                        return -2147467259;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            } else {
                chars = 0;
                return -2147467259;
            }
            chars = value.Length;
            return 0;
        }

        /// <summary>
        /// Reads count consecutive native SubtitleFrame structs by stepping the pointer by the
        /// struct size, keeps those with a non-empty size and stores them for the next SampleCb.
        /// Each call replaces the previous list, even if SampleCb has not taken it.
        /// </summary>
        public int DeliverFrame(long sampleTimeRefTime, IntPtr subtitleFrames, int count)
        {
            var type = typeof (SubtitleFrame);
            var num = Marshal.SizeOf(type);
            m_SubtitleFrames = new List<SubFrame>();
            var subtitleFrameArray = new SubtitleFrame[count];
            for (var index = 0; index < count; ++index) {
                subtitleFrameArray[index] =
                    (SubtitleFrame) Marshal.PtrToStructure(subtitleFrames, type);
                subtitleFrames += num;
                if ((Size) subtitleFrameArray[index].Size != Size.Empty)
                    m_SubtitleFrames.Add(new SubFrame(subtitleFrameArray[index]));
            }
            return 0;
        }

        /// <summary>
        /// Runs on the streaming thread for each decoded frame. The first frame only records its
        /// length for WaitForFirstSample and the pool. Later frames with a different length,
        /// preroll frames and frames denied queue space are dropped. The rest are counted, copied
        /// into a pooled sample with the pending subtitles and handed to the frame handler. The COM
        /// sample is released on every path, and S_OK is always returned.
        /// </summary>
        int ICallbackFilterCB.SampleCb(long sampleTimeRefTime, IMediaSample sample)
        {
            try {
                WinApi.SetThreadPriority(WinApi.GetCurrentThread(), WinApi.ThreadPriority.THREAD_PRIORITY_LOWEST);

                // Take-and-clear so a set of subtitles is attached to at most one frame, even if
                // that frame is then dropped.
                var subtitleFrames = m_SubtitleFrames;
                m_SubtitleFrames = null;

                var sampleLength = sample.GetActualDataLength();

                if (!m_FirstSampleReceived) {
                    m_FirstSampleReceived = true;
                    m_SampleSize = sampleLength;
                    return 0;
                }

                if (!m_Playing)
                    Thread.Sleep(0);

                if (sampleLength != m_SampleSize)
                    return 0;

                // IsPreroll returns S_OK (0) for preroll samples, so those are skipped.
                if (sample.IsPreroll() == 0)
                    return 0;

                // Blocks while the queue is full; false means abort, and the frame is dropped.
                if (!WaitForQueueSpace())
                    return 0;
                var sampleTimeMicroSec = sampleTimeRefTime/10;
                Atomic.Write64(ref m_LastSamplePosition, sampleTimeMicroSec);

                IntPtr renderPointer;
                var hr = sample.GetPointer(out renderPointer);
                if (hr != 0)
                    return 0;

                // Counted before the handler runs, so the release callback always has a matching
                // increment to undo.
                Interlocked.Increment(ref m_QueuedFrames);
                var renderSample = GetFreeSample(sampleLength);
                renderSample.Init(renderPointer, sampleTimeMicroSec, subtitleFrames);
                m_RenderFrameHandler(renderSample);
            } finally {
                SafeDispose.ReleaseComObject(sample);
            }
            return 0;
        }

        /// <summary>
        /// Takes the unreferenced samples out of the pool and adds new ones sized to the first
        /// sample until their number reaches the queue length; the finally block pushes them all
        /// back even if an allocation fails.
        /// </summary>
        private void FillSamplePool()
        {
            var keep = new List<MediaSample>();
            try {
                MediaSample sample;
                while (m_SamplePool.TryPop(out sample)) {
                    if (sample.IsReferenced)
                        m_SamplePool.Push(sample);
                    else
                        keep.Add(sample);
                }
                while (keep.Count < m_QueueLength)
                    keep.Add(new MediaSample(OnSampleReleased, m_SampleSize));
            } finally {
                foreach (var sample in keep)
                    m_SamplePool.Push(sample);
            }
        }

        /// <summary>
        /// Pops until an unreferenced sample turns up and pushes the referenced ones back. When
        /// none is free a new sample of the current length is allocated, so the pool can grow past
        /// the queue length.
        /// </summary>
        private MediaSample GetFreeSample(int sampleLength)
        {
            var keep = new List<MediaSample>();
            try {
                MediaSample sample;
                while (m_SamplePool.TryPop(out sample)) {
                    if (!sample.IsReferenced)
                        return sample;
                    keep.Add(sample);
                }
            } finally {
                foreach (var sample in keep)
                    m_SamplePool.Push(sample);
            }
            return new MediaSample(OnSampleReleased, sampleLength);
        }

        /// <summary>
        /// Release callback from MediaSample: records the frame time as the last shown position,
        /// returns the sample to the pool and frees a queue slot.
        /// </summary>
        private void OnSampleReleased(MediaSample sample)
        {
            Atomic.Write64(ref m_LastRenderedPosition, sample.SampleTimeMicroSec);
            m_SamplePool.Push(sample);
            OnFrameDequeued();
        }

        /// <summary>
        /// Asks for the clock graph to start once 8 frames are buffered, then, while the queue is
        /// full, keeps asking and waits for a release or an abort. Returns false only on abort.
        /// </summary>
        private bool WaitForQueueSpace()
        {
            if (!FrameQueuingEnabled)
                return true;

            StartPlaybackIfBuffered();

            while (IsQueueFull()) {
                RequestPlayback(50000);
                var waitHandles = new WaitHandle[] {m_FrameDequeuedEvent, m_AbortEvent};
                if (WaitHandle.WaitAny(waitHandles) != 0) {
                    Thread.Sleep(0);
                    return false;
                }
            }

            return true;
        }

        private void StartPlaybackIfBuffered()
        {
            if (m_QueuedFrames < 8)
                return;

            RequestPlayback(50000);
        }

        /// <summary>
        /// Posts DelayedRun to the COM thread only while playing and while a play request is
        /// pending; delay is passed on to HighResTimer.Sleep.
        /// </summary>
        private void RequestPlayback(long delay)
        {
            if (!m_Playing)
                return;
            Thread.MemoryBarrier();
            if (m_PlayRequested == 0)
                return;

            m_ComThread.BeginInvoke(() => DelayedRun(delay));
        }

        /// <summary>
        /// Polls GetState with a 100 ms timeout; any result other than S_OK, including
        /// intermediate-state success codes, returns false.
        /// </summary>
        private static bool WaitForState(IMediaControl mediaControl, FilterState filterState)
        {
            while (true) {
                FilterState state;
                var stateResult = mediaControl.GetState(100, out state);
                if (stateResult != 0)
                    return false;
                if (state == filterState)
                    break;
                Thread.MemoryBarrier();
                Thread.Yield();
            }
            return true;
        }

        /// <summary>
        /// Clears the request so later checks do not post again, then sleeps unless aborted. Under
        /// the lock it runs the main graph and waits for Running, calling Run again when the state
        /// check fails. If the graph has ended, Run is skipped but the start is still recorded. A
        /// pause during the sleep makes it exit without running.
        /// </summary>
        private void DelayedRun(long delay)
        {
            m_PlayRequested = 0;
            Thread.MemoryBarrier();
            if (!HighResTimer.Sleep(delay, m_AbortEvent))
                return;
            while (true) {
                var lockTaken = false;
                object o = m_Lock;
                try {
                    Monitor.Enter(o = m_Lock, ref lockTaken);
                    if (!m_Playing)
                        break;
                    if (!m_GraphEnded) {
                        ThrowIfFailed(MediaControl.Run());
                        if (!WaitForState(MediaControl, FilterState.Running))
                            continue;
                    }
                    OnPlaybackStarted();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(o);
                }
                break;
            }
        }

        private void OnPlaybackStarted()
        {
            // Start time in microseconds for ReferenceTime; the completion handle, if one was
            // given, is signalled after it is stored.
            Atomic.Write64(ref m_PlayStartTime, GetClockTime()/10);
            var handle = m_PlayCompletionHandle;
            if (handle != null)
                handle.Set();
        }

        /// <summary>
        /// Example: with a queue length of 30, 30 queued frames count as full.
        /// </summary>
        private bool IsQueueFull()
        {
            return m_QueuedFrames >= m_QueueLength;
        }

        private void OnFrameDequeued()
        {
            if (!FrameQueuingEnabled)
                return;
            // Trace.Assert fires if releases outnumber queued frames.
            var num = Interlocked.Decrement(ref m_QueuedFrames);
            System.Diagnostics.Trace.Assert(num >= 0);
            m_FrameDequeuedEvent.Set();
        }

        /// <summary>
        /// The int parameter matches the indexed Where overload. Bits 1 and 2 of the flags are the
        /// DirectShow enabled and exclusive selection flags.
        /// </summary>
        private static bool IsTrackActive(MediaTrack track, int index)
        {
            return (((int) ((PinfoEx) track).Flags & 3) != 0);
        }

        /// <summary>
        /// The zero-delay request used after the render graph ends.
        /// </summary>
        private void RequestImmediatePlayback()
        {
            RequestPlayback(0L);
        }
    }
}
