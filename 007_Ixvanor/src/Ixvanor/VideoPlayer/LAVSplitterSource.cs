using System.Runtime.InteropServices;

namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// LAV Splitter Source, the DirectShow source filter that opens a media file and splits it
    /// into "Video", "Audio" and "Subtitle" pins. It is created by its CLSID, so LAV Filters must
    /// be installed.
    /// </summary>
    [ComImport, Guid("B98D13E7-55DB-4385-A33D-09FD1BA26338")]
    public class LAVSplitterSource
    {
    }
}
