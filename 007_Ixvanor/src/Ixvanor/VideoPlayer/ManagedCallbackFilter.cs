/*
 * Passes decoded video through a two-pin filter so that a callback sees every sample on its way
 * downstream. The filter owns both pins and lists them in Pins. The output pin has no media type
 * of its own; it reads the input pin's connection type, so "In" must be connected before "Out" can
 * connect. Receive reports each sample's start time to the callback set by SetCallback, then hands
 * the same sample to whatever "Out" is connected to, and EndOfStream is forwarded the same way.
 * With nothing connected downstream, samples and end of stream are dropped with a zero result.
 */
using System;
using DirectShowLib;

namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// The callback filter (native CallbackFilter.ax, which cannot be loaded off Windows) written in
    /// C#: a pass-through filter with an "In" pin taking decoded video (VideoInfo or VideoInfo2) and
    /// an "Out" pin offering the same type. Each sample received is handed to the callback's
    /// SampleCb with its start time, then passed on downstream, as is the end of the stream.
    /// </summary>
    internal sealed class ManagedCallbackFilter : Stubs.DirectShow.BaseFilter, ICallbackFilter
    {
        /// <summary>
        /// Both pins are made in the constructor and never replaced; each pin reaches its sibling
        /// through these fields of its owner.
        /// </summary>
        private readonly Pin m_In;
        private readonly Pin m_Out;
        /// <summary>
        /// Null until SetCallback. While it is null, samples still flow downstream and only the
        /// callback is skipped.
        /// </summary>
        private ICallbackFilterCB m_Callback;

        public ManagedCallbackFilter() : base(new Guid("420C1BFA-5EEB-40B0-B454-161A68AEBDB7"))
        {
            m_In = new Pin(this, "In", PinDirection.Input);
            m_Out = new Pin(this, "Out", PinDirection.Output);
            Pins = new IPin[] {m_In, m_Out};
        }

        /// <summary>
        /// Always returns 0, and a later call replaces the callback; passing null stops the
        /// callbacks.
        /// </summary>
        public int SetCallback(ICallbackFilterCB callback)
        {
            m_Callback = callback;
            return 0;
        }

        /// <summary>
        /// Both pins share the connection type of the "In" pin: "In" reads it from its upstream
        /// pin, "Out" offers it downstream.
        /// </summary>
        private sealed class Pin : IPin, IMemInputPin
        {
            private const int VFW_E_ALREADY_CONNECTED = unchecked((int) 0x80040204);
            private const int VFW_E_INVALID_DIRECTION = unchecked((int) 0x80040208);
            private const int VFW_E_NOT_CONNECTED = unchecked((int) 0x80040209);
            private const int VFW_E_TYPE_NOT_ACCEPTED = unchecked((int) 0x8004022A);

            private readonly ManagedCallbackFilter m_Filter;
            private readonly string m_Name;
            private readonly PinDirection m_Direction;
            /// <summary>
            /// The peer pin, or null when unconnected. It is set only after a successful Connect or
            /// ReceiveConnection, so every method that depends on a connection checks it first.
            /// </summary>
            private IPin m_Connected;

            public Pin(ManagedCallbackFilter filter, string name, PinDirection direction)
            {
                m_Filter = filter;
                m_Name = name;
                m_Direction = direction;
            }

            /// <summary>
            /// Only the output pin may connect outwards, and pmt is ignored: the type offered is
            /// always the input's current connection type. If "In" is unconnected,
            /// ConnectionMediaType returns VFW_E_NOT_CONNECTED and that code is returned without
            /// asking the receiver.
            /// </summary>
            public int Connect(IPin pReceivePin, AMMediaType pmt)
            {
                if (m_Direction == PinDirection.Input)
                    return VFW_E_INVALID_DIRECTION;
                if (m_Connected != null)
                    return VFW_E_ALREADY_CONNECTED;
                var mediaType = new AMMediaType();
                int hr = m_Filter.m_In.ConnectionMediaType(mediaType);
                if (hr == 0)
                    hr = pReceivePin.ReceiveConnection(this, mediaType);
                // The format block filled in by ConnectionMediaType is freed whether or not the
                // receiver accepted, and the peer is stored only after a zero result.
                DsUtils.FreeAMMediaType(mediaType);
                if (hr == 0)
                    m_Connected = pReceivePin;
                return hr;
            }

            /// <summary>
            /// Only the input pin accepts connections: any video subtype whose format is VideoInfo
            /// or VideoInfo2. A video type with a WaveEx format, for example, gets
            /// VFW_E_TYPE_NOT_ACCEPTED. The type is not stored, because ConnectionMediaType asks
            /// upstream again each time.
            /// </summary>
            public int ReceiveConnection(IPin pConnector, AMMediaType pmt)
            {
                if (m_Direction == PinDirection.Output)
                    return VFW_E_INVALID_DIRECTION;
                if (m_Connected != null)
                    return VFW_E_ALREADY_CONNECTED;
                if (pmt.majorType != MediaType.Video ||
                    (pmt.formatType != FormatType.VideoInfo && pmt.formatType != FormatType.VideoInfo2))
                    return VFW_E_TYPE_NOT_ACCEPTED;
                m_Connected = pConnector;
                return 0;
            }

            public int ConnectedTo(out IPin ppPin)
            {
                ppPin = m_Connected;
                return m_Connected == null ? VFW_E_NOT_CONNECTED : 0;
            }

            /// <summary>
            /// "In" asks its upstream peer and "Out" defers to "In", so while both are connected
            /// they report the same type.
            /// </summary>
            public int ConnectionMediaType(AMMediaType pmt)
            {
                if (m_Connected == null)
                    return VFW_E_NOT_CONNECTED;
                return m_Direction == PinDirection.Input
                    ? m_Connected.ConnectionMediaType(pmt)
                    : m_Filter.m_In.ConnectionMediaType(pmt);
            }

            public int QueryPinInfo(out PinInfo pInfo)
            {
                pInfo = new PinInfo {filter = m_Filter, dir = m_Direction, name = m_Name};
                return 0;
            }

            public int QueryDirection(out PinDirection pPinDir)
            {
                pPinDir = m_Direction;
                return 0;
            }

            public int EndOfStream()
            {
                return m_Filter.m_Out.m_Connected == null ? 0 : m_Filter.m_Out.m_Connected.EndOfStream();
            }

            /// <summary>
            /// The callback runs before the sample moves on. The result is downstream's, or 0 when
            /// "Out" is unconnected or its peer is not an IMemInputPin.
            /// </summary>
            public int Receive(IMediaSample pSample)
            {
                long start, end;
                pSample.GetTime(out start, out end);
                m_Filter.m_Callback?.SampleCb(start, pSample);
                var downstream = m_Filter.m_Out.m_Connected as IMemInputPin;
                return downstream == null ? 0 : downstream.Receive(pSample);
            }
        }
    }
}
