/*
 * Implements the script-facing renderer on a Direct3D 9 device, with optional Direct3D 11 and
 * OpenCL paths. It creates textures, render targets and buffers, compiles or loads shaders and
 * kernels, and fills textures from CPU arrays. It draws full-target quads for pixel, compute,
 * colour-conversion, plane-merge and scaling passes. Work can go to any of three APIs, and the
 * IsInDx11Mode and IsInOpenClMode flags make each switch flush or finish the API used before,
 * through Dx9Mode, Dx11Mode and OpenCL Finish. Scaling runs a horizontal pass into a cached
 * temporary target and then a vertical pass into the destination, using kernel weights baked into
 * small float textures. Those weight textures are cached per scaler, tap count and ratio, and the
 * renderer owns both that cache and the temporary target until Reset or Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.OpenCl;
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Direct3D9;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Format = SharpDX.Direct3D9.Format;
using InputElement = SharpDX.Direct3D11.InputElement;
using Math = System.Math;
using Point = System.Drawing.Point;
using ShaderBytecode = SharpDX.Direct3D9.ShaderBytecode;
using Size = System.Drawing.Size;
using Texture = SharpDX.Direct3D9.Texture;
using Usage = SharpDX.Direct3D9.Usage;
using VertexShader = SharpDX.Direct3D9.VertexShader;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    public partial class Renderer : IRenderer, IDisposable
    {
        /// <summary>
        /// Element list shared by every Direct3D 11 draw; SetupInputAssembler pairs it with the
        /// pass-through vertex shader's signature to get an input layout.
        /// </summary>
        private static readonly InputElement[] Vertex11InputElements = Vertex11.GetInputElements();
        /// <summary>
        /// Log divides by this to turn a base-10 logarithm into a base-2 one, so a factor of 2
        /// between two sizes gives exactly 1.
        /// </summary>
        private static readonly double MipMapLog = Math.Log10(2);

        /// <summary>
        /// Fallback scaler for an axis whose size doesn't change when the IScaler overload of Scale
        /// gets no convolver.
        /// </summary>
        private readonly HwPoint m_Scaler = new HwPoint();

        /// <summary>
        /// Vertex shader used by the D3D9 Render when a pixel shader is given without a vertex
        /// shader of its own.
        /// </summary>
        private readonly VertexShader m_VertexShader;
        private readonly VideoRenderer m_VideoRenderer;
        /// <summary>
        /// Source of the built-in shaders (pass-through, colour conversion, scaling). It is
        /// initialized in the constructor and released in Dispose through SafeDispose.Dispose(ref
        /// ...), which needs a field that isn't readonly.
        /// </summary>
        private ShaderFactory m_ShaderFactory = new ShaderFactory();
        /// <summary>
        /// Cache of kernel-weight textures built by BuildMipMaps. Every texture in it is owned
        /// here, not by the caller that triggered its creation, and stays alive until Reset
        /// disposes the whole cache.
        /// </summary>
        private readonly Dictionary<MipMapKey, VideoTexture[]> m_MipMaps = new Dictionary<MipMapKey, VideoTexture[]>();

        /// <summary>
        /// The four scaler fields hold copies made by ConvertScaler in the property setters, never
        /// the instance a caller assigned.
        /// </summary>
        private IScaler m_ChromaDownscaler;
        private IScaler m_ChromaUpscaler;
        private bool m_Disposed;
        private IScaler m_LumaDownscaler;
        private IScaler m_LumaUpscaler;

        /// <summary>
        /// The single temporary target handed out by GetTempRenderTarget; it is replaced, and the
        /// old one disposed, whenever a different size or format is asked for.
        /// </summary>
        private ITargetTexture m_MipMappedOffscreenTarget;
        /// <summary>
        /// Holds the four corners of the full-target quad; EnableRenderTarget rewrites it before
        /// each D3D9 draw, so its contents always match the last target drawn to.
        /// </summary>
        private VertexBuffer m_VertexBuffer;

        private string m_VideoFileName;
        private Size m_VideoSize;
        private Size m_LumaSize;
        private Size m_ChromaSize;
        private Vector2 m_ChromaOffset;
        private Point m_AspectRatio;
        private Size m_TargetSize;
        private AdapterInformationEx m_Dx9GpuInfo;
        private AdapterDescription m_DxgiGpuInfo;
        private OpenClDeviceInfo m_OpenClGpuInfo;
        private bool m_IsOpenClAvailable;
        private bool m_IsDx11Available;
        /// <summary>
        /// IsInDx11Mode and IsInOpenClMode record which API last received work; Dx9Mode, Dx11Mode
        /// and the draw and dispatch methods read them to decide what must be flushed or finished
        /// before the next call.
        /// </summary>
        private bool m_IsInDx11Mode;
        private bool m_IsInOpenClMode;
        private YuvColorimetric m_Colorimetric;
        private bool m_OutputLimitedRange;
        private FrameBufferInputFormat m_InputFormat;
        private InterlaceFlags m_InterlaceFlags;
        private double m_FrameRateHz;
        private BitDepth m_OutputBitDepth;
        private ITargetTexture m_TextureY;
        private ITargetTexture m_TextureU;
        private ITargetTexture m_TextureV;
        private ITargetTexture m_InputRenderTarget;
        private ITargetTexture m_OutputRenderTarget;
        private RenderQuality m_RenderQuality;
        private bool m_LimitChroma;
        private IList<RenderQueueItem> m_RenderQueue;
        private long m_FrameTimeStampMicrosec;
        private bool m_PresentFrame;
        private bool m_FallbackOccurred;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Renderer(VideoRenderer videoRenderer, VertexShader vertexShader)
        {
            // The vertex buffer is sized for exactly four Vertex records and created Dynamic and
            // WriteOnly in the default pool, because EnableRenderTarget locks it with Discard,
            // which Direct3D 9 accepts only on dynamic resources.
            m_VideoRenderer = videoRenderer;
            m_VertexShader = vertexShader;
            m_VertexBuffer = new VertexBuffer(m_VideoRenderer.Device, SharpDX.Utilities.SizeOf<Vertex>()*4, Usage.Dynamic | Usage.WriteOnly,
                                              VertexFormat.None, Pool.Default);
            // The factory gets the video renderer here, before any built-in shader is requested
            // from it.
            m_ShaderFactory.Initialize(videoRenderer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Renderer()
        {
            // The finalizer runs the same cleanup as an explicit Dispose, since Dispose(bool)
            // doesn't branch on the disposing flag.
            Dispose(false);
        }

        public VideoRenderer VideoRenderer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_VideoRenderer; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The flag turns a second Dispose into a no-op, so nothing is released twice.
            if (m_Disposed)
                return;
            // Reset runs first and disposes every cached weight texture before the vertex buffer,
            // the temporary target and the shader factory go.
            Reset();
            SafeDispose.Dispose(ref m_VertexBuffer);
            // The temporary target is declared as an interface, so it is disposed through a cast
            // and nulled by hand instead of through the ref overload.
            SafeDispose.Dispose((IDisposable) m_MipMappedOffscreenTarget);
            m_MipMappedOffscreenTarget = null;
            SafeDispose.Dispose(ref m_ShaderFactory);
            m_Disposed = true;
        }

        /// <summary>
        /// The properties from here to OutputBitDepth describe the current video and device to
        /// scripts; their internal setters mean only code in this assembly assigns them.
        /// </summary>
        public string VideoFileName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_VideoFileName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_VideoFileName = value; }
        }

        public Size VideoSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_VideoSize; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_VideoSize = value; }
        }

        public Size LumaSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_LumaSize; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_LumaSize = value; }
        }

        public Size ChromaSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ChromaSize; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_ChromaSize = value; }
        }

        public Vector2 ChromaOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ChromaOffset; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_ChromaOffset = value; }
        }

        public Point AspectRatio
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_AspectRatio; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_AspectRatio = value; }
        }

        public Size TargetSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_TargetSize; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_TargetSize = value; }
        }

        public AdapterInformationEx Dx9GpuInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Dx9GpuInfo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_Dx9GpuInfo = value; }
        }

        public AdapterDescription DxgiGpuInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_DxgiGpuInfo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_DxgiGpuInfo = value; }
        }

        public OpenClDeviceInfo OpenClGpuInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_OpenClGpuInfo; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_OpenClGpuInfo = value; }
        }

        public bool IsOpenClAvailable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_IsOpenClAvailable; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_IsOpenClAvailable = value; }
        }

        public bool IsDx11Available
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_IsDx11Available; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_IsDx11Available = value; }
        }

        /// <summary>
        /// Changed only by Dx9Mode and Dx11Mode; true from the first Direct3D 11 draw or dispatch
        /// until the next D3D9 draw or OpenCL run switches back.
        /// </summary>
        public bool IsInDx11Mode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_IsInDx11Mode; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_IsInDx11Mode = value; }
        }

        /// <summary>
        /// Set by RunClKernel and cleared by the next Direct3D 11 draw, compute dispatch or D3D9
        /// shader draw, each of which calls Finish on the OpenCL device before using Direct3D.
        /// </summary>
        public bool IsInOpenClMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_IsInOpenClMode; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_IsInOpenClMode = value; }
        }

        public YuvColorimetric Colorimetric
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Colorimetric; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_Colorimetric = value; }
        }

        public bool OutputLimitedRange
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_OutputLimitedRange; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_OutputLimitedRange = value; }
        }

        public FrameBufferInputFormat InputFormat
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_InputFormat; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_InputFormat = value; }
        }

        public InterlaceFlags InterlaceFlags
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_InterlaceFlags; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_InterlaceFlags = value; }
        }

        public double FrameRateHz
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_FrameRateHz; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_FrameRateHz = value; }
        }

        public BitDepth OutputBitDepth
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_OutputBitDepth; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_OutputBitDepth = value; }
        }

        /// <summary>
        /// The Y, U and V planes of the current frame, assigned from inside the assembly and read
        /// by scripts as inputs.
        /// </summary>
        public ITargetTexture TextureY
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_TextureY; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_TextureY = value; }
        }

        public ITargetTexture TextureU
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_TextureU; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_TextureU = value; }
        }

        public ITargetTexture TextureV
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_TextureV; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_TextureV = value; }
        }

        public IScaler LumaUpscaler
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_LumaUpscaler; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set
            {
                // An assignment that AreScalersEqual treats as equal to the current value is
                // ignored and keeps the existing copy; anything else replaces the field with a new
                // object from ConvertScaler.
                if (AreScalersEqual(value, m_LumaUpscaler))
                    return;

                m_LumaUpscaler = ConvertScaler(value);
            }
        }

        public IScaler LumaDownscaler
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_LumaDownscaler; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set
            {
                if (AreScalersEqual(value, m_LumaDownscaler))
                    return;

                m_LumaDownscaler = ConvertScaler(value);
            }
        }

        public IScaler ChromaUpscaler
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ChromaUpscaler; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set
            {
                if (AreScalersEqual(value, m_ChromaUpscaler))
                    return;

                m_ChromaUpscaler = ConvertScaler(value);
            }
        }

        public IScaler ChromaDownscaler
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ChromaDownscaler; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set
            {
                if (AreScalersEqual(value, m_ChromaDownscaler))
                    return;

                m_ChromaDownscaler = ConvertScaler(value);
            }
        }

        /// <summary>
        /// InputRenderTarget and OutputRenderTarget are assigned from inside the assembly; scripts
        /// read them as the frame's source and destination targets.
        /// </summary>
        public ITargetTexture InputRenderTarget
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_InputRenderTarget; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_InputRenderTarget = value; }
        }

        public ITargetTexture OutputRenderTarget
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_OutputRenderTarget; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_OutputRenderTarget = value; }
        }

        /// <summary>
        /// RenderQuality also drives the temporary target's format, whether scaling treats
        /// intermediates as unorm, and the width of weight textures; a value outside the four known
        /// ones makes those paths throw ArgumentOutOfRangeException.
        /// </summary>
        public RenderQuality RenderQuality
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_RenderQuality; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_RenderQuality = value; }
        }

        public bool LimitChroma
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_LimitChroma; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_LimitChroma = value; }
        }

        public IList<RenderQueueItem> RenderQueue
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_RenderQueue; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_RenderQueue = value; }
        }

        public long FrameTimeStampMicrosec
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_FrameTimeStampMicrosec; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set { m_FrameTimeStampMicrosec = value; }
        }

        /// <summary>
        /// Unlike the properties above, PresentFrame and FallbackOccurred have public setters, so
        /// script code can change them directly.
        /// </summary>
        public bool PresentFrame
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_PresentFrame; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_PresentFrame = value; }
        }

        public bool FallbackOccurred
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_FallbackOccurred; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_FallbackOccurred = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dx9Mode()
        {
            // Leaving Direct3D 11: pending Direct3D 11 work is flushed before the flag changes. A
            // call while already in D3D9 mode does nothing, so callers may invoke this before
            // every D3D9 draw.
            if (!IsInDx11Mode) return;

            m_VideoRenderer.FlushGpu11();
            IsInDx11Mode = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dx11Mode()
        {
            if (IsInDx11Mode) return;

            // Entering Direct3D 11: the D3D9 device is flushed with GpuFlushOption.Wait, so the
            // flush waits on D3D9 work issued before any Direct3D 11 command follows.
            m_VideoRenderer.FlushGpu(GpuFlushOption.Wait);
            IsInDx11Mode = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            // Disposes every cached kernel-weight texture and empties the cache; later scaling
            // passes rebuild the entries they need on demand.
            foreach (var mipMap in m_MipMaps.Values)
                SafeDispose.Dispose(mipMap);
            m_MipMaps.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Ixvanor.DxvaHd.IDxvaHd CreateDxvaHd(Size inputSize, TextureFormat inputFormat,
                                                Size outputSize, TextureFormat outputFormat, Ixvanor.DxvaHd.DxvaHdQuality quality)
        {
            // The ratio passed is the constant 25/1, not read from FrameRateHz. Sizes are copied
            // into WinApi SIZE structs, and both formats go through ConvertTextureFormat, so an
            // unmapped format throws before the DXVA-HD object is constructed.
            return new DxvaHd.DxvaHd(this, new Ixvanor.Utilities.WinApi.UNSIGNED_RATIO {uiNumerator = 25, uiDenominator = 1},
                                     new Ixvanor.Utilities.WinApi.SIZE(inputSize.Width, inputSize.Height),
                                     new Ixvanor.Utilities.WinApi.SIZE(outputSize.Width, outputSize.Height),
                                     quality, ConvertTextureFormat(inputFormat),
                                     ConvertTextureFormat(outputFormat));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ITargetTexture CreateRenderTarget(Size size, TextureFormat format = TextureFormat.Float16)
        {
            // Both overloads create a D3D9 render target; the default Float16 maps to
            // A16B16G16R16F in ConvertTextureFormat.
            return new RenderTarget(m_VideoRenderer, size, ConvertTextureFormat(format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ITargetTexture CreateRenderTarget(int width, int height, TextureFormat format = TextureFormat.Float16)
        {
            return new RenderTarget(m_VideoRenderer, new Size(width, height), ConvertTextureFormat(format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ISourceTexture CreateTexture(Size size, TextureFormat format = TextureFormat.Float16)
        {
            // Source textures are VideoTexture objects. The UpdateTexture methods fill them and
            // check that the texture format suits the element type of the data passed in.
            return new VideoTexture(m_VideoRenderer, size, ConvertTextureFormat(format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ISourceTexture CreateTexture(int width, int height, TextureFormat format = TextureFormat.Float16)
        {
            return new VideoTexture(m_VideoRenderer, new Size(width, height), ConvertTextureFormat(format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ISourceTexture3D CreateTexture3D(Int3 size3D, TextureFormat format = TextureFormat.Float16)
        {
            // Volume textures take width, height and depth from the Int3 in X, Y, Z order and are
            // filled by the UpdateTexture3D methods.
            return new VideoTexture3D(m_VideoRenderer, size3D.X, size3D.Y, size3D.Z, ConvertTextureFormat(format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ISourceTexture3D CreateTexture3D(int width, int height, int depth, TextureFormat format = TextureFormat.Float16)
        {
            return new VideoTexture3D(m_VideoRenderer, width, height, depth, ConvertTextureFormat(format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateStructuredBuffer<T>(T[] data) where T : struct
        {
            // Throws NotSupportedException before Device11 is touched when Direct3D 11 isn't
            // available.
            CheckDx11Availability();

            // One element of T per structure; the script binds it with IShader11.SetStructuredBuffer.
            return Buffer.Create(m_VideoRenderer.Device11, BindFlags.ShaderResource, data, 0, ResourceUsage.Default,
                                 CpuAccessFlags.None, ResourceOptionFlags.BufferStructured,
                                 SharpDX.Utilities.SizeOf<T>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateConstantBuffer<T>(T data) where T : struct
        {
            // Same availability check as for structured buffers, so the exception comes before any
            // device call.
            CheckDx11Availability();

            // Direct3D 11 takes only constant buffers whose size is a multiple of 16 bytes.
            return Buffer.Create(m_VideoRenderer.Device11, BindFlags.ConstantBuffer, ref data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(bool[] data)
        {
            // One overload per element type, so the OpenCL device's matching typed CreateBuffer is
            // picked at compile time from the array type.
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(char[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(byte[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(sbyte[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(short[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(ushort[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(int[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(uint[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(long[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(ulong[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(Half[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(float[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable CreateClBuffer(double[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, byte* data)
        {
            // The pointer overloads are explicit IRenderer members, reachable only through that
            // interface. Nothing here knows the pointer's length, so it must cover the whole
            // texture, four values per texel.
            if (data == null)
                throw new ArgumentNullException("data");
            SetTextureFromByteBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // fixed pins the array so the garbage collector can't move it while the native pointer
            // is being read. A one-dimensional array gets no shape check and is read row after row
            // like the pointer form.
            fixed (byte* p = data)
            {
                SetTextureFromByteBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, byte[,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Example: a 1280x720 texture needs a byte[720, 5120] array, with 5120 being 1280
            // texels times four channels.
            CheckShape(data, texture.Height, texture.Width*4);
            fixed (byte* p = data)
            {
                SetTextureFromByteBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, byte* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // The byte path requires an A8R8G8B8 volume; the format is checked in
            // SetTexture3DFromByteBuffer before anything is locked.
            SetTexture3DFromByteBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (byte* p = data)
            {
                SetTexture3DFromByteBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, byte[,,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Example: a 16x16x16 volume needs a [16, 16, 64] array, one height-by-width*4 block
            // per slice.
            CheckShape(data, texture.Depth, texture.Height, texture.Width*4);
            fixed (byte* p = data)
            {
                SetTexture3DFromByteBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, ushort* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // ushort data is accepted only by Unorm16 textures (A16B16G16R16); any other format
            // throws ArgumentException before locking.
            SetTextureFromUshortBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, ushort[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (ushort* p = data)
            {
                SetTextureFromUshortBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, ushort[,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            CheckShape(data, texture.Height, texture.Width*4);
            fixed (ushort* p = data)
            {
                SetTextureFromUshortBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, ushort* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            SetTexture3DFromUshortBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, ushort[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (ushort* p = data)
            {
                SetTexture3DFromUshortBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, ushort[,,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            CheckShape(data, texture.Depth, texture.Height, texture.Width*4);
            fixed (ushort* p = data)
            {
                SetTexture3DFromUshortBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, float* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // float data is accepted only by Float32 textures (A32B32G32R32F).
            SetTextureFromFloatBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, float[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (float* p = data)
            {
                SetTextureFromFloatBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, float[,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            CheckShape(data, texture.Height, texture.Width*4);
            fixed (float* p = data)
            {
                SetTextureFromFloatBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, float* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            SetTexture3DFromFloatBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, float[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (float* p = data)
            {
                SetTexture3DFromFloatBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, float[,,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            CheckShape(data, texture.Depth, texture.Height, texture.Width*4);
            fixed (float* p = data)
            {
                SetTexture3DFromFloatBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, Half* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Half data is accepted only by Float16 textures (A16B16G16R16F), which is the default
            // format of CreateTexture.
            SetTextureFromHalfBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, Half[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (Half* p = data)
            {
                SetTextureFromHalfBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture(ISourceTexture texture, Half[,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            CheckShape(data, texture.Height, texture.Width*4);
            fixed (Half* p = data)
            {
                SetTextureFromHalfBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, Half* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            SetTexture3DFromHalfBuffer(texture, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, Half[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            fixed (Half* p = data)
            {
                SetTexture3DFromHalfBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, Half[,,] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            CheckShape(data, texture.Depth, texture.Height, texture.Width*4);
            fixed (Half* p = data)
            {
                SetTexture3DFromHalfBuffer(texture, p);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader CompileShader(string filename, string entryPoint, string profile,
                                     string macroDefinitions)
        {
            // The host macro comes first, then the caller's definitions in the order written;
            // duplicate names go to the compiler as they stand.
            var macroDefs = ParseMacroDefinitions(macroDefinitions);
            var macros = macroDefs.Select(m => new Macro(m.Item1, m.Item2)).ToArray();

            // Shader.Compiler produces D3D9 bytecode; the private CompileShader then wraps it as a
            // pixel or vertex shader depending on its output semantics.
            var shaderBytecode = Shader.Compiler.Compile(filename, entryPoint, profile, macros);
            return CompileShader(shaderBytecode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader CompileShaderFromString(string shaderCode, string entryPoint, string profile,
                                               string macroDefinitions = null)
        {
            // The source text is encoded as ASCII for the compiler, so any non-ASCII character,
            // even inside a comment, becomes '?'.
            var macroDefs = ParseMacroDefinitions(macroDefinitions);
            var macros = macroDefs.Select(m => new Macro(m.Item1, m.Item2)).ToArray();

            // Source text has no folder of its own, so an #include resolves as a bare file name
            // does: from the current directory.
            var shaderBytecode = Shader.Compiler.Compile(Encoding.ASCII.GetBytes(shaderCode), string.Empty,
                                                         entryPoint, profile, macros);
            return CompileShader(shaderBytecode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader LoadShader(string filename)
        {
            // Expects compiled D3D9 bytecode, not source. A missing file throws before the stream
            // opens, and the stream is closed once the shader object has been created.
            if (!File.Exists(filename))
                throw new FileNotFoundException("Could not find specified shader file", filename);

            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var shaderBytecode = ShaderBytecode.FromStream(stream);
                if (shaderBytecode == null)
                    throw new FileLoadException("Could not load shader bytecode from file");
                return CompileShader(shaderBytecode);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader11 CompileShader11(string filename, string entryPoint, string profile,
                                         string macroDefinitions)
        {
            // Direct3D 11 shaders check availability first, are compiled with Compiler11, and are
            // wrapped as pixel or compute shaders by their profile prefix.
            CheckDx11Availability();

            var macroDefs = ParseMacroDefinitions(macroDefinitions);
            var macros = macroDefs.Select(m => new SharpDX.Direct3D.ShaderMacro(m.Item1, m.Item2)).ToArray();

            var shaderBytecode = Shader.Compiler11.Compile(filename, entryPoint, profile, macros);
            return CompileShader11(shaderBytecode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader11 CompileShader11FromString(string shaderCode, string entryPoint, string profile,
                                                   string macroDefinitions = null)
        {
            CheckDx11Availability();

            // ASCII encoding applies here as well, so non-ASCII characters in the source become
            // '?'.
            var macroDefs = ParseMacroDefinitions(macroDefinitions);
            var macros = macroDefs.Select(m => new SharpDX.Direct3D.ShaderMacro(m.Item1, m.Item2)).ToArray();

            var shaderBytecode = Shader.Compiler11.Compile(Encoding.ASCII.GetBytes(shaderCode), string.Empty,
                                                           entryPoint, profile, macros);
            return CompileShader11(shaderBytecode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader11 LoadShader11(string filename)
        {
            // The file check comes before the availability check, so a missing file reports
            // FileNotFoundException even on a system without Direct3D 11.
            if (!File.Exists(filename))
                throw new FileNotFoundException("Could not find specified shader file", filename);
            CheckDx11Availability();

            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var shaderBytecode = SharpDX.D3DCompiler.ShaderBytecode.FromStream(stream);
                if (shaderBytecode == null)
                    throw new FileLoadException("Could not load shader bytecode from file");
                return CompileShader11(shaderBytecode);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IKernel CompileClKernel(string filename, string entryPoint, string options)
        {
            // The file is read as bytes and decoded as ASCII, so non-ASCII bytes become '?';
            // options go to the OpenCL compiler unchanged.
            if (!File.Exists(filename))
                throw new FileNotFoundException("Could not find specified kernel file", filename);
            CheckOpenClAvailability();

            var kernelCode = File.ReadAllBytes(filename);
            var kernelString = Encoding.ASCII.GetString(kernelCode);

            return m_VideoRenderer.OpenClDevice.Compile(kernelString, entryPoint, options);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IKernel CompileClKernelFromString(string kernelCode, string entryPoint, string options = null)
        {
            CheckOpenClAvailability();

            // options defaults to null and is passed on as it is.
            return m_VideoRenderer.OpenClDevice.Compile(kernelCode, entryPoint, options);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunClKernel(IKernel kernel, int[] globalWorkSizes, int[] localWorkSizes)
        {
            // Only the kernel and the global sizes are checked; localWorkSizes may be null and
            // goes to Dispatch as given.
            if (kernel == null)
                throw new ArgumentNullException("kernel");

            if (globalWorkSizes == null)
                throw new ArgumentNullException("globalWorkSizes");

            CheckOpenClAvailability();

            // OpenCL runs in D3D9 mode, so pending Direct3D 11 work is flushed first. The flag
            // stays set after a successful dispatch, and the next Direct3D draw calls Finish
            // before it starts.
            Dx9Mode();
            IsInOpenClMode = true;

            try
            {
                // The cast expects a kernel made by CompileClKernel or CompileClKernelFromString;
                // any other IKernel throws InvalidCastException.
                m_VideoRenderer.OpenClDevice.Dispatch((ClKernel) kernel, globalWorkSizes, localWorkSizes);
            }
            catch
            {
                // On failure the OpenCL queue is finished and the flag cleared before rethrowing,
                // so later draws don't call Finish for a run that didn't dispatch.
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Compute(ITargetTexture renderTarget, IShader11 shader11, int threadGroupX, int threadGroupY, int threadGroupZ)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            if (shader11 == null)
                throw new ArgumentNullException("shader11");

            // Only compute shaders from CompileShader11 or LoadShader11 are accepted here; a
            // Direct3D 11 pixel shader goes to Render instead.
            if (!(shader11 is ScriptComputeShader11))
                throw new ArgumentException("Invalid compute shader type", "shader11");

            CheckDx11Availability();

            var dstRt = ((ITextureEx) renderTarget).Texture11;
            var shader = (ScriptComputeShader11) shader11;

            // A shader that has the destination bound as an input texture is rejected, since the
            // result is later drawn into that very texture.
            if (shader.Textures.Values.Any(t => ReferenceEquals(t, dstRt)))
                ThrowCannotReadFromRenderTargetSuchIs();

            // Pending OpenCL work is finished before any Direct3D 11 call, and Dx11Mode then
            // flushes and waits on D3D9.
            if (IsInOpenClMode)
            {
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
            }
            Dx11Mode();
            var device = m_VideoRenderer.Device11;
            // The compute shader writes into a fresh texture with the target's format and size,
            // bound at unordered-access slot 0; the dispatch has to write to that slot for
            // anything to reach the target.
            using (
                var rt = CreateRenderTarget(device, dstRt.Texture2D.Description.Format, dstRt.Width,
                                            dstRt.Height))
            {
                using (var srcUav = new UnorderedAccessView(device, rt.Texture2D))
                {
                    var dc = device.ImmediateContext;

                    // The shader and view are bound on the immediate context, so the dispatch is
                    // ordered before the copy draw issued later on the same context.
                    dc.ComputeShader.Set(shader);
                    dc.ComputeShader.SetUnorderedAccessView(0, srcUav);
                    try
                    {
                        dc.Dispatch(threadGroupX, threadGroupY, threadGroupZ);
                    }
                    finally
                    {
                        // Unbinding in finally runs even when Dispatch throws, so the temporary
                        // texture isn't left bound when the using block disposes its view.
                        dc.ComputeShader.SetUnorderedAccessView(0, null);
                        dc.ComputeShader.Set(null);
                    }
                }

                // The result reaches the real target through a pass-through pixel draw; the
                // temporary texture stays alive until that draw has been issued and is disposed
                // after it.
                var copy = m_ShaderFactory.GetPassThroughPixelShader11();
                copy.SetTextureConstant("SamplerSource", rt, false, true);
                Render(renderTarget, copy);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(ITargetTexture renderTarget, IShader11 shader11)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            if (shader11 == null)
                throw new ArgumentNullException("shader11");

            if (!(shader11 is ScriptPixelShader11))
                throw new ArgumentException("Invalid shader type", "shader11");

            CheckDx11Availability();

            // Texture11 is the Direct3D 11 side of the target; the D3D9 Render draws to its
            // Surface instead.
            var dstRt = ((ITextureEx) renderTarget).Texture11;
            var shader = (ScriptPixelShader11) shader11;

            // The quad's texture-coordinate shift and the viewport both come from this Direct3D 11
            // texture's size.
            var width = dstRt.Width;
            var height = dstRt.Height;

            if (shader.Textures.Values.Any(t => ReferenceEquals(t, dstRt)))
                ThrowCannotReadFromRenderTargetSuchIs();

            if (IsInOpenClMode)
            {
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
            }
            Dx11Mode();
            var device = m_VideoRenderer.Device11;
            // A new four-vertex buffer is created for each draw and disposed after it.
            using (var vertices = CreateVertices(width, height))
            {
                var vertexShader = (Shader.VertexShader11) m_ShaderFactory.GetPassThroughVertexShader11();
                var pixelShader = (Shader.PixelShader11) shader11;

                SetupInputAssembler(vertexShader, vertices);
                EnableRenderTarget(dstRt);

                var dc = device.ImmediateContext;
                dc.VertexShader.Set(vertexShader);
                dc.PixelShader.Set(pixelShader);
                try
                {
                    // Four vertices as a triangle strip give two triangles covering the whole
                    // viewport.
                    dc.Draw(4, 0);
                }
                finally
                {
                    // Both shaders are unbound even if the draw fails, so the next Direct3D 11
                    // user starts from an empty pipeline.
                    dc.VertexShader.Set(null);
                    dc.PixelShader.Set(null);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(ITargetTexture renderTarget, IShader shader)
        {
            // Pixel-shader-only form; the private quad vertex shader m_VertexShader is used.
            Render(renderTarget, null, shader);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(ITargetTexture renderTarget, IShader vertexShader, IShader pixelShader)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            // A target that doesn't implement ITextureEx makes this cast throw
            // InvalidCastException.
            var dstRt = (ITextureEx) renderTarget;

            // A null pixel shader selects fixed-function drawing, which the texture-copy Render
            // relies on; a shader that isn't a ScriptPixelShader makes the cast throw
            // InvalidCastException.
            var ps = (ScriptPixelShader) pixelShader;

            var device = m_VideoRenderer.Device;
            var width = dstRt.Width;
            var height = dstRt.Height;

            if (ps != null && ps.Textures.Values.Any(t => ReferenceEquals(t, dstRt.Texture)))
                ThrowCannotReadFromRenderTargetSuchIs();

            // The shared vertex buffer is rewritten for this target's size before it is bound as
            // the stream source below.
            EnableRenderTarget(height, width);

            if (IsInOpenClMode)
            {
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
            }
            Dx9Mode();
            device.SetRenderTarget(0, dstRt.Surface);
            device.BeginScene();
            try
            {
                // Vertex shader choice: both null gives fixed-function drawing; a pixel shader
                // alone gets m_VertexShader; a given vertex shader is used as it is, whatever the
                // pixel shader.
                device.VertexShader =
                    vertexShader == null
                        ? pixelShader == null
                            ? null
                            : m_VertexShader
                        : (ScriptVertexShader) vertexShader;
                device.PixelShader = ps;
                // The stride is one Vertex record, and a triangle fan over the four corners from
                // EnableRenderTarget gives two triangles covering the target.
                device.SetStreamSource(0, m_VertexBuffer, 0, SharpDX.Utilities.SizeOf<Vertex>());
                device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
            }
            finally
            {
                // EndScene and the shader reset run even if drawing fails, so the device isn't
                // left inside a scene.
                device.EndScene();
                device.VertexShader = null;
                device.PixelShader = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(ITargetTexture renderTarget, ITexture2D texture, bool enableHwFiltering)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");

            // Reading and writing the same texture isn't allowed, so passing one object as both
            // throws.
            if (ReferenceEquals(renderTarget, texture))
                ThrowCannotReadFromRenderTargetSuchIs();

            // Copies the texture over the whole target with point or linear sampling, using the
            // sampler states set by the private Render overload.
            Render(renderTarget, ((ITextureEx) texture).Texture, enableHwFiltering);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Scale(ITargetTexture renderTarget, ITexture2D texture, TextureChannels channels,
                          Vector2 offset, ScalerPair upscaler, ScalerPair downscaler, ScalerPair convolver)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");

            if (upscaler == null || convolver == null)
                throw new ArgumentNullException(upscaler == null ? "upscaler" : "convolver");

            if (upscaler.X == null || upscaler.Y == null)
                throw new ArgumentNullException(upscaler.X == null ? "upscaler.X" : "upscaler.Y");
            if (downscaler.X == null || downscaler.Y == null)
                throw new ArgumentNullException(downscaler.X == null ? "downscaler.X" : "downscaler.Y");
            if (convolver.X == null || convolver.Y == null)
                throw new ArgumentNullException(convolver.X == null ? "convolver.X" : "convolver.Y");

            if (ReferenceEquals(renderTarget, texture))
                ThrowCannotReadFromRenderTargetSuchIs();

            var outputWidth = renderTarget.Width;
            var outputHeight = renderTarget.Height;

            var inputWidth = texture.Width;
            var inputHeight = texture.Height;

            var srcTexture = texture;

            // Each axis picks a scaler from its own size change: equal sizes take the convolver,
            // growth the upscaler, shrinking the downscaler. Example: 1280x720 into 1920x540 uses
            // upscaler.X with downscaleX false and downscaler.Y with downscaleY true.
            var downscaleX = false;
            IScaler scalerX;
            if (inputWidth == outputWidth)
            {
                scalerX = convolver.X;
            }
            else if (outputWidth > inputWidth)
            {
                scalerX = upscaler.X;
            }
            else
            {
                scalerX = downscaler.X;
                downscaleX = true;
            }

            var downscaleY = false;
            IScaler scalerY;
            if (inputHeight == outputHeight)
            {
                scalerY = convolver.Y;
            }
            else if (outputHeight > inputHeight)
            {
                scalerY = upscaler.Y;
            }
            else
            {
                downscaleY = true;
                scalerY = downscaler.Y;
            }

            // The private Scale receives the horizontal scaler in its parameter named upscaler and
            // the vertical one in the parameter named downscaler, whatever roles they had here.
            Scale(renderTarget, srcTexture,
                  channels, offset, scalerX, downscaleX,
                  scalerY, downscaleY);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Scale(ITargetTexture renderTarget, ITexture2D texture, TextureChannels channels,
                          Vector2 offset, IScaler upscaler, IScaler downscaler, IScaler convolver = null)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");

            if (upscaler == null || downscaler == null)
                throw new ArgumentNullException(upscaler == null ? "upscaler" : "downscaler");

            if (ReferenceEquals(renderTarget, texture))
                ThrowCannotReadFromRenderTargetSuchIs();

            var outputWidth = renderTarget.Width;
            var outputHeight = renderTarget.Height;

            var inputWidth = texture.Width;
            var inputHeight = texture.Height;

            var srcTexture = texture;

            var downscaleX = false;
            IScaler scalerX;
            if (inputWidth == outputWidth)
            {
                // With no convolver, an axis that keeps its size falls back to HwPoint. Example:
                // 1920x1080 into 1920x720 uses HwPoint horizontally and the downscaler vertically.
                scalerX = convolver ?? m_Scaler;
            }
            else if (outputWidth > inputWidth)
            {
                scalerX = upscaler;
            }
            else
            {
                scalerX = downscaler;
                downscaleX = true;
            }

            var downscaleY = false;
            IScaler scalerY;
            if (inputHeight == outputHeight)
            {
                scalerY = convolver ?? m_Scaler;
            }
            else if (outputHeight > inputHeight)
            {
                scalerY = upscaler;
            }
            else
            {
                scalerY = downscaler;
                downscaleY = true;
            }

            Scale(renderTarget, srcTexture,
                  channels, offset, scalerX, downscaleX,
                  scalerY, downscaleY);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texture, YuvColorimetric yuvColorimetric, bool toRgbLimited, bool limitChroma)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");

            // Auto has to be resolved by the caller; the conversion needs an explicit colorimetry.
            if (yuvColorimetric == YuvColorimetric.Auto)
                throw new InvalidEnumArgumentException("yuvColorimetric", (int) YuvColorimetric.Auto, typeof (YuvColorimetric));

            // The texture must implement ITextureEx; the conversion samples its D3D9 texture
            // without hardware filtering.
            var textureEx = (ITextureEx) texture;

            // The shader variant depends on limitChroma, and the same flag is passed again when
            // the constants are set.
            var shader = m_ShaderFactory.GetYuvToRgbShader(limitChroma);
            shader.SetTextureConstant("SamplerBase", textureEx.Texture, enableHwFiltering: false, throwOnError: true);
            // The input format comes from the video renderer, not from the texture being
            // converted.
            Ixvanor.D3D9VideoRenderer.Colorimetric.SetYuvToRgb(shader, yuvColorimetric, m_VideoRenderer.InputFormat, toRgbLimited, limitChroma);

            // Drawn through the D3D9 Render, so pending OpenCL work is finished and Direct3D 11
            // work flushed before the draw.
            Render(renderTarget, shader);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texUv,
                                 YuvColorimetric yuvColorimetric, bool toRgbLimited, bool limitChroma)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            // The planes are merged into one YUV texture at the output size, which the one-texture
            // conversion then reads.
            var merged = GetTempRenderTarget(renderTarget.Width, renderTarget.Height);
            Merge(merged, texY, texUv);
            ConvertToRgb(renderTarget, merged, yuvColorimetric, toRgbLimited, limitChroma);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texU, ITexture2D texV,
                                 YuvColorimetric yuvColorimetric, bool toRgbLimited, bool limitChroma)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            // The merged texture is the shared temporary target, so a later call of the same size
            // and format reuses it and any other size replaces it; it never reaches the caller.
            var merged = GetTempRenderTarget(renderTarget.Width, renderTarget.Height);
            Merge(merged, texY, texU, texV);
            ConvertToRgb(renderTarget, merged, yuvColorimetric, toRgbLimited, limitChroma);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texture, YuvColorimetric yuvColorimetric, bool fromRgbLimited)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");

            if (yuvColorimetric == YuvColorimetric.Auto)
                throw new InvalidEnumArgumentException("yuvColorimetric", (int) YuvColorimetric.Auto, typeof (YuvColorimetric));

            var textureEx = (ITextureEx) texture;

            // The D3D9 texture is sampled without hardware filtering, as in the YUV-to-RGB
            // direction.
            var shader = m_ShaderFactory.GetRgbToYuvShader();
            shader.SetTextureConstant("SamplerBase", textureEx.Texture, enableHwFiltering: false, throwOnError: true);
            Ixvanor.D3D9VideoRenderer.Colorimetric.SetRgbToYuv(shader, yuvColorimetric, m_VideoRenderer.InputFormat, fromRgbLimited);

            Render(renderTarget, shader);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texGb,
                                 YuvColorimetric yuvColorimetric, bool fromRgbLimited)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            // The two-plane Merge puts R in red and the second plane in green and blue, which the
            // RGB-to-YUV shader then reads as one texture.
            var merged = GetTempRenderTarget(renderTarget.Width, renderTarget.Height);
            Merge(merged, texR, texGb);
            ConvertToYuv(renderTarget, merged, yuvColorimetric, fromRgbLimited);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texG, ITexture2D texB,
                                 YuvColorimetric yuvColorimetric, bool fromRgbLimited)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            var merged = GetTempRenderTarget(renderTarget.Width, renderTarget.Height);
            Merge(merged, texR, texG, texB);
            ConvertToYuv(renderTarget, merged, yuvColorimetric, fromRgbLimited);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Merge(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texUv)
        {
            if (renderTarget == null || texY == null || texUv == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : texY == null ? "texY" : "texUv");

            // Each plane is drawn into the target, so none of them may be the target itself.
            if (ReferenceEquals(renderTarget, texY) || ReferenceEquals(renderTarget, texUv))
                ThrowCannotReadFromRenderTargetSuchIs();

            // Luma sits in the red channel and chroma in green and blue, the channels that
            // TextureChannels.LumaOnly and ChromaOnly name.
            MergePlane(renderTarget, texY, ColorWriteEnable.Red);
            MergePlane(renderTarget, texUv, ColorWriteEnable.Green | ColorWriteEnable.Blue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Merge(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texG, ITexture2D texB)
        {
            if (renderTarget == null || texR == null || texG == null || texB == null)
                throw new ArgumentNullException(renderTarget == null
                                                    ? "renderTarget"
                                                    : texR == null ? "texR" : texG == null ? "texG" : "texB");

            if (ReferenceEquals(renderTarget, texR) || ReferenceEquals(renderTarget, texG) ||
                ReferenceEquals(renderTarget, texB))
                ThrowCannotReadFromRenderTargetSuchIs();

            // Each plane is drawn whole over the target, and the write mask keeps only the
            // matching channel of what is drawn; the other channels keep the earlier planes'
            // values.
            MergePlane(renderTarget, texR, ColorWriteEnable.Red);
            MergePlane(renderTarget, texG, ColorWriteEnable.Green);
            MergePlane(renderTarget, texB, ColorWriteEnable.Blue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerable<Tuple<String, String>> ParseMacroDefinitions(string macroDefinitions)
        {
            // Example: " A = 1 ;;B=x;" yields (__IXVANOR__, 1), (A, 1), (B, x), with the empty
            // segments skipped; "A" alone or "A=1=2" doesn't split into two parts and throws
            // ArgumentException.
            var result = new List<Tuple<String, String>>();
            // Every compiled shader gets __IXVANOR__ defined, so shader code can detect this host.
            result.Add(new Tuple<String, String>("__IXVANOR__", "1"));

            if (string.IsNullOrWhiteSpace(macroDefinitions))
                return result;

            var definitions = macroDefinitions.Split(';');
            foreach (var definition in definitions)
            {
                if (string.IsNullOrWhiteSpace(definition))
                    continue;

                var nameEqualsValue = definition.Split('=');
                // Exactly one '=' per definition, so neither the name nor the value can contain
                // '='.
                if (nameEqualsValue.Length != 2)
                    throw new ArgumentException("Incorrect syntax for shader macro definitions.", "macroDefinitions");

                // Whitespace around the name and the value is trimmed before the emptiness checks,
                // so "A= " fails for its value.
                var name = nameEqualsValue[0].Trim();
                var value = nameEqualsValue[1].Trim();

                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Macro name cannot be null or empty.", "macroDefinitions");

                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Macro value cannot be null or empty.", "macroDefinitions");

                result.Add(new Tuple<string, string>(name, value));
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Format ConvertTextureFormat(TextureFormat textureFormat)
        {
            // Maps the script formats onto D3D9 formats; any value outside the five listed throws
            // ArgumentOutOfRangeException.
            switch (textureFormat)
            {
                case TextureFormat.Unorm8:
                    return Format.A8R8G8B8;
                case TextureFormat.Unorm10:
                    return Format.A2R10G10B10;
                case TextureFormat.Float16:
                    return Format.A16B16G16R16F;
                case TextureFormat.Unorm16:
                    return Format.A16B16G16R16;
                case TextureFormat.Float32:
                    return Format.A32B32G32R32F;
                default:
                    throw new ArgumentOutOfRangeException("textureFormat");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromByteBuffer(ISourceTexture texture, byte* buffer)
        {
            var textureEx = (ITextureEx) texture;
            // The data type must match the texture: bytes fill only Unorm8 (A8R8G8B8) textures,
            // checked on mip level 0.
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A8R8G8B8)
                throw new ArgumentException("Texture format must be A8R8G8B8", "texture");
            var surface = textureEx.Surface;
            // Discard means the previous contents aren't kept; the unlock in finally runs even if
            // the copy throws, so the surface isn't left locked.
            var dataRect = surface.LockRectangle(LockFlags.Discard);
            try
            {
                var scanline = (byte*) dataRect.DataPointer.ToPointer();
                // Rows are written with the locked pitch, which can be wider than Width texels.
                SetTextureFromByteBuffer(ref buffer, scanline, texture.Height, texture.Width, dataRect.Pitch);
            }
            finally
            {
                surface.UnlockRectangle();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTexture3DFromByteBuffer(ISourceTexture3D texture, byte* buffer)
        {
            var textureEx = (ITexture3DEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A8R8G8B8)
                throw new ArgumentException("Texture format must be A8R8G8B8", "texture");
            var volume = textureEx.Volume;
            var dataBox = volume.LockBox(LockFlags.Discard);
            try
            {
                var scanline = (byte*) dataBox.DataPointer.ToPointer();
                // One slice per depth step: the source pointer is passed by ref, so any advance
                // the helper makes carries into the next slice, while the destination jumps by
                // SlicePitch.
                for (var depth = 0; depth < texture.Depth; ++depth)
                {
                    SetTextureFromByteBuffer(ref buffer, scanline, texture.Height, texture.Width, dataBox.RowPitch);
                    // SlicePitch is in bytes, so it is divided by the element size for a typed
                    // pointer; for bytes the division leaves it unchanged.
                    scanline += dataBox.SlicePitch/sizeof(byte);
                }
            }
            finally
            {
                volume.UnlockBox();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromUshortBuffer(ISourceTexture texture, ushort* buffer)
        {
            var textureEx = (ITextureEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16)
                throw new ArgumentException("Texture format must be A16B16G16R16", "texture");
            var surface = textureEx.Surface;
            var dataRect = surface.LockRectangle(LockFlags.Discard);
            try
            {
                var scanline = (ushort*) dataRect.DataPointer.ToPointer();
                SetTextureFromUshortBuffer(ref buffer, scanline, texture.Height, texture.Width, dataRect.Pitch);
            }
            finally
            {
                surface.UnlockRectangle();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTexture3DFromUshortBuffer(ISourceTexture3D texture, ushort* buffer)
        {
            var textureEx = (ITexture3DEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16)
                throw new ArgumentException("Texture format must be A16B16G16R16", "texture");
            var volume = textureEx.Volume;
            var dataBox = volume.LockBox(LockFlags.Discard);
            try
            {
                var scanline = (ushort*) dataBox.DataPointer.ToPointer();
                for (var depth = 0; depth < texture.Depth; ++depth)
                {
                    SetTextureFromUshortBuffer(ref buffer, scanline, texture.Height, texture.Width, dataBox.RowPitch);
                    // Example: a SlicePitch of 8192 bytes moves the ushort pointer by 4096
                    // elements, which is still 8192 bytes.
                    scanline += dataBox.SlicePitch/sizeof(ushort);
                }
            }
            finally
            {
                volume.UnlockBox();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromFloatBuffer(ISourceTexture texture, float* buffer)
        {
            var textureEx = (ITextureEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A32B32G32R32F)
                throw new ArgumentException("Texture format must be A32B32G32R32F", "texture");
            var surface = textureEx.Surface;
            var dataRect = surface.LockRectangle(LockFlags.Discard);
            try
            {
                var scanline = (float*) dataRect.DataPointer.ToPointer();
                SetTextureFromFloatBuffer(ref buffer, scanline, texture.Height, texture.Width, dataRect.Pitch);
            }
            finally
            {
                surface.UnlockRectangle();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTexture3DFromFloatBuffer(ISourceTexture3D texture, float* buffer)
        {
            var textureEx = (ITexture3DEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A32B32G32R32F)
                throw new ArgumentException("Texture format must be A32B32G32R32F", "texture");
            var volume = textureEx.Volume;
            var dataBox = volume.LockBox(LockFlags.Discard);
            try
            {
                var scanline = (float*) dataBox.DataPointer.ToPointer();
                for (var depth = 0; depth < texture.Depth; ++depth)
                {
                    SetTextureFromFloatBuffer(ref buffer, scanline, texture.Height, texture.Width, dataBox.RowPitch);
                    // Example: a SlicePitch of 16384 bytes moves the float pointer by 4096 floats.
                    scanline += dataBox.SlicePitch/sizeof(float);
                }
            }
            finally
            {
                volume.UnlockBox();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromHalfBuffer(ISourceTexture texture, Half* buffer)
        {
            var textureEx = (ITextureEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16F)
                throw new ArgumentException("Texture format must be A16B16G16R16F", "texture");
            var surface = textureEx.Surface;
            var dataRect = surface.LockRectangle(LockFlags.Discard);
            try
            {
                var scanline = (Half*) dataRect.DataPointer.ToPointer();
                SetTextureFromHalfBuffer(ref buffer, scanline, texture.Height, texture.Width, dataRect.Pitch);
            }
            finally
            {
                surface.UnlockRectangle();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTexture3DFromHalfBuffer(ISourceTexture3D texture, Half* buffer)
        {
            var textureEx = (ITexture3DEx) texture;
            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16F)
                throw new ArgumentException("Texture format must be A16B16G16R16F", "texture");
            var volume = textureEx.Volume;
            var dataBox = volume.LockBox(LockFlags.Discard);
            try
            {
                var scanline = (Half*) dataBox.DataPointer.ToPointer();
                for (var depth = 0; depth < texture.Depth; ++depth)
                {
                    SetTextureFromHalfBuffer(ref buffer, scanline, texture.Height, texture.Width, dataBox.RowPitch);
                    // Half is two bytes, so the pitch is halved like the ushort case.
                    scanline += dataBox.SlicePitch/sizeof(Half);
                }
            }
            finally
            {
                volume.UnlockBox();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CheckShape(Array data, params int[] lengths)
        {
            // A 2D array holds one row of four-channel texels per texture row ([height, width*4]);
            // a 3D array holds one such block per slice ([depth, height, width*4]).
            for (var dimension = 0; dimension < lengths.Length; dimension++)
            {
                if (data.GetLength(dimension) != lengths[dimension])
                    throw new ArgumentException("Array shape does not match the texture size", "data");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static RenderTarget11 CreateRenderTarget(SharpDX.Direct3D11.Device device, SharpDX.DXGI.Format format, int width, int height)
        {
            // One mip level, no multisampling, and bindable both as a shader resource and for
            // unordered access, so Compute can write it and then sample it for the copy.
            var desc = new Texture2DDescription
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = format,
                Width = width,
                Height = height,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            };
            var texture = new Texture2D(device, desc);
            // Returned as a RenderTarget11 so Compute can dispose it with using and bind it with
            // SetTextureConstant.
            return new RenderTarget11(device, texture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnableRenderTarget(ITexture11 dstRt)
        {
            var dc = m_VideoRenderer.Device11.ImmediateContext;
            // Binds the target and a viewport that covers its full size with a depth range of 0 to
            // 1.
            dc.OutputMerger.SetTargets(dstRt.RenderTargetView);
            var desc = dstRt.Texture2D.Description;
            dc.Rasterizer.SetViewport(new ViewportF(0, 0, desc.Width, desc.Height, 0, 1));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupInputAssembler(Shader.Shader11 vs, Buffer vertices)
        {
            var device = m_VideoRenderer.Device11;
            var dc = device.ImmediateContext;
            // The input layout comes from the vertex shader's signature and the shared element
            // list; the strip topology matches the corner order of CreateVertices.
            dc.InputAssembler.InputLayout = vs.GetInputLayout(device, Vertex11InputElements);
            dc.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            dc.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vertices, Vertex11.Size, 0));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Buffer CreateVertices(int outputWidth, int outputHeight)
        {
            // Texture coordinates are shifted by 0.01 of a texel on each axis; for a 1920-wide
            // target bl is about 0.0000052.
            var bl = 0.01f/outputWidth;
            var bt = 0.01f/outputHeight;

            var device = m_VideoRenderer.Device11;
            var bindFlags = BindFlags.VertexBuffer;
            var vertices = new[]
            {
                new Vertex10
                {
                    // Strip order is bottom-left, top-left, bottom-right, top-right, with v equal
                    // to 1 at the bottom, so the texture's first row lands at the top of the
                    // target.
                    Pos = new Vector4(-1f, -1f, 0f, 1f),
                    TexPos = new Vector2(0f + bl, 1f + bt)
                },
                new Vertex10
                {
                    Pos = new Vector4(-1f, 1f, 0f, 1f),
                    TexPos = new Vector2(0f + bl, 0f + bt)
                },
                new Vertex10
                {
                    Pos = new Vector4(1f, -1f, 0f, 1f),
                    TexPos = new Vector2(1f + bl, 1f + bt)
                },
                new Vertex10
                {
                    Pos = new Vector4(1f, 1f, 0f, 1f),
                    TexPos = new Vector2(1f + bl, 0f + bt)
                }
            };
            return Buffer.Create(device, bindFlags, vertices);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ThrowCannotReadFromRenderTargetSuchIs()
        {
            // Shared by every method that would otherwise sample the texture it draws into.
            throw new InvalidOperationException("Cannot read from a render target (such is D3D9 limitation)");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Texture[] ConvertTextureArray(IEnumerable<VideoTexture> textures)
        {
            // Null entries map to null, so empty weight slots become null textures in the shader
            // settings.
            return textures.Select(GetTexture).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Texture GetTexture(ITargetTexture t)
        {
            // The cast expects a texture made by this renderer; anything that doesn't implement
            // ITextureEx throws InvalidCastException.
            return t == null ? null : ((ITextureEx) t).Texture;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Render(ITargetTexture renderTarget, BaseTexture texture, bool enableHwFiltering)
        {
            var device = m_VideoRenderer.Device;
            // Sampler stage 0 is set to clamp addressing with no mipmapping and point or linear
            // filtering; these states stay on the device after the draw.
            device.SetTexture(0, texture);
            device.SetSamplerState(0, SharpDX.Direct3D9.SamplerState.AddressU, TextureAddress.Clamp);
            device.SetSamplerState(0, SharpDX.Direct3D9.SamplerState.AddressV, TextureAddress.Clamp);
            device.SetSamplerState(0, SharpDX.Direct3D9.SamplerState.MipFilter, TextureFilter.None);
            var filter = enableHwFiltering ? TextureFilter.Linear : TextureFilter.Point;
            device.SetSamplerState(0, SharpDX.Direct3D9.SamplerState.MagFilter, filter);
            device.SetSamplerState(0, SharpDX.Direct3D9.SamplerState.MinFilter, filter);
            // A null shader gives fixed-function drawing with both shaders unset, so the bound
            // texture is simply drawn over the target.
            Render(renderTarget, (IShader) null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MergePlane(ITargetTexture renderTarget, ITexture2D plane, ColorWriteEnable channels)
        {
            var device = m_VideoRenderer.Device;
            // The plane is copied over the whole target, stretched to its size with point
            // sampling, but only into the given channels; the others keep what earlier planes
            // wrote.
            device.SetRenderState(RenderState.ColorWriteEnable, channels);
            try
            {
                Render(renderTarget, ((ITextureEx) plane).Texture, false);
            }
            finally
            {
                // The mask goes back to all channels even on failure, so later draws write every
                // channel again.
                device.SetRenderState(RenderState.ColorWriteEnable, ColorWriteEnable.All);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Scale(ITargetTexture renderTarget, ITexture2D texture,
                           TextureChannels channels, Vector2 offset,
                           IScaler upscaler, bool downscaleX,
                           IScaler downscaler, bool downscaleY)
        {
            // Two-pass layout: the horizontal pass writes an intermediate of output width by input
            // height, and the vertical pass reads it into the target. Example: 1280x720 into
            // 1920x1080 uses a 1920x720 intermediate.
            var outputWidth = renderTarget.Width;
            var outputHeight = renderTarget.Height;
            var inputHeight = texture.Height;
            var inputWidth = texture.Width;

            var scaledTargetForYPass = GetTempRenderTarget(outputWidth, inputHeight);

            // halfCount is log2(input/output): 1920 to 960 gives 1, 960 to 1920 gives -1. The
            // threshold passed on is output/input when shrinking, else 1.0, so 1920 to 960 passes
            // 0.5.
            var halfCountX = Log(inputWidth, outputWidth);
            // Weights are built here before the branch below, so even the single-pass path creates
            // and caches them.
            var texWeightsX = GetMipmapsForScaler(upscaler,
                                                  outputWidth < inputWidth ? outputWidth/(double) inputWidth : 1.0,
                                                  halfCountX);

            var halfCountY = Log(inputHeight, outputHeight);
            var texWeightsY = GetMipmapsForScaler(downscaler,
                                                  outputHeight < inputHeight ? outputHeight/(double) inputHeight : 1.0,
                                                  halfCountY);

            // Only MaxQuality uses a float intermediate; the other qualities use unorm formats and
            // report UnormTexture to the shaders.
            var isUnormTexture = CanBeUnormTexture(RenderQuality);

            // Offset is converted to texture coordinates: an offset of (1, 0.5) on a 1920x1080
            // texture becomes about (0.00052, 0.00046).
            var settingsX =
                new ShaderSettings
                {
                    Tex = ((ITextureEx) texture).Texture,
                    ScaledTex = ((ITextureEx) scaledTargetForYPass).Texture,
                    TexWeights = ConvertTextureArray(texWeightsX),
                    Offset = offset/new Vector2(texture.Width, texture.Height),
                    UnormTexture = isUnormTexture,
                    HalfCount = halfCountX,
                    Downscaling = downscaleX
                };
            var settingsY =
                new ShaderSettings
                {
                    Tex = ((ITextureEx) texture).Texture,
                    ScaledTex = ((ITextureEx) scaledTargetForYPass).Texture,
                    TexWeights = ConvertTextureArray(texWeightsY),
                    Offset = offset/new Vector2(texture.Width, texture.Height),
                    UnormTexture = isUnormTexture,
                    HalfCount = halfCountY,
                    Downscaling = downscaleY
                };

            // NeedPrescaling decides whether an axis needs its own scaling shader or can go
            // through a pass-through draw with hardware sampling.
            var prescaleX = ShaderFactory.NeedPrescaling(upscaler);
            var prescaleY = ShaderFactory.NeedPrescaling(downscaler);

            // When the horizontal scaler needs no shader and both axes use equal scalers, one
            // pass-through draw from the source into the target does both axes, and the
            // intermediate isn't drawn into.
            if (!prescaleX && upscaler.Equals(downscaler))
            {
                ScaleY(texture, renderTarget, upscaler, offset);
                return;
            }

            // Horizontal pass: a pass-through copy into the intermediate, using the NormX variant
            // when the vertical pass will use a shader on a unorm intermediate; otherwise the
            // scaler's own X shader with its pass settings.
            if (!prescaleX)
            {
                ScaleY(texture, scaledTargetForYPass, upscaler, offset,
                       prescaleY && isUnormTexture,
                       false);
            }
            else
            {
                var scalingShaderX = m_ShaderFactory.GetScalingShaderX(upscaler, channels, downscaleX);
                upscaler.ApplyScalingPassShaderSettings(scalingShaderX, settingsX,
                                                        ((ITextureEx) texture).Texture);
                Render(scaledTargetForYPass, scalingShaderX);
            }

            // Vertical pass without a shader: a copy from the intermediate, using the NormY
            // variant when the horizontal pass ran a shader on a unorm intermediate.
            if (!prescaleY)
            {
                ScaleY(scaledTargetForYPass, renderTarget, downscaler, offset, false,
                       prescaleX && isUnormTexture);
                return;
            }

            // The vertical shader is chosen by the vertical scaler, the channels to write and
            // whether that axis shrinks.
            var scalingShaderY = m_ShaderFactory.GetScalingShaderY(downscaler, channels, downscaleY);
            // The final-pass settings are applied through the vertical scaler, which the shader
            // was built for.
            downscaler.ApplyFinalPassShaderSettings(scalingShaderY, settingsY);
            Render(renderTarget, scalingShaderY);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScaleY(ITexture2D texture, ITargetTexture renderTarget, IScaler downscaler, Vector2 offset,
                            bool normX = false, bool normY = false)
        {
            // NormX wins over NormY when both flags are set; with neither, the plain opaque
            // pass-through is used.
            var shaderFinal = normX
                                  ? m_ShaderFactory.GetPassThroughOpaqueShaderWithNormX()
                                  : normY
                                        ? m_ShaderFactory.GetPassThroughOpaqueShaderWithNormY()
                                        : m_ShaderFactory.GetPassThroughOpaqueShader();
            // Hardware bilinear filtering is turned on for HwBilinear or any scaler of Bilinear
            // type, and point sampling is used otherwise.
            shaderFinal.SetTextureConstant(0,
                                           ((ITextureEx) texture).Texture,
                                           downscaler is HwBilinear || downscaler.ScalerType == ImageScaler.Bilinear, true);
            // g_sourcePxBias takes the offset in texture coordinates, converted the same way as in
            // Scale.
            shaderFinal.SetConstant("g_sourcePxBias", offset / new Vector2(texture.Width, texture.Height), true);
            if (normX || normY)
            {
                // The Norm variants also receive g_sourceTexelSize, set to 0.25.
                shaderFinal.SetConstant("g_sourceTexelSize", 0.25f, true);
            }
            Render(renderTarget, shaderFinal);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerable<VideoTexture> GetMipmapsForScaler(IScaler scaler, double halfWidthThreshold, double halfCount)
        {
            // Four slots for the weight textures from BuildMipMaps, with unused slots left null;
            // the array is new on each call, and BuildMipMaps may store it in the cache.
            var mipMaps = new VideoTexture[4];
            BuildMipMaps(mipMaps, scaler, halfWidthThreshold, halfCount);
            return mipMaps;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetMipMappedTapCount()
        {
            // Texels per tap in the weight texture grow with quality: 1, 1, 2 or 4; BuildMipMaps
            // multiplies this by 16 and by the tap count.
            switch (RenderQuality)
            {
                case RenderQuality.MaxPerformance:
                    return 1;

                case RenderQuality.Performance:
                    return 1;

                case RenderQuality.Quality:
                    return 2;

                case RenderQuality.MaxQuality:
                    return 4;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private unsafe void BuildMipMaps(VideoTexture[] mipMaps, IScaler scaler, double halfWidthThreshold,
                                         double halfCount)
        {
            // A scaler with no kernel taps gets no weight textures, leaving all four slots null.
            var taps = scaler.KernelTaps;
            if (taps == 0)
                return;

            // A threshold under 1 means the axis shrinks, so the kernel is widened to
            // taps*(halfCount+1) rounded to even. Example: 4 taps at 1920 to 960 give 8; adding 1
            // gives 9, halved to 4 and doubled to 8. At 1920 to 1280, 6.34 plus 1 is cast to 7 and
            // gives 6.
            var forceNormalizeWidth = halfWidthThreshold < 1.0;
            if (forceNormalizeWidth)
                taps = (int) (Math.Max(taps, taps*(halfCount + 1))+1)/2*2;

            // Cached weight textures are keyed by the scaler, the final tap count and the
            // downscale ratio, so two different ratios never share one entry.
            var mipMapKey = new MipMapKey(scaler, taps, halfWidthThreshold);
            VideoTexture[] mipMapValues;
            if (m_MipMaps.TryGetValue(mipMapKey, out mipMapValues))
            {
                // A cache hit copies the cached texture references into the caller's array; the
                // textures themselves stay owned by the cache.
                Array.Copy(mipMapValues, mipMaps, mipMaps.Length);
                return;
            }

            // Width is 16 texels per tap per quality step, capped at 512. Example: 8 taps at
            // Quality give 16*2*8 = 256, and at MaxQuality the 512 cap applies. It is at least 16,
            // so texWidth - 1 below is never zero.
            var texWidth = Math.Min(512, 16*GetMipMappedTapCount()*taps);
            var scaleKernel = new float[texWidth, taps];
            for (var x = 0; x < texWidth; x++)
            {
                // delta runs from 0 in the first column to 1 in the last, the fractional position
                // each column samples.
                var delta = (float) x/(texWidth - 1);
                for (var i = 0; i < taps; i++)
                {
                    // Tap i is sampled at (1 + i - taps/2 - delta) * threshold. Example with 4
                    // taps and a threshold of 1: delta 0 gives -1, 0, 1, 2 and delta 1 gives -2,
                    // -1, 0, 1. A threshold of 0.5 halves those positions.
                    scaleKernel[x, i] = scaler.GetKernel((float) ((1.0 + i - taps/2.0 - delta)*halfWidthThreshold));
                }

                // Normalize
                double sum = 0;
                // The column's weights are divided by their sum so they add up to 1.
                for (var i = 0; i < taps; i++)
                {
                    sum += scaleKernel[x, i];
                }
                for (int i = 0; i < taps; i++)
                {
                    scaleKernel[x, i] = (float) (scaleKernel[x, i]/sum);
                }
            }

            // Packed layout: each 1-high Float32 texture carries four taps per texel, tap t*4+c in
            // channel c, wrapping with % taps. Example: 6 taps need two textures, and the second
            // holds taps 4, 5, 0 and 1. The four slots hold up to 16 taps in this layout.
            if (!forceNormalizeWidth)
            {
                var texCount = (int) Math.Ceiling(taps/4.0);
                for (var t = 0; t < texCount; t++)
                {
                    mipMaps[t] = (VideoTexture) CreateTexture(new Size(texWidth, 1), TextureFormat.Float32);
                    var surface = mipMaps[t];

                    var dataRect = surface.Surface.LockRectangle(LockFlags.Discard);
                    try
                    {
                        var data = (float*) dataRect.DataPointer;
                        for (var x = 0; x < texWidth; x++)
                        {
                            *data++ = scaleKernel[x, (t*4 + 0)%taps];
                            *data++ = scaleKernel[x, (t*4 + 1)%taps];
                            *data++ = scaleKernel[x, (t*4 + 2)%taps];
                            *data++ = scaleKernel[x, (t*4 + 3)%taps];
                        }
                    }
                    finally
                    {
                        surface.Surface.UnlockRectangle();
                    }
                }
            }
            else
            {
                // Widened layout: one texture of texWidth by taps/2 rows, where row y holds taps
                // 2y and 2y+1 in the first two floats of each texel. Example: 8 taps give 4 rows.
                mipMaps[0] = (VideoTexture) CreateTexture(new Size(texWidth, taps/2), TextureFormat.Float32);

                var surface = mipMaps[0];
                {
                    var dataRect = surface.Surface.LockRectangle(LockFlags.Discard);
                    try
                    {
                        var line = (byte*) dataRect.DataPointer;
                        for (var y = 0; y < taps/2; y++)
                        {
                            var data = (float*) line;
                            for (var x = 0; x < texWidth; x++)
                            {
                                *data++ = scaleKernel[x, y*2];
                                *data++ = scaleKernel[x, y*2 + 1];
                                // The other two floats of each texel are skipped.
                                data += 2;
                            }
                            // Rows advance by the locked pitch in bytes, hence the byte pointer;
                            // the pitch may be larger than texWidth times 16 bytes.
                            line += dataRect.Pitch;
                        }
                    }
                    finally
                    {
                        surface.Surface.UnlockRectangle();
                    }
                }
            }

            // The array itself is stored, so the slots filled here become the cached entry, and a
            // second Add with the same key would throw.
            m_MipMaps.Add(mipMapKey, mipMaps);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ITargetTexture GetTempRenderTarget(int targetWidth, int targetHeight)
        {
            // The format follows RenderQuality. A request matching the cached target's size and
            // format reuses it, and anything else disposes it and makes a new one, so callers must
            // not keep the returned target across a call that asks for another size.
            var format = GetTextureFormat(RenderQuality);
            if (m_MipMappedOffscreenTarget != null &&
                m_MipMappedOffscreenTarget.Width == targetWidth &&
                m_MipMappedOffscreenTarget.Height == targetHeight &&
                m_MipMappedOffscreenTarget.Format == format)
            {
                return m_MipMappedOffscreenTarget;
            }

            SafeDispose.Dispose(ref m_MipMappedOffscreenTarget);
            return (m_MipMappedOffscreenTarget =
                    CreateRenderTarget(new Size(targetWidth, targetHeight), format));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TextureFormat GetTextureFormat(RenderQuality renderQuality)
        {
            // Quality selects the temporary format: Unorm8, Unorm10, Unorm16 or Float32, from
            // MaxPerformance up to MaxQuality.
            switch (renderQuality)
            {
                case RenderQuality.MaxPerformance:
                    return TextureFormat.Unorm8;

                case RenderQuality.Performance:
                    return TextureFormat.Unorm10;

                case RenderQuality.Quality:
                    return TextureFormat.Unorm16;

                case RenderQuality.MaxQuality:
                    return TextureFormat.Float32;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CanBeUnormTexture(RenderQuality q)
        {
            // Agrees with GetTextureFormat: only MaxQuality uses a float format.
            switch (q)
            {
                case RenderQuality.MaxPerformance:
                case RenderQuality.Performance:
                case RenderQuality.Quality:
                    return true;

                case RenderQuality.MaxQuality:
                    return false;

                default:
                    throw new ArgumentOutOfRangeException("q");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double Log(int a, int b)
        {
            // log2(a/b) computed with base-10 logs. Example: Log(1920, 1280) = log2(1.5), about
            // 0.585; equal sizes give 0.
            return (Math.Log10(a) - Math.Log10(b))/MipMapLog;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnableRenderTarget(int height, int width)
        {
            // Texture coordinates are shifted by 0.51 of a texel; for width 1920, left is about
            // 0.000266 and right about 1.000266.
            var left = 0.51f/width;
            var right = 1.0f + left;
            var top = 0.51f/height;
            var bottom = 1.0f + top;

            // Discard lets the whole buffer be replaced without waiting on earlier draws that read
            // it, and the four vertices written fill it.
            var vertices = m_VertexBuffer.Lock(0, 0, LockFlags.Discard);
            var verts = new Vertex[4];
            // Corner order is top-left, top-right, bottom-right, bottom-left for the triangle fan
            // in Render, with v growing downwards.
            verts[0] = new Vertex
            {
                Pos = new Vector3(-1.0f, +1.0f, 0.0f),
                TexPos = new Vector2(left, top)
            };
            verts[1] = new Vertex
            {
                Pos = new Vector3(+1.0f, +1.0f, 0.0f),
                TexPos = new Vector2(right, top)
            };
            verts[2] = new Vertex
            {
                Pos = new Vector3(+1.0f, -1.0f, 0.0f),
                TexPos = new Vector2(right, bottom)
            };
            verts[3] = new Vertex
            {
                Pos = new Vector3(-1.0f, -1.0f, 0.0f),
                TexPos = new Vector2(left, bottom)
            };
            vertices.WriteRange(verts);
            m_VertexBuffer.Unlock();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShader CompileShader(ShaderBytecode shaderBytecode)
        {
            // A bytecode that GetShaderVersion doesn't classify as pixel counts as vertex, so the
            // default branch isn't reached with the two values it returns.
            switch (GetShaderVersion(shaderBytecode))
            {
                case ShaderVersion.PixelShader:
                    return new ScriptPixelShader(m_VideoRenderer.Device, shaderBytecode);
                case ShaderVersion.VertexShader:
                    return new ScriptVertexShader(m_VideoRenderer.Device, shaderBytecode);
                default:
                    throw new ArgumentException("Unknown shader type", "shaderBytecode");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ShaderVersion GetShaderVersion(ShaderBytecode shaderBytecode)
        {
            // Classified by output semantics: any Depth output, or exactly one output that is
            // Color, means a pixel shader; everything else is treated as a vertex shader. Example:
            // outputs Position and TexCoord make a vertex shader.
            var semantics = shaderBytecode.GetOutputSemantics();
            if (IsPixelShader(semantics))
                return ShaderVersion.PixelShader;
            return ShaderVersion.VertexShader;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsPixelShader(IList<ShaderSemantic> semantics)
        {
            if (semantics.Any(a => a.Usage == DeclarationUsage.Depth))
                return true;
            return semantics.Count() == 1 && semantics[0].Usage == DeclarationUsage.Color;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShader11 CompileShader11(SharpDX.D3DCompiler.ShaderBytecode shaderBytecode)
        {
            // The profile's type prefix decides, ignoring case: ps gives a pixel shader and cs a
            // compute shader; any other type, a vertex shader for instance, throws
            // ArgumentException.
            var profile = shaderBytecode.GetVersion();
            switch (profile.GetTypePrefix().ToLower())
            {
                case "ps":
                    return new ScriptPixelShader11(m_VideoRenderer.Device11, shaderBytecode);
                case "cs":
                    return new ScriptComputeShader11(m_VideoRenderer.Device11, shaderBytecode);
                default:
                    throw new ArgumentException("Unknown shader type", "shaderBytecode");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AreScalersEqual(IScaler s1, IScaler s2)
        {
            // Null equals only null.
            if (s1 == null && s2 != null)
                return false;

            if (s1 != null && s2 == null)
                return false;

            if (s1 == null)
                return true;
            
            // Two NearestNeighbour scalers are equal only when neither is HwBilinear, so two
            // HwBilinear instances always compare unequal and assigning one replaces the field.
            if (s1.ScalerType == ImageScaler.NearestNeighbour && s2.ScalerType == ImageScaler.NearestNeighbour)
                return !(s1 is Scaler.HwBilinear) && !(s2 is HwBilinear);

            // Otherwise the same scaler type and the same hash code count as equal; the scalers'
            // Equals isn't called.
            return s1.ScalerType == s2.ScalerType && 
                   s1.GetHashCode() == s2.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IScaler ConvertScaler(IScaler scaler)
        {
            // Builds a new scaler of the same kind from the given one's settings; each case casts
            // to the concrete type, so a ScalerType that doesn't match its class throws
            // InvalidCastException.
            switch (scaler.ScalerType)
            {
                case ImageScaler.Bicubic:
                    var bicubic = (Scaler.Bicubic) scaler;
                    return new Bicubic(bicubic.Sharpness, bicubic.AntiRingingEnabled);

                case ImageScaler.Lanczos:
                    var lanczos = (Scaler.Lanczos) scaler;
                    return new Lanczos(lanczos.TapCount, lanczos.AntiRingingEnabled);

                case ImageScaler.Spline:
                    var spline = (Scaler.Spline) scaler;
                    return new Spline(spline.TapCount, spline.AntiRingingEnabled);

                case ImageScaler.Jinc:
                    var jinc = (Scaler.Jinc) scaler;
                    return new Jinc(jinc.TapCount, jinc.AntiRingingEnabled);

                case ImageScaler.Custom:
                    var custom = (Scaler.Custom) scaler;
                    return new Custom(custom.CustomScaler, custom.TapCount, custom.AntiRingingEnabled);

                case ImageScaler.Softcubic:
                    var softcubic = (Scaler.Softcubic) scaler;
                    return new Softcubic(softcubic.Softness);

                case ImageScaler.Bilinear:
                    return new Bilinear();
                
                // NearestNeighbour covers both hardware samplers; the HwBilinear check keeps
                // bilinear sampling from turning into point sampling.
                case ImageScaler.NearestNeighbour:
                    if (scaler is Scaler.HwBilinear)
                        return new HwBilinear();
                    return new HwPoint();
            }
            // Any other ScalerType throws ArgumentOutOfRangeException.
            throw new ArgumentOutOfRangeException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckDx11Availability()
        {
            // Both checks read flags assigned through the internal setters and throw
            // NotSupportedException before any device is used.
            if (!m_IsDx11Available)
                throw new NotSupportedException("Current computer system does not support DirectX 11.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckOpenClAvailability()
        {
            if (!m_IsOpenClAvailable)
                throw new NotSupportedException("Current computer system does not support OpenCL.");
        }

        /// <summary>
        /// Cache key for kernel-weight textures. It relies on the scaler's own equality and hash
        /// code together with the tap count and the downscale ratio.
        /// </summary>
        private struct MipMapKey
        {
            private readonly IScaler scaler;
            private readonly int taps;
            private readonly double ratio;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public MipMapKey(IScaler scaler, int taps, double ratio)
            {
                // A null scaler is rejected here, so GetHashCode below can call scaler.GetHashCode
                // without a null check.
                if (scaler == null)
                    throw new ArgumentNullException("scaler");
                this.scaler = scaler;
                this.taps = taps;
                this.ratio = ratio;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private bool Equals(MipMapKey other)
            {
                // Equals(scaler, other.scaler) is the static object.Equals, which calls the
                // scaler's own Equals; the ratio is compared exactly, so 0.5 and 0.5000001 are
                // separate entries.
                return Equals(scaler, other.scaler) && taps.Equals(other.taps) && ratio.Equals(other.ratio);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                // Anything that isn't a boxed MipMapKey is unequal.
                return obj is MipMapKey && Equals((MipMapKey) obj);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the three hashes with the common multiply-by-397 and XOR pattern;
                    // unchecked lets the multiplication wrap on overflow instead of throwing.
                    return (((scaler.GetHashCode()*397) ^ taps.GetHashCode())*397) ^ ratio.GetHashCode();
                }
            }
        }
    }
}
