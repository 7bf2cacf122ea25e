/*
 * Exercises the DirectShow player's frame and statistics types directly, without building a filter
 * graph. The MediaSample test pins managed arrays, has a sample copy from their addresses, and
 * reads its buffers back through Read. The stats test feeds counts and sample times and checks the
 * interval derived from them. The track-list test builds a DirectShowVideo through UnloadedVideo,
 * so its fields exist but no graph was made. It then writes the nested Source into the video's
 * private stream-select fields with Field and calls its private chapter loader, so the public list
 * methods all read that one splitter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;
using DirectShowLib;
using Ixvanor.Threading;
using Ixvanor.Utilities;
using Ixvanor.VideoPlayer;
using Ixvanor.VideoPlayer.UserControls;
using Xunit;

namespace Ixvanor.Tests
{
    /// <summary>
    /// The DirectShow side of the player: frame samples, statistics, the track and chapter lists,
    /// and opening a file through VideoPlayer on a window's video panel.
    /// </summary>
    public class PlayerTests
    {
        /// <summary>
        /// Both pitches describe a 2x2 sub-frame of 4-byte pixels. With pitch 8 the rows touch;
        /// with pitch 12 each row ends in 4 unused bytes, which the sample must drop when it packs
        /// the rows into its own buffer.
        /// </summary>
        [Theory]
        [InlineData(8)]  // sub-frame rows packed: one copy
        [InlineData(12)] // rows padded to 12 bytes: copied row by row
        public void MediaSampleCopiesFrameAndPacksSubFrames(int pitch)
        {
            // Sixteen distinct bytes, 1 to 16, so a copy with any byte out of place fails the
            // comparison.
            var frame = Enumerable.Range(1, 16).Select(i => (byte) i).ToArray();
            // Values from 100 up, pitch*2 of them, so for pitch 12 they run 100 to 123 and still
            // fit in a byte; the padding bytes 108 to 111 and 120 to 123 are the ones the packed
            // copy must leave out.
            var pixels = Enumerable.Range(100, pitch*2).Select(i => (byte) i).ToArray();
            // Pinned so the addresses handed to the sample stay fixed while it reads them; both
            // handles are released in finally, after the sample is done.
            var framePin = GCHandle.Alloc(frame, GCHandleType.Pinned);
            var pixelsPin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var subtitle = new SubtitleFrame
                {
                    Size = new Size(2, 2),
                    Pixels = pixelsPin.AddrOfPinnedObject(),
                    Pitch = pitch
                };
                MediaSample freed = null;
                // The callback records the sample it is given, which lets the test check below
                // that Free hands back this very sample; the buffer size is the frame's 16 bytes.
                var sample = new MediaSample(s => freed = s, frame.Length);
                // Init reads the frame and the sub-frame from the pinned addresses; 41708 is the
                // sample time in microseconds, as SampleTimeMicroSec reads it back.
                sample.Init(framePin.AddrOfPinnedObject(), 41708,
                    new List<DirectShowVideo.SubFrame> {new DirectShowVideo.SubFrame(subtitle)});

                // Equal contents show the frame was copied into the sample's own buffer.
                Assert.Equal(frame, Read(sample.FrameBuffer, frame.Length));
                Assert.Equal(41708, sample.SampleTimeMicroSec);
                // 2 pixels of 4 bytes per row, without the padding.
                var packed = pixels.Take(8).Concat(pixels.Skip(pitch).Take(8)).ToArray();
                // Only 16 bytes are read: two rows of 8 with no pitch padding between them.
                Assert.Equal(packed, Read(sample.SubFrameBuffers[0], 16));
                // After Init the sub-frame describes the sample's copy, with its packed pitch of
                // 8, so it no longer depends on the caller's pixel memory.
                Assert.Equal(sample.SubFrameBuffers[0], sample.SubFrames[0].Pixels);
                Assert.Equal(8, sample.SubFrames[0].Pitch);
                Assert.Equal(new Size(2, 2), sample.SubFrameSizes[0]);

                // A copy shares the buffers and holds the sample until it lets go.
                var shown = new MediaSample();
                // Copy shares the source's buffers instead of copying them and marks the source as
                // referenced while the copy is alive.
                shown.Copy(sample);
                Assert.True(sample.IsReferenced);
                Assert.Equal(sample.FrameBuffer, shown.FrameBuffer);
                // Disposing the copy releases that reference.
                shown.Dispose();
                Assert.False(sample.IsReferenced);

                // Free passes the sample to the callback given to the constructor.
                sample.Free();
                Assert.Same(sample, freed);
                sample.Dispose();
            }
            finally
            {
                // Unpinned only after the sample was freed and disposed, so the addresses stayed
                // valid for every read above.
                framePin.Free();
                pixelsPin.Free();
            }
        }

        [Fact]
        public void PlayerStatsCountsAndResets()
        {
            // At 1 fps the source interval keeps the last 2 intervals.
            var stats = new PlayerStats(1);
            // Dropped and repeated counts take an amount; the delayed and glitch counters step by
            // one.
            stats.IncrementDroppedFrameCount(2);
            stats.IncrementDelayedFrameCount();
            stats.IncrementRepeatedFrameCount(3);
            stats.IncrementPresentGlitchCount();
            // The gaps between the four times are 40000, 40000 and 100000 µs; keeping the last two
            // gives (40000 + 100000) / 2 = 70000.
            foreach (var sampleTime in new long[] {0, 40000, 80000, 180000})
                stats.AddActualFrameRateData(sampleTime);

            Assert.Equal(new long[] {2, 1, 3, 1},
                new[] {stats.DroppedFrameCount, stats.DelayedFrameCount, stats.RepeatedFrameCount, stats.PresentGlitchCount});
            Assert.Equal(70000, stats.ActualSourceVideoIntervalUsec);

            stats.ResetCounters();
            Assert.Equal(new long[] {0, 0, 0, 0},
                new[] {stats.DroppedFrameCount, stats.DelayedFrameCount, stats.RepeatedFrameCount, stats.PresentGlitchCount});

            // After a reset the next sample starts a new interval.
            stats.ResetFrameInterval();
            // The first sample after ResetFrameInterval has no earlier time to subtract, so the
            // interval reads 0 rather than a gap from 180000.
            stats.AddActualFrameRateData(500000);
            Assert.Equal(0, stats.ActualSourceVideoIntervalUsec);
            // 541708 - 500000 = 41708 µs, the one interval now held.
            stats.AddActualFrameRateData(541708);
            Assert.Equal(41708, stats.ActualSourceVideoIntervalUsec);
        }

        [Fact]
        public void DirectShowVideoListsTracksAndChaptersOfItsSource()
        {
            // Has its private fields but no graph; see UnloadedVideo.
            var video = UnloadedVideo();
            // The STA thread comes from the video's field initializers; it is started for the
            // queries below and disposed in finally.
            var staThread = (StaThread) Field(video, "m_StaThread").GetValue(video);
            staThread.Start();
            try
            {
                var source = new Source();
                // All three stream selectors get the same Source, so whichever one a track query
                // asks, it reads the same six entries.
                Field(video, "m_SyncStreamSelect").SetValue(video, source);
                Field(video, "m_VideoStreamSelect").SetValue(video, source);
                Field(video, "m_BufferStreamSelect").SetValue(video, source);
                // The private chapter loader reads its markers from the Source and fills the list
                // that GetChapters returns.
                typeof (DirectShowVideo).GetMethod("SaveChapters", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(video, new object[] {source});

                // Entries without a media type belong to every list.
                Assert.Equal(new[] {"V: 1080p", "Edition"}, video.GetVideoTracks().Select(t => t.Description));
                var audio = video.GetAudioTracks();
                Assert.Equal(new[] {"A: English", "A: Japanese", "Edition"}, audio.Select(t => t.Description));
                // English is listed with flags 0 and Japanese with Enabled, so the active audio
                // track is the enabled entry, not the first.
                Assert.Equal("A: Japanese", video.GetActiveTrack(audio).Description);
                // S: Off is listed although its flags are 0, so the lists take entries by media
                // type whatever their flags.
                Assert.Equal(new[] {"S: English", "S: Off", "Edition"},
                    video.GetSubtitleTracks().Select(t => t.Description));
                // Markers count from 1 and end at the first missing one; seconds become µs.
                Assert.Equal(new[] {new Chapter("Opening", 0), new Chapter("Part 2", 83500000)}, video.GetChapters());
            }
            finally
            {
                staThread.Dispose();
            }
        }

        /// <summary>
        /// Copies length bytes from unmanaged memory at ptr into a new array for comparison.
        /// </summary>
        private static byte[] Read(IntPtr ptr, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Looks up a non-public instance field on the object's runtime type so the test can read
        /// or replace it; gives null if that type declares no such field.
        /// </summary>
        private static FieldInfo Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// A DirectShowVideo with its fields made but no graph: the constructor stops at the
        /// missing file, after the field initializers ran.
        /// </summary>
        private static DirectShowVideo UnloadedVideo()
        {
            // GetUninitializedObject gives an instance before any constructor ran. The constructor
            // is then invoked on that same instance, so the object outlives the constructor's
            // exception with whatever its field initializers built.
            var video = (DirectShowVideo) FormatterServices.GetUninitializedObject(typeof (DirectShowVideo));
            // The constructor never finishes, so the finalizer is kept from running on the
            // half-built object.
            GC.SuppressFinalize(video);
            var ctor = typeof (DirectShowVideo).GetConstructor(new[] {typeof (string), typeof (DirectShowVideo.CreateParams)});
            // A constructor invoked through reflection has its exception wrapped in
            // TargetInvocationException.
            var ex = Assert.Throws<TargetInvocationException>(() =>
                ctor.Invoke(video, new object[] {"no such file", new DirectShowVideo.CreateParams()}));
            // Confirms it stopped at the missing file, so everything set up before that point is
            // in place.
            Assert.IsType<FileNotFoundException>(ex.InnerException);
            return video;
        }

        /// <summary>
        /// A splitter's stream list and chapter markers, on the stand-in's filter.
        /// </summary>
        private class Source : NullRenderer, IAMStreamSelect, IAMExtendedSeeking
        {
            /// <summary>
            /// Major type given to the two subtitle entries of the list below.
            /// </summary>
            private static readonly Guid Subtitle = new Guid("E487EB08-6B26-4be9-9DD3-993434D313FD");

            /// <summary>
            /// Each entry is major type (null for none), name and flags; one Enabled entry per kind
            /// marks its active stream.
            /// </summary>
            private readonly Tuple<Guid?, string, AMStreamSelectInfoFlags>[] m_Streams =
            {
                Tuple.Create((Guid?) MediaType.Video, "V: 1080p", AMStreamSelectInfoFlags.Enabled),
                Tuple.Create((Guid?) MediaType.Audio, "A: English", (AMStreamSelectInfoFlags) 0),
                Tuple.Create((Guid?) MediaType.Audio, "A: Japanese", AMStreamSelectInfoFlags.Enabled),
                Tuple.Create((Guid?) Subtitle, "S: English", AMStreamSelectInfoFlags.Enabled),
                Tuple.Create((Guid?) Subtitle, "S: Off", (AMStreamSelectInfoFlags) 0),
                Tuple.Create((Guid?) null, "Edition", (AMStreamSelectInfoFlags) 0),
            };

            /// <summary>
            /// Chapter names with start times in seconds, numbered 1 and 2 by the marker calls
            /// below.
            /// </summary>
            private readonly Tuple<string, double>[] m_Markers = {Tuple.Create("Opening", 0.0), Tuple.Create("Part 2", 83.5)};

            /// <summary>
            /// Returns 0 with the number of entries, which the caller then reads one by one through
            /// Info.
            /// </summary>
            public int Count(out int pcStreams)
            {
                pcStreams = m_Streams.Length;
                return 0;
            }

            /// <summary>
            /// Returns entry lIndex; an entry with no major type gets a null media type, which is
            /// how Edition ends up in every list.
            /// </summary>
            public int Info(int lIndex, out AMMediaType ppmt, out AMStreamSelectInfoFlags pdwFlags, out int plcid,
                out int pdwGroup, out string ppszName, out object ppObject, out object ppUnk)
            {
                var stream = m_Streams[lIndex];
                ppmt = stream.Item1 == null ? null : new AMMediaType {majorType = stream.Item1.Value};
                pdwFlags = stream.Item3;
                plcid = 0;
                pdwGroup = 0;
                ppszName = stream.Item2;
                ppObject = null;
                ppUnk = null;
                return 0;
            }

            /// <summary>
            /// Accepts any selection and changes nothing, so the flags in m_Streams stay as listed.
            /// </summary>
            public int Enable(int lIndex, AMStreamSelectEnableFlags dwFlags)
            {
                return 0;
            }

            /// <summary>
            /// MarkerNum counts from 1; past the last marker it returns 1 with time 0, which ends
            /// the chapter scan after marker 2.
            /// </summary>
            public int GetMarkerTime(int MarkerNum, out double pMarkerTime)
            {
                pMarkerTime = MarkerNum <= m_Markers.Length ? m_Markers[MarkerNum - 1].Item2 : 0;
                return MarkerNum <= m_Markers.Length ? 0 : 1;
            }

            /// <summary>
            /// Same numbering and end result as GetMarkerTime, with a null name past the last
            /// marker.
            /// </summary>
            public int GetMarkerName(int MarkerNum, out string pbstrMarkerName)
            {
                pbstrMarkerName = MarkerNum <= m_Markers.Length ? m_Markers[MarkerNum - 1].Item1 : null;
                return MarkerNum <= m_Markers.Length ? 0 : 1;
            }
        }
    }
}
