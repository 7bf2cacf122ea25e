// Stand-in for the demuxing side of LAV Splitter (the outside DirectShow source filter, not served
// here): it reads what a splitter reports from a Matroska/WebM file's own header (duration, tracks,
// chapters) and the timestamps of its blocks, using NEbml to walk the EBML elements. It decodes nothing.
using System.Collections.Generic;
using System.IO;
using NEbml.Core;

namespace Stubs.LAVFilters
{
    /// <summary>
    /// Matroska TrackType values; other values may appear as a cast int.
    /// </summary>
    public enum MatroskaTrackType { Video = 1, Audio = 2, Subtitle = 0x11 }

    public class MatroskaTrack
    {
        public int Number;
        public MatroskaTrackType Type;
        public string CodecId;
        public string Language = "eng";
        public string Name;
        public bool IsDefault = true;
        public int PixelWidth, PixelHeight, DisplayWidth, DisplayHeight;
        /// <summary>100 ns units, 0 when absent.</summary>
        public long DefaultDuration;
        public double SamplingFrequency;
        public int Channels;
    }

    public class MatroskaChapter
    {
        /// <summary>100 ns units.</summary>
        public long Start;
        public string Name;
        public bool Hidden;
    }

    public class MatroskaBlock
    {
        public int Track;
        /// <summary>100 ns units.</summary>
        public long Time;
        public int Size;
    }

    public class MatroskaFile
    {
        private const uint EbmlHeader = 0x1A45DFA3, DocType = 0x4282, Segment = 0x18538067;
        private const uint Info = 0x1549A966, TimecodeScale = 0x2AD7B1, DurationId = 0x4489;
        private const uint TracksId = 0x1654AE6B, TrackEntry = 0xAE, TrackNumber = 0xD7, TrackType = 0x83;
        private const uint CodecID = 0x86, Language = 0x22B59C, Name = 0x536E;
        private const uint FlagDefault = 0x88, DefaultDuration = 0x23E383, Video = 0xE0, PixelWidth = 0xB0;
        private const uint PixelHeight = 0xBA, DisplayWidth = 0x54B0, DisplayHeight = 0x54BA, Audio = 0xE1;
        private const uint SamplingFrequency = 0xB5, Channels = 0x9F, ChaptersId = 0x1043A770;
        private const uint EditionEntry = 0x45B9, ChapterAtom = 0xB6, ChapterTimeStart = 0x91;
        private const uint ChapterFlagHidden = 0x98, ChapterDisplay = 0x80, ChapString = 0x85;
        private const uint Cluster = 0x1F43B675, Timecode = 0xE7, SimpleBlock = 0xA3, BlockGroup = 0xA0;
        private const uint Block = 0xA1;

        /// <summary>100 ns units.</summary>
        public long Duration;
        public List<MatroskaTrack> Tracks = new List<MatroskaTrack>();
        public List<MatroskaChapter> Chapters = new List<MatroskaChapter>();
        public List<MatroskaBlock> Blocks = new List<MatroskaBlock>();

        private EbmlReader m_Reader;
        private long m_TimecodeScale = 1000000;

        /// <summary>
        /// Reads the file's header and block list; InvalidDataException when it is not Matroska/WebM.
        /// </summary>
        public static MatroskaFile Open(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found.", path);
            using (var stream = File.OpenRead(path))
            using (var reader = new EbmlReader(stream))
            {
                var file = new MatroskaFile { m_Reader = reader };
                try
                {
                    if (!reader.ReadNext() || file.Id != EbmlHeader)
                        throw new InvalidDataException("Not an EBML file: " + path);
                    string docType = null;
                    file.ForEachChild(id => { if (id == DocType) docType = reader.ReadAscii(); });
                    if (docType != "matroska" && docType != "webm")
                        throw new InvalidDataException("Not a Matroska file: " + path);
                    while (reader.ReadNext())
                        if (file.Id == Segment)
                            file.ForEachChild(file.ReadSegmentChild);
                }
                catch (System.Exception e) when (e is EbmlDataFormatException || e is EndOfStreamException)
                {
                    throw new InvalidDataException(e.Message, e);
                }
                file.m_Reader = null;
                return file;
            }
        }

        private uint Id => (uint) m_Reader.ElementId.EncodedValue;

        /// <summary>
        /// Enters the current element and calls read with the id of each child.
        /// </summary>
        private void ForEachChild(System.Action<uint> read)
        {
            m_Reader.EnterContainer();
            while (m_Reader.ReadNext())
                read(Id);
            m_Reader.LeaveContainer();
        }

        private int ReadInt() => (int) m_Reader.ReadUInt();

