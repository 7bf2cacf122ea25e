// Stand-in for LAV Splitter Source (LAV Filters' DirectShow source filter, not on this system; the
// player creates it by this class name). IFileSourceFilter.Load reads the file's Matroska header
// through MatroskaFile (an error HRESULT for a file it cannot read) and makes an output pin per kind
// of track present: "Video", "Audio", "Subtitle", each refusing another major type. IAMStreamSelect
// lists the tracks in groups 0/1/2 (video/audio/subtitle) with the active one of each flagged, and
// "S: No subtitles" last; IAMExtendedSeeking gives the chapters (from 1); IMediaSeeking the
// duration, and seeks restart the streams. While the graph runs, a thread per connected pin pushes
// a sample per block of the active track, at the block's time and of its size (the content is not
// read: the decoders make blank output), paced by the graph's position (its reference clock times
// the rate), or as fast as downstream takes them with no clock; a paused graph gets the first one
// (pre-roll). After the last block, running at the duration, it sends end-of-stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DirectShowLib;
using Stubs.DirectShow;
using Stubs.LAVFilters;

namespace Ixvanor.VideoPlayer
{
    public class LAVSplitterSource : BaseFilter, IFileSourceFilter, IAMStreamSelect, IAMExtendedSeeking, IMediaSeeking
    {
        private static readonly Guid s_ClassId = new Guid("B98D13E7-55DB-4385-A33D-09FD1BA26338");
        private static readonly Guid s_MediaTypeSubtitle = new Guid("E487EB08-6B26-4be9-9DD3-993434D313FD");

        private const int E_INVALIDARG = unchecked((int) 0x80070057);
        private const int E_UNEXPECTED = unchecked((int) 0x8000FFFF);
        private const int VFW_E_UNSUPPORTED_STREAM = unchecked((int) 0x8004022F);

        private readonly object m_Lock = new object();
        private readonly List<Thread> m_Threads = new List<Thread>();
        private readonly Dictionary<MatroskaTrackType, int> m_Active = new Dictionary<MatroskaTrackType, int>();
        private MatroskaFile m_File;
        private MatroskaTrack[] m_Streams;
        private MatroskaChapter[] m_Chapters;
        private long m_Start;
        private bool m_Stopping;

        public LAVSplitterSource() : base(s_ClassId)
        {
        }

        #region IFileSourceFilter

        public int Load(string pszFileName, AMMediaType pmt)
        {
            try
            {
                m_File = MatroskaFile.Open(pszFileName);
            }
            catch (InvalidDataException)
            {
                return VFW_E_UNSUPPORTED_STREAM;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Marshal.GetHRForException(ex);
            }
            m_Streams = m_File.Tracks.OrderBy(t => Group(t.Type)).ToArray();
            m_Chapters = m_File.Chapters.Where(c => !c.Hidden).ToArray();
            var pins = new List<IPin>();
            foreach (var type in new[] {MatroskaTrackType.Video, MatroskaTrackType.Audio, MatroskaTrackType.Subtitle})
            {
                var tracks = m_Streams.Where(t => t.Type == type).ToArray();
                if (tracks.Length == 0)
                    continue;
                // Subtitles start off unless a track asks to be shown by default.
                var active = tracks.FirstOrDefault(t => t.IsDefault) ?? tracks[0];
                m_Active[type] = type == MatroskaTrackType.Subtitle && !active.IsDefault ? 0 : active.Number;
                pins.Add(new OutputPin(this, type.ToString(), () => MediaType(Track(type))));
            }
            Pins = pins.ToArray();
            return 0;
        }

        #endregion

        #region IAMStreamSelect

        public int Count(out int pcStreams)
        {
            pcStreams = m_Streams == null ? 0 : m_Streams.Length + (HasSubtitles ? 1 : 0);
            return 0;
        }

        /// <summary>
        /// Names start with the kind ("V: ", "A: ", "S: "), then the track's name, language and codec.
        /// </summary>
        public int Info(int lIndex, out AMMediaType ppmt, out AMStreamSelectInfoFlags pdwFlags, out int plcid,
            out int pdwGroup, out string ppszName, out object ppObject, out object ppUnk)
        {
            int count;
            Count(out count);
            ppmt = null;
            pdwFlags = 0;
            plcid = 0;
            pdwGroup = 0;
            ppszName = null;
            ppObject = null;
            ppUnk = null;
            if (lIndex < 0 || lIndex >= count)
                return E_INVALIDARG;
            var track = lIndex < m_Streams.Length ? m_Streams[lIndex] : null;
            var type = track == null ? MatroskaTrackType.Subtitle : track.Type;
            ppmt = new AMMediaType {majorType = MajorType(type)};
            pdwGroup = Group(type);
            if (m_Active[type] == (track == null ? 0 : track.Number))
                pdwFlags = AMStreamSelectInfoFlags.Enabled | AMStreamSelectInfoFlags.Exclusive;
            ppszName = track == null
                ? "S: No subtitles"
                : type.ToString()[0] + ": " + string.Join(" ", new[]
                {
                    track.Name, string.IsNullOrEmpty(track.Language) ? null : "[" + track.Language + "]",
                    "(" + track.CodecId + ")"
                }.Where(s => !string.IsNullOrEmpty(s)));
            return 0;
        }

