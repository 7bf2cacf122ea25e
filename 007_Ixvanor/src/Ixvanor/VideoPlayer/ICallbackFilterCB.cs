using System;
using DirectShowLib;
using Ixvanor.Utilities;

namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// The callback the callback filter calls back into. The Get* methods answer the filter's
    /// questions about the video by field name and return an HRESULT (0 = S_OK); DeliverFrame hands
    /// over the subtitle bitmaps for the next frame, and SampleCb every decoded frame, with its time
    /// in 100 ns units. The callee releases the sample.
    /// </summary>
    public interface ICallbackFilterCB
    {
        int GetInt(string field, out int value);
        int GetSize(string field, out WinApi.SIZE value);
        int GetRect(string field, out WinApi.RECT value);
        int GetUlonglong(string field, out ulong value);
        int GetDouble(string field, out double value);
        int GetString(string field, out string value, out int chars);
        int DeliverFrame(long sampleTimeRefTime, IntPtr subtitleFrames, int count);
        int SampleCb(long sampleTimeRefTime, IMediaSample sample);
    }
}
