// Stand-in for DirectShowLib (the managed DirectShow interop library, not served here): the types the
// player names, as plain managed declarations without COM attributes. There is no DirectShow on
// this system, so nothing here talks to a real filter graph.
using System;

namespace DirectShowLib
{
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
    }

    public class WaveFormatEx
    {
    }

    public class WaveFormatExtensible : WaveFormatEx
    {
    }

    public class BitmapInfoHeader
    {
        public int Width;
        public int Height;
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
    }

    public interface IPin
    {
    }

    public interface IBaseFilter
    {
    }

    public interface IFilterGraph
    {
    }

    public interface IGraphBuilder : IFilterGraph
    {
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
    }

    public interface IAMExtendedSeeking
    {
    }

    public interface IAMStreamSelect
    {
    }
}
