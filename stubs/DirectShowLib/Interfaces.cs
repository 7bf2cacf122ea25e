// Stand-in for DirectShowLib (the .NET DirectShow interop library, not served here): the graph,
// control, seeking, event and helper interfaces the player calls, as plain managed interfaces
// without COM attributes. Return values are HRESULTs (0 = S_OK), as in the library.
using System;

namespace DirectShowLib
{
    public interface IPersist
    {
        int GetClassID(out Guid pClassID);
    }

    public interface IMediaFilter : IPersist
    {
        int Stop();
        int Pause();
        int Run(long tStart);
        int GetState(int dwMilliSecsTimeout, out FilterState filtState);
        int SetSyncSource(IReferenceClock pClock);
        int GetSyncSource(out IReferenceClock pClock);
    }

    public interface IReferenceClock
    {
        int GetTime(out long pTime);
    }

    public interface IEnumFilters
    {
        int Next(int cFilters, IBaseFilter[] ppFilter, IntPtr pcFetched);
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, IntPtr pcFetched);
    }

    public interface IMediaControl
    {
        int Run();
        int Pause();
        int Stop();
        int GetState(int msTimeout, out FilterState pfs);
    }

    public interface IMediaSeeking
    {
        int GetCurrentPosition(out long pCurrent);
        int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop,
            AMSeekingSeekingFlags dwStopFlags);
        int GetPositions(out long pCurrent, out long pStop);
        int GetDuration(out long pDuration);
        int SetRate(double dRate);
        int GetRate(out double pdRate);
    }

    public interface IMediaEvent
    {
        int GetEventHandle(out IntPtr hEvent);
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
    }

    public interface IMediaEventEx : IMediaEvent
    {
    }

    /// <summary>
    /// The graph's side of events: filters report to it (a renderer reports EC_COMPLETE at the end
    /// of its stream).
    /// </summary>
    public interface IMediaEventSink
    {
        int Notify(EventCode evCode, IntPtr EventParam1, IntPtr EventParam2);
    }

    public interface IVideoFrameStep
    {
        int Step(int dwFrames, object pStepObject);
    }

    public interface IBasicAudio
    {
        int put_Volume(int lVolume);
        int get_Volume(out int plVolume);
    }

    public interface IFileSourceFilter
    {
        int Load(string pszFileName, AMMediaType pmt);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int FindInterface(DsGuid pCategory, DsGuid pType, IBaseFilter pbf, Guid riid, out object ppint);
        int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor,
            IBaseFilter pfRenderer);
    }

    public interface ISpecifyPropertyPages
    {
        int GetPages(out DsCAUUID pPages);
    }

    public interface IAMVfwCompressDialogs
    {
        int ShowDialog(VfwCompressDialogs iDialog, IntPtr hwnd);
    }
}
