// Stand-in for DirectShowLib (not served here): the structures, enums and GUID holders the
// player reads. Layouts follow the native DirectShow structures, so Marshal.PtrToStructure reads
// a format block the same way the library does.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public enum PinDirection
    {
        Input,
        Output
    }

    public enum FilterState
    {
        Stopped,
        Paused,
        Running
    }

    /// <summary>
    /// This stub defines only two seeking flags; DirectShowLib's enum also names
    /// RelativePositioning, SeekToKeyFrame and ReturnTime, among others.
    /// </summary>
    [Flags]
    public enum AMSeekingSeekingFlags
    {
        NoPositioning = 0x00,
        AbsolutePositioning = 0x01
    }

    [Flags]
    public enum AMStreamSelectInfoFlags
    {
        Disabled = 0x00,
        Enabled = 0x01,
        Exclusive = 0x02
    }

    /// <summary>
    /// Only Enable is defined here; DirectShowLib's enum also has DisableAll (0) and EnableAll (2).
    /// </summary>
    [Flags]
    public enum AMStreamSelectEnableFlags
    {
        Enable = 0x01
    }

    /// <summary>
    /// Only Config is defined here; DirectShowLib's enum also has About, QueryConfig and
    /// QueryAbout.
    /// </summary>
    public enum VfwCompressDialogs
    {
        Config = 0x01
    }

    /// <summary>
    /// The control flags word of VIDEOINFOHEADER2, which also carries the DXVA extended format.
    /// </summary>
    [Flags]
    public enum AMControl
    {
    }

    /// <summary>
    /// Only these event codes have names in this stub, though DirectShowLib names many more at
    /// their native values.
    /// </summary>
    public enum EventCode
    {
        Complete = 0x01,
        UserAbort = 0x02,
        ErrorAbort = 0x03,
        ErrorStPlaying = 0x08,
        ErrorAbortEx = 0x45
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FilterInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
        public IFilterGraph pGraph;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PinInfo
    {
        public IBaseFilter filter;
        public PinDirection dir;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string name;
    }

    /// <summary>
    /// This stub lacks DirectShowLib's ToGuidArray, so the GUIDs behind pElems are not read out for
    /// the caller.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    /// <summary>
    /// The native RECT (left, top, right, bottom).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public static implicit operator Rectangle(DsRect r)
        {
            return Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public AMInterlace InterlaceFlags;
        public AMCopyProtect CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public AMControl ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader;
    }

    /// <summary>
    /// An optional 64-bit value: a null DsLong means "not given".
    /// </summary>
    public class DsLong
    {
        private readonly long m_Value;

        public DsLong(long value)
        {
            m_Value = value;
        }

        public long ToInt64()
        {
            return m_Value;
        }

        public static implicit operator DsLong(long value)
        {
            return new DsLong(value);
        }
    }

    /// <summary>
    /// An optional GUID: a null DsGuid means "any".
    /// </summary>
    public class DsGuid
    {
        private readonly Guid m_Guid;

        public DsGuid(Guid guid)
        {
            m_Guid = guid;
        }

        public Guid ToGuid()
        {
            return m_Guid;
        }

        public static implicit operator DsGuid(Guid guid)
        {
            return new DsGuid(guid);
        }
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid YV12 = new Guid("32315659-0000-0010-8000-00AA00389B71");
        public static readonly Guid NV12 = new Guid("3231564E-0000-0010-8000-00AA00389B71");
        public static readonly Guid UYVY = new Guid("59565955-0000-0010-8000-00AA00389B71");
        public static readonly Guid YUY2 = new Guid("32595559-0000-0010-8000-00AA00389B71");
        public static readonly Guid AYUV = new Guid("56555941-0000-0010-8000-00AA00389B71");
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid VideoInfo2 = new Guid("f72a76A0-eb0a-11d0-ace4-0000c0cc16ba");
        public static readonly Guid MpegVideo = new Guid("05589f82-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid Mpeg2Video = new Guid("e06d80e3-db46-11cf-b4d1-00805f6cbbea");
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }
}