        private void ReadSegmentChild(uint id)
        {
            double duration = 0;
            switch (id)
            {
                case Info:
                    ForEachChild(child =>
                    {
                        if (child == TimecodeScale) m_TimecodeScale = (long) m_Reader.ReadUInt();
                        else if (child == DurationId) duration = m_Reader.ReadFloat();
                    });
                    Duration = (long) (duration * m_TimecodeScale / 100);
                    break;
                case TracksId:
                    ForEachChild(child => { if (child == TrackEntry) Tracks.Add(ReadTrack()); });
                    break;
                case ChaptersId:
                    bool first = true;
                    ForEachChild(child =>
                    {
                        if (child == EditionEntry && first)
                            ForEachChild(atom => { if (atom == ChapterAtom) Chapters.Add(ReadChapter()); });
                        first &= child != EditionEntry;
                    });
                    break;
                case Cluster:
                    long clusterTime = 0;
                    ForEachChild(child =>
                    {
                        if (child == Timecode) clusterTime = (long) m_Reader.ReadUInt();
                        else if (child == SimpleBlock) Blocks.Add(ReadBlock(clusterTime));
                        else if (child == BlockGroup)
                            ForEachChild(part => { if (part == Block) Blocks.Add(ReadBlock(clusterTime)); });
                    });
                    break;
            }
        }

        private MatroskaTrack ReadTrack()
        {
            var track = new MatroskaTrack();
            ForEachChild(id =>
            {
                switch (id)
                {
                    case TrackNumber: track.Number = ReadInt(); break;
                    case TrackType: track.Type = (MatroskaTrackType) ReadInt(); break;
                    case CodecID: track.CodecId = m_Reader.ReadAscii(); break;
                    case Language: track.Language = m_Reader.ReadAscii(); break;
                    case Name: track.Name = m_Reader.ReadUtf(); break;
                    case FlagDefault: track.IsDefault = m_Reader.ReadUInt() != 0; break;
                    case DefaultDuration: track.DefaultDuration = (long) m_Reader.ReadUInt() / 100; break;
                    case Video:
                        ForEachChild(video =>
                        {
                            if (video == PixelWidth) track.PixelWidth = ReadInt();
                            else if (video == PixelHeight) track.PixelHeight = ReadInt();
                            else if (video == DisplayWidth) track.DisplayWidth = ReadInt();
                            else if (video == DisplayHeight) track.DisplayHeight = ReadInt();
                        });
                        break;
                    case Audio:
                        ForEachChild(audio =>
                        {
                            if (audio == SamplingFrequency) track.SamplingFrequency = m_Reader.ReadFloat();
                            else if (audio == Channels) track.Channels = ReadInt();
                        });
                        break;
                }
            });
            if (track.DisplayWidth == 0) track.DisplayWidth = track.PixelWidth;
            if (track.DisplayHeight == 0) track.DisplayHeight = track.PixelHeight;
            if (track.Type == MatroskaTrackType.Audio)
            {
                if (track.SamplingFrequency == 0) track.SamplingFrequency = 8000;
                if (track.Channels == 0) track.Channels = 1;
            }
            return track;
        }

        private MatroskaChapter ReadChapter()
        {
            var chapter = new MatroskaChapter();
            ForEachChild(id =>
            {
                if (id == ChapterTimeStart) chapter.Start = (long) m_Reader.ReadUInt() / 100;
                else if (id == ChapterFlagHidden) chapter.Hidden = m_Reader.ReadUInt() != 0;
                else if (id == ChapterDisplay && chapter.Name == null)
                    ForEachChild(display => { if (display == ChapString) chapter.Name = m_Reader.ReadUtf(); });
            });
            return chapter;
        }

        /// <summary>
        /// Reads a block header: track number (EBML varint), int16 relative timecode, flags.
        /// </summary>
        private MatroskaBlock ReadBlock(long clusterTime)
        {
            var head = new byte[(int) System.Math.Min(m_Reader.ElementSize, 11)];
            m_Reader.ReadBinary(head, 0, head.Length);
            var track = VInt.Read(new MemoryStream(head), 8, new byte[8]);
            int at = track.Length;
            var relative = (short) (head[at] << 8 | head[at + 1]);
            // Laced frames are not split here: each Block or SimpleBlock becomes one MatroskaBlock
            // whose Size covers all its frames and any lace header. A splitter, by contrast, hands
            // each laced frame on as a separate sample.
            return new MatroskaBlock
            {
                Track = (int) track.Value,
                Time = (clusterTime + relative) * m_TimecodeScale / 100,
                Size = (int) (m_Reader.ElementSize - at - 3),
            };
        }
    }
}
