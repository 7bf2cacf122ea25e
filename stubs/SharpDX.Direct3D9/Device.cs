// Stand-in for SharpDX.Direct3D9 (not served): Direct3D, the device and its plain objects.
// The device keeps its state, buffers and surfaces in memory; drawing and presenting show nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    /// <summary>
    /// One adapter per screen; each reports the screen's current mode as its display mode.
    /// </summary>
    public class Direct3D : DisposeBase
    {
        public int AdapterCount
        {
            get { return Screen.AllScreens.Length; }
        }

        /// <summary>
        /// The monitor handle is the adapter's index in Screen.AllScreens plus one.
        /// </summary>
        public IntPtr GetAdapterMonitor(int adapter)
        {
            CheckAdapter(adapter);
            return new IntPtr(adapter + 1);
        }

        public DisplayMode GetAdapterDisplayMode(int adapter)
        {
            CheckAdapter(adapter);
            var bounds = Screen.AllScreens[adapter].Bounds;
            // The refresh rate is always 60 and the format always X8R8G8B8 in this stub, whereas
            // Direct3D 9 reports the adapter's actual current mode.
            return new DisplayMode {Width = bounds.Width, Height = bounds.Height, RefreshRate = 60, Format = Format.X8R8G8B8};
        }

        /// <summary>
        /// The plain device draws nothing itself, so it supports shader model 3 in the sense that
        /// any shader it is given is accepted and kept.
        /// </summary>
        public Capabilities GetDeviceCaps(int adapter, DeviceType deviceType)
        {
            CheckAdapter(adapter);
            return new Capabilities
            {
                VertexShaderVersion = new Version(3, 0),
                PixelShaderVersion = new Version(3, 0),
                VertexProcessingCaps = VertexProcessingCaps.TextureGen | VertexProcessingCaps.MaterialSource7 |
                                       VertexProcessingCaps.DirectionalLights | VertexProcessingCaps.PositionalLights |
                                       VertexProcessingCaps.LocalViewer,
            };
        }

        /// <summary>
        /// Display and back-buffer formats are those of the screen: 8-bit X8R8G8B8 only.
        /// </summary>
        public bool CheckDeviceType(int adapter, DeviceType deviceType, Format adapterFormat, Format backBufferFormat,
            bool windowed)
        {
            CheckAdapter(adapter);
            return adapterFormat == Format.X8R8G8B8 &&
                   (backBufferFormat == Format.X8R8G8B8 || backBufferFormat == Format.A8R8G8B8);
        }

        protected void CheckAdapter(int adapter)
        {
            if (adapter < 0 || adapter >= AdapterCount)
                throw new SharpDXException(ResultCode.InvalidCall);
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class Direct3DEx : Direct3D
    {
        public AdapterInformationEx[] AdaptersEx
        {
            get
            {
                var screens = Screen.AllScreens;
                var adapters = new AdapterInformationEx[screens.Length];
                for (var i = 0; i < screens.Length; i++)
                {
                    adapters[i] = new AdapterInformationEx(i, new AdapterDetails
                    {
                        Description = "Direct3D 9 stand-in adapter (no GPU)",
                    });
                }
                return adapters;
            }
        }
    }

    public class AdapterDetails
    {
        public string Description { get; set; }
    }

    public struct Capabilities
    {
        public Version VertexShaderVersion;
        public Version PixelShaderVersion;
        public VertexProcessingCaps VertexProcessingCaps;
    }

    public struct DisplayMode
    {
        public int Width;
        public int Height;
        public int RefreshRate;
        public Format Format;
    }

    public class DisplayModeEx
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public Format Format { get; set; }
        public ScanlineOrdering ScanLineOrdering { get; set; }
    }

    /// <summary>
    /// The native D3DDISPLAYMODEEX layout, for code that passes a mode by pointer.
    /// </summary>
    public static class DisplayModeExInterop
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Native
        {
            public int Size;
            public int Width;
            public int Height;
            public int RefreshRate;
            public Format Format;
            public ScanlineOrdering ScanLineOrdering;

            public void MarshalFree()
            {
            }
        }

        public static Native NewNative()
        {
            return new Native {Size = Marshal.SizeOf(typeof(Native))};
        }
    }

    public struct SurfaceDescription
    {
        public Format Format;
        public Usage Usage;
        public int Width;
        public int Height;
    }

    public struct VolumeDescription
    {
        public Format Format;
        public int Width;
        public int Height;
        public int Depth;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PresentParameters
    {
        public int BackBufferWidth;
        public int BackBufferHeight;
        public Format BackBufferFormat;
        public int BackBufferCount;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public bool Windowed;
        public bool EnableAutoDepthStencil;
        public PresentInterval PresentationInterval;

        public PresentParameters(int backBufferWidth, int backBufferHeight)
        {
            BackBufferWidth = backBufferWidth;
            BackBufferHeight = backBufferHeight;
            BackBufferFormat = Format.X8R8G8B8;
            BackBufferCount = 1;
            SwapEffect = SwapEffect.Discard;
            DeviceWindowHandle = IntPtr.Zero;
            Windowed = true;
            EnableAutoDepthStencil = false;
            PresentationInterval = PresentInterval.Default;
        }
    }

    public struct VertexElement
    {
        public short Stream;
        public short Offset;
        public DeclarationType Type;
        public DeclarationMethod Method;
        public DeclarationUsage Usage;
        public byte UsageIndex;

        public static readonly VertexElement VertexDeclarationEnd =
            new VertexElement(0xFF, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);

        public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method,
            DeclarationUsage usage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            Type = type;
            Method = method;
            Usage = usage;
            UsageIndex = usageIndex;
        }
    }

    public class VertexDeclaration : Resource
    {
        /// <summary>
        /// The elements are neither checked nor kept in this stub, whereas Direct3D 9 builds the
        /// declaration from them.
        /// </summary>
        public VertexDeclaration(Device device, VertexElement[] elements) : base(device)
        {
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class VertexBuffer : Resource
    {
        private IntPtr m_Data;

        public VertexBuffer(Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool) : base(device)
        {
            if (sizeInBytes <= 0)
                throw new SharpDXException(ResultCode.InvalidCall);
            SizeInBytes = sizeInBytes;
            m_Data = Marshal.AllocHGlobal(sizeInBytes);
        }

        public int SizeInBytes { get; private set; }

        /// <summary>
        /// A size of 0 locks from the offset to the end of the buffer.
        /// </summary>
        public DataStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            if (sizeToLock == 0)
                sizeToLock = SizeInBytes - offsetToLock;
            if (offsetToLock < 0 || sizeToLock < 0 || offsetToLock + sizeToLock > SizeInBytes)
                throw new SharpDXException(ResultCode.InvalidCall);
            return new DataStream(m_Data + offsetToLock, sizeToLock, true, true);
        }

        public void Unlock()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (m_Data == IntPtr.Zero)
                return;
            Marshal.FreeHGlobal(m_Data);
            m_Data = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The plain device finishes each call at once, so an issued query always has its data.
    /// </summary>
    public class Query : Resource
    {
        private bool m_Issued;

        public Query(Device device, QueryType type) : base(device)
        {
        }

        public void Issue(Issue flags)
        {
            if ((flags & Direct3D9.Issue.End) != 0)
                m_Issued = true;
        }

        public bool GetData<T>(out T data, bool flush) where T : struct
        {
            data = default(T);
            if (!m_Issued)
                return false;
            // Only a bool result is filled, and it is always true, as for a finished event query;
            // any other type, such as an occlusion query's pixel count, comes back as its default,
            // whereas Direct3D 9 returns the query's measured data.
            if (typeof(T) == typeof(bool))
                data = (T) (object) true;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class Device : DisposeBase
    {
        private readonly Dictionary<RenderState, int> m_RenderStates = new Dictionary<RenderState, int>();
        private readonly Dictionary<long, int> m_SamplerStates = new Dictionary<long, int>();
        private readonly Dictionary<int, BaseTexture> m_Textures = new Dictionary<int, BaseTexture>();
        private readonly Dictionary<int, object> m_PixelShaderConstants = new Dictionary<int, object>();
        private readonly Surface[] m_RenderTargets = new Surface[4];
        private Surface m_BackBuffer;
        private bool m_InScene;

        protected Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr focusWindow,
            CreateFlags createFlags, PresentParameters[] presentParameters)
        {
            if (presentParameters == null || presentParameters.Length == 0)
                throw new SharpDXException(ResultCode.InvalidCall);
            Direct3D = direct3D;
            var pp = presentParameters[0];
            var format = pp.BackBufferFormat == Format.Unknown ? Format.X8R8G8B8 : pp.BackBufferFormat;
            var none = IntPtr.Zero;
            // A zero back-buffer width or height becomes 1 here, whereas Direct3D 9 in windowed
            // mode takes the missing size from the device window's client area.
            m_BackBuffer = new Surface(this, PixelMemory.Open(Math.Max(1, pp.BackBufferWidth),
                Math.Max(1, pp.BackBufferHeight), 1, format, ref none));
            SetRenderTarget(0, m_BackBuffer);
        }

        /// <summary>
        /// No native interface stands behind this device.
        /// </summary>
        public IntPtr NativePointer
        {
            get { return IntPtr.Zero; }
        }

        public Direct3D Direct3D { get; private set; }

        public VertexShader VertexShader { get; set; }
        public PixelShader PixelShader { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public Viewport Viewport { get; set; }

        private VertexBuffer StreamSource { get; set; }

        /// <summary>
        /// Setting a render target resets the viewport to cover it, as Direct3D 9 does.
        /// </summary>
        public void SetRenderTarget(int index, Surface surface)
        {
            if (index == 0 && surface == null)
                throw new SharpDXException(ResultCode.InvalidCall);
            m_RenderTargets[index] = surface;
            if (index == 0)
                Viewport = new Viewport(0, 0, surface.Memory.Width, surface.Memory.Height);
        }

        public Surface GetRenderTarget(int index)
        {
            var surface = m_RenderTargets[index];
            return surface == null ? null : new Surface(this, surface.Memory.AddReference());
        }

        /// <summary>
        /// Fills render target 0 with the colour; only 32-bit targets are written, other formats
        /// are cleared to zero.
        /// </summary>
        public unsafe void Clear(ClearFlags clearFlags, RawColorBGRA color, float zdepth, int stencil)
        {
            var target = m_RenderTargets[0];
            // Only the colour target is written, across the whole surface: the ZBuffer and Stencil
            // flags and their values are ignored, since no depth buffer exists here, whereas
            // Direct3D 9 also clears depth and stencil and limits the clear to the viewport.
            if ((clearFlags & ClearFlags.Target) == 0 || target == null)
                return;
            var memory = target.Memory;
            var bytesPerPixel = PixelMemory.BytesPerPixel(memory.Format);
            var value = (uint) (color.A << 24 | color.R << 16 | color.G << 8 | color.B);
            for (var y = 0; y < memory.Height; y++)
            {
                var row = (byte*) memory.Data + (long) y*memory.RowPitch;
                if (bytesPerPixel == 4)
                {
                    var pixels = (uint*) row;
                    for (var x = 0; x < memory.Width; x++)
                        pixels[x] = value;
                }
                else
                {
                    Utilities.ClearMemory(new IntPtr(row), 0, memory.Width*bytesPerPixel);
                }
            }
        }

        public void BeginScene()
        {
            if (m_InScene)
                throw new SharpDXException(ResultCode.InvalidCall);
            m_InScene = true;
        }

        public void EndScene()
        {
            if (!m_InScene)
                throw new SharpDXException(ResultCode.InvalidCall);
            m_InScene = false;
        }

        public void SetRenderState(RenderState state, bool enable)
        {
            m_RenderStates[state] = enable ? 1 : 0;
        }

        public void SetRenderState<T>(RenderState state, T value) where T : struct, IConvertible
        {
            m_RenderStates[state] = value.ToInt32(null);
        }

        public void SetSamplerState(int sampler, SamplerState type, TextureAddress textureAddress)
        {
            m_SamplerStates[((long) sampler << 32) | (uint) type] = (int) textureAddress;
        }

        public void SetSamplerState(int sampler, SamplerState type, TextureFilter textureFilter)
        {
            m_SamplerStates[((long) sampler << 32) | (uint) type] = (int) textureFilter;
        }

        public void SetTexture(int sampler, BaseTexture texture)
        {
            m_Textures[sampler] = texture;
        }

        /// <summary>
        /// Each call is stored whole under its start register, so setting register 2 after a
        /// four-register array at register 0 leaves that array unchanged, whereas Direct3D 9 keeps
        /// constants per register and the later call overwrites register 2.
        /// </summary>
        public void SetPixelShaderConstant(int startRegister, Matrix[] data)
        {
            m_PixelShaderConstants[startRegister] = data.Clone();
        }

        public void SetPixelShaderConstant(int startRegister, Vector4[] data)
        {
            m_PixelShaderConstants[startRegister] = data.Clone();
        }

        public void SetPixelShaderConstant(int startRegister, bool[] data)
        {
            m_PixelShaderConstants[startRegister] = data.Clone();
        }

        public void SetPixelShaderConstant(int startRegister, float[] data)
        {
            m_PixelShaderConstants[startRegister] = data.Clone();
        }

        public void SetPixelShaderConstant(int startRegister, int[] data)
        {
            m_PixelShaderConstants[startRegister] = data.Clone();
        }

        internal void SetPixelShaderConstantValue(int register, object value)
        {
            m_PixelShaderConstants[register] = value;
        }

        public void SetStreamSource(int stream, VertexBuffer streamData, int offsetInBytes, int stride)
        {
            // Only the last buffer is kept, and the stream index, offset and stride are ignored,
            // whereas Direct3D 9 binds a separate source, offset and stride to each stream.
            StreamSource = streamData;
        }

        /// <summary>
        /// Checks that a scene is open and a stream is bound; nothing is rasterised.
        /// </summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            if (!m_InScene || StreamSource == null)
                throw new SharpDXException(ResultCode.InvalidCall);
        }

        protected override void Dispose(bool disposing)
        {
            if (m_BackBuffer == null)
                return;
            m_BackBuffer.Dispose();
            m_BackBuffer = null;
        }
    }

    public class DeviceEx : Device
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle,
            CreateFlags createFlags, params PresentParameters[] presentParameters)
            : base(direct3D, adapter, deviceType, controlHandle, createFlags, presentParameters)
        {
            MaximumFrameLatency = 3;
        }

        /// <summary>
        /// Any value is stored in this stub, whereas Direct3D 9Ex accepts only priorities from -7
        /// to 7.
        /// </summary>
        public int GPUThreadPriority { get; set; }
        public int MaximumFrameLatency { get; set; }
    }
}
