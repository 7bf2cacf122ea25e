// Stand-in for DirectShowLib (not served here): the Capture Graph Builder, as a plain managed
// class (the library's creatable class is a COM object). RenderStream connects the filters it is
// given directly, pin to pin; it adds no filters of its own.
using System;
using System.Linq;

namespace DirectShowLib
{
    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private const int E_NOINTERFACE = unchecked((int) 0x80004002);
        private const int E_UNEXPECTED = unchecked((int) 0x8000FFFF);
        private const int VFW_E_CANNOT_CONNECT = unchecked((int) 0x80040217);

        private IGraphBuilder m_Graph;

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            m_Graph = pfg;
            return 0;
        }

        /// <summary>
        /// Looks on the given filter only: it is returned when it has the interface asked for.
        /// </summary>
        public int FindInterface(DsGuid pCategory, DsGuid pType, IBaseFilter pbf, Guid riid, out object ppint)
        {
            ppint = null;
            if (pbf == null || !pbf.GetType().GetInterfaces().Any(i => i.GUID == riid))
                return E_NOINTERFACE;
            ppint = pbf;
            return 0;
        }

        /// <summary>
        /// Connects the source's first output pin that takes the media type to the compressor (if
        /// any), and the compressor's output to the renderer (if any).
        /// </summary>
        public int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor,
            IBaseFilter pfRenderer)
        {
            if (m_Graph == null)
                return E_UNEXPECTED;
            var source = (IBaseFilter) pSource;
            var first = pfCompressor ?? pfRenderer;
            if (first == null)
                return 0;
            var mediaType = new AMMediaType();
            if (MediaType != null)
                mediaType.majorType = MediaType.ToGuid();
            int hr = VFW_E_CANNOT_CONNECT;
            IPin output;
            for (int i = 0; hr != 0 && (output = DsFindPin.ByDirection(source, PinDirection.Output, i)) != null; i++)
                hr = m_Graph.ConnectDirect(output, DsFindPin.ByDirection(first, PinDirection.Input, 0), mediaType);
            if (hr != 0 || pfCompressor == null || pfRenderer == null)
                return hr;
            return m_Graph.ConnectDirect(DsFindPin.ByDirection(pfCompressor, PinDirection.Output, 0),
                DsFindPin.ByDirection(pfRenderer, PinDirection.Input, 0), null);
        }
    }
}
