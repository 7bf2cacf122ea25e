/*
 * Plays a video file through a DirectShowVideo graph and the D3D9 renderer, using three
 * cooperating threads. DirectShowVideo calls OnFrame for each decoded sample. OnFrame drops stale
 * samples and puts each remaining one in both mDecodedSamples and mPreProcessedSamples. The
 * post-processing worker (EnhanceAudio), woken by mSampleReadyEvent, renders each sample and moves
 * it to mRenderedSamples. The presenter worker (RenderingAudioAndClock), woken by mPresentEvent,
 * times each rendered sample against the graph's reference clock, presents it, then frees the
 * oldest entry of mDecodedSamples. Public controls pause this flow by clearing mPlayEventSet and
 * setting mRenderEvent, then take mAudioLock, mLock and mRenderLock in that order, with
 * mDeviceLock innermost around renderer drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using static Ixvanor.Dxva;
using DirectShowLib;
using Ixvanor.Collection.LockFree;
using Ixvanor.D3D9VideoRenderer;
using Ixvanor.D3D9VideoRenderer.FrameComposer;
using Ixvanor.DirectShow;
using Ixvanor.Logging;
using Ixvanor.Threading;
using Ixvanor.Utilities;
using Ixvanor.Utilities.Timer.HighResolution;
using Ixvanor.VideoFrameServices;

namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// Plays a video file with <see cref="D3D9VideoRenderer.VideoRenderer"/>.
    /// </summary>
    public class VideoPlayer : IDisposable
    {
        /// <summary>
        /// Options read once by Load; a LoadParams built with the default constructor asks for
        /// automatic colorimetry and no subtitles loader.
        /// </summary>
        public class LoadParams
        {
            public LoadParams()
            {
                this.YuvColorimetric = YuvColorimetric.Auto;
                SubtitlesLoader      = DirectShowVideo.SubtitlesLoader.None;
            }
            /// <summary>
            /// When either aspect ratio field is zero, SetRenderVideoInfo ignores both and takes
            /// the picture aspect ratio from the stream's video info.
            /// </summary>
            public int AspectRatioX;
            public int AspectRatioY;
            /// <summary>
            /// Auto means the colorimetry derived from the stream by GetColorimetric is applied;
            /// for RGB input formats this value is ignored altogether.
            /// </summary>
            public YuvColorimetric YuvColorimetric;
            /// <summary>
            /// Used only when the stream's extended format reports no chroma subsampling (value 0):
            /// the 4:2:0 offset applies to NV12, YV12, P010 and P016, the 4:2:2 offset to YUY2,
            /// UYVY, P210 and P216.
            /// </summary>
            public PointF ChromaOffset420;
            public PointF ChromaOffset422;
            public DirectShowVideo.SubtitlesLoader SubtitlesLoader;
            /// <summary>
            /// The audio renderer and the extra filters are handed unchanged to
            /// DirectShowVideo.CreateParams.
            /// </summary>
            public Filter AudioRenderer;
            public Filter[] ExtraAudioFilters;
            public Filter[] ExtraVideoFilters;
        }

        /// <summary>
        /// Raised from OnPlaybackCompleted with Complete or ErrorAbort from the graph, or UserAbort
        /// when Stop ends playback.
        /// </summary>
        public delegate void PlaybackCompletedEventHandler(object sender, DirectShowVideoEventArgs e);
        public delegate void RendererErrorEventHandler(object sender, RendererErrorEventArgs e);

        #region Events

        public event PlaybackCompletedEventHandler PlaybackCompleted;
        /// <summary>
        /// Raised on the UI thread, through Control.DoAsync, when the frame composer reports its
        /// device lost or reset.
        /// </summary>
        public event RendererErrorEventHandler RendererError;

        #endregion Events

        #region GUIDs

        /// <summary>
        /// These subtype GUIDs are accepted next to the DirectShowLib MediaSubType values in Load's
        /// format check, and GetFrameBufferInputFormat maps each of them to a
        /// FrameBufferInputFormat.
        /// </summary>
        static private readonly Guid MEDIASUBTYPE_P010 = new Guid("30313050-0000-0010-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_P016 = new Guid("30313050-0000-0016-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_P210 = new Guid("30313250-0000-0010-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_P216 = new Guid("30313250-0000-0016-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_P410 = new Guid("30313450-0000-0010-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_V210 = new Guid("30313276-0000-0010-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_V410 = new Guid("30313476-0000-0010-8000-00AA00389B71");
        static private readonly Guid MEDIASUBTYPE_ARGB32 = new Guid("30313659-0000-0010-8000-00AA00389B71");

        #endregion GUIDs

        public delegate void FrameEventHandler(long sampleTime);
        /// <summary>
        /// DrawPresent is posted for every sample OnFrame receives, before any drop decision;
        /// OutputFrame follows each successful Render and UpdatePosition follows each presented
        /// frame.
        /// </summary>
        private readonly FrameEventHandler DrawPresent;
        private readonly FrameEventHandler UpdatePosition;
        private readonly FrameEventHandler OutputFrame;

        #region Fields

        private DirectShowVideo mVideo;
        /// <summary>
        /// Assigned only by SetRenderVideoInfo at the end of a video Load; it gates CanPlayVideo,
        /// Clear and RefreshRenderer, and while it is false ControlPaint only fills the control
        /// black.
        /// </summary>
        private bool mRenderInitialized;
        /// <summary>
        /// Restarted on each Resize of the control, so RefreshRenderer runs once, on the first tick
        /// after resizing pauses for one timer interval.
        /// </summary>
        private readonly System.Windows.Forms.Timer mResizeTimer;
        /// <summary>
        /// mUiForm is the form passed to the constructor and mUiForm2 the nearest Form ancestor of
        /// the control; AttachForm hooks ResizeEnd on both and DetachForm unhooks them.
        /// </summary>
        private Form mUiForm;
        private Form mUiForm2;
        private FrameBufferInputFormat mRenderFrameFormat;
        /// <summary>
        /// mColorimetric holds the colorimetry derived from the stream, or FullRangePc2020 for RGB
        /// input; mYuvColorimetric holds the caller's choice, which may be Auto.
        /// </summary>
        private YuvColorimetric mColorimetric;
        private YuvColorimetric mYuvColorimetric;
        private bool mDisposed;
        /// <summary>
        /// Graph reference time written by the presenter after each wake-up; zero means no time is
        /// known yet, and WouldBeTooOldAfterReset then keeps every sample.
        /// </summary>
        private long mRefClock;
        /// <summary>
        /// HighResTimer.TickCount of the last frame activity; UpdateTimestamps lifts its -80 000
        /// lateness threshold to zero once more than 250 000 ticks have passed since this value.
        /// </summary>
        private long mLastDecodedFrameReceiveTimestamp;
        /// <summary>
        /// True while playing; pause, stop and DoOnUiThread clear it first, so the wait loops in
        /// GetSampleFromRenderOutputBuffer and AudioRenderingPipeline exit and release the
        /// presenter's lock.
        /// </summary>
        private volatile bool mPlayEventSet;
        /// <summary>
        /// Set by SeekPlayback; OnFrame frees the first sample that passes the drop check
        /// afterwards without showing it.
        /// </summary>
        private volatile bool mFirstFrameAfterReset;
        /// <summary>
        /// Set by OnPlaybackCompleted and cleared by Play, Seek and Step; while set, Stop does
        /// nothing and a late Complete notification is ignored.
        /// </summary>
        private volatile bool mLoadCompleted;
        /// <summary>
        /// Set by the presenter each time it wakes; DoOnUiThread reads and clears it, and restores
        /// it, so that it knows whether to resume the presenter.
        /// </summary>
        private volatile bool mPresenterActive;
        /// <summary>
        /// Both workers are created and started by Load for video files; mAudioThread runs the
        /// post-processing loop EnhanceAudio and mBackgroundThread runs the presenter loop
        /// RenderingAudioAndClock.
        /// </summary>
        private WorkerThread mAudioThread;
        private WorkerThread mBackgroundThread;
        /// <summary>
        /// mSampleReadyEvent wakes post-processing; mPresentEvent wakes the presenter and is handed
        /// to the graph by Play; mRenderEvent, a manual-reset event, aborts the sleeps in
        /// WaitForTargetTimeStamp while it is set.
        /// </summary>
        private readonly AutoResetEvent mSampleReadyEvent;
        private readonly AutoResetEvent mPresentEvent;
        private readonly ManualResetEvent mRenderEvent;
        /// <summary>
        /// OnFrame holds mAudioLock, post-processing holds mLock and the presenter holds
        /// mRenderLock, so taking all three waits for every pipeline stage to finish its current
        /// step; mDeviceLock guards renderer drawing and is re-entered by nested calls.
        /// </summary>
        private readonly object mAudioLock;
        private readonly object mLock;
        private readonly object mRenderLock;
        private readonly object mDeviceLock;
        /// <summary>
        /// The same sample objects sit in two queues at once: mDecodedSamples owns every accepted
        /// sample until it is freed, and is the only queue whose entries are freed.
        /// mPreProcessedSamples holds samples waiting to be rendered, and mRenderedSamples holds
        /// samples rendered and waiting to be presented.
        /// </summary>
        private readonly LockFreeQueue<MediaSample> mDecodedSamples;
        private readonly LockFreeQueue<MediaSample> mPreProcessedSamples;
        private readonly LockFreeQueue<MediaSample> mRenderedSamples;
        /// <summary>
        /// Decoder queue length in effect when the file was loaded; the stats overlay shows it.
        /// </summary>
        private int mRequestedDecoderLength;
        /// <summary>
        /// Last presented frame, filled through MediaSample.Copy; it is redrawn after seeks,
        /// resizes, full-screen switches and playback completion.
        /// </summary>
        private MediaSample mActiveSample;
        /// <summary>
        /// Set by DoOnUiThread when playback resumes with a presenter that had been running;
        /// post-processing consumes it after it has rendered a sample, then sets mPresentEvent.
        /// </summary>
        private volatile bool mResumePresenter;
        /// <summary>
        /// Set after a seek and by ReleaseAll; the next accepted sample in OnFrame is rendered and
        /// presented at once instead of waiting for the presenter.
        /// </summary>
        private volatile bool mFinalRenderMode;
        /// <summary>
        /// Asks UpdateFrameRateConversion to mark the next sample dropped; UpdateTimestamps sets it
        /// when a frame is late by less than one second.
        /// </summary>
        private volatile bool mResetFrcRefClock;
        /// <summary>
        /// True right after a reset or redraw; it stops dropped and duplicate frames being counted,
        /// and stops UpdateFrameRateConversion requesting a clock reset, until the presenter
        /// handles its next frame.
        /// </summary>
        private volatile bool mResetRendering;
        /// <summary>
        /// While true, ControlPaint does nothing and the dropped, repeated and delayed counters are
        /// not incremented.
        /// </summary>
        private volatile bool mChangingFullScreen;
        /// <summary>
        /// Sample time in microseconds below which OnFrame drops incoming samples; zero means no
        /// threshold. UpdateTimestamps sets it when a frame is more than a second late.
        /// </summary>
        private long UpdatePresentPos;
        private StatsPresenter mPlayerStatsPresenter;
        private PlayerStats mPlayerStats;
        /// <summary>
        /// QPC time the previous frame was scheduled for, less the 500 µs margin;
        /// WaitTillBackBufferAvailable uses it to count repeated frames and ControlPaint uses it to
        /// decide whether to flip.
        /// </summary>
        private long mPreviousRenderTimestamp;
        /// <summary>
        /// Frame-rate conversion clock in microseconds, advanced by one display interval per
        /// sample; zero makes the next sample seed it again.
        /// </summary>
        private long mFrcRefClock;
        private double mPlaybackRate;

        #endregion Fields

        #region Properties

        public Ixvanor.D3D9VideoRenderer.VideoRenderer Renderer { get; private set; }

        public DirectShowVideo Video
        {
            get { return mVideo; }
        }

        public Control Control { get; private set; }

        public bool CanPlayVideo
        {
            get
            {
                // For the Direct3D 9 composer playback also needs a device in the Ok state; other
                // composers depend only on rendering having been initialised.
                var dx9 = Renderer.FrameComposer as Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9.FrameComposer;
                if (dx9 != null)
                    return dx9.DeviceState == DeviceState.Ok && mRenderInitialized;
                return mRenderInitialized;
            }
        }

        public FrameBufferInputFormat CurrentInputFormat
        {
            get { return mRenderFrameFormat; }
        }

        public long Duration
        {
            get { return Video.Duration; }
        }

        public double Fps
        {
            get
            {
                if (!Video.HasVideo)
                    return 0;

                // AvgTimePerFrame is treated as microseconds here: 41 708 gives 1 000 000 / 41 708
                // ≈ 23.98 fps, and values below 0.01 count as unknown and give 0.
                return Video.VideoInfo.AvgTimePerFrame < 0.01 ? 0 : 1000000.0 / Video.VideoInfo.AvgTimePerFrame;
            }
        }

        public long Position
        {
            get { return Video.Position; }
        }

        public long ActiveSamplePosition
        {
            get { return mActiveSample == null ? 0 : mActiveSample.SampleTimeMicroSec; }
        }

        public bool ShowStats { get; set; }

        public bool FrcActive { get; private set; }

        public bool EnableFrameRateConversion { get; set; }

        public bool EnableFrcOnlyWhenDisplayRateAboveDouble { get; set; }

        public bool DisableFrcWhenDisplayRateMultiple { get; set; }

        public int DecoderQueueLength { get; set; }

        public bool EnableFullScreen
        {
            get { return Renderer.EnableFullScreen; }
            set
            {
                // Setting the current value returns at once and never pauses playback.
                if (Renderer.EnableFullScreen == value)
                    return;

                // Raising the flag first keeps ControlPaint and the frame counters quiet for the
                // whole switch; the finally block clears it again even if the switch throws.
                mChangingFullScreen = true;
                Cursor.Hide();
                try
                {
                    // Runs with the pipeline paused and all three locks held, then redraws the
                    // last presented frame into the new surface; the cursor position is saved and
                    // restored around the switch.
                    DoOnUiThread(wasPlaying =>
                    {
                        var cursorPosition = Cursor.Position;
                        Renderer.EnableFullScreen = value;
                        RedrawPrevFrame(mActiveSample);
                        Cursor.Position = cursorPosition;
                    });
                }
                finally
                {
                    Cursor.Show();
                    mChangingFullScreen = false;
                }
            }
        }

        public YuvColorimetric YuvColorimetric
        {
            get { return mYuvColorimetric; }
            set
            {
                mYuvColorimetric = value;
                // RGB input and Auto both fall back to the stream-derived mColorimetric; choosing
                // ItuBt709 for an NV12 file applies 709, while for an Rgb32 file the choice is
                // stored but has no effect.
                Renderer.YuvColorimetric = IsFrameFormatRgb(Renderer.InputFormat) || value == YuvColorimetric.Auto
                    ? mColorimetric
                    : value;
            }
        }

        public PlayerStats PlayerStats
        {
            get { return mPlayerStats; }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Creates the player on the control it renders into. Resizing the control or the form
        /// refreshes the renderer, which also uses the form for full-screen exclusive mode. The
        /// three handlers run on the UI thread with the sample time: after a frame is decoded,
        /// after it is rendered and after it is presented.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VideoPlayer(Control control, Form videoForm, FrameComposerType frameComposerType, int hdrCodepath,
                           bool reinit10bit, bool hdr10Present, bool useCurve, FrameEventHandler drawPresent,
                           FrameEventHandler outputFrame, FrameEventHandler updatePosition)
        {
            Control        = control;
            DrawPresent    = drawPresent;
            OutputFrame    = outputFrame;
            UpdatePosition = updatePosition;

            // The two auto-reset events each wake one worker for one pass, while mRenderEvent
            // stays set until code resets it under the locks.
            mSampleReadyEvent     = new AutoResetEvent(false);
            mPresentEvent         = new AutoResetEvent(false);
            mRenderEvent          = new ManualResetEvent(false);
            mAudioLock            = new object();
            mLock                 = new object();
            mRenderLock           = new object();
            mDeviceLock           = new object();
            mDecodedSamples       = new LockFreeQueue<MediaSample>();
            mPreProcessedSamples  = new LockFreeQueue<MediaSample>();
            mRenderedSamples      = new LockFreeQueue<MediaSample>();
            // Until SetRate, the graph plays at normal speed.
            mPlaybackRate         = 1.0;

            // The timer turns a burst of Resize events into a single RefreshRenderer call, while
            // Paint is served directly by ControlPaint.
            mResizeTimer = new System.Windows.Forms.Timer();
            mResizeTimer.Tick += ResetResizeTimerTimerTick;
            Control.Resize += ControlResized;
            Control.Paint  += ControlPaint;

            // AttachForm runs before the renderer is built and needs the control to have a Form
            // among its ancestors, since it walks Parent until it finds one.
            AttachForm(videoForm);
            SetupVideoRendererAndPresenter(videoForm, frameComposerType, hdrCodepath, reinit10bit, hdr10Present, useCurve);
        }

        ~VideoPlayer() { Dispose(false); }

        /// <summary>
        /// Disposes the video player object. Override <see cref="Dispose(Boolean)"/> method to
        /// release the resources instead.
        /// </summary>
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        /// <summary>
        /// Disposes the video player object.
        /// </summary>
        /// <param name="disposing"><c>True</c> to dispose managed resources in addition to
        /// unmanaged ones.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose, or the finalizer after Dispose, returns here without touching
            // anything.
            if (mDisposed)
                return;

            // Stop runs first so the graph and the presenter stop before the worker threads and
            // the active sample are disposed.
            Stop();

            Utilities.SafeDispose.Dispose(mAudioThread);
            Utilities.SafeDispose.Dispose(mBackgroundThread);
            Utilities.SafeDispose.Dispose(mActiveSample);

            // Frees every sample still owned by mDecodedSamples; the other two queues are only
            // emptied, because they hold the same objects.
            ReleaseAllQueues();

            // Event handlers are unhooked only on an explicit Dispose, because the finalizer must
            // not touch other managed objects.
            if (disposing)
            {
                DetachForm();
                Control.Resize -= ControlResized;
                Control.Paint -= ControlPaint;
            }

            Utilities.SafeDispose.Dispose(Video);
            ReleaseRenderer();
            Utilities.SafeDispose.Dispose(mPlayerStatsPresenter);
            Utilities.SafeDispose.Dispose(mPresentEvent);

            mDisposed = true;
        }

        #endregion Constructor

        #region Methods

        #region Public

        /// <summary>
        /// Opens a video file for playback.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="loadParams">Options for playback.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string fileName, LoadParams loadParams = null)
        {
            // A null loadParams behaves like new LoadParams(): automatic colorimetry, the stream's
            // own aspect ratio, zero chroma offsets and no extra filters.
            if (loadParams == null)
                loadParams = new LoadParams();

            // Close stops and releases any file already loaded, so its workers and samples cannot
            // mix with the new graph.
            Close();
            Initializer.Init();
            // All three locks are held while the graph is built so that OnFrame, post-processing
            // and the presenter cannot run against a half-built state.
            lock (mAudioLock)
            lock (mLock)
            lock (mRenderLock)
            {
                mVideo = new DirectShowVideo(fileName,
                                             new DirectShowVideo.CreateParams
                                             {
                                                 RenderFrameEventHandler  = OnFrame,
                                                 GraphNotifyEventHandler  = OnPlaybackNotify,
                                                 QueueFrames              =
                                                                  DecoderQueueLength,
                                                 SubtitlesLoader =
                                                                  loadParams.SubtitlesLoader,
                                                 AudioRenderer =
                                                                  loadParams.AudioRenderer,
                                                 ExtraAudioFilters =
                                                                  loadParams.ExtraAudioFilters,
                                                 ExtraVideoFilters =
                                                                  loadParams.ExtraVideoFilters
                                             });
                // The decoder queue length is recorded as requested at load time, so later changes
                // to DecoderQueueLength only show up after the next Load.
                mRequestedDecoderLength = DecoderQueueLength;

                // An audio-only file stops here: no worker threads start and rendering stays
                // uninitialised, so Play, Pause and Seek take their audio-only branches.
                if (Video.HasVideo == false)
                    return;

                // Frame queuing must be on, since OnFrame needs samples it can hold and free
                // later; the graph is disposed before the exception is thrown so nothing stays
                // open.
                if (Video.FrameQueuingEnabled != true)
                {
                    mVideo.Dispose();
                    mVideo = null;
                    throw new NotSupportedException(Localization.Strings.MediaFormatNotSupported);
                }

                Guid subType = Video.VideoMediaType.subType;
                // The accepted subtypes are exactly those that GetFrameBufferInputFormat maps, so
                // no other subtype ever reaches its default YV12 result.
                if (subType != MediaSubType.YV12 &&
                    subType != MediaSubType.NV12 &&
                    subType != MEDIASUBTYPE_P010 &&
                    subType != MEDIASUBTYPE_P016 &&
                    subType != MediaSubType.UYVY &&
                    subType != MediaSubType.YUY2 &&
                    subType != MEDIASUBTYPE_P210 &&
                    subType != MEDIASUBTYPE_P216 &&
                    subType != MEDIASUBTYPE_P410 &&
                    subType != MediaSubType.AYUV &&
                    subType != MEDIASUBTYPE_V210 &&
                    subType != MEDIASUBTYPE_V410 &&
                    subType != MediaSubType.RGB24 &&
                    subType != MediaSubType.RGB32 &&
                    subType != MEDIASUBTYPE_ARGB32)
                {
                    mVideo.Dispose();
                    mVideo = null;
                    throw new NotSupportedException(Localization.Strings.FrameBufferFormatNotSupported);
                }

                // Stats are sized from the nominal frame rate, truncated to an integer by
                // VideoInfoFpsNum.
                mPlayerStats = new PlayerStats(VideoInfoFpsNum());

                // The workers start before rendering is set up, but each blocks on its event until
                // Play or a decoded sample wakes it.
                mBackgroundThread = new WorkerThread(RenderingAudioAndClock);
                mBackgroundThread.Start();
                mAudioThread = new WorkerThread(EnhanceAudio);
                mAudioThread.Start();

                mYuvColorimetric = loadParams.YuvColorimetric;

                FrameBufferInputFormat renderFrameFormat = GetFrameBufferInputFormat(subType);

                // The chroma offset comes from the stream's subsampling flags when they are
                // present, otherwise from the LoadParams defaults for the chosen format.
                SetRenderVideoInfo(fileName, renderFrameFormat, loadParams.AspectRatioX, loadParams.AspectRatioY,
                                   loadParams.YuvColorimetric, DirectShowInterlaceFlags,
                                   GetVideoChromaOffset(renderFrameFormat, loadParams.ChromaOffset420, loadParams.ChromaOffset422));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            // Closing is the same as releasing everything: stop, free the samples, dispose the
            // graph and workers, and clear the screen.
            ReleaseAll();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            if (Video == null)
                return;

            // Once playback has completed, Stop does nothing, so a second UserAbort is never
            // raised for the same run.
            if (mLoadCompleted)
                return;

            // Clearing the flag before Video.Stop lets the presenter's wait loops see that
            // playback ended and exit.
            mPlayEventSet = false;

            Video.Stop();

            // Setting mRenderEvent cuts short any sleep in WaitForTargetTimeStamp so the presenter
            // returns promptly.
            mRenderEvent.Set();

            // UserAbort is raised on the calling thread, and OnPlaybackCompleted also redraws the
            // last frame.
            OnPlaybackCompleted(EventCode.UserAbort);

            RunGC();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause()
        {
            if (Video == null)
                return;

            // Pausing while not playing does nothing and skips the collection.
            if (!mPlayEventSet)
                return;

            PausePlayback();
            RunGC();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            if (Video == null)
                return;

            if (mPlayEventSet)
                return;
            
            RunGC();
            if (Video.HasVideo)
            {
                // Playback needs initialised rendering and, for Direct3D 9, an Ok device;
                // otherwise Play returns with nothing changed.
                if (!CanPlayVideo)
                    return;

                lock (mAudioLock)
                lock (mLock)
                lock (mRenderLock)
                {
                    mLoadCompleted = false;
                    // Resetting the activity time keeps UpdateTimestamps at its normal -80 ms
                    // lateness threshold for the first frames after resuming.
                    Atomic.Write64(ref mLastDecodedFrameReceiveTimestamp,
                                   HighResTimer.TickCount);
                    mResumePresenter  = false;
                    mPlayEventSet     = true;
                    mResetFrcRefClock = false;
                    // Zeroing the conversion clock and the drop threshold lets the first frame
                    // after resuming seed fresh values.
                    Atomic.Write64(ref mFrcRefClock, 0);
                    Atomic.Write64(ref UpdatePresentPos, 0);
                    // mRenderEvent is reset under the locks so the presenter's waits are no longer
                    // aborted once it runs again.
                    mRenderEvent.Reset();

                    // mPresentEvent is handed to the graph before Video.Play, so the presenter
                    // wakes when the graph reports that playback has started.
                    Video.AdvisePlayAsyncCompletion(mPresentEvent);
                    Video.Play();
                }
                mPlayerStats.ResetFrameInterval();
                mPlayerStats.ResetClkDeviation();
            }
            else if (Video.HasAudio)
            {
                mLoadCompleted = false;
                mPlayEventSet = true;
                Video.Play();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Seek(long usec, DirectShowVideo.SeekFlag seekFlag)
        {
            if (Video == null)
                return;

            if (Video.HasVideo)
            {
                if (!CanPlayVideo)
                    return;

                // A new seek means playback is no longer complete, so a later Stop or Complete is
                // handled again.
                mLoadCompleted = false;
                SeekPlayback(usec, seekFlag);
                mPlayerStats.ResetFrameInterval();
                mPlayerStats.ResetClkDeviation();
            }
            else if (Video.HasAudio)
            {
                mLoadCompleted = false;
                Video.Seek(usec, seekFlag);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Step()
        {
            if (Video == null)
                return;

            if (!Video.HasVideo)
                return;

            if (!CanPlayVideo)
                return;

            // Stepping works only while paused; during playback Step does nothing.
            if (mPlayEventSet)
                return;

            mLoadCompleted = false;
            StepFrame();
            mPlayerStats.ResetFrameInterval();
            mPlayerStats.ResetClkDeviation();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double SetRate(double rate)
        {
            if (Video == null)
                return rate;

            // The graph rate is changed with the presenter paused and playback is resumed
            // afterwards, so no frame is timed against a clock that changes mid-wait.
            bool wasPlaying = mPlayEventSet;
            if (wasPlaying)
                PausePlayback();

            rate = Video.SetRate(rate);
            // The rate the graph accepted is stored and returned, not the one requested; with no
            // video loaded the request comes back unchanged.
            Atomic.Write64(ref mPlaybackRate, rate);
            if (wasPlaying)
                Play();

            return rate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            // Before the first Load has initialised rendering there is no surface to clear.
            if (mRenderInitialized == false)
                return;

            DoOnUiThread(ClearBackBuffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshSettings()
        {
            RefreshRenderer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetStats()
        {
            // Stats exist only after a video Load; before that the call does nothing.
            if (mPlayerStats != null)
                mPlayerStats.ResetCounters();
        }

        #endregion Public

        #region Protected

        /// <summary>
        /// Called when playback is completed either normally or by an user action.
        /// </summary>
        /// <param name="eventCode">Event code</param>
        protected virtual void OnPlaybackCompleted(EventCode eventCode)
        {
            // The stats overlay is refreshed before the flags change, so it still shows this run's
            // figures.
            mPlayerStatsPresenter.Refresh();

            mPlayEventSet           = false;
            mResumePresenter        = false;
            mLoadCompleted          = true;
            mPresenterActive        = false;

            // RedrawPrevFrame(bool) runs with the pipeline paused, so the last presented frame
            // stays on screen after playback ends.
            DoOnUiThread(RedrawPrevFrame);

            // The delegate is copied to a local so a handler removed on another thread between the
            // check and the call cannot cause a null call.
            var handler = PlaybackCompleted;
            if (handler != null)
                handler(this, new DirectShowVideoEventArgs(eventCode));

            RunGC();
        }

        /// <summary>
        /// Called when the renderer runs into error.
        /// </summary>
        /// <param name="errorType">Error type.</param>
        protected virtual void OnRendererError(RendererErrorType errorType)
        {
            var handler = RendererError;
            if (handler != null)
                handler(this, new RendererErrorEventArgs(errorType));
        }

        #endregion Protected

        #region Private

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseRenderer()
        {
            if (Renderer == null)
                return;
            // The DeviceLost handler is unhooked only when the composer is the Direct3D 9 one,
            // while the overlay handler is always unhooked before the renderer is disposed.
            var dx9 = Renderer.FrameComposer as Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9.FrameComposer;
            if (dx9 != null)
                dx9.DeviceLost -= RendererDeviceLost;
            Renderer.PaintOverlay -= VideoRendererPaintOverlay;
            Renderer.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseAll()
        {
            // Stop ends the graph and wakes the presenter before the locks are taken, so taking
            // them does not wait on a presenter sleeping toward a display time.
            Stop();
            lock (mAudioLock)
            lock (mLock)
            lock (mRenderLock)
            {
                ReleaseAllQueues();
            }
            // The renderer's own queue is flushed after ours, so no frame rendered earlier is
            // presented after the close.
            Renderer.FlushRenderQueue();

            // The stats overlay is hidden while the screen is cleared and restored for the final
            // clear below.
            var showStats = ShowStats;
            ShowStats     = false;

            // Only a loaded video has worker threads, so the first clear is skipped when nothing
            // was playing.
            if (mBackgroundThread != null)
                Clear();

            // With mFinalRenderMode set, the first frame of the next Load is shown at once, and
            // the zeroed clocks make the next run start fresh.
            mFinalRenderMode = true;
            Atomic.Write64(ref mFrcRefClock, 0);
            Atomic.Write64(ref mRefClock,    0);

            Utilities.SafeDispose.Dispose(ref mVideo);
            Utilities.SafeDispose.Dispose(ref mActiveSample);
            Utilities.SafeDispose.Dispose(ref mAudioThread);
            Utilities.SafeDispose.Dispose(ref mBackgroundThread);

            // The final clear runs after the graph and sample are disposed, so the surface is left
            // empty with the stats setting as before.
            ShowStats = showStats;
            Clear();
            RunGC();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PointF GetVideoChromaOffset(FrameBufferInputFormat frameFormat, PointF chromaOffset420, PointF chromaOffset422)
        {
            // A subsampling value of zero means the stream gives no siting information, so the
            // caller's defaults are used.
            VideoChromaSubsampling chromaSubFormat = mVideo.VideoInfo.DxvaExtendedFormat.VideoChromaSubsampling;
            return chromaSubFormat != 0
                ? GetVideoChromaOffset(frameFormat, chromaSubFormat)
                : GetDefaultChromaOffset(frameFormat, chromaOffset420, chromaOffset422);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PointF GetVideoChromaOffset(FrameBufferInputFormat frameFormat, VideoChromaSubsampling chromaSubFormat)
        {
            // Formats with full chroma resolution, such as AYUV or RGB, keep a zero offset because
            // the switch has no case for them.
            PointF chromaOffset = PointF.Empty;
            switch (frameFormat)
            {
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P016:
                    // For 4:2:0 formats each cosited axis is shifted by -0.25; for example, NV12
                    // with only HorizontallyCosited gives (-0.25, 0).
                    if ((chromaSubFormat & VideoChromaSubsampling.HorizontallyCosited) != 0)
                        chromaOffset.X = -0.25f;
                    if ((chromaSubFormat & VideoChromaSubsampling.VerticallyCosited) != 0)
                        chromaOffset.Y = -0.25f;
                    break;
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.P210:
                case FrameBufferInputFormat.P216:
                    // 4:2:2 formats are subsampled horizontally only, so only the X offset can
                    // change.
                    if ((chromaSubFormat & VideoChromaSubsampling.HorizontallyCosited) != 0)
                        chromaOffset.X = -0.25f;
                    break;
            }

            return chromaOffset;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PointF GetDefaultChromaOffset(FrameBufferInputFormat frameFormat, PointF chromaOffset420, PointF chromaOffset422)
        {
            PointF chromaOffset = PointF.Empty;
            switch (frameFormat)
            {
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P016:
                    // The defaults from LoadParams are returned unchanged; other formats get a
                    // zero offset.
                    return chromaOffset420;
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.P210:
                case FrameBufferInputFormat.P216:
                    return chromaOffset422;
            }

            return chromaOffset;
        }

        private InterlaceFlags DirectShowInterlaceFlags
        {
            // The stream's interlace flags are passed to the renderer as they are, through this
            // cast.
            get { return (InterlaceFlags) mVideo.VideoInfo.InterlaceFlags; }
        }

        /// <summary>
        /// Runs an optimized full garbage collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunGC()
        {
            // Optimized mode lets the runtime skip the collection when it judges one not
            // worthwhile; it is called around pause, play, stop and close.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ControlPaint(object sender, PaintEventArgs e)
        {
            if (mDisposed)
                return;
            // A zero-sized control has no surface to paint, for example while the form is
            // minimized.
            if (IsControlEmpty)
                return;

            if (!mRenderInitialized)
            {
                // Until a video is loaded the control is simply filled black.
                var g = e.Graphics;
                g.FillRectangle(Brushes.Black, e.ClipRectangle);
                return;
            }

            if (mChangingFullScreen)
                return;

            //While the presenter is running, it keeps the window up to date.
            if (mPlayEventSet &&
                HighResTimer.QpcTickCount >=
                Atomic.Read64(ref mPreviousRenderTimestamp) - HighResTimer.UsecToQpc(120*1000))
                return;

            // TryEnter keeps the UI thread from blocking behind the presenter; if the presenter
            // holds the lock, this paint is skipped.
            if (!Monitor.TryEnter(mRenderLock)) return;
            try
            {
                Renderer.Flip();
            }
            finally
            {
                Monitor.Exit(mRenderLock);
            }
        }

        private bool IsControlEmpty
        {
            get { return (Control.Width == 0 || Control.Height == 0); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoOnUiThread(Action<bool> action)
        {
            // The playing state is saved and cleared before the locks are taken, and mRenderEvent
            // is set, so the presenter's loops and waits exit and release mRenderLock.
            var wasPlaying         = mPlayEventSet;
            var presenterWasActive = false;
            mPlayEventSet          = false;
            mRenderEvent.Set();
            lock (mAudioLock)
            lock (mLock)
            lock (mRenderLock)
            {
                try
                {
                    // With the presenter out of its loop, mRenderEvent is reset so that later
                    // waits are not aborted.
                    mRenderEvent.Reset();

                    presenterWasActive = mPresenterActive;
                    mPresenterActive   = false;

                    // Only the not-yet-rendered and rendered queues are emptied here; their
                    // samples stay owned by mDecodedSamples.
                    ReleaseFrameQueue();
                    ReleaseRenderQueue();

                    // When playing, decoded samples older than the reference time plus 250 ms are
                    // freed; the rest are queued again for post-processing, so they are rendered
                    // again after the action.
                    StartFromFreshClock(wasPlaying);
                    action(wasPlaying);
                }
                finally
                {
                    // Playing state is always restored, even if the action throws, and before the
                    // locks are left: a presenter or post-processing thread waiting for them must
                    // see it, or a presenter started meanwhile finds playback stopped and waits
                    // for good. The presenter resumes only if it was running before, and
                    // mSampleReadyEvent restarts the post-processing thread.
                    mResetRendering   = true;
                    mPlayEventSet     = wasPlaying;
                    mResumePresenter  = wasPlaying && presenterWasActive;
                    mPresenterActive  = presenterWasActive;
                    mSampleReadyEvent.Set();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ControlInvalidate(object sender, EventArgs e)
        {
            // Only a visible form triggers a refresh, so the renderer is left alone while the form
            // is hidden.
            if (((Form) sender).Visible)
                RefreshRenderer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AttachForm(Form form)
        {
            form.ResizeEnd += ControlInvalidate;
            var control = Control.Parent;
            // Walks up the parent chain to the control's nearest Form ancestor, whose ResizeEnd
            // also triggers a refresh.
            while (!(control is Form))
                control = control.Parent;
            var ixvanorForm = (Form)control;
            ixvanorForm.ResizeEnd += ControlInvalidate;
            mUiForm  = form;
            mUiForm2 = ixvanorForm;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DetachForm()
        {
            mUiForm.ResizeEnd -= ControlInvalidate;
            mUiForm2.ResizeEnd -= ControlInvalidate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ControlResized(object sender, EventArgs e)
        {
            // Restarting the timer on each Resize delays the refresh until resizing pauses.
            mResizeTimer.Stop();
            mResizeTimer.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshRenderer()
        {
            if (mDisposed)
                return;

            if (mRenderInitialized == false)
                return;

            // The renderer adapts to the new window size with the pipeline paused, then the
            // device-related stats are reset.
            DoOnUiThread(RefreshRendererRedrawOrNot);
            if (mPlayerStats != null)
                mPlayerStats.ResetDx();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PausePlayback()
        {
            // Audio-only playback has no pipeline, so only the flag changes and the graph pauses.
            if (!Video.HasVideo)
            {
                if (Video.HasAudio)
                {
                    mPlayEventSet = false;
                    Video.Pause();
                }

                return;
            }

            // The flag is cleared before the graph is touched, so the presenter stops taking new
            // samples.
            mPlayEventSet = false;

            // Removing the advise event keeps the graph from waking the presenter while it is
            // paused.
            Video.AdvisePlayAsyncCompletion(null);
            Video.Pause();
            // Setting mRenderEvent aborts a pending wait for a display time, so the presenter
            // releases mRenderLock and the locks below can be taken.
            mRenderEvent.Set();
            mResumePresenter = false;

            // Taking all three locks waits until every stage has finished its current step;
            // mRenderEvent is then reset for the next Play.
            lock (mAudioLock)
            lock (mLock)
            lock (mRenderLock)
            {
                mResetFrcRefClock = false;
                mRenderEvent.Reset();
                mPresenterActive  = false;
            }

            // The drop threshold, the conversion clock and the previous render time are cleared,
            // so the next Play seeds them afresh.
            Atomic.Write64(ref UpdatePresentPos,         0);
            Atomic.Write64(ref mFrcRefClock,             0);
            Atomic.Write64(ref mPreviousRenderTimestamp, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseFrameQueue()
        {
            // clear the queue
            MediaSample obj;
            // Dequeued samples are not freed: each is still held by mDecodedSamples, which frees
            // it.
            while (mPreProcessedSamples.Dequeue(out obj))
                /* empty */;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseRenderQueue()
        {
            // clear the queue
            MediaSample obj;
            while (mRenderedSamples.Dequeue(out obj))
                /* empty */;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SeekPlayback(long usec, DirectShowVideo.SeekFlag seekFlag)
        {
            // The public Pause is used, so a playing seek also runs a garbage collection.
            var wasPlaying = mPlayEventSet;
            if (wasPlaying)
                Pause();

            Video.Seek(usec, seekFlag);

            lock (mAudioLock)
            lock (mLock)
            lock (mRenderLock)
            {
                // The renderer queue and our queues are emptied after the graph has seeked, so no
                // frame from before the seek is presented.
                Renderer.FlushRenderQueue();
                ReleaseAllQueues();
                // The last presented frame is redrawn so the screen is not left empty while the
                // graph delivers new frames.
                RedrawPrevFrame(mActiveSample);
                // Any wake-up the graph signalled before the seek is discarded.
                mPresentEvent.Reset();
                mResetFrcRefClock = false;

                Atomic.Write64(ref UpdatePresentPos, 0);
                Atomic.Write64(ref mFrcRefClock,     0);
                // The two flags make OnFrame discard the first sample after the seek and show the
                // next one at once.
                mFirstFrameAfterReset = true;
                mFinalRenderMode      = true;
            }

            // When paused, post-processing is woken directly so that samples arriving after the
            // seek are still rendered.
            if (wasPlaying)
                Play();
            else
                mSampleReadyEvent.Set();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StepFrame()
        {
            var lockTaken = false;
            try
            {
                // While holding mRenderLock, the presenter is kept out; one already rendered
                // sample is presented, and with an empty queue nothing is, because playback is
                // stopped.
                Monitor.Enter(mRenderLock, ref lockTaken);
                RenderingPipeline();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(mRenderLock);
            }

            // The graph is then asked for one more frame, which arrives through OnFrame.
            Video.Step(1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlaybackNotify(EventCode e, IntPtr p1, IntPtr p2)
        {
            var eventCode = e;
            // Waiting render completed event from renderer.
            // It is one of DirectShowLib.EventCode codes.
            if (eventCode != EventCode.ErrorAbort &&
                eventCode != EventCode.Complete)
                return;

            // The graph is captured so the posted completion can tell whether this playback is
            // still current.
            var video = Video;
            ThreadPool.QueueUserWorkItem(state =>
            {
                if (eventCode == EventCode.Complete)
                {
                    // Wait till frame queue is depleted (here, not on the UI thread: while paused
                    // it does not deplete)
                    while (mDecodedSamples.Peek() != null)
                        Thread.Sleep(100);
                    Thread.Sleep(100);
                }

                try
                {
                    // OnPlaybackCompleted runs on the UI thread; if that thread's window is gone,
                    // DoAsync throws and the completion is dropped.
                    Control.DoAsync(() =>
                    {
                        // Stop, Close or a new Load has ended this playback meanwhile.
                        if (Video != video || (eventCode == EventCode.Complete && mLoadCompleted))
                            return;
                        OnPlaybackCompleted(eventCode);
                    });
                }
                catch (InvalidOperationException)
                {
                    // The window has closed meanwhile.
                }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnFrame(MediaSample sample)
        {
            // Sample times are microseconds on the stream's timeline; the time is copied into a
            // local for the posted callbacks.
            var sampleTime = sample.SampleTimeMicroSec;
            Control.DoAsync(() => DrawPresent(sampleTime));
            mPlayerStats.AddActualFrameRateData(sampleTime);

            var lockTaken = false;
            try
            {
                // mAudioLock makes OnFrame wait while DoOnUiThread, Load, Play or a seek holds the
                // queues.
                Monitor.Enter(mAudioLock, ref lockTaken);

                // Drop old frames.
                var resetPos = Atomic.Read64(ref UpdatePresentPos);
                // Samples earlier than the threshold are freed and counted as dropped; for
                // example, with a threshold of 7 500 000 a sample at 7 460 000 is dropped.
                if (sampleTime < resetPos)
                {
                    mPlayerStats.IncrementDroppedFrameCount(1);
                    sample.Free();
                    if (ShowStats) Control.Invalidate();
                    return;
                }
                // The first sample at or past the threshold clears it, so later samples are no
                // longer compared.
                if (resetPos > 0)
                    Atomic.Write64(ref UpdatePresentPos, 0);

                //First frame of the "new" PTS domain. Corresponds to first frame
                //decoded after a seek.
                if (mFirstFrameAfterReset)
                {
                    mFirstFrameAfterReset = false;
                    sample.Free();
                    return;
                }

                //Next frame after a seek. Clear the render queue
                //and show the frame at once.
                if (mFinalRenderMode)
                {
                    // mResetRendering keeps the presenter from counting drops for frames around
                    // the jump.
                    mResetRendering        = true;
                    mFinalRenderMode       = false;
                    var renderLockTaken = false;
                    try
                    {
                        Monitor.Enter(mDeviceLock, ref renderLockTaken);
                        Renderer.FlushRenderQueue();

                        // The sample is rendered at once, and if the renderer marks it for
                        // presenting, it is shown right away and becomes the active sample.
                        if (Renderer.Render(sampleTime, sample.FrameBuffer,
                                                        sample.SubFrameBuffers,
                                                        sample.SubFrameSizes,
                                                        ComputeSubFrameRects(sample.SubFrames),
                                                        true))
                        {
                            Control.DoAsync(() => OutputFrame(sampleTime));
                            sample.PresentFrame = RedrawCurrentFrame();
                            if (sample.PresentFrame && WaitTillPresent())
                            {
                                UpdateActiveSample(sample);
                                Control.DoAsync(() => UpdatePosition(sampleTime));
                            }
                        }
                    }
                    finally
                    {
                        if (renderLockTaken) Monitor.Exit(mDeviceLock);
                    }
                }

                // Even a sample shown here still enters both queues afterwards, so post-processing
                // and the presenter handle it like any other and mDecodedSamples frees it.
                mDecodedSamples.Enqueue(sample);
                mPreProcessedSamples.Enqueue(sample);

                // Waking post-processing here is what moves the sample toward the presenter.
                mSampleReadyEvent.Set();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(mAudioLock);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RedrawCurrentFrame()
        {
            // Before anything has been rendered there is no last item, and the frame counts as one
            // to present.
            var lastRenderedItem = Renderer.LastRenderedItem;
            return lastRenderedItem == null || lastRenderedItem.Present;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int VideoInfoFpsNum(double ratio = 1.0)
        {
            // The nominal frame rate truncated to an integer: AvgTimePerFrame 41 708 gives 23, and
            // 23 for ratio 1 or 47 for ratio 2.
            return (int)(((double)Video.VideoInfo.AvgTimePerFrame < 0.01 ? 6 : 1000000 / Video.VideoInfo.AvgTimePerFrame) * ratio);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SharpDX.RectangleF[] ComputeSubFrameRects(IList<DirectShowVideo.SubFrame> subFrames)
        {
            // Null and empty subtitle lists both give an empty array, so Render always receives an
            // array.
            if (subFrames == null)
                return new SharpDX.RectangleF[] {};

            if (subFrames.Count == 0)
                return new SharpDX.RectangleF[] {};

            var subFrameRectangles = new SharpDX.RectangleF[subFrames.Count];
            for (int i = 0; i < subFrames.Count; ++i)
            {
                var subFrame = subFrames[i];
                var point    = subFrame.Position;
                var size     = subFrame.Size;

                // Positions and sizes are scaled from the subframe clip to the render target; with
                // a 1920-wide target and a 1280-wide clip, x 100 and width 400 become 150 and 600.
                var hRatio   = (double)Renderer.TargetRectangle.Width / (double)subFrame.ClipRect.Width;
                var vRatio   = (double)Renderer.TargetRectangle.Height / (double)subFrame.ClipRect.Height;
                var x        = (float)(point.X * hRatio);
                var y        = (float)(point.Y * vRatio);
                var width    = (float)(size.Width * hRatio);
                var height   = (float)(size.Height * vRatio);

                subFrameRectangles[i] = new SharpDX.RectangleF(x, y, width, height);
            }

            return subFrameRectangles;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateActiveSample(MediaSample sample)
        {
            // The active sample is created once and then reused; each update copies into it.
            if (mActiveSample == null)
                mActiveSample = new MediaSample();

            mActiveSample.Copy(sample);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartFromFreshClock(bool dropPreProcessedSamples)
        {
            // Drains mDecodedSamples so that a rebuilt order, minus freed samples, can go back
            // into both queues; the caller has emptied mPreProcessedSamples, so each kept sample
            // is listed there once.
            var samplesToKeep = new Queue<MediaSample>();

            MediaSample obj;
            while (mDecodedSamples.Dequeue(out obj))
            {
                // Samples are discarded only when playback was running; when paused, every decoded
                // sample is kept.
                var tooOld = dropPreProcessedSamples && WouldBeTooOldAfterReset(obj.SampleTimeMicroSec);
                if (!tooOld)
                    samplesToKeep.Enqueue(obj);
                else
                    obj.Free();
            }

            // Kept samples go back in their original order, so the queues stay sorted by decode
            // order.
            while (samplesToKeep.Count > 0)
            {
                obj = samplesToKeep.Dequeue();
                mDecodedSamples.Enqueue(obj);
                mPreProcessedSamples.Enqueue(obj);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WouldBeTooOldAfterReset(long sampleTimestamp)
        {
            var referenceTime = Atomic.Read64(ref mRefClock);
            // Without a recorded reference time no sample can be judged old.
            if (referenceTime == 0)
                return false;

            // Samples older than the reference time plus 250 ms are old: with a reference of 10
            // 000 000, a sample at 10 200 000 gives -50 000 and is dropped, while one at 10 300
            // 000 is kept.
            var effectiveTimestamp = referenceTime + (1000000 / 4);
            var adjustment = GetReferenceTimeAdjustment(effectiveTimestamp, sampleTimestamp);

            return adjustment < 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static long GetReferenceTimeAdjustment(long referenceTime, long sampleTimestamp)
        {
            return sampleTimestamp - referenceTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PreProcessASample()
        {
            // While the renderer's queue is full no sample is taken, and the thread waits for the
            // presenter's next wake-up.
            if (Renderer.IsRenderQueueFull)
                return false;
                
            MediaSample obj;
            if (!mPreProcessedSamples.Dequeue(out obj))
                return false;

            // The sample moves on to mRenderedSamples even when frame-rate conversion marked it
            // dropped, so the presenter can count it and free its buffer.
            PreProcessASample(obj);
            mRenderedSamples.Enqueue(obj);

            // Setting its own event makes the post-processing loop run again at once for the next
            // sample while the renderer queue has room.
            if (!Renderer.IsRenderQueueFull)
                mSampleReadyEvent.Set(); //Wake up this thread again for the next sample.

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool UpdateFrameRateConversion(MediaSample sample)
        {
            var frcRefClock   = Atomic.Read64(ref mFrcRefClock);
            var sampleTime    = sample.SampleTimeMicroSec;
            // The display interval is scaled by the playback rate: at rate 2.0 the clock advances
            // twice as far per sample.
            var frameInterval = GetPreferredFrameInterval()*Atomic.Read64(ref mPlaybackRate);
            var intervalUsec  = (long) HighResTimer.QpcToUsec(frameInterval);

            // A zero clock is seeded just before the sample, by the smaller of 50 ms and one
            // interval.
            if (frcRefClock == 0)
                frcRefClock = sampleTime - Math.Min(50000, intervalUsec);
            // If the clock has reached the sample time, the display is outrunning the source and a
            // drop is requested: at 24 Hz display (41 667 µs) with a 60 fps source, samples 1 000
            // 000, 1 016 667 and 1 033 333 push the clock to 1 000 000 and 1 041 667, and the
            // third sample is dropped.
            if (frcRefClock >= sampleTime)
                mResetFrcRefClock = !mResetRendering;
            else
                frcRefClock += intervalUsec;

            Atomic.Write64(ref mFrcRefClock, frcRefClock);

            if (!mResetFrcRefClock)
            {
                return true;
            }

            // The request is consumed by this one sample; the next sample is handled normally.
            mResetFrcRefClock = false;
            sample.DropFrame  = true;

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PreProcessASample(MediaSample obj)
        {
            if (!UpdateFrameRateConversion(obj))
                return;

            var sampleTime = obj.SampleTimeMicroSec;
            var lockTaken = false;
            try
            {
                // mDeviceLock keeps OnFrame and redraws from drawing on the device during this
                // render.
                Monitor.Enter(mDeviceLock, ref lockTaken);

                mPlayerStats.RenderBegin();

                // A sample the renderer declines keeps its earlier PresentFrame value, and its
                // skipping is only traced.
                if (Renderer.Render(sampleTime, obj.FrameBuffer,
                                                obj.SubFrameBuffers,
                                                obj.SubFrameSizes,
                                                ComputeSubFrameRects(obj.SubFrames),
                                                false))
                    obj.PresentFrame = RedrawCurrentFrame();
                else
                    Trace.WriteLine(Localization.Strings.CurrentFrameCanBeSkipped);
                
                // Waiting for the GPU here means the presenter later finds the frame already
                // finished.
                Renderer.FlushGpu(Ixvanor.D3D9VideoRenderer.GpuFlushOption.Wait);
                
                mPlayerStats.RenderEnd();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(mDeviceLock);
            }

            Control.DoAsync(() => OutputFrame(sampleTime));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReleaseAllQueues()
        {
            // The other two queues are only emptied; the samples are freed once, through
            // mDecodedSamples.
            ReleaseFrameQueue();
            ReleaseRenderQueue();

            // Clear the queue
            MediaSample obj;
            while (mDecodedSamples.Dequeue(out obj))
                obj.Free(); // Release in case they have not been processed.
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshBufferedFrameRateConversion(bool playbackIsPaused = false)
        {
            // FrcActive is recomputed on every present, so changes in measured rates take effect
            // at the next frame.
            FrcActive = false;

            // Conversion is off for untimed presents (paused, stepping or redrawing) and when the
            // setting is disabled.
            if (playbackIsPaused || EnableFrameRateConversion == false)
                return;

            // Conversion is turned on only when the rates are known, the source is slower than the
            // display, the user's limits allow it, and the two rates differ by at least 1 Hz.
            if (!ShouldSkipFrc(skipWhenRateUnknown: true,
                               skipWhenSourceFaster: true,
                               skipWhenBelowDoubleRate:
                                           EnableFrcOnlyWhenDisplayRateAboveDouble,
                               skipWhenRateMultiple:
                                           DisableFrcWhenDisplayRateMultiple))
            {
                FrcActive = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnhanceAudio()
        {
            SetRendererThreadPrio(WinApi.ThreadPriority.THREAD_PRIORITY_TIME_CRITICAL);
            Thread.CurrentThread.Name = "IXVANOR: Post Processing";

            // Index 0 is the sample-ready event, so any other result means termination and the
            // loop returns.
            var waitHandles = new WaitHandle[] { mSampleReadyEvent, mAudioThread.TerminateEvent};

            while (!mAudioThread.Terminated)
            {
                // wait for signal
                if (WaitHandle.WaitAny(waitHandles) != 0)
                    return;

                // mLock makes DoOnUiThread and the other callers that take all three locks wait
                // until this step has finished.
                lock (mLock)
                {
                    if (!PreProcessASample())
                        continue;
                    // The presenter is resumed only after a sample has been rendered, so on waking
                    // it finds something in mRenderedSamples.
                    if (!mResumePresenter)
                        continue;

                    // The request is consumed so that only one wake-up is sent per resume.
                    mResumePresenter = false;
                    mPresentEvent.Set();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderingAudioAndClock()
        {
            SetRendererThreadPrio(WinApi.ThreadPriority.THREAD_PRIORITY_TIME_CRITICAL);
            Thread.CurrentThread.Name = "IXVANOR: Presenter";

            // The presenter registers with the multimedia scheduler for the whole loop, and the
            // registration ends when the thread ends.
            using (new AvPriorityThread(AvPriorityThreadTask.ProAudio))
            {
                // Index 0 is mPresentEvent; any other result means termination.
                var waitHandles = new WaitHandle[] { mPresentEvent, mBackgroundThread.TerminateEvent };

                while (!mBackgroundThread.Terminated)
                {
                    if (WaitHandle.WaitAny(waitHandles) != 0)
                        return;

                    // mRenderLock is held through the whole presenting loop, which runs until
                    // mPlayEventSet is cleared; after it ends, the graph's reference time is
                    // recorded for WouldBeTooOldAfterReset.
                    lock (mRenderLock)
                    {
                        mPresenterActive = true;
                        AudioRenderingPipeline();
                        Atomic.Write64(ref mRefClock, Video.ReferenceTime);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetSampleFromRenderOutputBuffer(out MediaSample obj)
        {
            // Yields up to 200 times for a fast hand-off, then sleeps between tries; either way it
            // returns false as soon as playback stops with the queue still empty.
            for (int i = 0; i < 200; i++)
            {
                if (mRenderedSamples.Dequeue(out obj)) return true;
                if (!mPlayEventSet) return false;
                Thread.Yield();
            }
            while (!mRenderedSamples.Dequeue(out obj))
            {
                if (!mPlayEventSet) return false;
                HighResTimer.Sleep(1000);
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderingPipeline()
        {
            // Used for stepping: the sample is presented at once, without clock timing or
            // frame-rate conversion.
            Atomic.Write64(ref mLastDecodedFrameReceiveTimestamp, HighResTimer.TickCount);

            MediaSample obj;
            if(!GetSampleFromRenderOutputBuffer(out obj)) return;

            try
            {
                mPlayerStats.UpdateReferenceTime(Video.ReferenceTimeRaw);

                // A frame the renderer did not mark for presenting still gets a present, so the
                // display cadence is kept.
                if (!obj.PresentFrame)
                {
                    FreshRefClock();
                    return;
                }

                var curTime = HighResTimer.QpcTickCount;
                long lastRenderTime;
                // A timestamp of 0 turns frame-rate conversion off for this present.
                if (!WaitTillBackBufferAvailable(curTime, 0, false, out lastRenderTime))
                    return;

                mPlayerStats.AddFrameRateData(HighResTimer.QpcTickCount);
                mPlayerStats.AddPresentDurationData(lastRenderTime);
                UpdateActiveSample(obj);

                var sampleTime = obj.SampleTimeMicroSec;
                Control.DoAsync(() => UpdatePosition(sampleTime));
            }
            finally
            {
                // Whatever happened, one sample is freed from the head of mDecodedSamples, the
                // oldest one, and post-processing is woken to refill the pipeline.
                if (mDecodedSamples.Dequeue(out obj))
                {
                    obj.Free();
                    mSampleReadyEvent.Set(); //Wake up worker thread.
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AudioRenderingPipeline()
        {
            if (!mPlayEventSet)
                return;

            Atomic.Write64(ref mLastDecodedFrameReceiveTimestamp, HighResTimer.TickCount);

            // Each pass presents one rendered sample; the loop ends when playback stops or no
            // sample arrives before that.
            while (mPlayEventSet)
            {
                MediaSample obj;
                if(!GetSampleFromRenderOutputBuffer(out obj)) return;

                try
                {
                    // The stats receive the graph's raw reference time for their clock-deviation
                    // figures.
                    mPlayerStats.UpdateReferenceTime(Video.ReferenceTimeRaw);

                    if (!obj.PresentFrame)
                    {
                        FreshRefClock();
                    }
                    else if (!obj.DropFrame)
                    {
                        var startTime = HighResTimer.QpcTickCount;
                        var sampleTime = obj.SampleTimeMicroSec;

                        //Delay
                        var refTimeAdjustment  = GetAudioDelay(sampleTime);
                        var timeToDisplay      = startTime + HighResTimer.UsecToQpc(refTimeAdjustment);
                        // UpdateTimestamps sees the same delay, and when the frame is late enough
                        // it sets a drop threshold or requests a clock reset.
                        UpdateTimestamps(sampleTime, refTimeAdjustment);
                    
                        long presentTime;
                        // The next sample's due time is passed for frame-rate conversion, and
                        // duplicate counting is allowed except right after a reset.
                        if (WaitTillBackBufferAvailable(timeToDisplay,
                                                        GetRenderTimestamp(timeToDisplay, obj),
                                                        !mResetRendering, out presentTime))
                        {
                            mPlayerStats.AddFrameRateData(HighResTimer.QpcTickCount);
                            mPlayerStats.AddPresentDurationData(presentTime);

                            UpdateActiveSample(obj);

                            Control.DoAsync(() => UpdatePosition(sampleTime));
                        }

                        // After the first timed present following a reset, drops and duplicates
                        // are counted again.
                        mResetRendering = false;
                    }
                    else if (!mResetRendering && !mChangingFullScreen)
                    {
                        // Frames marked by frame-rate conversion are only counted; their buffers
                        // are freed in the finally block like all others.
                        mPlayerStats.IncrementDroppedFrameCount(1);
                    }
                }
                finally
                {
                    // One sample is freed from the head of mDecodedSamples per pass, keeping the
                    // number of held buffers bounded, and post-processing is woken.
                    if (mDecodedSamples.Dequeue(out obj))
                    {
                        obj.Free();
                        mSampleReadyEvent.Set(); //Wake up worker thread.
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetRenderTimestamp(long timeToDisplay, MediaSample obj)
        {
            // Peek leaves the next sample queued for the following pass.
            MediaSample nextSample = mRenderedSamples.Peek();
            if (nextSample != null)
            {
                // A following frame that will not be presented gives no target, and frame-rate
                // conversion is turned off for this present.
                if (!nextSample.PresentFrame)
                    return 0;

                // The next frame's due time is this frame's time plus their sample-time gap, so
                // samples at 1 000 000 and 1 041 708 put it 41 708 µs later.
                timeToDisplay += HighResTimer.UsecToQpc(nextSample.SampleTimeMicroSec - obj.SampleTimeMicroSec);
            }
            else
            {
                // With conversion active, a missing next frame is counted as one dropped frame.
                if (FrcActive && !mResetRendering && !mChangingFullScreen)
                {
                    mPlayerStats.IncrementDroppedFrameCount(1);
                }
                return 0;
            }

            return timeToDisplay;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateTimestamps(long sampleTime, long curTime)
        {
            // The curTime argument is the frame's delay in microseconds; frames up to 80 ms late
            // are tolerated, but after a pause of more than 250 000 ticks any lateness counts.
            var playPosSmoothRender = -80 * 1000; // -80ms
            if ((HighResTimer.TickCount - Atomic.Read64(ref mLastDecodedFrameReceiveTimestamp)) >
                250 * 1000 /* 250ms */)
                playPosSmoothRender = 0;

            // Only early frames refresh the activity time, so a run of late frames eventually
            // tightens the threshold to zero.
            if (curTime > 0)
                Atomic.Write64(ref mLastDecodedFrameReceiveTimestamp, HighResTimer.TickCount);

            if (curTime >= playPosSmoothRender)
                return;

            TraceLog(-curTime);
            // Beyond one second late, incoming samples up to one second past the reference time
            // are dropped: a sample at 5 000 000 with a delay of -1 500 000 sets the threshold to
            // 7 500 000.
            if (curTime < -1000 * 1000)
                Atomic.Write64(ref UpdatePresentPos, sampleTime - curTime + 1000 * 1000);
            else
                mResetFrcRefClock = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private double GetPreferredFrameInterval()
        {
            //VSyncIntervalQpc is the QPC interval at which the monitor is updated.
            return Renderer.VSyncIntervalQpc/(1.0 - Renderer.VSyncVariance);
        }

        /// <summary>
        /// Renders the final frame (after a seek).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RedrawPrevFrame(MediaSample sample)
        {
            // Nothing has been presented yet, so there is nothing to redraw.
            if (sample == null)
                return;

            var lockTaken = false;
            try
            {
                Monitor.Enter(mDeviceLock, ref lockTaken);
                // The final-render flag is passed as for a seek; a frame the renderer declines is
                // left undrawn.
                if (!Renderer.Render(sample.SampleTimeMicroSec, sample.FrameBuffer,
                                                                sample.SubFrameBuffers,
                                                                sample.SubFrameSizes,
                                                                ComputeSubFrameRects(sample.SubFrames),
                                                                true)) return;
                sample.PresentFrame = RedrawCurrentFrame();
                if (sample.PresentFrame)
                    WaitTillPresent();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(mDeviceLock);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WaitTillPresent()
        {
            // Refreshing the activity time keeps UpdateTimestamps at its normal threshold for the
            // frames after a redraw.
            Atomic.Write64(ref mLastDecodedFrameReceiveTimestamp, HighResTimer.TickCount);

            var lockTaken = false;
            try
            {
                Monitor.Enter(mDeviceLock, ref lockTaken);

                // The GPU finishes the frame before it is presented now, without timing or
                // conversion; mDeviceLock is re-entered if the caller already holds it.
                Renderer.FlushGpu(Ixvanor.D3D9VideoRenderer.GpuFlushOption.Wait);
                long lastRenderTime;
                return WaitTillBackBufferAvailable(/* present time */ HighResTimer.QpcTickCount,
                                                   /* timestamp */ 0, false,
                                                   out lastRenderTime);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(mDeviceLock);
            }
        }     


        /// <summary>
        /// Renders nothing to keep a steady frame rate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FreshRefClock()
        {
            // The back buffer is cleared, then presented with blocking, and with a target of zero
            // the wait for a display time ends at once.
            Renderer.RenderBackBuffer(true, false, 0f);
            long lastRenderTime;
            RenderToBackBuffer(0, 0, true, false, out lastRenderTime);
        }

        /// <summary>
        /// Wait until it is an right timing to display a next frame.
        /// Render to back surface.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WaitTillBackBufferAvailable(long timeToDisplay, long timestamp, bool allowDup, out long lastPresentTimeUsec)
        {
            var targetTime = timeToDisplay;
            // Aiming 500 µs early leaves time for the present call to reach the refresh.
            timeToDisplay = timeToDisplay - HighResTimer.UsecToQpc(500); // 500us margin

            var preferredFrameIntervalQpc = GetPreferredFrameInterval();

            //Count repeated frames when more than 2.5 frame periods passed since the previous frame.
            if (allowDup)
            {
                var prevTimeToDisplay = Atomic.Read64(ref mPreviousRenderTimestamp);
                if (prevTimeToDisplay > 0)
                {
                    // Gaps longer than 2.5 frame periods count as repeats: a gap of 3.2 periods
                    // adds 2 repeated frames.
                    var frames = (timeToDisplay - prevTimeToDisplay)/preferredFrameIntervalQpc;
                    if (frames > 2.5 && !mChangingFullScreen)
                        mPlayerStats.IncrementRepeatedFrameCount((int) (frames) - 1);
                }
            }
            Atomic.Write64(ref mPreviousRenderTimestamp, timeToDisplay);

            // A zero timestamp means no next frame is known, which turns conversion off.
            RefreshBufferedFrameRateConversion(timestamp == 0);

            if (!FrcActive)
            {
                long scanOutTime = 0;
                AlignToVSync(ref timeToDisplay, out scanOutTime, ref scanOutTime, out scanOutTime);
            }
            else if (timeToDisplay > HighResTimer.QpcTickCount &&
                     !RenderWithFrc(ref timeToDisplay, timestamp, targetTime - (long) preferredFrameIntervalQpc,
                                    allowDup, out lastPresentTimeUsec))
            {
                Renderer.RenderBackBuffer(false, false, 0f);
                //Present
                SharpDX.Result presentResult;
                long presentTime;
                TryPresent(true, out presentResult, out presentTime);
                return true;
            }

            // The plain path renders the back buffer and then presents it at the target time,
            // retrying if the GPU is still drawing.
            Renderer.RenderBackBuffer(false, false, 0f);

            //Present
            return RenderToBackBuffer(timeToDisplay, targetTime, false, allowDup,
                    out lastPresentTimeUsec);
        }

        /// <summary>
        /// Moves the present times to the scan-out of the refresh they fall in.
        /// </summary>
        /// <returns>False if one of the times is not in the future.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AlignToVSync(ref long presentTime, out long scanOutTime, ref long nextPresentTime, out long nextScanOutTime)
        {
            scanOutTime = 0;
            nextScanOutTime = 0;

            double vsyncInterval = Renderer.VSyncIntervalQpc;
            var now = HighResTimer.QpcTickCount;
            var linesLeft = Renderer.ScanLineCount - Renderer.CurrentScanLine;
            // The next vertical sync is estimated from the scan lines left in the current refresh.
            double nextVSync = now + linesLeft*Renderer.QpcPerScanLine;

            // Each time is moved back to the start of the whole refresh it falls in: with a
            // 1000-tick interval and the next sync at 5000, a present time of 7300 lands on
            // scan-out 7000 and becomes 7000 plus twice the blanking time.
            double untilPresent = presentTime - nextVSync;
            var refreshes = -1;
            if (untilPresent > 0)
                refreshes = (int) (untilPresent/vsyncInterval);

            double untilNextPresent = nextPresentTime - nextVSync;
            var nextRefreshes = -1;
            if (untilNextPresent > 0)
                nextRefreshes = (int) (untilNextPresent/vsyncInterval);

            // If either time is at or before the next sync, nothing is changed and false is
            // returned.
            if (refreshes < 0 || nextRefreshes < 0)
                return false;

            var vblank = (long) Renderer.VBlankQpc;
            scanOutTime = (long) (nextVSync + refreshes*vsyncInterval);
            presentTime = scanOutTime + vblank*2;
            nextScanOutTime = (long) (nextVSync + nextRefreshes*vsyncInterval);
            nextPresentTime = nextScanOutTime + vblank*2;
            return true;
        }

        /// <returns>False if the frame was presented with frame-rate conversion and the next
        /// frame is due within 1.85 refreshes.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RenderWithFrc(ref long timeToDisplay, long timestamp, long targetTime, bool allowDup, out long lastPresentTimeUsec)
        {
            lastPresentTimeUsec = 0;
            double vsyncInterval = Renderer.VSyncIntervalQpc;
            var presentTime = timeToDisplay;
            long scanOutTime;
            long nextScanOutTime;

            // If either time cannot be aligned, the caller presents by its plain path.
            if (!AlignToVSync(ref presentTime, out scanOutTime, ref timestamp, out nextScanOutTime))
                return true;

            var ticksUntilNextFrame = nextScanOutTime - scanOutTime;

            // The fraction of a refresh between the requested time and its scan-out tells the
            // renderer how far to blend toward the next frame.
            var renderFrameNowOffsetF = (timeToDisplay - scanOutTime)/vsyncInterval;

            // Presenting one refresh before the aligned time lets this frame be shown in the
            // refresh before the target.
            timeToDisplay = presentTime - (long) vsyncInterval;

            if (Renderer.RenderBackBuffer(false, true, (float) renderFrameNowOffsetF))
            {
                RenderToBackBuffer(timeToDisplay, targetTime, false, allowDup,
                                   out lastPresentTimeUsec);

                // If the next frame's scan-out comes less than 1.85 refreshes later, for example
                // 1500 ticks at a 1000-tick interval, false makes the caller present again at
                // once.
                if (ticksUntilNextFrame < vsyncInterval*1.85)
                    return false;

                // Moving the time one tick later keeps the caller's following present after this
                // one.
                timeToDisplay += 1;
            }
            else
            {
                // A blend the renderer could not produce is counted as a dropped frame.
                mPlayerStats.IncrementDroppedFrameCount(1);
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RenderToBackBuffer(long timeToDisplay, long targetTime,
                                         bool clear, bool allowDuplicate,
                                         out long lastPresentTimeUsec)
        {
            lastPresentTimeUsec = 0;
            // A wait aborted by mRenderEvent means playback has stopped, and the frame is not
            // presented.
            if (!WaitForTargetTimeStamp(timeToDisplay))
                return false; // bail out if playback has stopped

            // A frame presented more than one frame period after its target counts as delayed, but
            // only for timed presents.
            var isDelayed = HighResTimer.QpcTickCount > targetTime + GetPreferredFrameInterval();

            SharpDX.Result presentResult;
            var wasPresented = TryPresent(clear, out presentResult, out lastPresentTimeUsec);

            if (isDelayed && allowDuplicate && !mChangingFullScreen)
                mPlayerStats.IncrementDelayedFrameCount(1);

            if (wasPresented == false) return false;

            if (presentResult.Success)
                return true;

            // A present that failed because the GPU was still drawing is retried until the
            // deadline.
            var deadline = GetPresentRetryDeadline(timeToDisplay);
            return RetryPresent(presentResult, deadline, allowDuplicate, out lastPresentTimeUsec);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetPresentRetryDeadline(long timeToDisplay)
        {
            // When the rates need conversion but it is not active, retries may run for 200 ms;
            // otherwise only for one frame period.
            if (!ShouldSkipFrc(true, true, false, false) && !FrcActive)
                return timeToDisplay + HighResTimer.UsecToQpc(200000);

            return timeToDisplay + (long) GetPreferredFrameInterval();
        }

        /// <summary>
        /// True if the source and display rates need no frame-rate conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShouldSkipFrc(bool skipWhenRateUnknown = false, bool skipWhenSourceFaster = false,
                                   bool skipWhenBelowDoubleRate = false, bool skipWhenRateMultiple = false)
        {
            // Before a video Load there are no stats, and conversion is not ruled out.
            if (mPlayerStats == null)
                return false;

            // The measured source interval is scaled by the playback rate, with a fallback to the
            // nominal frame rate while no measurement exists.
            double sourceIntervalUsec = mPlayerStats.ActualSourceVideoIntervalUsec/Atomic.Read64(ref mPlaybackRate);
            if (sourceIntervalUsec < 0.01 && Fps > 0.01)
                sourceIntervalUsec = 1000000.0/Fps;

            double displayIntervalUsec = HighResTimer.QpcToUsec(Renderer.VSyncIntervalQpc);

            if (skipWhenRateUnknown && sourceIntervalUsec < 0.01)
                return true;
            if (skipWhenSourceFaster && sourceIntervalUsec < displayIntervalUsec)
                return true;
            if (skipWhenBelowDoubleRate && sourceIntervalUsec < displayIntervalUsec*2)
                return true;
            if (skipWhenRateMultiple && IsDisplayRateMultiple(sourceIntervalUsec, displayIntervalUsec))
                return true;

            // Rates within 1 Hz of each other need no conversion: a 23.976 fps source on a 24 Hz
            // display differs by 0.024 Hz.
            return Math.Abs(1000000.0/displayIntervalUsec - 1000000.0/sourceIntervalUsec) < 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsDisplayRateMultiple(double sourceIntervalUsec, double displayIntervalUsec)
        {
            var displayRate = 1000000.0/displayIntervalUsec;
            var sourceRate = 1000000.0/sourceIntervalUsec;
            // The display rate plus 0.5 is rounded with the default to-even rounding, then taken
            // modulo the source rate: a 60 Hz display gives 60, so 30 fps leaves 0 and counts as a
            // multiple, while 25 fps leaves 10 and does not.
            return (int) Math.Round(displayRate + 0.5)%(int) Math.Round(sourceRate) <= 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryPresent(bool blocking, out SharpDX.Result result, out long lastPresentTimeUsec)
        {
            // A false return from the renderer means nothing was presented, and no glitch is
            // counted.
            var presented = Renderer.Present(false, blocking, out result, out lastPresentTimeUsec);
            if (!presented)
                return false;

            // Only errors other than the still-drawing result count as present glitches.
            if (!result.Success && result != Renderer.FrameComposer.ErrorWasStillDrawingResult)
                mPlayerStats.IncrementPresentGlitchCount(1);

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool RetryPresent(SharpDX.Result result, long deadline, bool countDropped, out long lastPresentTimeUsec)
        {
            lastPresentTimeUsec = 0;
            //The GPU is still busy; keep retrying until the deadline passes.
            while (result == Renderer.FrameComposer.ErrorWasStillDrawingResult)
            {
                if (HighResTimer.QpcTickCount > deadline)
                    break;

                HighResTimer.Sleep(500);
                if (!TryPresent(false, out result, out lastPresentTimeUsec))
                    break;
            }

            // A frame still not presented at the deadline counts as dropped, unless the caller
            // asked not to count it.
            if (countDropped && !mChangingFullScreen && result == Renderer.FrameComposer.ErrorWasStillDrawingResult)
                mPlayerStats.IncrementDroppedFrameCount(1);

            return result.Success;
        }

        /// <returns>False if the wait was aborted.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool WaitForTargetTimeStamp(long timeToDisplay)
        {
            // The remaining time is computed in milliseconds minus 2; with less than about 2.5 ms
            // left the method returns at once.
            var waitMs = HighResTimer.QpcToUsec((double) (timeToDisplay - HighResTimer.QpcTickCount))/1000.0;
            waitMs -= 2.0;
            var waitUsec = (long) Math.Round(waitMs)*1000;
            if (waitUsec <= 0)
                return true;

            // Sleeps in short slices, each cut short by mRenderEvent, until 1750 µs remain, then
            // spins until 1000 QPC ticks before the target; for a frame 10 ms ahead it sleeps
            // about 8.25 ms and spins the rest.
            while (HighResTimer.QpcTickCount < timeToDisplay - HighResTimer.UsecToQpc(1750))
            {
                if (!HighResTimer.Sleep(500, mRenderEvent))
                    return false;
            }

            while (HighResTimer.QpcTickCount < timeToDisplay - 1000)
            {
            }

            return true;
        }

        /// <summary>
        /// Offset of the sample time from the current reference time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetAudioDelay(long sampleTime)
        {
            // When not playing, frames are due immediately.
            if (!mPlayEventSet)
            {
                return 0;
            }

            return sampleTime - Video.ReferenceTime;
        }

        private static void TraceLog(long wait)
        {
            Trace.WriteLine("ResetMonitorOffset = {0}ms", wait/1000.0f);
        }

        private bool IsFrameFormatRgb(FrameBufferInputFormat format)
        {
            // Only the three RGB formats count; all YUV formats return false.
            bool ret = false;
            switch(format)
            {
                case FrameBufferInputFormat.Rgb24:
                case FrameBufferInputFormat.Rgb32:
                case FrameBufferInputFormat.Argb32:
                    ret = true;
                    break;
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetRenderVideoInfo(string fileName, FrameBufferInputFormat renderFrameFormat, int aspectRatioX, int aspectRatioY,
            YuvColorimetric convYuvColorimetric, InterlaceFlags convInterlaceFlags, PointF chromaOffset)
        {
            var info = Video.VideoInfo;
            // Either aspect-ratio value being zero makes the stream's own ratio replace both.
            if (aspectRatioX == 0 || aspectRatioY == 0)
            {
                aspectRatioX = info.PictAspectRatioX;
                aspectRatioY = info.PictAspectRatioY;
            }

            var frameWidth = info.BmiHeader.Width;
            var frameHeight = info.BmiHeader.Height;

            if (IsFrameFormatRgb(renderFrameFormat))
            {
                // RGB input always uses FullRangePc2020, whatever the caller asked for.
                mColorimetric = YuvColorimetric.FullRangePc2020;
                Renderer.YuvColorimetric = mColorimetric;
            }
            else
            {
                mColorimetric = GetColorimetric(info);

                // Auto resolves to the stream-derived colorimetry; any explicit choice overrides
                // it.
                if(convYuvColorimetric == YuvColorimetric.Auto)
                    convYuvColorimetric = mColorimetric;

                Renderer.YuvColorimetric = convYuvColorimetric;
            }

            Renderer.ChromaOffset          = chromaOffset;
            Renderer.SetVideoParams(fileName, renderFrameFormat, frameWidth, frameHeight,
                                    aspectRatioX, aspectRatioY, convInterlaceFlags, Fps);

            mRenderFrameFormat = renderFrameFormat;
            // Rendering counts as initialised only after the renderer has its video parameters.
            mRenderInitialized = true;
            // The graph is told the colorimetry the renderer finally uses.
            Video.UpdateYuvColorimetric(Renderer.YuvColorimetric);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static YuvColorimetric GetColorimetric(VideoInfo info)
        {
            ExtendedFormat format = info.DxvaExtendedFormat;
            // Full-range streams map to the FullRangePc variants and limited-range streams to the
            // ITU ones, and a known matrix other than BT.709 maps to 601; an unexpected range
            // throws.
            switch (format.NominalRange)
            {
                case NominalRange.Unknown:
                    return GetDefaultColorimetric(info);
                case NominalRange.From0To255:
                    switch (format.VideoTransferMatrix)
                    {
                        case Dxva.VideoTransferMatrix.Unknown:
                            return GetFullRangeColorimetric(info);
                        case Dxva.VideoTransferMatrix.Bt709:
                            return YuvColorimetric.FullRangePc709;
                        default:
                            return YuvColorimetric.FullRangePc601;
                    }
                case NominalRange.From16To235:
                case NominalRange.From48To208:
                    switch (format.VideoTransferMatrix)
                    {
                        case Dxva.VideoTransferMatrix.Unknown:
                            return GetDefaultColorimetric(info);
                        case Dxva.VideoTransferMatrix.Bt709:
                            return YuvColorimetric.ItuBt709;
                        default:
                            return YuvColorimetric.ItuBt601;
                    }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static YuvColorimetric GetDefaultColorimetric(VideoInfo info)
        {
            var videoWidth = info.BmiHeader.Width;
            var videoHeight = info.BmiHeader.Height;
            // Both dimensions must be under the limit: 1280×720 and 1280×544 fall to 709,
            // 1920×1080 to 709, and 3840×2160 to 2020.
            if (videoWidth < 1280 && videoHeight < 720)
                return YuvColorimetric.ItuBt601;

            if (videoWidth < 3840 && videoHeight < 2160)
                return YuvColorimetric.ItuBt709;

            return YuvColorimetric.ItuBt2020;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static YuvColorimetric GetFullRangeColorimetric(VideoInfo info)
        {
            var videoWidth = info.BmiHeader.Width;
            var videoHeight = info.BmiHeader.Height;
            // Uses the same size limits as GetDefaultColorimetric, returning the full-range
            // variants.
            if (videoWidth < 1280 && videoHeight < 720)
                return YuvColorimetric.FullRangePc601;

            if (videoWidth < 3840 && videoHeight < 2160)
                return YuvColorimetric.FullRangePc709;

            return YuvColorimetric.FullRangePc2020;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static FrameBufferInputFormat GetFrameBufferInputFormat(Guid guid)
        {
            // YV12, and any subtype not listed, map to Yv12; Load rejects unlisted subtypes before
            // this is called.
            var renderVideoOutputFormat = FrameBufferInputFormat.Yv12;
            if (guid == MediaSubType.NV12)
                renderVideoOutputFormat = FrameBufferInputFormat.Nv12;
            else if (guid == MEDIASUBTYPE_P010)
                renderVideoOutputFormat = 
                    FrameBufferInputFormat.P010;
            else if (guid == MEDIASUBTYPE_P016)
                renderVideoOutputFormat = FrameBufferInputFormat.P016;
            else if (guid == MediaSubType.UYVY)
                renderVideoOutputFormat = FrameBufferInputFormat.Uyvy;
            else if (guid == MediaSubType.YUY2)
                renderVideoOutputFormat = FrameBufferInputFormat.Yuy2;
            else if (guid == MEDIASUBTYPE_P210)
                renderVideoOutputFormat = FrameBufferInputFormat.P210;
            else if (guid == MEDIASUBTYPE_P216)
                renderVideoOutputFormat =
                    FrameBufferInputFormat.P216;
            else if (guid == MEDIASUBTYPE_P410)
                renderVideoOutputFormat = FrameBufferInputFormat.P410;
            else if (guid == MediaSubType.AYUV)
                renderVideoOutputFormat = FrameBufferInputFormat.Ayuv;
            else if (guid == MEDIASUBTYPE_V210)
                renderVideoOutputFormat = FrameBufferInputFormat.V210;
            else if (guid == MEDIASUBTYPE_V410)
                renderVideoOutputFormat = FrameBufferInputFormat.V410;
            else if (guid == MediaSubType.RGB24)
                renderVideoOutputFormat = FrameBufferInputFormat.Rgb24;
            else if (guid == MediaSubType.RGB32)
                renderVideoOutputFormat = FrameBufferInputFormat.Rgb32;
            else if (guid == MEDIASUBTYPE_ARGB32)
                renderVideoOutputFormat = FrameBufferInputFormat.Argb32;

            return renderVideoOutputFormat;
        }

        #endregion Private

        #region RendererActions

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupVideoRendererAndPresenter(Form videoForm, FrameComposerType frameComposerType, int hdrCodepath, bool reinit10bit, bool hdr10Present, bool useCurve)
        {
            ReleaseRenderer();

            Utilities.SafeDispose.Dispose(ref mPlayerStatsPresenter);

            // If the requested composer throws a SharpDX exception, a software composer is tried;
            // a second failure propagates to the caller.
            try
            {
                Renderer = new Ixvanor.D3D9VideoRenderer.VideoRenderer(Control, videoForm, frameComposerType, hdrCodepath, reinit10bit, hdr10Present, useCurve);
            }
            catch (SharpDX.SharpDXException)
            {
                frameComposerType = FrameComposerType.Software;
                Renderer = new Ixvanor.D3D9VideoRenderer.VideoRenderer(Control, videoForm, frameComposerType, hdrCodepath, reinit10bit, hdr10Present, useCurve);
            }

            var dx9 = Renderer.FrameComposer;
            // Device state changes are forwarded as renderer errors, and the overlay hook draws
            // the stats.
            dx9.DeviceLost += RendererDeviceLost;
            Renderer.PaintOverlay += VideoRendererPaintOverlay;

            mPlayerStatsPresenter = new StatsPresenter(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void VideoRendererPaintOverlay(object sender, PaintOverlayEventArgs e)
        {
            if (mPlayerStats == null)
                return;

            // The overlay shows the drop threshold, the requested decoder queue length, the
            // playing flag and the playback rate alongside the stats.
            mPlayerStatsPresenter.PaintPlayerStats(
                mPlayerStats, e.ClipRectangle.Height, Atomic.Read64(ref UpdatePresentPos),
                mRequestedDecoderLength, mPlayEventSet, Atomic.Read64(ref mPlaybackRate));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RendererDeviceLost(object sender, DeviceLostEventArgs e)
        {
            RendererErrorType errorType;
            switch (e.DeviceState)
            {
                // A device back in the Ok state raises nothing; an unknown state throws.
                case DeviceState.Ok:
                    return;
                case DeviceState.Lost:
                    errorType = RendererErrorType.DeviceLost;
                    break;
                case DeviceState.Reset:
                    errorType = RendererErrorType.DeviceReset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            HandleRendererError(errorType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleRendererError(RendererErrorType errorType)
        {
            Trace.WriteLine("Handling dx device error: {0}\nStack: {1}", errorType.ToString(), Environment.StackTrace);
            // The error is logged here and raised on the UI thread through Control.DoAsync.
            Control.DoAsync(() => OnRendererError(errorType));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetRendererThreadPrio(WinApi.ThreadPriority priority)
        {
            WinApi.SetThreadPriority(WinApi.GetCurrentThread(), priority);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetResizeTimerTimerTick(object sender, EventArgs e)
        {
            // Stopping the timer makes each burst of resizes refresh only once.
            mResizeTimer.Stop();
            RefreshRenderer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearBackBuffer(bool playbackWasPaused)
        {
            var lockTaken = false;
            try
            {
                // Clearing takes mDeviceLock so it never overlaps a frame being drawn; the paused
                // flag is ignored.
                Monitor.Enter(mDeviceLock, ref lockTaken);
                Renderer.Clear();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(mDeviceLock);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshRendererRedrawOrNot(bool wasPlaying)
        {
            // After the resize, the graph is told the renderer's colorimetry again in case the
            // renderer changed it.
            Renderer.OnWindowSizeChanged();
            if (Video != null)
                Video.UpdateYuvColorimetric(Renderer.YuvColorimetric);

            // While playing, the oldest decoded sample is redrawn; when paused, the last presented
            // one. Nothing is drawn if that sample is null.
            RedrawPrevFrame(wasPlaying ? mDecodedSamples.Peek() : mActiveSample);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RedrawPrevFrame(bool wasPlaying)
        {
            // Fits RedrawPrevFrame to the Action<bool> that DoOnUiThread expects; the flag is
            // ignored and the last presented frame is redrawn.
            RedrawPrevFrame(mActiveSample);
        }

        #endregion RendererActions

        #endregion Methods
    }
}