        /// <summary>
        /// The stream becomes the active one of its group; a running stream goes on with it.
        /// </summary>
        public int Enable(int lIndex, AMStreamSelectEnableFlags dwFlags)
        {
            int count;
            Count(out count);
            if (lIndex < 0 || lIndex >= count)
                return E_INVALIDARG;
            if (lIndex < m_Streams.Length)
                m_Active[m_Streams[lIndex].Type] = m_Streams[lIndex].Number;
            else
                m_Active[MatroskaTrackType.Subtitle] = 0;
            return 0;
        }

        #endregion

        #region IAMExtendedSeeking

        public int GetMarkerTime(int MarkerNum, out double pMarkerTime)
        {
            pMarkerTime = 0;
            if (m_Chapters == null || MarkerNum < 1 || MarkerNum > m_Chapters.Length)
                return E_INVALIDARG;
            pMarkerTime = m_Chapters[MarkerNum - 1].Start/10000000.0;
            return 0;
        }

        public int GetMarkerName(int MarkerNum, out string pbstrMarkerName)
        {
            pbstrMarkerName = null;
            if (m_Chapters == null || MarkerNum < 1 || MarkerNum > m_Chapters.Length)
                return E_INVALIDARG;
            pbstrMarkerName = m_Chapters[MarkerNum - 1].Name;
            return 0;
        }

        #endregion

        #region IMediaSeeking

        public int GetCurrentPosition(out long pCurrent)
        {
            pCurrent = m_Start;
            return 0;
        }

        /// <summary>
        /// A new current position restarts the streams there (stopped streams start there).
        /// </summary>
        public int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop,
            AMSeekingSeekingFlags dwStopFlags)
        {
            if (pCurrent == null || !dwCurrentFlags.HasFlag(AMSeekingSeekingFlags.AbsolutePositioning))
                return 0;
            StopStreams();
            m_Start = pCurrent.ToInt64();
            if (State != FilterState.Stopped)
                StartStreams();
            return 0;
        }

        public int GetPositions(out long pCurrent, out long pStop)
        {
            pCurrent = m_Start;
            pStop = m_File == null ? 0 : m_File.Duration;
            return 0;
        }

        public int GetDuration(out long pDuration)
        {
            pDuration = m_File == null ? 0 : m_File.Duration;
            return m_File == null ? E_UNEXPECTED : 0;
        }

        /// <summary>
        /// The pace follows the graph's position, which carries the rate.
        /// </summary>
        public int SetRate(double dRate)
        {
            return 0;
        }

        public int GetRate(out double pdRate)
        {
            pdRate = 1.0;
            return 0;
        }

        #endregion

        #region Streaming

        public override int Stop()
        {
            StopStreams();
            return base.Stop();
        }

        public override int Pause()
        {
            bool start;
            lock (m_Lock)
            {
                start = State == FilterState.Stopped;
                State = FilterState.Paused;
                Monitor.PulseAll(m_Lock);
            }
            if (start)
                StartStreams();
            return 0;
        }

        public override int Run(long tStart)
        {
            lock (m_Lock)
            {
                State = FilterState.Running;
                Monitor.PulseAll(m_Lock);
            }
            return 0;
        }

        private void StartStreams()
        {
            foreach (OutputPin pin in Pins)
            {
                PinInfo info;
                pin.QueryPinInfo(out info);
                var type = (MatroskaTrackType) Enum.Parse(typeof (MatroskaTrackType), info.name);
                if (!pin.IsConnected)
                    continue;
                long start = m_Start;
                var thread = new Thread(() => Stream(pin, type, start)) {IsBackground = true, Name = "Splitter " + info.name};
                m_Threads.Add(thread);
                thread.Start();
            }
        }

        private void StopStreams()
        {
            lock (m_Lock)
            {
                m_Stopping = true;
                Monitor.PulseAll(m_Lock);
            }
            foreach (var thread in m_Threads)
                thread.Join();
            m_Threads.Clear();
            m_Stopping = false;
        }

