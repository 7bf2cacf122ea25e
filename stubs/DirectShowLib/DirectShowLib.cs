// Stand-in for DirectShowLib (the managed DirectShow interop library, not served here): the types the
// player names, as plain managed declarations without COM attributes. There is no DirectShow on
// this system: the filters these interfaces reach are the managed stand-ins, and samples are pushed
// from pin to pin through IMemInputPin.Receive.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    /// <summary>
    /// A media type; the format block at formatPtr is CoTaskMem memory (DsUtils.FreeAMMediaType).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    public class WaveFormatEx
    {
    }

    public class WaveFormatExtensible : WaveFormatEx
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [Flags]
    public enum AMInterlace
    {
        None = 0
    }

    [Flags]
    public enum AMCopyProtect
    {
        None = 0
    }

    public interface IMediaSample
    {
        int GetPointer(out IntPtr ppBuffer);
        int GetSize();
        int GetTime(out long pTimeStart, out long pTimeEnd);
        int GetActualDataLength();
        int IsPreroll();
    }

    public interface IPin
    {
        int Connect(IPin pReceivePin, AMMediaType pmt);
        int ReceiveConnection(IPin pConnector, AMMediaType pmt);
        int ConnectedTo(out IPin ppPin);
        int ConnectionMediaType(AMMediaType pmt);
        int QueryPinInfo(out PinInfo pInfo);
        int QueryDirection(out PinDirection pPinDir);
        int EndOfStream();
    }

    /// <summary>
    /// An input pin's transport: the upstream output pin hands each sample to Receive, on its
    /// streaming thread.
    /// </summary>
    public interface IMemInputPin
    {
        int Receive(IMediaSample pSample);
    }

    public interface IBaseFilter : IMediaFilter
    {
        int EnumPins(out IEnumPins ppEnum);
        int QueryFilterInfo(out FilterInfo pInfo);
        int JoinFilterGraph(IFilterGraph pGraph, string pName);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int EnumFilters(out IEnumFilters ppEnum);
        int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
    }

    public interface IGraphBuilder : IFilterGraph
    {
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName,
            out IBaseFilter ppFilter);
    }

    public interface IAMExtendedSeeking
    {
        int GetMarkerTime(int MarkerNum, out double pMarkerTime);
        int GetMarkerName(int MarkerNum, out string pbstrMarkerName);
    }

    public interface IAMStreamSelect
    {
        int Count(out int pcStreams);
        int Info(int lIndex, out AMMediaType ppmt, out AMStreamSelectInfoFlags pdwFlags, out int plcid,
            out int pdwGroup, out string ppszName, out object ppObject, out object ppUnk);
        int Enable(int lIndex, AMStreamSelectEnableFlags dwFlags);
    }
}
