// Stand-in for DirectShowLib (not served here): the Capture Graph Builder, as a plain managed
// class (the library's creatable class is a COM object). RenderStream connects the filters it is
// given pin to pin, and where a pin does not take another directly, through a filter already in
// the graph with a free input (as DirectShow's Intelligent Connect tries those first); it adds no
// filters of its own.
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
        /// any, else the renderer), directly or through a filter in the graph, and the compressor's
        /// output to the renderer (if both are given).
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
            var input = DsFindPin.ByDirection(first, PinDirection.Input, 0);
            for (int i = 0; hr != 0 && (output = DsFindPin.ByDirection(source, PinDirection.Output, i)) != null; i++)
            {
                hr = m_Graph.ConnectDirect(output, input, mediaType);
                if (hr != 0)
                    hr = ConnectThroughGraph(output, input, mediaType, source, first);
            }
            if (hr != 0 || pfCompressor == null || pfRenderer == null)
                return hr;
            return m_Graph.ConnectDirect(DsFindPin.ByDirection(pfCompressor, PinDirection.Output, 0),
                DsFindPin.ByDirection(pfRenderer, PinDirection.Input, 0), null);
        }

        /// <summary>
        /// Output to the first filter in the graph (other than both ends) whose free input takes it,
        /// then that filter's output to input.
        /// </summary>
        private int ConnectThroughGraph(IPin output, IPin input, AMMediaType mediaType, IBaseFilter source,
            IBaseFilter target)
        {
            IEnumFilters filters;
            m_Graph.EnumFilters(out filters);
            var filter = new IBaseFilter[1];
            while (filters.Next(1, filter, IntPtr.Zero) == 0)
            {
                IPin middleIn = DsFindPin.ByDirection(filter[0], PinDirection.Input, 0);
                IPin middleOut = DsFindPin.ByDirection(filter[0], PinDirection.Output, 0);
                IPin connected;
                if (filter[0] == source || filter[0] == target || middleIn == null || middleOut == null ||
                    middleIn.ConnectedTo(out connected) == 0)
                    continue;
                if (m_Graph.ConnectDirect(output, middleIn, mediaType) == 0)
                    return m_Graph.ConnectDirect(middleOut, input, null);
            }
            return VFW_E_CANNOT_CONNECT;
        }
    }
}