        private void Stream(OutputPin pin, MatroskaTrackType type, long start)
        {
            bool preroll = true;
            var blocks = m_File.Blocks;
            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                if (block.Track != m_Active[type] || block.Time < start)
                    continue;
                if (!WaitFor(block.Time, ref preroll))
                    return;
                int next = blocks.FindIndex(i + 1, b => b.Track == block.Track);
                var sample = new Sample(new byte[block.Size]);
                sample.SetTime(block.Time, next < 0 ? m_File.Duration : blocks[next].Time);
                if (pin.Deliver(sample) < 0)
                    return;
            }
            // The end is sent running only: renderers report it when they play it, not in pre-roll.
            preroll = false;
            if (WaitFor(m_File.Duration, ref preroll))
                pin.DeliverEndOfStream();
        }

        /// <summary>
        /// True once the sample at this time is due: running with no clock, running and the graph's
        /// position has reached it, or paused and nothing sent yet since the start; false when the
        /// streams stop.
        /// </summary>
        private bool WaitFor(long time, ref bool preroll)
        {
            lock (m_Lock)
            {
                while (!m_Stopping)
                {
                    long position = 0;
                    if (State == FilterState.Running && Clock != null)
                        ((IMediaSeeking) Graph).GetCurrentPosition(out position);
                    if ((State == FilterState.Paused && preroll) ||
                        (State == FilterState.Running && (Clock == null || position >= time)))
                    {
                        preroll = false;
                        return true;
                    }
                    Monitor.Wait(m_Lock, 10);
                }
                return false;
            }
        }

        #endregion

        #region Media types

        private bool HasSubtitles
        {
            get { return m_Active.ContainsKey(MatroskaTrackType.Subtitle); }
        }

        private MatroskaTrack Track(MatroskaTrackType type)
        {
            return m_Streams.FirstOrDefault(t => t.Number == m_Active[type]) ?? m_Streams.First(t => t.Type == type);
        }

        private static int Group(MatroskaTrackType type)
        {
            return type == MatroskaTrackType.Video ? 0 : type == MatroskaTrackType.Audio ? 1 : 2;
        }

        private static Guid MajorType(MatroskaTrackType type)
        {
            return type == MatroskaTrackType.Video ? DirectShowLib.MediaType.Video
                : type == MatroskaTrackType.Audio ? DirectShowLib.MediaType.Audio : s_MediaTypeSubtitle;
        }

        /// <summary>
        /// Video: VIDEOINFOHEADER2 with the picture size, frame duration and display aspect ratio.
        /// Audio: WAVEFORMATEX with the rate and channels. Subtitles: no format.
        /// </summary>
        private static AMMediaType MediaType(MatroskaTrack track)
        {
            var mediaType = new AMMediaType {majorType = MajorType(track.Type)};
            if (track.Type == MatroskaTrackType.Video)
            {
                int displayWidth = track.DisplayWidth > 0 ? track.DisplayWidth : track.PixelWidth;
                int displayHeight = track.DisplayHeight > 0 ? track.DisplayHeight : track.PixelHeight;
                int gcd = Gcd(displayWidth, displayHeight);
                var format = new VideoInfoHeader2
                {
                    SrcRect = new DsRect {right = track.PixelWidth, bottom = track.PixelHeight},
                    TargetRect = new DsRect {right = track.PixelWidth, bottom = track.PixelHeight},
                    AvgTimePerFrame = track.DefaultDuration,
                    PictAspectRatioX = displayWidth/gcd,
                    PictAspectRatioY = displayHeight/gcd,
                    BmiHeader = new BitmapInfoHeader
                    {
                        Size = Marshal.SizeOf(typeof (BitmapInfoHeader)),
                        Width = track.PixelWidth,
                        Height = track.PixelHeight
                    }
                };
                mediaType.formatType = FormatType.VideoInfo2;
                mediaType.formatSize = Marshal.SizeOf(typeof (VideoInfoHeader2));
                mediaType.formatPtr = Marshal.AllocCoTaskMem(mediaType.formatSize);
                Marshal.StructureToPtr(format, mediaType.formatPtr, false);
            }
            else if (track.Type == MatroskaTrackType.Audio)
            {
                mediaType.formatType = FormatType.WaveEx;
                mediaType.formatSize = 18;
                mediaType.formatPtr = Marshal.AllocCoTaskMem(mediaType.formatSize);
                Marshal.Copy(new byte[mediaType.formatSize], 0, mediaType.formatPtr, mediaType.formatSize);
                Marshal.WriteInt16(mediaType.formatPtr, 2, (short) track.Channels);
                Marshal.WriteInt32(mediaType.formatPtr, 4, (int) track.SamplingFrequency);
            }
            return mediaType;
        }

        private static int Gcd(int a, int b)
        {
            return b == 0 ? Math.Max(a, 1) : Gcd(b, a%b);
        }

        #endregion
    }
}
