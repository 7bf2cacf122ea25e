/*
 * Renders decoded video frames with Direct3D 9Ex and presents them through a frame composer built
 * on either Direct3D 9Ex or Direct3D 11. Each frame is copied into three plane textures and, when
 * prescaling is on, scaled in two passes: horizontal first, then vertical with colour conversion
 * and dithering. An optional render script then processes the result into a render-queue target,
 * and subtitles are blended on top. Queue items cycle from the ready stack to the fill queue, then
 * to the rendered slot, then to the scheduled slot, then back to the ready stack. Three locks
 * guard this state and are always taken in the order swap, render, draw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Ixvanor.D3D9VideoRenderer.Ditherer;
using Ixvanor.D3D9VideoRenderer.FrameComposer;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.D3D9VideoRenderer.Scaler;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.Logging;
using Ixvanor.RenderScript;
using Ixvanor.Threading;
using Ixvanor.Utilities;
using Ixvanor.VideoFrameServices;
using Ixvanor.Utilities.Timer.HighResolution;
using SharpDX;
using SharpDX.Direct3D9;
using SharpDX.Windows;
using D3D11 = SharpDX.Direct3D11;
using DXGI = SharpDX.DXGI;
using Dx9FrameComposer = Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9.FrameComposer;
using Dx11FrameComposer = Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11.FrameComposer;
using Format = SharpDX.Direct3D9.Format;
using Matrix = SharpDX.Matrix;
using Output = SharpDX.DXGI.Output;
using PixelShader = Ixvanor.D3D9VideoRenderer.Shader.PixelShader;
using VertexShader = Ixvanor.D3D9VideoRenderer.Shader.VertexShader;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Window = System.Windows.Forms.IWin32Window;
using Screen = System.Windows.Forms.Screen;

namespace Ixvanor.D3D9VideoRenderer
{
    public partial class VideoRenderer : IDisposable
    {
        /// <summary>
        /// Signature of PaintOverlay handlers, which HandlePaintOverlay raises while the composer
        /// draws the back buffer, so they can draw on top of the video.
        /// </summary>
        public delegate void PaintOverlayEventHandler(object sender, PaintOverlayEventArgs e);

        /// <summary>
        /// Divisor that turns a base-10 log ratio into a base-2 one in GetCoefficientDivisor.
        /// </summary>
        private static readonly double Log10Of2 = Math.Log10(2.0);
        /// <summary>
        /// Innermost lock, held while the composer's back buffer is written or presented. Methods
        /// that take more than one lock take m_SwapLock, then m_RenderLock, then this one.
        /// </summary>
        private readonly object m_DrawLock = new object();

        /// <summary>
        /// Guards the render queues and the Direct3D 9 device state used to render a frame.
        /// ProcessSurface releases it for the length of the render script.
        /// </summary>
        private readonly object m_RenderLock = new object();
        /// <summary>
        /// Outermost lock. Reconfiguration, Render and Flip hold it so the render queues and render
        /// targets cannot be replaced underneath them.
        /// </summary>
        private readonly object m_SwapLock = new object();

        #region Private fields

        private readonly Direct3DEx m_D3D;
        private readonly ShaderFactory m_ShaderFactory;

        /// <summary>
        /// The Y, U and V plane textures of the current video size; CreateYuvTextures fills indices
        /// 0, 1 and 2.
        /// </summary>
        private readonly VideoTexture[] m_YuvTextures;
        /// <summary>
        /// Kernel weight textures for each scaler axis, filled by InitializeKernelCaches. They are
        /// either copied from m_ScalerCache or become the cached array themselves.
        /// </summary>
        private readonly VideoTexture[] m_LumaWeightsX;
        private readonly VideoTexture[] m_LumaWeightsY;
        private readonly VideoTexture[] m_ChromaWeightsX;
        private readonly VideoTexture[] m_ChromaWeightsY;
        /// <summary>
        /// Maps a scaler and its effective tap count to its weight textures, so repeated
        /// reconfigurations with the same scaler reuse them. DisposeTextures disposes and empties
        /// it.
        /// </summary>
        private readonly Dictionary<ScalerCacheKey, VideoTexture[]> m_ScalerCache;
        /// <summary>
        /// Output of the horizontal prescale pass: luma at index 0, U at 1 and V at 2. Each is
        /// ScaledSize wide and as tall as its source plane.
        /// </summary>
        private readonly RenderTarget[] m_InputScaleResult;

        /// <summary>
        /// Every queue item owned by the renderer; RefillReadyQueue pushes all of them back onto
        /// m_ReadyQueue.
        /// </summary>
        private RenderQueueItem[] m_AllRenderQueueItems;
        /// <summary>
        /// Frames that are rendered and waiting to be composed to the back buffer, oldest first.
        /// </summary>
        private Queue<RenderQueueItem> m_FillQueue;
        /// <summary>
        /// Free items that can receive the next rendered frame. When it is empty the queue counts
        /// as full.
        /// </summary>
        private Stack<RenderQueueItem> m_ReadyQueue;
        /// <summary>
        /// Item last composed to the back buffer. RemoveDisposedFrame moves it to m_ScheduledItem
        /// after a successful present.
        /// </summary>
        private RenderQueueItem m_RenderedItem;
        /// <summary>
        /// Item whose frame is currently on screen. Flip redraws it, and blending uses it as the
        /// earlier frame.
        /// </summary>
        private RenderQueueItem m_ScheduledItem;
        private RenderQueueItem m_LastRenderedItem;
        private VSync m_Sync;
        /// <summary>
        /// Intermediate target that the prescale passes write when a render script is set; the
        /// script reads it and writes the queue item's frame.
        /// </summary>
        private RenderTarget m_TargetTexture;
        /// <summary>
        /// Window whose client area sets the output size and which receives the periodic paint
        /// messages.
        /// </summary>
        private IntPtr m_OriginalWindow;

        private IntPtr m_OverlayWindow;
        private readonly Ixvanor.Threading.Timer m_ResetTimer;
        private readonly RenderForm m_D3DWindow;

        private Ixvanor.D3D9VideoRenderer.Script.Renderer RendererInterface { get; set; }

        #endregion

        private IRenderScript m_RenderScript;

        private bool Disposed { get; set; }


        #region Frame properties

        private FrameBufferInputFormat VideoFormat { get; set; }
        private InterlaceFlags InterlaceFlags { get; set; }
        private double FrameRateHz { get; set; }

        private string FileName { get; set; }

        private int ArX { get; set; }
        private int ArY { get; set; }

        private WinApi.RECT m_TargetRect;
        private Size ScaledSize { get; set; }

        #endregion

        #region Shaders

        private SharpDX.Direct3D9.VertexBuffer m_OutputScaleCoordsBuffer;
        private SharpDX.Direct3D9.VertexBuffer m_ChromaUpscaleCoordsBuffer;
        private SharpDX.Direct3D9.VertexBuffer m_InputScaleCoordsBuffer;
        private SharpDX.Direct3D9.VertexBuffer m_ResizeCoordsBuffer;
        private SharpDX.Direct3D9.VertexBuffer m_SubtitleCoordsBuffer;
        private SharpDX.Direct3D9.VertexDeclaration m_VideoVertexDeclaration;

        private VertexShader m_VertexShader;

        /// <summary>
        /// Luma dimensions of the current video. Zero until SetVideoParams runs, which several
        /// methods use as a "no video yet" test.
        /// </summary>
        private int m_VideoHeight = 0;
        private int m_VideoWidth = 0;
        private WinApi.RECT m_WindowRect;

        private readonly HwPoint m_LumaPointScaler;
        private readonly HwPoint m_ChromaPointScaler;
        private readonly DitherNone m_NoDitherer;

        private PixelShader m_InputLumaScaleShader;
        private PixelShader m_InputChromaScaleShader;
        private PixelShader m_ScaleFinalPassShader;

        /// <summary>
        /// Set when the window's client area has zero width or height; PresentInternal then skips
        /// presenting.
        /// </summary>
        private bool m_NullWindow;
        /// <summary>
        /// True once the back buffer holds a frame that has not yet been presented. PresentInternal
        /// presents only when it is set.
        /// </summary>
        private bool m_BackBufferUpdated;
        private volatile bool m_EnableFullScreen;
        private bool m_hasD3D11DxgiFlipSwapChain;
        private bool m_hasD3D9Ex;

        private IScaler m_LumaScalerX;
        private IScaler m_LumaScalerY;
        private IScaler m_ChromaScalerX;
        private IScaler m_ChromaScalerY;
        private ShaderSettings m_LumaSettingsX;
        private ShaderSettings m_LumaSettingsY;
        private ShaderSettings m_ChromaSettingsX;
        private ShaderSettings m_ChromaSettingsY;

        private IDitherer m_Ditherer;

        /// <summary>
        /// Shader used by ApplyDithering for ordered dithering; m_OutputDither16Shader is used for
        /// random dithering.
        /// </summary>
        private PixelShader m_OutputDither10Shader;
        private PixelShader m_OutputDither16Shader;
        private PixelShader m_ResizeShader;

        /// <summary>
        /// Whether UpdateBackBufferInternal runs the built-in two-pass scaling. It is true without
        /// a script and set from the script descriptor otherwise.
        /// </summary>
        private bool m_NeedsPrescale;
        /// <summary>
        /// When true the final pass skips the YUV-to-RGB setup, because the render script asked for
        /// YUV input.
        /// </summary>
        private bool m_InputWantsYuv;
        private DXGI.Device m_DxgiDevice11;

        #endregion

        #region Public properties

        public DeviceEx Device { get; private set; }

        public D3D11.Device Device11 { get; private set; }

        public DXGI.Device DxgiDevice11
        {
            // Queried from Device11 on first use and cached; reading it needs a non-null Device11.
            get { return m_DxgiDevice11 ?? (m_DxgiDevice11 = Device11.QueryInterface<DXGI.Device>()); }
        }

        public OpenClDevice OpenClDevice { get; private set; }

        public IFrameComposer FrameComposer { get; private set; }

        public int AdapterId { get; private set; }

        public DXGI.Adapter Adapter { get; private set; }

        public AdapterInformationEx AdapterInfo { get; private set; }

        private bool m_RenderScriptError;

        public bool RenderScriptError
        {
            get { return m_RenderScriptError; }
            private set { m_RenderScriptError = value; }
        }

        public int CurrentScanLine
        {
            // The next members expose timing measured by the VSync object created for this
            // adapter; the values are in QPC ticks where the name says so.
            get { return m_Sync.ScanLine; }
        }

        public int ScanLineCount
        {
            get { return m_Sync.ScanLineCount; }
        }

        public double VSyncIntervalQpc
        {
            get { return m_Sync.IntervalQpc; }
        }

        public double QpcPerScanLine
        {
            get { return m_Sync.QpcPerLine; }
        }

        public double VBlankQpc
        {
            get { return m_Sync.VBlankQpc; }
        }

        public double VSyncVariance
        {
            // Reported as one minus the sync object's confidence, so 0 means fully confident.
            get { return 1.0 - m_Sync.Confidence; }
        }

        public double CompositionRateHz
        {
            get { return m_Sync.CompositionRateHz; }
        }

        public FillMode FillMode { get; set; }
        public Rectangle TargetRectangle
        {
            get { return (Rectangle) m_TargetRect; }
        }

        public YuvColorimetric YuvColorimetric { get; set; }

        public int RenderQueueSize { get; set; }
        public int ActiveRenderQueueSize { get; private set; }
        public BitDepth OutputBitDepth { get; set; }
        public FrameBufferInputFormat InputFormat { get { return VideoFormat; } }
        public IScaler LumaUpscaler { get; set; }
        public IScaler ChromaUpscaler { get; set; }
        public IScaler LumaDownscaler { get; set; }
        public IScaler ChromaDownscaler { get; set; }
        public IDitherer Ditherer { get; set; }
        public bool ReduceSubtitleAliasing { get; set; }
        public bool OutputLimitedRange { get; set; }
        public RenderQuality RenderQuality { get; set; }
        public bool LimitChroma { get; set; }
        public System.Drawing.PointF ChromaOffset { get; set; }
        public bool RenderScriptFallbackOccurred { get; private set; }
        /// <summary>
        /// Total number of queue items: for example, a RenderQueueSize of 4 gives 7 render targets.
        /// </summary>
        private int RenderQueueMaxSize { get { return ActiveRenderQueueSize + 3; } }

        public bool CanEnableFseMode
        {
            // True when the screen holding the original window has exactly the bounds of the
            // monitor attached to this adapter.
            get
            {
                var monitorInfo = GetMonitorInfo(AdapterId);
                var monitorRect = (Rectangle) monitorInfo.Monitor;
                return Screen.FromHandle(m_OriginalWindow).Bounds.Equals(monitorRect);
            }
        }

        public bool EnableFullScreen
        {
            get { return m_EnableFullScreen; }
            // Takes all three locks because ConfigureShaders rebuilds the swap chain and every
            // render target. The value is still stored after disposal, but nothing is reconfigured
            // then.
            set
            {
                lock (m_SwapLock)
                lock (m_RenderLock)
                lock (m_DrawLock)
                {
                    if (m_EnableFullScreen == value)
                        return;
                    m_EnableFullScreen = value;
                    if (Disposed)
                        return;
                    // Passes true so the composer keeps its rectangles while the swap chain
                    // switches between windowed and full screen.
                    ConfigureShaders(true);
                }
            }
        }

        public IRenderScript RenderScript
        {
            get { return m_RenderScript; }
            set
            {
                lock (m_SwapLock)
                lock (m_RenderLock)
                lock (m_DrawLock)
                {
                    m_RenderScript = value;
                    // Reconfiguring needs a video size, so before SetVideoParams the script is
                    // only stored and takes effect on the next configuration.
                    if (m_VideoWidth == 0 || m_VideoHeight == 0)
                        return;
                    ConfigureShaders(false);
                }
            }
        }

        public bool IsRenderQueueFull
        {
            get
            {
                lock (m_RenderLock)
                {
                    return m_ReadyQueue.Count == 0;
                }
            }
        }

        public int RenderQueueCount
        {
            get
            {
                lock (m_RenderLock)
                {
                    return m_FillQueue.Count;
                }
            }
        }

        public RenderQueueItem LastRenderedItem
        {
            get
            {
                lock (m_RenderLock)
                {
                    return m_LastRenderedItem;
                }
            }
        }

        /// <summary>
        /// Deeper output is used only in full screen mode; windowed output is always 8 bits.
        /// </summary>
        private BitDepth GetEffectiveOutputBitDepth()
        {
            return EnableFullScreen ? OutputBitDepth : BitDepth.EightBits;
        }

        public event PaintOverlayEventHandler PaintOverlay;

        #endregion

        #region Public methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~VideoRenderer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Takes all locks so no render or present is running during teardown. Resources go before
        /// the devices that created them: textures, shaders, queue items and composer, then OpenCL,
        /// the D3D11 devices, the D3D9 device and Direct3DEx. The render window is disposed only on
        /// an explicit Dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (m_SwapLock)
            lock (m_RenderLock)
            lock (m_DrawLock)
            {
                if (Disposed)
                    return;

                m_ResetTimer.StopTimer();
                DisposeTextures();
                DisposeYuvTextures();
                SafeDispose.Dispose(m_VertexShader);
                SafeDispose.Dispose(m_ShaderFactory);
                SafeDispose.Dispose(m_OutputDither10Shader);
                SafeDispose.Dispose(m_OutputDither16Shader);
                SafeDispose.Dispose(m_ResizeShader);
                SafeDispose.Dispose(m_VideoVertexDeclaration);
                DisposeFrameComposer();
                SafeDispose.Dispose((IDisposable) FrameComposer);
                SafeDispose.Dispose(OpenClDevice);
                SafeDispose.Dispose(m_DxgiDevice11);
                SafeDispose.Dispose(Device11);
                SafeDispose.Dispose(Device);
                SafeDispose.Dispose(m_D3D);
                if (disposing)
                {
                    SafeDispose.Dispose(m_D3DWindow);
                }
                Disposed = true;
            }
        }

        /// <summary>
        /// Copies a tightly packed 32-bit-per-pixel subtitle bitmap into the texture one row at a
        /// time. The source advances by Width*4 bytes and the destination by the surface pitch,
        /// which can be larger.
        /// </summary>
        public unsafe void UpdateSubFrameBuffer(VideoTexture subFrameTexture, IntPtr subFrameBuffer)
        {
            var texture = subFrameTexture;
            var rect = texture.Surface.LockRectangle(LockFlags.Discard);
            try
            {
                var dst = (byte*) rect.DataPointer.ToPointer();
                var pitch = (uint) rect.Pitch;
                var src = (byte*) subFrameBuffer.ToPointer();
                for (var row = 0; row < texture.Height; row++)
                {
                    Native.CopyMemorySSE2(new IntPtr(dst), new IntPtr(src), (uint) (texture.Width*4));
                    dst += pitch;
                    src += texture.Width*4;
                }
            }
            finally
            {
                texture.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Copies three already separate planes into the Y, U and V textures. Rows in the source
        /// are packed with no padding, so with 1920-wide luma and 2 bytes per pixel each source row
        /// is 3840 bytes, while each destination row steps by its locked pitch.
        /// </summary>
        public unsafe void UpdateFrameBuffer(IntPtr y, IntPtr u, IntPtr v, int bytesPerPixel)
        {
            var textureY = m_YuvTextures[0];
            var textureU = m_YuvTextures[1];
            var textureV = m_YuvTextures[2];
            var lumaWidth = (uint) textureY.Width;
            var lumaHeight = (uint) textureY.Height;
            var chromaWidth = (uint) textureU.Width;
            var chromaHeight = (uint) textureU.Height;
            // All three surfaces are locked with Discard before copying and are always unlocked in
            // the finally block, even if a copy throws.
            var rectY = textureY.Surface.LockRectangle(LockFlags.Discard);
            var rectU = textureU.Surface.LockRectangle(LockFlags.Discard);
            var rectV = textureV.Surface.LockRectangle(LockFlags.Discard);
            try
            {
                var dstY = (byte*) rectY.DataPointer.ToPointer();
                var pitchY = (uint) rectY.Pitch;
                var dstU = (byte*) rectU.DataPointer.ToPointer();
                var pitchU = (uint) rectU.Pitch;
                var dstV = (byte*) rectV.DataPointer.ToPointer();
                var pitchV = (uint) rectV.Pitch;
                var srcY = (byte*) y.ToPointer();
                var srcU = (byte*) u.ToPointer();
                var srcV = (byte*) v.ToPointer();
                // Row sizes are computed in long so width times bytes per pixel cannot overflow
                // before the cast to uint.
                long lumaRowSize = lumaWidth*(long) bytesPerPixel;
                long chromaRowSize = chromaWidth*(long) bytesPerPixel;
                for (var row = 0; row < lumaHeight; row++)
                {
                    Native.CopyMemorySSE2(new IntPtr(dstY), new IntPtr(srcY), (uint) lumaRowSize);
                    dstY += pitchY;
                    srcY += lumaRowSize;
                }
                for (var row = 0; row < chromaHeight; row++)
                {
                    Native.CopyMemorySSE2(new IntPtr(dstU), new IntPtr(srcU), (uint) chromaRowSize);
                    dstU += pitchU;
                    srcU += chromaRowSize;
                }
                for (var row = 0; row < chromaHeight; row++)
                {
                    Native.CopyMemorySSE2(new IntPtr(dstV), new IntPtr(srcV), (uint) chromaRowSize);
                    dstV += pitchV;
                    srcV += chromaRowSize;
                }
            }
            finally
            {
                textureY.Surface.UnlockRectangle();
                textureU.Surface.UnlockRectangle();
                textureV.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Splits one interleaved or semi-planar frame into the three plane textures using a native
        /// converter chosen by VideoFormat. RGB formats go into the same three textures as 4:4:4
        /// data. Any other format throws after the surfaces have been locked, and the finally block
        /// unlocks them.
        /// </summary>
        public unsafe void UpdateFrameBuffer(IntPtr frameBuffer)
        {
            var textureY = m_YuvTextures[0];
            var textureU = m_YuvTextures[1];
            var textureV = m_YuvTextures[2];
            var width = (uint) textureY.Width;
            var height = (uint) textureY.Height;
            var rectY = textureY.Surface.LockRectangle(LockFlags.Discard);
            var rectU = textureU.Surface.LockRectangle(LockFlags.Discard);
            var rectV = textureV.Surface.LockRectangle(LockFlags.Discard);
            try
            {
                var dstY = new IntPtr(rectY.DataPointer.ToPointer());
                var pitchY = (uint) rectY.Pitch;
                var dstU = new IntPtr(rectU.DataPointer.ToPointer());
                var pitchU = (uint) rectU.Pitch;
                var dstV = new IntPtr(rectV.DataPointer.ToPointer());
                var pitchV = (uint) rectV.Pitch;
                switch (VideoFormat)
                {
                    case FrameBufferInputFormat.Nv12:
                        Native.CopyNv12ToYuv420(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Yv12:
                        Native.CopyYv12ToYuv420(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.P010:
                    case FrameBufferInputFormat.P016:
                        Native.CopyP016ToYuv420(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Yuy2:
                        Native.CopyYuy2ToYuv422(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Uyvy:
                        Native.CopyUyvyToYuv422(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.P210:
                    case FrameBufferInputFormat.P216:
                        Native.CopyP216ToYuv422(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Yv24:
                        Native.CopyYv24ToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Ayuv:
                        Native.CopyAyuvToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Y410:
                        Native.CopyY410ToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Y416:
                        Native.CopyY416ToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Rgb24:
                        Native.CopyRgb24ToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Rgb32:
                        Native.CopyRgb32ToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    case FrameBufferInputFormat.Rgb48:
                        Native.CopyRgb48ToYuv444(frameBuffer, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            finally
            {
                textureY.Surface.UnlockRectangle();
                textureU.Surface.UnlockRectangle();
                textureV.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Pushes one frame through the pipeline: upload, optional scaling and script, overlays,
        /// then the fill queue. It returns false when disposed, when no ready item is free, or when
        /// nothing could be queued.
        /// </summary>
        public bool Render(long timeStampUsec, IntPtr frameBuffer, IList<IntPtr> subFrameBuffers,
            IList<Size> subFrameBufferSizes, IList<RectangleF> subTargetRects, bool flushAfterRender = true)
        {
            if (Disposed)
                return false;

            lock (m_SwapLock)
            lock (m_RenderLock)
            {
                if (m_ReadyQueue.Count == 0)
                    return false;

                UpdateFrameBuffer(frameBuffer);
                // One temporary texture per subtitle buffer. Entries with an empty size stay null,
                // and ApplyOverlays skips them.
                var subtitleTextures = new VideoTexture[subFrameBuffers.Count];
                try
                {
                    for (var i = 0; i < subFrameBuffers.Count; i++)
                    {
                        if (subFrameBufferSizes[i].IsEmpty)
                            continue;
                        subtitleTextures[i] = new VideoTexture(this, subFrameBufferSizes[i], Format.A8R8G8B8);
                        UpdateSubFrameBuffer(subtitleTextures[i], subFrameBuffers[i]);
                    }
                    if (!UpdateBackBufferInternal(timeStampUsec, subtitleTextures, subTargetRects))
                        return false;
                }
                finally
                {
                    // The subtitle textures live only for this call; they are disposed even if
                    // rendering failed.
                    SafeDispose.Dispose(subtitleTextures);
                }
            }

            // The optional GPU wait runs after m_SwapLock is released, so reconfiguration is not
            // blocked while the GPU catches up.
            if (flushAfterRender)
            {
                lock (m_RenderLock)
                {
                    FlushGpu(GpuFlushOption.Wait);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns every queue item to the ready stack and forgets the rendered and scheduled
        /// frames; their textures are kept.
        /// </summary>
        public void FlushRenderQueue()
        {
            lock (m_SwapLock)
            lock (m_RenderLock)
            {
                if (Disposed)
                    return;
                ClearRenderQueues();
                RefillReadyQueue();
            }
        }

        public void FlushPresenter()
        {
            FrameComposer.FlushGpu();
        }

        public void Present()
        {
            Result result;
            long presentDurationQpc;
            Present(true, false, out result, out presentDurationQpc);
        }

        /// <summary>
        /// Optionally composes the next filled frame, then presents. It returns false only when
        /// disposed or when no filled frame was available to compose; a failed present still
        /// returns true with the failure in result. After a successful or skipped present the frame
        /// just composed becomes the scheduled item.
        /// </summary>
        public bool Present(bool updateBackBuffer, bool skipPresent, out Result result, out long presentDurationQpc)
        {
            result = Result.Ok;
            presentDurationQpc = 0;
            if (updateBackBuffer)
            {
                lock (m_RenderLock)
                {
                    if (Disposed)
                        return false;
                    if (!RenderBackBufferInternal())
                        return false;
                }
            }

            long duration = 0;
            result = skipPresent ? Result.Ok : PresentInternal(out duration);
            if (result.Success)
            {
                presentDurationQpc = duration;
                lock (m_RenderLock)
                {
                    RemoveDisposedFrame();
                }
            }
            return true;
        }

        /// <summary>
        /// Exceptions from the GPU wait are swallowed only when the renderer has been disposed in
        /// the meantime; otherwise they are rethrown.
        /// </summary>
        public void FlushGpu(GpuFlushOption flushOption = GpuFlushOption.Wait)
        {
            try
            {
                WaitForGpu(Device, flushOption);
            }
            catch (Exception)
            {
                lock (m_RenderLock)
                {
                    if (!Disposed)
                        throw;
                }
            }
        }

        public void FlushGpu11()
        {
            if (Device11 == null)
                return;

            try
            {
                WaitForGpu11(Device11);
            }
            catch (Exception)
            {
                lock (m_RenderLock)
                {
                    if (!Disposed)
                        throw;
                }
            }
        }

        /// <summary>
        /// Waits for the GPU, then composes the currently scheduled frame again and presents it.
        /// When nothing is scheduled it presents a cleared back buffer instead.
        /// </summary>
        public void Flip()
        {
            lock (m_SwapLock)
            lock (m_RenderLock)
            lock (m_DrawLock)
            {
                if (Disposed)
                    return;
                FlushGpu(GpuFlushOption.Wait);
                if (!RedrawScheduledFrame())
                {
                    Clear();
                    return;
                }
                PresentBackBuffer();
            }
        }

        public void OnWindowSizeChanged()
        {
            lock (m_SwapLock)
            lock (m_RenderLock)
            lock (m_DrawLock)
            {
                if (Disposed)
                    return;
                ConfigureShaders(false);
            }
        }

        /// <summary>
        /// Stores the stream description before validating the size, then rebuilds the plane
        /// textures and all size-dependent resources under every lock, and blanks the new frame
        /// buffer.
        /// </summary>
        public void SetVideoParams(string videoFileName, FrameBufferInputFormat inputFormat, int width, int height,
            int aspectRatioX, int aspectRatioY, InterlaceFlags interlaceFlags, double fps)
        {
            FileName = videoFileName;
            VideoFormat = inputFormat;
            InterlaceFlags = interlaceFlags;
            FrameRateHz = fps;
            if (width*height == 0)
                throw new ArgumentNullException(width == 0 ? "width" : "height");

            lock (m_SwapLock)
            lock (m_RenderLock)
            lock (m_DrawLock)
            {
                DisposeYuvTextures();
                CreateYuvTextures(width, height, aspectRatioX, aspectRatioY, inputFormat);
                ConfigureShaders(false);
                ClearFrameBuffer();
            }
        }

        /// <summary>
        /// m_OutputScaleCoordsBuffer is null until ConfigureShaders has created the quads, so
        /// before the first configuration there is nothing to clear.
        /// </summary>
        public void Clear()
        {
            lock (m_SwapLock)
            lock (m_RenderLock)
            lock (m_DrawLock)
            {
                if (m_OutputScaleCoordsBuffer == null)
                    return;
                FrameComposer.ClearBackBuffer();
                // Marks the back buffer as updated so PresentBackBuffer does not skip the cleared
                // frame.
                m_BackBufferUpdated = true;
                PresentBackBuffer();
            }
        }

        /// <summary>
        /// Fills the plane textures with a blank frame. The fill routine is chosen by the format's
        /// chroma layout and sample width, grouped as in GetChromaSize and GetYuvTextureFormat.
        /// size is the luma pixel count, for example 1920*1080 = 2073600.
        /// </summary>
        public void ClearFrameBuffer()
        {
            lock (m_SwapLock)
            lock (m_RenderLock)
            lock (m_DrawLock)
            {
                var size = m_VideoWidth*m_VideoHeight;
                if (size == 0)
                    return;

                switch (VideoFormat)
                {
                    case FrameBufferInputFormat.Nv12:
                    case FrameBufferInputFormat.Yv12:
                        ClearYuv420FrameBuffer(size);
                        break;
                    case FrameBufferInputFormat.P010:
                    case FrameBufferInputFormat.P016:
                        ClearYuv420FrameBuffer16(size);
                        break;
                    case FrameBufferInputFormat.Yuy2:
                    case FrameBufferInputFormat.Uyvy:
                        ClearYuv422FrameBuffer(size);
                        break;
                    case FrameBufferInputFormat.P210:
                    case FrameBufferInputFormat.P216:
                        ClearYuv422FrameBuffer16(size);
                        break;
                    case FrameBufferInputFormat.Yv24:
                    case FrameBufferInputFormat.Ayuv:
                    case FrameBufferInputFormat.Rgb24:
                    case FrameBufferInputFormat.Rgb32:
                        ClearYuv444FrameBuffer(size);
                        break;
                    case FrameBufferInputFormat.Y410:
                    case FrameBufferInputFormat.Y416:
                    case FrameBufferInputFormat.Rgb48:
                        ClearYuv444FrameBuffer16(size);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public bool RenderBackBuffer(bool skip = false, bool blend = false, float blendFactor = 0f)
        {
            lock (m_RenderLock)
            {
                return RenderBackBufferInternal(skip, blend, blendFactor);
            }
        }

        /// <summary>
        /// Performs the same move as the skip path of RenderBackBufferInternal, without taking
        /// m_RenderLock: the next filled item becomes the rendered item undrawn, and the previous
        /// rendered item returns to the ready stack.
        /// </summary>
        public bool RemoveRenderTargetQueue()
        {
            if (m_FillQueue.Count == 0)
                return false;

            var item = m_FillQueue.Dequeue();
            if (m_RenderedItem != null)
                m_ReadyQueue.Push(m_RenderedItem);
            m_RenderedItem = item;
            return true;
        }

        public WinApi.MONITORINFO GetExclusiveModeMonitorinfo()
        {
            return GetMonitorInfo(AdapterId);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Packs major and minor into one integer so versions compare as numbers: 6.1 is 393217 and
        /// 6.2 is 393218. Anything below 6.1 is rejected, and 6.2 or later enables DXGI flip swap
        /// chains for the D3D11 composer.
        /// </summary>
        private void VerifyOsVersion()
        {
            int currentVersion = GetOsVersionInt(Environment.OSVersion.Version.Major,
                Environment.OSVersion.Version.Minor);

            const int minVersion = (6 << 16) + 1; // 6.1
            const int dx11Version = (6 << 16) + 2; // 6.2

            int requiredVersion = minVersion;
            if (currentVersion < requiredVersion)
                throw new NotSupportedException("OS version not supported.");
            m_hasD3D9Ex = (currentVersion >= minVersion);
            m_hasD3D11DxgiFlipSwapChain = (currentVersion >= dx11Version);
        }

        private static int GetOsVersionInt(int major, int minor)
        {
            return (major << 16) + minor;
        }

        private static void VerifyDpiAwareness()
        {
            if (!WinApi.IsProcessDPIAware())
                throw new NotSupportedException("Process is not DPI aware! Add \"dpi=true\" to the SetProcessDPIAware command in configuration.xml");
        }

        /// <summary>
        /// Besides checking both handles, this performs the whole device setup in a fixed order.
        /// The window rectangle must be read before the D3D9 device and composer are sized from it.
        /// The D3D9 device must exist before FindAdapter and OpenCL, which use it. The script
        /// renderer interface must exist before the composer and shaders are created.
        /// </summary>
        private void VerifyWindowHandles(Window w1, Window w2, FrameComposerType composerType, bool flipPresent, bool waitableSwapChain, bool enableDebugLayer)
        {
            if (w1 == null || !WinApi.IsWindow(w1.Handle) ||
                w2 == null || !WinApi.IsWindow(w2.Handle))
                throw new ArgumentException("Invalid window", "w");
            
            m_OriginalWindow = w1.Handle;
            m_OverlayWindow = w2.Handle;
            
            UpdateWindowRectangle();
            m_Sync = new VSync(AdapterId);
            InitializeDirect3D(GetCreationFlags());
            InitializeDirect3D11(enableDebugLayer);
            InitializeOpenCl();
            AdapterInfo = m_D3D.AdaptersEx[AdapterId];

            // Describes the available devices to render scripts. DXGI details are read only when
            // the D3D11 device was created; otherwise an empty description is passed.
            RendererInterface = new Ixvanor.D3D9VideoRenderer.Script.Renderer(this, (SharpDX.Direct3D9.VertexShader) m_VertexShader)
            {
                IsOpenClAvailable = OpenClDevice != null,
                IsDx11Available = Device11 != null,
                Dx9GpuInfo = AdapterInfo,
                DxgiGpuInfo = Device11 == null ? new DXGI.AdapterDescription() : DxgiDevice11.Adapter.Description,
                OpenClGpuInfo = OpenClDevice == null ? null : OpenClDevice.DeviceInfo
            };
            Ixvanor.RenderScript.Renderer.SetRenderer(RendererInterface);
            FrameComposer = CreateFrameComposer(composerType, flipPresent, waitableSwapChain);

            m_OutputDither10Shader = new PixelShader(
                    Device,
                    RenderResources.OutputScaler,
                    true);

            m_OutputDither16Shader = new PixelShader(
                Device,
                RenderResources.InputScaler,
                true);

            m_ResizeShader = new PixelShader(
                Device,
                RenderResources.InputScalerByte,
                true);

            InitializeScreenSaverResetTimer();
        }

        /// <summary>
        /// Flip presentation is requested only when the OS check allowed it for the chosen API. The
        /// Direct3D 10 and 11 types share one composer class and differ only in the type value
        /// passed in.
        /// </summary>
        private IFrameComposer CreateFrameComposer(FrameComposerType composerType, bool flipPresent, bool waitableSwapChain)
        {
            switch (composerType)
            {
                case FrameComposerType.Direct3D9Ex:
                    return new Dx9FrameComposer(
                        AdapterId,
                        m_OriginalWindow, m_OverlayWindow,
                        m_WindowRect.Size,
                        m_hasD3D9Ex && flipPresent, waitableSwapChain);

                case FrameComposerType.Direct3D11:
                    return new Dx11FrameComposer(
                        Device,
                        AdapterId,
                        m_OriginalWindow, m_OverlayWindow,
                        m_WindowRect.Size,
                        FrameComposerType.Direct3D11,
                        m_hasD3D11DxgiFlipSwapChain && flipPresent, waitableSwapChain);

                case FrameComposerType.Direct3D10:
                    return new Dx11FrameComposer(
                        Device,
                        AdapterId,
                        m_OriginalWindow, m_OverlayWindow,
                        m_WindowRect.Size,
                        FrameComposerType.Direct3D10,
                        m_hasD3D11DxgiFlipSwapChain && flipPresent, waitableSwapChain);

                default:
                    throw new ArgumentOutOfRangeException("composerType");
            }
        }

        /// <summary>
        /// Every 500 ms the timer posts a paint message to the original window for as long as the
        /// renderer is alive; Dispose stops it.
        /// </summary>
        private void InitializeScreenSaverResetTimer()
        {
            m_ResetTimer.Interval = 500;
            m_ResetTimer.TimerTick += OnResetTimerTick;
            m_ResetTimer.StartTimer(this);
        }

        private void OnResetTimerTick(object sender, TimerTickEventArgs e)
        {
            WinApi.PostMessage(m_OriginalWindow, WinApi.WindowsMessages.PAINT, 0, 0);
        }

        /// <summary>
        /// Requires vertex and pixel shader major version 3 or higher and some hardware vertex
        /// processing, then creates a multithreaded device that preserves FPU state and leaves the
        /// window alone.
        /// </summary>
        private CreateFlags GetCreationFlags()
        {
            var caps = m_D3D.GetDeviceCaps(AdapterId, DeviceType.Hardware);

            const int majorVersion = 3;

            if (caps.VertexShaderVersion.Major < majorVersion ||
                caps.PixelShaderVersion.Major < majorVersion)
                throw new NotSupportedException("Too old GPU (pixel shaders 3.0 required)");

            if (caps.VertexProcessingCaps == 0)
                throw new NotSupportedException("GPU without hardware vertex shader.");

            return CreateFlags.Multithreaded | CreateFlags.FpuPreserve | CreateFlags.HardwareVertexProcessing | CreateFlags.NoWindowChanges;
        }

        /// <summary>
        /// The device is created against the internal render form, not the video window;
        /// presentation to the video window goes through the frame composer. The vertex declaration
        /// is set once here and not changed elsewhere.
        /// </summary>
        private void InitializeDirect3D(CreateFlags flags)
        {
            var pp = CreatePresentationParameters();
            Device = new DeviceEx(m_D3D, AdapterId,
                DeviceType.Hardware, m_D3DWindow.Handle,
                flags,
                pp);

            InitializeDeviceState();

            m_ShaderFactory.Initialize(Device);

            m_VertexShader = new VertexShader(Device, RenderResources.BasicVertexShader, false);

            m_VideoVertexDeclaration = new VertexDeclaration(Device, Vertex.VERTEX_ELEMENTS);
            Device.VertexDeclaration = m_VideoVertexDeclaration;
        }

        /// <summary>
        /// The D3D11 device is optional. A SharpDXException is logged and leaves Device11 null, and
        /// callers test for that. FindAdapter runs outside the try, so a missing DXGI adapter
        /// throws to the caller.
        /// </summary>
        private void InitializeDirect3D11(bool enableDebugLayer)
        {
            DXGI.Adapter adapter;
            Output output;
            FindAdapter(AdapterId, out adapter, out output);
            try
            {
                Adapter = adapter;
                Device11 = null;
                var deviceFlags = enableDebugLayer
                    ? D3D11.DeviceCreationFlags.Debug
                    : D3D11.DeviceCreationFlags.None;
                Device11 = new D3D11.Device(
                        adapter,
                        deviceFlags | D3D11.DeviceCreationFlags.PreventThreadingOptimizations,
                        new[] { SharpDX.Direct3D.FeatureLevel.Level_11_0 });
            }
            catch (SharpDXException e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// OpenCL is optional: a failure is logged and OpenClDevice stays null. The video frame
        /// services are initialized either way.
        /// </summary>
        private void InitializeOpenCl()
        {
            try
            {
                OpenClDevice = new OpenClDevice(Device);
            }
            catch (Ixvanor.OpenCl.OpenClException e)
            {
                Trace.WriteLine(e);
            }
            VideoFrameServices.Initializer.Init();
        }

        /// <summary>
        /// Finds the DXGI adapter and output whose monitor is the one driven by the D3D9 adapter,
        /// so both APIs use the same GPU. It throws if no output matches.
        /// </summary>
        private void FindAdapter(int adapter, out DXGI.Adapter outAdapter, out Output outOutput)
        {
            var hMonitor = Device.Direct3D.GetAdapterMonitor(adapter);
            using (var factory = new DXGI.Factory1())
            {
                foreach (var outAdapter1 in factory.Adapters1)
                {
                    foreach (var outOutput1 in outAdapter1.Outputs)
                    {
                        if (outOutput1.Description.MonitorHandle == hMonitor)
                        {
                            outAdapter = outAdapter1;
                            outOutput = outOutput1;
                            return;
                        }
                    }
                }
            }
            throw new ArgumentOutOfRangeException("hMonitor");
        }

        /// <summary>
        /// Waits until the GPU has executed every command issued before an event query. DoNotWait
        /// only issues the query and polls once with a flush. Otherwise the wait loop sleeps 1 ms
        /// on its first pass and every 500th pass after that, and yields the thread in between.
        /// </summary>
        private static void WaitForGpu(SharpDX.Direct3D9.Device device, GpuFlushOption flushOption)
        {
            using (var query = new Query(device, QueryType.Event))
            {
                query.Issue(Issue.End);
                bool data;
                if (flushOption == GpuFlushOption.DoNotWait)
                {
                    query.GetData(out data, true);
                    return;
                }

                if (query.GetData(out data, true))
                    return;

                var count = 0;
                do
                {
                    if (count++ % 500 == 0)
                    {
                        HighResTimer.Sleep(1);
                    }
                    else
                    {
                        System.Threading.Thread.Yield();
                    }
                } while (!query.GetData(out data, true));
            }
        }

        /// <summary>
        /// Same wait as WaitForGpu, on the D3D11 immediate context; it always blocks until the
        /// event is signalled.
        /// </summary>
        private static void WaitForGpu11(D3D11.Device device)
        {
            var description = new D3D11.QueryDescription { Type = D3D11.QueryType.Event };
            using (var query = new D3D11.Query(device, description))
            {
                device.ImmediateContext.End(query);
                if (device.ImmediateContext.IsDataAvailable(query))
                    return;

                var count = 0;
                do
                {
                    if (count++ % 500 == 0)
                    {
                        HighResTimer.Sleep(1);
                    }
                    else
                    {
                        System.Threading.Thread.Yield();
                    }
                } while (!device.ImmediateContext.IsDataAvailable(query));
            }
        }

        /// <summary>
        /// With these blend factors, when ApplyOverlays enables alpha blending the result is source
        /// plus destination times one minus source alpha.
        /// </summary>
        private void InitializeDeviceState()
        {
            Device.SetRenderState(RenderState.CullMode, Cull.None);
            Device.SetRenderState(RenderState.ZEnable, ZBufferType.DontUseZBuffer);
            Device.SetRenderState(RenderState.Lighting, false);
            Device.SetRenderState(RenderState.DitherEnable, false);
            Device.SetRenderState(RenderState.MultisampleAntialias, false);
            Device.SetRenderState(RenderState.AlphaBlendEnable, false);
            Device.SetRenderState(RenderState.BlendOperation, BlendOperation.Add);
            Device.SetRenderState(RenderState.SourceBlend, Blend.One);
            Device.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);
        }

        /// <summary>
        /// Releases size-dependent textures and quads. Cached weight textures are disposed through
        /// m_ScalerCache and the per-axis arrays only cleared, because both refer to the same
        /// textures. It also resets RenderScriptError for the next configuration.
        /// </summary>
        private void DisposeTextures()
        {
            foreach (var textures in m_ScalerCache.Values)
                SafeDispose.Dispose(textures);
            m_ScalerCache.Clear();
            Array.Clear(m_LumaWeightsX, 0, m_LumaWeightsX.Length);
            Array.Clear(m_LumaWeightsY, 0, m_LumaWeightsY.Length);
            Array.Clear(m_ChromaWeightsX, 0, m_ChromaWeightsX.Length);
            Array.Clear(m_ChromaWeightsY, 0, m_ChromaWeightsY.Length);
            SafeDispose.Dispose(ref m_SubtitleCoordsBuffer);
            SafeDispose.Dispose(ref m_InputScaleCoordsBuffer);
            SafeDispose.Dispose(ref m_ResizeCoordsBuffer);
            SafeDispose.Dispose(ref m_ChromaUpscaleCoordsBuffer);
            SafeDispose.Dispose(ref m_OutputScaleCoordsBuffer);
            if (FrameComposer != null)
                FrameComposer.DiscardVertexBuffer();

            RenderScriptError = false;
        }

        private void DisposeYuvTextures()
        {
            SafeDispose.Dispose(m_YuvTextures);
        }

        /// <summary>
        /// Empties the queues before disposing the items they point to, so no queue or slot refers
        /// to a disposed target, and tells the composer its render targets are gone.
        /// </summary>
        private void DisposeFrameComposer()
        {
            ClearRenderQueues();

            m_LastRenderedItem = null;
            if (m_AllRenderQueueItems != null)
                SafeDispose.Dispose(m_AllRenderQueueItems);

            SafeDispose.Dispose(ref m_TargetTexture);
            if (FrameComposer != null)
                FrameComposer.OnRendererRenderTargetsDiscarded();
            SafeDispose.Dispose(m_InputScaleResult);
        }

        private void RefillReadyQueue()
        {
            foreach (var item in m_AllRenderQueueItems)
                m_ReadyQueue.Push(item);
        }

        /// <summary>
        /// Resets the queue state without touching the items, for example before ConfigureShaders
        /// creates new ones. The locks are re-entrant, so callers may already hold them.
        /// </summary>
        private void ClearRenderQueues()
        {
            lock (m_SwapLock)
            lock (m_DrawLock)
            {
                m_RenderedItem = null;
                m_ScheduledItem = null;
                m_BackBufferUpdated = false;
                while (m_FillQueue.Count > 0)
                    m_FillQueue.Dequeue();
                while (m_ReadyQueue.Count > 0)
                    m_ReadyQueue.Pop();
            }
        }

        /// <summary>
        /// Takes a free item, renders the current planes into it and appends it to the fill queue;
        /// returns false when no item is free. Prescale passes write m_TargetTexture when a script
        /// exists, so the script reads that and writes the item. Without a script they write the
        /// item directly. An exception in any stage is logged and flagged, and the item is still
        /// queued with whatever it contains.
        /// </summary>
        private bool UpdateBackBufferInternal(
            long timeStampUsec,
            IList<VideoTexture> subtitleTexture = null,
            IList<RectangleF> subtitleTargetRect = null)
        {
            if (m_ReadyQueue.Count == 0)
                return false;

            var renderQueueItem = m_ReadyQueue.Pop();
            try
            {
                var videoTexture = (RenderTarget)renderQueueItem.Frame;
                var som = m_TargetTexture ?? videoTexture;
                Device.SetRenderTarget(0, som.Surface);
                // Clears to transparent so areas the passes do not cover carry no previous frame.
                Device.Clear(ClearFlags.Target, (ColorBGRA) SharpDX.Color.Transparent, 1f, 0);

                if (m_NeedsPrescale)
                {
                    // First pass: horizontal scaling of luma and chroma into m_InputScaleResult.
                    ScaleInputChroma();

                    if (!m_InputWantsYuv)
                    {
                        // An Auto colorimetry setting is treated as BT.709 here.
                        Colorimetric.SetYuvToRgb(
                            m_ScaleFinalPassShader,
                            (YuvColorimetric == YuvColorimetric.Auto)
                                ? YuvColorimetric.ItuBt709
                                : YuvColorimetric,
                            VideoFormat,
                            OutputLimitedRange,
                            LimitChroma);
                    }

                    // When a render script is set, m_Ditherer is the no-op ditherer, because
                    // dithering then happens after the script in ApplyDithering.
                    m_Ditherer.Set(m_ScaleFinalPassShader, GetOutputBits());
                    m_Ditherer.SetSeed(m_ScaleFinalPassShader, ScaledSize);

                    m_LumaScalerY.ApplyFinalPassShaderSettings(m_ScaleFinalPassShader, m_LumaSettingsY);
                    m_ChromaScalerY.ApplyFinalPassShaderSettings(m_ScaleFinalPassShader, m_ChromaSettingsY);

                    // Second pass: vertical scaling, colour conversion and dithering, drawn over
                    // the whole ScaledSize quad.
                    ResizeImage(som.Surface, m_ResizeCoordsBuffer, m_VertexShader, m_ScaleFinalPassShader);
                }

                ProcessSurface(timeStampUsec, som, videoTexture);

                ApplyDithering(videoTexture);

                ApplyOverlays(videoTexture, subtitleTexture, subtitleTargetRect);
            }
            catch (Exception e)
            {
                RenderScriptError = true;
                System.Diagnostics.Trace.WriteLine(e);
            }

            // The script can ask for this frame not to be presented through PresentFrame; the flag
            // is reset to true for the next frame.
            renderQueueItem.TimeStampMicrosec = timeStampUsec;
            renderQueueItem.Present = RendererInterface.PresentFrame;
            RendererInterface.PresentFrame = true;

            if (RendererInterface.FallbackOccurred)
                RenderScriptFallbackOccurred = true;
            m_FillQueue.Enqueue(renderQueueItem);

            m_LastRenderedItem = renderQueueItem;

            return true;
        }

        /// <summary>
        /// Draws each non-null subtitle texture with linear filtering and clamped addressing,
        /// alpha-blended over the frame at its target rectangle. Blending is always switched off
        /// again afterwards. Texture coordinates shift by a quarter or half a texel depending on
        /// ReduceSubtitleAliasing.
        /// </summary>
        private void ApplyOverlays(
            ITextureEx som,
            IList<VideoTexture> subtitleTexture,
            IList<RectangleF> subtitleTargetRect)
        {
            if (subtitleTexture == null)
                return;

            Device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Clamp);
            Device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Clamp);
            Device.SetSamplerState(0, SamplerState.MipFilter, TextureFilter.None);
            Device.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
            Device.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
            Device.SetRenderState(RenderState.AlphaBlendEnable, true);
            try
            {
                for (var i = 0; i < subtitleTexture.Count; i++)
                {
                    if (subtitleTexture[i] == null) continue;
                    Device.SetTexture(0, subtitleTexture[i].Texture);
                    UpdateSubtitleCoordinates(subtitleTargetRect[i], ReduceSubtitleAliasing ? 0.25f : 0.5f);
                    ResizeImage(som.Surface, m_SubtitleCoordsBuffer);
                }
            }
            finally
            {
                Device.SetRenderState(RenderState.AlphaBlendEnable, false);
            }
        }

        /// <summary>
        /// Dithers only after a render script, and only for ordered or random dithering. Without a
        /// script the final scaling pass has already dithered. The frame is drawn onto itself
        /// across the full target quad.
        /// </summary>
        private void ApplyDithering(ITextureEx som)
        {
            var ditherer = Ditherer;
            if (ditherer.DitherType != DitherType.Ordered && ditherer.DitherType != DitherType.Random)
                return;

            if (m_RenderScript == null)
                return;

            var ditherShader = ditherer.DitherType == DitherType.Ordered ? m_OutputDither10Shader : m_OutputDither16Shader;
            ditherer.Set(ditherShader, GetOutputBits());
            ditherer.SetSeed(ditherShader, m_TargetRect.Size);
            ditherShader.SetTextureConstant("s0", som.Texture, false, true);
            ResizeImage(som.Surface, m_OutputScaleCoordsBuffer, m_VertexShader, ditherShader);
        }

        /// <summary>
        /// Hands the prescaled input and the output target to the render script, along with the
        /// fill queue newest first (the frame being rendered is not in it yet). m_RenderLock is
        /// released while the script runs and re-entered afterwards. This needs the caller to hold
        /// it exactly once: with a deeper hold it would stay locked, and without one Exit throws.
        /// </summary>
        private void ProcessSurface(long timeStampUsec, RenderTarget itemTarget, RenderTarget target)
        {
            if (m_RenderScript == null)
                return;

            RendererInterface.FrameTimeStampMicrosec = timeStampUsec;
            RendererInterface.RenderQueue = m_FillQueue.Reverse().ToArray();
            RendererInterface.InputRenderTarget = itemTarget;
            RendererInterface.OutputRenderTarget = target;

            System.Threading.Monitor.Exit(m_RenderLock);
            try
            {
                m_RenderScript.Execute();
            }
            finally
            {
                System.Threading.Monitor.Enter(m_RenderLock);

                RendererInterface.InputRenderTarget = null;
                RendererInterface.OutputRenderTarget = null;

                // If the script switched to OpenCL or D3D11 work, that work is finished before the
                // D3D9 pipeline uses the output again.
                if (RendererInterface.IsInOpenClMode)
                {
                    OpenClDevice.Finish();
                    RendererInterface.IsInOpenClMode = false;
                }

                if (RendererInterface.IsInDx11Mode)
                {
                    FlushGpu11();
                    RendererInterface.IsInDx11Mode = false;
                }
            }
        }

        private void ScaleInputChroma()
        {
            ScaleInputLuma();
            ScaleInputChromaInternal();
        }

        /// <summary>
        /// A scaler that needs no prescaling goes through the generic resize shader in
        /// ScaleInputPassInternal. Any other scaler runs its own shader with its weight settings.
        /// </summary>
        private void ScaleInputLuma()
        {
            var current = m_LumaScalerX;
            var dst = m_InputScaleResult[0];
            var vertexCoordsBuffer = m_InputScaleCoordsBuffer;
            var settings = m_LumaSettingsX;
            var shader = m_InputLumaScaleShader;
            var vertShader = m_VertexShader;
            if (!ShaderFactory.NeedPrescaling(current))
            {
                ScaleInputPassInternal(
                    current,
                    m_LumaScalerY,
                    settings.TexY,
                    dst,
                    settings.Offset,
                    vertexCoordsBuffer,
                    vertShader);
            }
            else
            {
                current.ApplyScalingPassShaderSettings(shader, settings, settings.TexY);
                ResizeImage(dst.Surface, vertexCoordsBuffer, vertShader, shader);
            }
        }

        /// <summary>
        /// Chroma is scaled the same way as luma, but U and V each need their own pass, using the
        /// chroma quad sized for the chroma height.
        /// </summary>
        private void ScaleInputChromaInternal()
        {
            var current = m_ChromaScalerX;
            var dstU = m_InputScaleResult[1];
            var dstV = m_InputScaleResult[2];
            var vertexCoordsBuffer = m_ChromaUpscaleCoordsBuffer;
            var settings = m_ChromaSettingsX;
            var shader = m_InputChromaScaleShader;
            var vertShader = m_VertexShader;
            if (!ShaderFactory.NeedPrescaling(current))
            {
                ScaleInputPassInternal(
                    current,
                    m_ChromaScalerY,
                    settings.TexU,
                    dstU,
                    settings.Offset,
                    vertexCoordsBuffer,
                    vertShader);

                ScaleInputPassInternal(
                    current,
                    m_ChromaScalerY,
                    settings.TexV,
                    dstV,
                    settings.Offset,
                    vertexCoordsBuffer,
                    vertShader);
            }
            else
            {
                current.ApplyScalingPassShaderSettings(shader, settings, settings.TexU);
                ResizeImage(dstU.Surface, vertexCoordsBuffer, vertShader, shader);

                current.ApplyScalingPassShaderSettings(shader, settings, settings.TexV);
                ResizeImage(dstV.Surface, vertexCoordsBuffer, vertShader, shader);
            }
        }

        /// <summary>
        /// Skipped when both axes use the same simple scaler, which matches SinglePass in the
        /// settings, so the final pass handles both axes at once. The offset is turned into texture
        /// coordinates by dividing by the source size: an offset of 0.5 on a 960-wide plane becomes
        /// about 0.00052.
        /// </summary>
        private void ScaleInputPassInternal(
            IScaler current,
            IScaler next,
            SharpDX.Direct3D9.Texture src,
            RenderTarget dst,
            SharpDX.Vector2 offset,
            SharpDX.Direct3D9.VertexBuffer vertexCoordsBuffer,
            VertexShader vertShader)
        {
            if (!ShaderFactory.NeedPrescaling(current) && current.Equals(next))
                return;

            var levelDesc = src.GetLevelDescription(0);

            var scaleShader = m_ResizeShader;
            scaleShader.SetTextureConstant(
                "s0", src,
                current is HwBilinear || current.ScalerType == ImageScaler.NearestNeighbour,
                true);
            scaleShader.SetConstant(
                "c0", offset / new Vector2(levelDesc.Width, levelDesc.Height),
                true);

            ResizeImage(dst.Surface, vertexCoordsBuffer, vertShader, scaleShader);
        }

        /// <summary>
        /// Draws the four-vertex quad as a two-triangle fan into dest. A null shader leaves that
        /// stage without a shader.
        /// </summary>
        private void ResizeImage(
            Surface dest,
            SharpDX.Direct3D9.VertexBuffer vertexCoordsBuffer,
            VertexShader vertShader = null,
            PixelShader pixShader = null)
        {
            Device.SetRenderTarget(0, dest);
            Device.BeginScene();
            try
            {
                Device.VertexShader = (SharpDX.Direct3D9.VertexShader) vertShader;
                Device.PixelShader = (SharpDX.Direct3D9.PixelShader) pixShader;
                Device.SetStreamSource(0, vertexCoordsBuffer, 0, SharpDX.Utilities.SizeOf<Vertex>());
                Device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
            }
            finally
            {
                Device.EndScene();
            }
        }

        /// <summary>
        /// Runs after a present: the frame just presented becomes the scheduled item, and the one
        /// it replaces returns to the ready stack. With nothing newly rendered it does nothing, so
        /// the same frame stays scheduled.
        /// </summary>
        private void RemoveDisposedFrame()
        {
            if (m_RenderedItem == null)
                return;

            if (m_ScheduledItem != null)
                m_ReadyQueue.Push(m_ScheduledItem);
            m_ScheduledItem = m_RenderedItem;
            m_RenderedItem = null;
        }

        #endregion

        #region Blit handling

        /// <summary>
        /// With skip, the next filled item is dropped undrawn but still passes through the rendered
        /// slot, so it is recycled after the next present. With blend, the scheduled frame and the
        /// next filled frame are mixed by blendFactor and nothing is dequeued. Otherwise the next
        /// frame is composed and moved to the rendered slot. It returns false when the fill queue
        /// is empty or blending lacks a frame.
        /// </summary>
        private bool RenderBackBufferInternal(bool skip = false, bool blend = false, float blendFactor = 0f)
        {
            if (m_FillQueue.Count == 0)
                return false;

            if (skip)
            {
                var skippedItem = m_FillQueue.Dequeue();
                if (m_RenderedItem != null)
                    m_ReadyQueue.Push(m_RenderedItem);
                m_RenderedItem = skippedItem;
                return true;
            }

            if (blend)
            {
                var previousItem = m_ScheduledItem;
                var nextItem = m_FillQueue.Peek();
                if (previousItem == null || nextItem == null)
                    return false;

                UpdateBackBufferInternal((RenderTarget) previousItem.Frame, (RenderTarget) nextItem.Frame, blendFactor);
                return true;
            }

            var item = m_FillQueue.Dequeue();
            UpdateBackBufferInternal((RenderTarget) item.Frame);
            if (m_RenderedItem != null)
                m_ReadyQueue.Push(m_RenderedItem);
            m_RenderedItem = item;
            return true;
        }

        private bool RedrawScheduledFrame()
        {
            var item = m_ScheduledItem;
            if (item == null)
                return false;

            UpdateBackBufferInternal((RenderTarget) item.Frame);
            return true;
        }

        /// <summary>
        /// Composes one render target to the swap chain at the effective bit depth; the composer
        /// calls HandlePaintOverlay so overlays land on top.
        /// </summary>
        private void UpdateBackBufferInternal(RenderTarget source)
        {
            // Lock in case we are called by the flip event.
            lock (m_DrawLock)
            {
                FrameComposer.RenderToBackBuffer(source,
                    GetEffectiveOutputBitDepth(),
                    HandlePaintOverlay);
                m_BackBufferUpdated = true;
            }
        }

        /// <summary>
        /// Blend variant: the composer mixes source1 and source2 by f before presenting.
        /// </summary>
        private void UpdateBackBufferInternal(RenderTarget source1, RenderTarget source2, float f)
        {
            // Lock in case we are called by the flip event.
            lock (m_DrawLock)
            {
                FrameComposer.RenderToBackBuffer(source1, source2, f,
                    GetEffectiveOutputBitDepth(),
                    HandlePaintOverlay);
                m_BackBufferUpdated = true;
            }
        }

        /// <summary>
        /// The handler is copied to a local first so an unsubscribe on another thread between check
        /// and call cannot leave it null.
        /// </summary>
        protected virtual void HandlePaintOverlay()
        {
            var handlePaintOverlay = PaintOverlay;
            if (handlePaintOverlay == null)
                return;
            handlePaintOverlay(this, new PaintOverlayEventArgs(FrameComposer, (Rectangle) m_WindowRect));
        }

        private void PresentBackBuffer()
        {
            long presentDurationQpc;
            PresentInternal(out presentDurationQpc);
        }

        /// <summary>
        /// Presents only when a frame is waiting and the window has an area. A still-drawing result
        /// keeps m_BackBufferUpdated set so the same frame is presented on the next try. Any other
        /// failure clears it and lets the composer try to handle the device error, and a failure it
        /// does not handle is logged.
        /// </summary>
        private Result PresentInternal(out long presentDurationQpc)
        {
            presentDurationQpc = 0;
            lock (m_DrawLock)
            {
                if (m_NullWindow || !m_BackBufferUpdated)
                    return Result.Ok;

                var result = FrameComposer.Present(out presentDurationQpc);
                if (result.Success)
                {
                    m_BackBufferUpdated = false;
                    return result;
                }

                if (result == FrameComposer.ErrorWasStillDrawingResult)
                    return result;

                m_BackBufferUpdated = false;
                if (FrameComposer.HandleDeviceError(result))
                    return result;

                Trace.WriteLine("Present failed with error {0}", result.Code);
                return result;
            }
        }

        #endregion

        #region Shader management

        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifyInitialized()
        {
            if (Device == null)
                throw new NullReferenceException("Direct3DEx wasn't initialized!");
        }

        /// <summary>
        /// Rebuilds everything that depends on window size, video size, script or settings, and the
        /// order matters. Old targets go first, then the swap chain is resized. The target
        /// rectangle is computed next, and ScaledSize defaults to its size until the script may
        /// change it. Queue targets, scalers and quads are created only after that, because they
        /// are sized from these values. Both devices then get GPU thread priority -7.
        /// </summary>
        private void ConfigureShaders(bool preserveRects = false)
        {
            DisposeFrameComposer();
            DisposeTextures();
            UpdateWindowRectangle();
            FrameComposer.ResizeSwapChain(!EnableFullScreen, preserveRects, m_WindowRect.Size, GetEffectiveOutputBitDepth());
            m_TargetRect = GetTargetRectangle(m_WindowRect);
            ScaledSize = m_TargetRect.Size;
            RenderScriptFallbackOccurred = false;
            UpdateRenderScript();
            InitializeDestTextureQueue();
            ConfigureScalerShaders();
            ConfigureViewportAndScreenQuad();
            Device.GPUThreadPriority = -7;
            if (Device11 != null)
                DxgiDevice11.GPUThreadPriority = -7;
        }

        /// <summary>
        /// Without a script the built-in path prescales straight to the target size and outputs
        /// RGB. A script's descriptor can disable prescaling, request YUV, or set a prescale size,
        /// where an empty size means the native video size. A failing script is logged and flagged,
        /// and the defaults set before the call stay in effect.
        /// </summary>
        private void UpdateRenderScript()
        {
            m_NeedsPrescale = true;
            m_InputWantsYuv = false;
            ResetRendererInterface();
            if (m_RenderScript == null)
                return;

            try
            {
                m_RenderScript.Update();
                var descriptor = m_RenderScript.Descriptor;
                m_NeedsPrescale = descriptor.Prescale;
                m_InputWantsYuv = descriptor.WantYuv;
                if (m_NeedsPrescale)
                {
                    // Check if a prescale size is defined. If not, default to the native
                    // video dimensions.
                    var sz = descriptor.PrescaleSize;
                    ScaledSize = sz == Size.Empty
                        ? RendererInterface.VideoSize
                        : sz;
                }
            }
            catch (Exception err)
            {
                System.Diagnostics.Trace.WriteLine(err);
                RenderScriptError = true;
            }
        }

        /// <summary>
        /// Gives the script renderer a fresh snapshot of the video, target, colour and scaler
        /// settings. It must run after the swap chain resize because it reads the composer's
        /// current output bit depth.
        /// </summary>
        private void ResetRendererInterface()
        {
            RendererInterface.Reset();
            RendererInterface.VideoFileName = FileName;
            RendererInterface.VideoSize = new Size(m_VideoWidth, m_VideoHeight);
            RendererInterface.TargetSize = m_TargetRect.Size;
            RendererInterface.LumaSize = new Size(m_VideoWidth, m_VideoHeight);
            RendererInterface.ChromaSize = GetCroppedChromaSize();
            RendererInterface.ChromaOffset = new Vector2(ChromaOffset.X, ChromaOffset.Y);
            RendererInterface.AspectRatio = new Point(ArX, ArY);
            RendererInterface.Colorimetric = YuvColorimetric;
            RendererInterface.OutputLimitedRange = OutputLimitedRange;
            RendererInterface.IsInOpenClMode = false;
            RendererInterface.IsInDx11Mode = false;
            RendererInterface.InputFormat = VideoFormat;
            RendererInterface.InterlaceFlags = InterlaceFlags;
            RendererInterface.FrameRateHz = FrameRateHz;
            RendererInterface.RenderQuality = RenderQuality;
            RendererInterface.LimitChroma = LimitChroma;
            RendererInterface.FrameTimeStampMicrosec = -1;
            RendererInterface.RenderQueue = new RenderQueueItem[0];
            RendererInterface.PresentFrame = true;
            RendererInterface.FallbackOccurred = false;
            RendererInterface.OutputBitDepth = FrameComposer.CurrentOutputBitDepth;
            RendererInterface.TextureY = m_YuvTextures[0];
            RendererInterface.TextureU = m_YuvTextures[1];
            RendererInterface.TextureV = m_YuvTextures[2];
            RendererInterface.LumaUpscaler = LumaUpscaler;
            RendererInterface.LumaDownscaler = LumaDownscaler;
            RendererInterface.ChromaUpscaler = ChromaUpscaler;
            RendererInterface.ChromaDownscaler = ChromaDownscaler;
        }

        /// <summary>
        /// A minimised or zero-sized client area keeps the previous window size and only sets
        /// m_NullWindow, so resources keep a usable size.
        /// </summary>
        private void UpdateWindowRectangle()
        {
            WinApi.RECT clientRect;
            WinApi.GetClientRect(m_OriginalWindow, out clientRect);

            m_NullWindow = clientRect.Width == 0 || clientRect.Height == 0;
            if (m_NullWindow) return;

            m_WindowRect.Width = clientRect.Width;
            m_WindowRect.Height = clientRect.Height;
        }

        /// <summary>
        /// Intermediate render targets use 8, 10, 16 or 32-bit float channels according to
        /// RenderQuality; UsesUnormTexture is false only for the float format.
        /// </summary>
        private Format GetRenderTargetFormat()
        {
            switch (RenderQuality)
            {
                case RenderQuality.MaxPerformance:
                    return Format.A8R8G8B8;
                case RenderQuality.Performance:
                    return Format.A2R10G10B10;
                case RenderQuality.Quality:
                    return Format.A16B16G16R16;
                case RenderQuality.MaxQuality:
                    return Format.A32B32G32R32F;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private bool UsesUnormTexture()
        {
            switch (RenderQuality)
            {
                case RenderQuality.MaxPerformance:
                case RenderQuality.Performance:
                case RenderQuality.Quality:
                    return true;
                case RenderQuality.MaxQuality:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Copies RenderQueueSize into ActiveRenderQueueSize, so later changes apply only at the
        /// next configuration. Queue targets are the target rectangle's size, while the script's
        /// input target is ScaledSize. It fills the ready stack and hands every frame to the
        /// composer.
        /// </summary>
        private void InitializeDestTextureQueue()
        {
            ActiveRenderQueueSize = RenderQueueSize;
            var queueSize = RenderQueueMaxSize;
            m_AllRenderQueueItems = new RenderQueueItem[queueSize];
            m_FillQueue = new Queue<RenderQueueItem>(queueSize);
            m_ReadyQueue = new Stack<RenderQueueItem>(queueSize);
            for (var i = 0; i < m_AllRenderQueueItems.Length; i++)
            {
                m_AllRenderQueueItems[i] =
                    new RenderQueueItem(new RenderTarget(this, i, m_TargetRect.Size, GetRenderTargetFormat()));
            }
            if (m_RenderScript != null)
            {
                m_TargetTexture = new RenderTarget(this, ScaledSize, GetRenderTargetFormat());
            }
            RefillReadyQueue();
            FrameComposer.SetRendererRenderTargets(
                m_AllRenderQueueItems.Select(item => (RenderTarget) item.Frame).ToArray());
            CreateInputScaleTargets();
        }

        /// <summary>
        /// Sized for the horizontal pass output: already ScaledSize wide but still at source
        /// height. For 1920x1080 NV12 scaled to 2560 wide, luma is 2560x1080 and U and V are each
        /// 2560x540.
        /// </summary>
        private void CreateInputScaleTargets()
        {
            var width = ScaledSize.Width;
            var height = m_VideoHeight;
            var chromaSize = GetCroppedChromaSize();
            var format = GetRenderTargetFormat();
            var chromaHeight = chromaSize.Height;
            m_InputScaleResult[0] = new RenderTarget(this, 0, width, height, format);
            m_InputScaleResult[1] = new RenderTarget(this, 0, width, chromaHeight, format);
            m_InputScaleResult[2] = new RenderTarget(this, 0, width, chromaHeight, format);
        }

        private Size GetCroppedChromaSize()
        {
            return GetChromaSize(new Size(m_VideoWidth, m_VideoHeight), VideoFormat);
        }

        /// <summary>
        /// 4:2:0 formats halve both axes, 4:2:2 formats halve only the width, and 4:4:4 and RGB
        /// formats keep the luma size. For 1920x1080: NV12 gives 960x540 and YUY2 gives 960x1080.
        /// Odd sizes round down.
        /// </summary>
        private static Size GetChromaSize(Size lumaSize, FrameBufferInputFormat format)
        {
            switch (format)
            {
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P016:
                    return new Size(lumaSize.Width/2, lumaSize.Height/2);
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.P210:
                case FrameBufferInputFormat.P216:
                    return new Size(lumaSize.Width/2, lumaSize.Height);
                case FrameBufferInputFormat.Yv24:
                case FrameBufferInputFormat.Ayuv:
                case FrameBufferInputFormat.Y410:
                case FrameBufferInputFormat.Y416:
                case FrameBufferInputFormat.Rgb24:
                case FrameBufferInputFormat.Rgb32:
                case FrameBufferInputFormat.Rgb48:
                    return lumaSize;
                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }

        /// <summary>
        /// Chroma textures use the subsampled size, for example 960x540 for 1920x1080 4:2:0, and
        /// all three planes share one format.
        /// </summary>
        private void CreateYuvTextures(int width, int height, int aspectRatioX, int aspectRatioY, FrameBufferInputFormat format)
        {
            var lumaSize = new Size(width, height);
            var chromaSize = GetChromaSize(lumaSize, format);
            m_VideoWidth = lumaSize.Width;
            m_VideoHeight = lumaSize.Height;
            ArX = aspectRatioX;
            ArY = aspectRatioY;
            var textureFormat = GetYuvTextureFormat();
            m_YuvTextures[0] = new VideoTexture(this, lumaSize, textureFormat);
            m_YuvTextures[1] = new VideoTexture(this, chromaSize, textureFormat);
            m_YuvTextures[2] = new VideoTexture(this, chromaSize, textureFormat);
        }

        /// <summary>
        /// Formats with more than 8 bits per sample, including P010's 10 bits in a 16-bit
        /// container, use 16-bit single-channel textures.
        /// </summary>
        private Format GetYuvTextureFormat()
        {
            switch (VideoFormat)
            {
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.Yv24:
                case FrameBufferInputFormat.Ayuv:
                case FrameBufferInputFormat.Rgb24:
                case FrameBufferInputFormat.Rgb32:
                    return Format.L8;
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P016:
                case FrameBufferInputFormat.P210:
                case FrameBufferInputFormat.P216:
                case FrameBufferInputFormat.Y410:
                case FrameBufferInputFormat.Y416:
                case FrameBufferInputFormat.Rgb48:
                    return Format.L16;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Picks the four scalers, then builds the horizontal shaders and one final pass shader
        /// that combines vertical luma and chroma scaling with dithering, YUV output choice and
        /// chroma limiting. With a script the ditherer is the no-op one.
        /// </summary>
        private void ConfigureScalerShaders()
        {
            SelectScalers(out m_LumaScalerX, out m_LumaScalerY, out m_ChromaScalerX, out m_ChromaScalerY);
            m_Ditherer = m_RenderScript != null ? m_NoDitherer : Ditherer;
            var lumaShader = m_ShaderFactory.GetScalingShader(m_LumaScalerX, ShouldDownScaleLumaX());
            var chromaShader = m_ShaderFactory.GetScalingShader(m_ChromaScalerX, ShouldDownScaleChromaX());
            var finalPassShader = m_ShaderFactory.GetFinalPassShader(
                m_LumaScalerY,
                ShouldDownScaleLumaY(),
                m_ChromaScalerY,
                ShouldDownScaleChromaY(),
                m_Ditherer,
                m_InputWantsYuv,
                LimitChroma);
            SetScaleShaders(lumaShader, chromaShader, finalPassShader);
        }

        /// <summary>
        /// Each axis is compared against ScaledSize: equal sizes use the point scaler, a larger
        /// target the upscaler, a smaller one the downscaler. Chroma is compared at its own size,
        /// so 4:2:0 video scaled 1920 to 1920 still upscales chroma from 960.
        /// </summary>
        private void SelectScalers(out IScaler lumaX, out IScaler lumaY, out IScaler chromaX, out IScaler chromaY)
        {
            int scaledWidth = ScaledSize.Width;
            int scaledHeight = ScaledSize.Height;
            int videoWidth = m_VideoWidth;
            int videoHeight = m_VideoHeight;

            if (scaledWidth == videoWidth)
                lumaX = m_LumaPointScaler;
            else if (scaledWidth > videoWidth)
                lumaX = LumaUpscaler;
            else
                lumaX = LumaDownscaler;

            if (scaledHeight == videoHeight)
                lumaY = m_LumaPointScaler;
            else if (scaledHeight > videoHeight)
                lumaY = LumaUpscaler;
            else
                lumaY = LumaDownscaler;

            var chromaSize = GetCroppedChromaSize();
            int chromaWidth = chromaSize.Width;
            int chromaHeight = chromaSize.Height;

            if (scaledWidth == chromaWidth)
                chromaX = m_ChromaPointScaler;
            else if (scaledWidth > chromaWidth)
                chromaX = ChromaUpscaler;
            else
                chromaX = ChromaDownscaler;

            if (scaledHeight == chromaHeight)
                chromaY = m_ChromaPointScaler;
            else if (scaledHeight > chromaHeight)
                chromaY = ChromaUpscaler;
            else
                chromaY = ChromaDownscaler;
        }

        private bool ShouldDownScaleLumaX()
        {
            return ReferenceEquals(m_LumaScalerX, LumaDownscaler);
        }

        private bool ShouldDownScaleLumaY()
        {
            return ReferenceEquals(m_LumaScalerY, LumaDownscaler);
        }

        private bool ShouldDownScaleChromaX()
        {
            return ReferenceEquals(m_ChromaScalerX, ChromaDownscaler);
        }

        private bool ShouldDownScaleChromaY()
        {
            return ReferenceEquals(m_ChromaScalerY, ChromaDownscaler);
        }

        /// <summary>
        /// Multiplier for the number of kernel steps: 1 for both performance settings, 2 for
        /// Quality and 4 for MaxQuality.
        /// </summary>
        private int GetRenderQuality()
        {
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

        /// <summary>
        /// Builds textures of kernel weights sampled at numSteps sub-pixel positions, each row
        /// normalised to sum 1. A scaler with zero taps leaves the array untouched. When
        /// downscaling, stretching is below 1 and taps grow by the skip factor, rounded up to even:
        /// 4 taps at skipping 1 give ((int)8+1)/2*2 = 8. numSteps is 16 times the quality
        /// multiplier times taps, capped at 512; Quality with 4 taps gives 128. On a cache miss the
        /// passed array itself becomes the cache entry.
        /// </summary>
        private void InitializeKernelCaches(VideoTexture[] input, IScaler scaler, double stretching, double skipping)
        {
            int kernelTaps = scaler.KernelTaps;
            if (kernelTaps == 0) return;
            bool oneSided = stretching < 1.0;
            if (oneSided)
                kernelTaps = ((int)Math.Max(kernelTaps, kernelTaps*(skipping + 1.0))+1)/2*2;
            var scalerCacheKey = new ScalerCacheKey(scaler, kernelTaps);
            VideoTexture[] tex;
            if (m_ScalerCache.TryGetValue(scalerCacheKey, out tex))
            {
                Array.Copy(tex, input, input.Length);
                return;
            }
            else
            {
                const int nSteps = 16;
                int renderQuality = GetRenderQuality();
                int numSteps = Math.Min(512, nSteps * renderQuality * kernelTaps);
                var data = new float[numSteps, kernelTaps];
                for (var i = 0; i < numSteps; i++)
                {
                    var frac = i / (float)(numSteps - 1);

                    int j;
                    for (j = 0; j < kernelTaps; j++)
                    {
                        // Tap j is sampled at (1 + j - taps/2 - frac) scaled by stretching. With 4
                        // taps and frac 0 the positions are -1, 0, 1 and 2.
                        data[i, j] = scaler.GetKernel((float)((1.0 + j - (kernelTaps / 2.0) - frac) * stretching));
                    }

                    double sum = 0;
                    for (j = 0; j < kernelTaps; j++)
                        sum += data[i, j];

                    for (j = 0; j < kernelTaps; j++)
                        data[i, j] = (float)(data[i, j] / sum);
                }

                // Without stretching the taps are packed four per texel into ceil(taps/4) one-row
                // textures, wrapping by tap count. With 6 taps the second texture holds taps 4, 5,
                // 0 and 1.
                if (oneSided == false)
                {
                    for (var i = 0; i < (int)Math.Ceiling(kernelTaps / 4.0); i++)
                    {
                        input[i] = new VideoTexture(this, new Size(numSteps, 1), Format.A32B32G32R32F);

                        var texture = input[i];
                        var rect = texture.Surface.LockRectangle(LockFlags.Discard);
                        try
                        {
                            unsafe
                            {
                                var data2 = (float*)rect.DataPointer.ToPointer();
                                for (var j = 0; j < numSteps; j++)
                                {
                                    *data2++ = data[j, (i * 4 + 0) % kernelTaps];
                                    *data2++ = data[j, (i * 4 + 1) % kernelTaps];
                                    *data2++ = data[j, (i * 4 + 2) % kernelTaps];
                                    *data2++ = data[j, (i * 4 + 3) % kernelTaps];
                                }
                            }
                        }
                        finally
                        {
                            texture.Surface.UnlockRectangle();
                        }
                    }
                }
                else
                {
                    // The stretched layout uses one texture with a row per pair of taps: each
                    // texel holds two weights in its first two channels, and the other two stay
                    // unwritten. Rows advance by the locked pitch.
                    input[0] = new VideoTexture(this, new Size(numSteps, kernelTaps / 2), Format.A32B32G32R32F);

                    var texture = input[0];
                    var rect = texture.Surface.LockRectangle(LockFlags.Discard);
                    try
                    {
                        unsafe
                        {
                            var data2 = (byte*)rect.DataPointer.ToPointer();
                            for (var i = 0; i < kernelTaps / 2; i++)
                            {
                                var dataPtr = (float*)data2;
                                for (var j = 0; j < numSteps; j++)
                                {
                                    *dataPtr++ = data[j, i * 2];
                                    *dataPtr++ = data[j, i * 2 + 1];
                                    dataPtr += 2;
                                }
                                data2 += rect.Pitch;
                            }
                        }
                    }
                    finally
                    {
                        texture.Surface.UnlockRectangle();
                    }
                }
                m_ScalerCache.Add(scalerCacheKey, input);
            }

        }

        private static SharpDX.Direct3D9.Texture[] AsTextures(IEnumerable<VideoTexture> textures)
        {
            return textures.Select<VideoTexture, SharpDX.Direct3D9.Texture>(GetTexture).ToArray();
        }

        /// <summary>
        /// Null-tolerant, so weight arrays with empty slots become texture arrays with null
        /// entries.
        /// </summary>
        private static SharpDX.Direct3D9.Texture GetTexture(ITextureEx texture)
        {
            return texture != null ? texture.Texture : null;
        }

        /// <summary>
        /// Luma settings for both passes. HalfCount is the log2 scale ratio. SinglePass marks an
        /// axis that needs no prescaling and uses the same scaler as the other axis. FirstPassNorm
        /// tells the vertical pass whether the horizontal pass ran a prescaling shader.
        /// </summary>
        private void ConfigurePrescalingSettings()
        {
            int xfm = ScaledSize.Width;
            int yfm = ScaledSize.Height;

            int videoWidth = m_VideoWidth;
            int videoHeight = m_VideoHeight;

            m_LumaSettingsX = new ShaderSettings
            {
                TexY = GetTexture(m_YuvTextures[0]),
                ScaledTexY = GetTexture(m_InputScaleResult[0]),
                TexWeights = AsTextures(m_LumaWeightsX),
                Offset = Vector2.Zero,
                UnormTexture = UsesUnormTexture(),
                HalfCount = GetCoefficientDivisor(videoWidth, xfm),
                Downscaling = ShouldDownScaleLumaX(),
                SinglePass = !ShaderFactory.NeedPrescaling(m_LumaScalerX) && m_LumaScalerX.Equals(m_LumaScalerY)
            };
            m_LumaSettingsY = new ShaderSettings
            {
                TexY = GetTexture(m_YuvTextures[0]),
                ScaledTexY = GetTexture(m_InputScaleResult[0]),
                TexWeights = AsTextures(m_LumaWeightsY),
                Offset = Vector2.Zero,
                UnormTexture = UsesUnormTexture(),
                HalfCount = GetCoefficientDivisor(videoHeight, yfm),
                Downscaling = ShouldDownScaleLumaY(),
                SinglePass = !ShaderFactory.NeedPrescaling(m_LumaScalerY) && m_LumaScalerX.Equals(m_LumaScalerY),
                FirstPassNorm = ShaderFactory.NeedPrescaling(m_LumaScalerX)
            };
        }

        /// <summary>
        /// Chroma settings mirror the luma ones but measure ratios from the chroma plane size.
        /// ChromaOffset is normalised by that size, so an offset of 0.5 on 960-wide chroma is about
        /// 0.00052.
        /// </summary>
        private void ConfigureOutputShaderSettings()
        {
            int xfm = ScaledSize.Width;
            int yfm = ScaledSize.Height;

            Size croppedChromaSize = GetCroppedChromaSize();

            int chromaWidth = croppedChromaSize.Width;
            int chromaHeight = croppedChromaSize.Height;

            m_ChromaSettingsX = new ShaderSettings
            {
                TexU = GetTexture(m_YuvTextures[1]),
                TexV = GetTexture(m_YuvTextures[2]),
                ScaledTexU = GetTexture(m_InputScaleResult[1]),
                ScaledTexV = GetTexture(m_InputScaleResult[2]),
                TexWeights = AsTextures(m_ChromaWeightsX),
                Offset = new Vector2(ChromaOffset.X / croppedChromaSize.Width, ChromaOffset.Y / croppedChromaSize.Height),
                UnormTexture = UsesUnormTexture(),
                HalfCount = GetCoefficientDivisor(chromaWidth, xfm),
                Downscaling = ShouldDownScaleChromaX(),
                SinglePass = !ShaderFactory.NeedPrescaling(m_ChromaScalerX) && m_ChromaScalerX.Equals(m_ChromaScalerY)
            };

            m_ChromaSettingsY = new ShaderSettings
            {
                TexU = GetTexture(m_YuvTextures[1]),
                TexV = GetTexture(m_YuvTextures[2]),
                ScaledTexU = GetTexture(m_InputScaleResult[1]),
                ScaledTexV = GetTexture(m_InputScaleResult[2]),
                TexWeights = AsTextures(m_ChromaWeightsY),
                Offset = new Vector2(ChromaOffset.X / croppedChromaSize.Width, ChromaOffset.Y / croppedChromaSize.Height),
                UnormTexture = UsesUnormTexture(),
                HalfCount = GetCoefficientDivisor(chromaHeight, yfm),
                Downscaling = ShouldDownScaleChromaY(),
                SinglePass = !ShaderFactory.NeedPrescaling(m_ChromaScalerY) && m_ChromaScalerX.Equals(m_ChromaScalerY),
                FirstPassNorm = ShaderFactory.NeedPrescaling(m_ChromaScalerX)
            };
        }

        /// <summary>
        /// Returns log2(source/target): 3840 to 1920 gives 1, and 960 to 1920 gives -1.
        /// </summary>
        private static double GetCoefficientDivisor(int sourceAxisSize, int targetAxisSize)
        {
            return (Math.Log10(sourceAxisSize) - Math.Log10(targetAxisSize)) / Log10Of2;
        }

        private int GetOutputBits()
        {
            var bitDepth = FrameComposer.CurrentOutputBitDepth;
            switch (bitDepth)
            {
                case BitDepth.EightBits:
                    return 8;
                case BitDepth.TenBits:
                    return 10;
                case BitDepth.SixteenBits:
                    return 16;
                default:
                    throw new ArgumentOutOfRangeException();
            }

        }

        /// <summary>
        /// Weight textures are built before the settings because the settings read the weight
        /// arrays. Stretching is target over source only on downscaling axes: 3840 to 1920 gives
        /// stretching 0.5 and skipping 1, the one-sided case.
        /// </summary>
        private void SetScaleShaders(
            PixelShader inputLumaShader,
            PixelShader inputChromaShader,
            PixelShader finalPassShader)
        {
            int scaledHeight = ScaledSize.Height;
            int scaledWidth = ScaledSize.Width;
            int videoWidth = m_VideoWidth;
            int videoHeight = m_VideoHeight;
            var chromaSize = GetCroppedChromaSize();
            int chromaWidth = chromaSize.Width;
            int chromaHeight = chromaSize.Height;

            InitializeKernelCaches(m_LumaWeightsX, m_LumaScalerX,
                ShouldDownScaleLumaX() ? (double) scaledWidth/videoWidth : 1.0,
                GetCoefficientDivisor(videoWidth, scaledWidth));
            InitializeKernelCaches(m_LumaWeightsY, m_LumaScalerY,
                ShouldDownScaleLumaY() ? (double) scaledHeight/videoHeight : 1.0,
                GetCoefficientDivisor(videoHeight, scaledHeight));
            InitializeKernelCaches(m_ChromaWeightsX, m_ChromaScalerX,
                ShouldDownScaleChromaX() ? (double) scaledWidth/chromaWidth : 1.0,
                GetCoefficientDivisor(chromaWidth, scaledWidth));
            InitializeKernelCaches(m_ChromaWeightsY, m_ChromaScalerY,
                ShouldDownScaleChromaY() ? (double) scaledHeight/chromaHeight : 1.0,
                GetCoefficientDivisor(chromaHeight, scaledHeight));
            ConfigurePrescalingSettings();
            ConfigureOutputShaderSettings();

            m_InputLumaScaleShader = inputLumaShader;
            m_InputChromaScaleShader = inputChromaShader;
            m_ScaleFinalPassShader = finalPassShader;
        }

        private void ConfigureViewportAndScreenQuad()
        {
            CreateScreenQuadVertexBuffer();
            FrameComposer.SetupVertexBuffer(m_TargetRect.Width, m_TargetRect.Height);
        }

        /// <summary>
        /// The first three quads span the whole render target, with texture offsets matched to the
        /// size each pass writes. The subtitle quad is only allocated here and is filled for each
        /// subtitle by UpdateSubtitleCoordinates.
        /// </summary>
        private void CreateScreenQuadVertexBuffer()
        {
            var videoHeight = m_VideoHeight;
            var croppedChromaSize = GetCroppedChromaSize();

            m_InputScaleCoordsBuffer = CreateScreenQuadVertexBuffer(ScaledSize.Width, videoHeight);
            m_ChromaUpscaleCoordsBuffer = CreateScreenQuadVertexBuffer(ScaledSize.Width, croppedChromaSize.Height);
            m_ResizeCoordsBuffer = CreateScreenQuadVertexBuffer(ScaledSize.Width, ScaledSize.Height);
            m_OutputScaleCoordsBuffer = CreateScreenQuadVertexBuffer(m_TargetRect.Width, m_TargetRect.Height);
            m_SubtitleCoordsBuffer = CreateScreenQuadVertexBufferInternal();
        }

        /// <summary>
        /// Maps a pixel rectangle in the target to clip space, with Y flipped: on a 1920-wide
        /// target, x = 480 becomes -0.5. The texture shift is strength divided by the rectangle's
        /// pixel size.
        /// </summary>
        private void UpdateSubtitleCoordinates(RectangleF pos, float strength)
        {
            double width = m_TargetRect.Width;
            double height = m_TargetRect.Height;

            var x1 = pos.Left;
            var x2 = pos.Right;
            var y1 = pos.Top;
            var y2 = pos.Bottom;

            var offsX = strength / pos.Width;
            var offsY = strength / pos.Height;

            var vx1 = x1 / width * 2.0 - 1.0;
            var vx2 = x2 / width * 2.0 - 1.0;
            var vy1 = 1.0 - y1 / height * 2.0;
            var vy2 = 1.0 - y2 / height * 2.0;

            var stream = m_SubtitleCoordsBuffer.Lock(0, 0, LockFlags.Discard);
            var vertices = new[]
                               {
                                   new Vertex
                                       {
                                           Pos = new Vector3((float) vx1, (float) vy1, 0),
                                           TexPos = new Vector2(0 + offsX, 0 + offsY)
                                       },
                                   new Vertex
                                       {
                                           Pos = new Vector3((float) vx2, (float) vy1, 0),
                                           TexPos = new Vector2(1 + offsX, 0 + offsY)
                                       },
                                   new Vertex
                                       {
                                           Pos = new Vector3((float) vx2, (float) vy2, 0),
                                           TexPos = new Vector2(1 + offsX, 1 + offsY)
                                       },
                                   new Vertex
                                       {
                                           Pos = new Vector3((float) vx1, (float) vy2, 0),
                                           TexPos = new Vector2(0 + offsX, 1 + offsY)
                                       },
                               };
            stream.WriteRange(vertices);
            m_SubtitleCoordsBuffer.Unlock();
        }

        /// <summary>
        /// Dynamic, write-only buffer of four vertices in the default pool, so it can be rewritten
        /// with Discard.
        /// </summary>
        private SharpDX.Direct3D9.VertexBuffer CreateScreenQuadVertexBufferInternal()
        {
            return new SharpDX.Direct3D9.VertexBuffer(
                Device,
                Vertex.Size*4,
                Usage.Dynamic | Usage.WriteOnly,
                VertexFormat.None,
                Pool.Default);
        }

        /// <summary>
        /// Full-target quad listed top-left, top-right, bottom-right, bottom-left for the triangle
        /// fan. Texture coordinates run 0 to 1, shifted by 0.51 of a texel of the given size: for a
        /// width of 1920, about 0.000266.
        /// </summary>
        private SharpDX.Direct3D9.VertexBuffer CreateScreenQuadVertexBuffer(
            int width, int height)
        {
            SharpDX.Direct3D9.VertexBuffer vertexBuffer;
            float offsetX, offsetY;

            vertexBuffer = CreateScreenQuadVertexBufferInternal();
            offsetX = 0.51F/width;
            offsetY = 0.51F/height;

            var stream = vertexBuffer.Lock(0, 0, LockFlags.Discard);
            var vertices = new[]
                {
                    new Vertex
                        {
                            Pos = new Vector3(-1, +1, 0),
                            TexPos = new Vector2(0 + offsetX, 0 + offsetY)
                        },
                    new Vertex
                        {
                            Pos = new Vector3(+1, +1, 0),
                            TexPos = new Vector2(1 + offsetX, 0 + offsetY)
                        },
                    new Vertex
                        {
                            Pos = new Vector3(+1, -1, 0),
                            TexPos = new Vector2(1 + offsetX, 1 + offsetY)
                        },
                    new Vertex
                        {
                            Pos = new Vector3(-1, -1, 0),
                            TexPos = new Vector2(0 + offsetX, 1 + offsetY)
                        },
                };
            stream.WriteRange(vertices);
            vertexBuffer.Unlock();

            return vertexBuffer;
        }

        #endregion

        #region Class helper methods

        /// <summary>
        /// A windowed device on the internal render form, sized from the window rectangle, with no
        /// depth buffer.
        /// </summary>
        private PresentParameters CreatePresentationParameters()
        {
            PresentParameters pp = new PresentParameters(m_WindowRect.Width, m_WindowRect.Height)
                                       {
                                           Windowed = true,
                                           DeviceWindowHandle = m_D3DWindow.Handle,
                                           EnableAutoDepthStencil = false,
                                       };

            return pp;
        }

        private WinApi.MONITORINFO GetMonitorInfo(int adapter)
        {
            var monitorInfo = new WinApi.MONITORINFO();
            // The structure's size field must be filled in before GetMonitorInfo; a failed call
            // throws with the last Win32 error.
            monitorInfo.Size = Marshal.SizeOf(monitorInfo);
            var hMonitor = m_D3D.GetAdapterMonitor(adapter);
            if (!WinApi.GetMonitorInfo(hMonitor, ref monitorInfo))
                throw new Win32Exception();
            return monitorInfo;
        }

        /// <summary>
        /// Letterboxing fits the video's aspect ratio inside the window, and Fill uses the whole
        /// window. The zoom modes pass 25, 50, 75 or 0 as the percent of the remaining gap to zoom
        /// into.
        /// </summary>
        private WinApi.RECT GetTargetRectangle(WinApi.RECT windowRect)
        {
            int videoWidth = m_VideoWidth;
            int videoHeight = m_VideoHeight;
            int arX = ArX;
            int arY = ArY;

            switch (FillMode)
            {
                case FillMode.ApplyLetterBoxing:
                    return FitRectangle(windowRect, videoWidth, videoHeight, arX, arY);
                case FillMode.Zoomed75PcLetterBoxing:
                    return ZoomRectangle(windowRect, videoWidth, videoHeight, arX, arY, 25);
                case FillMode.Zoomed50PcLetterBoxing:
                    return ZoomRectangle(windowRect, videoWidth, videoHeight, arX, arY, 50);
                case FillMode.Zoomed25PcLetterBoxing:
                    return ZoomRectangle(windowRect, videoWidth, videoHeight, arX, arY, 75);
                case FillMode.ZoomedNoLetterBoxing:
                    return ZoomRectangle(windowRect, videoWidth, videoHeight, arX, arY, 0);
                case FillMode.Fill:
                    return windowRect;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Starts from the letterboxed rectangle and enlarges it toward the gap axis. Example: a
        /// 1920x1080 window with 4:3 video fits to 240..1680. Percent 50 makes the ratio 1 +
        /// 0.333*0.5 = 1.1667, giving 120..1800 by -90..1170. Percent 0 fills the width and spills
        /// to -180..1260 vertically.
        /// </summary>
        private static WinApi.RECT ZoomRectangle(WinApi.RECT windowRect, int videoWidth, int videoHeight,
            int arX, int arY, int percent)
        {
            int windowWidth = windowRect.Width;
            int windowHeight = windowRect.Height;
            if (videoWidth == 0 || videoHeight == 0)
                return windowRect;

            var rect = FitRectangle(windowRect, videoWidth, videoHeight, arX, arY);
            int fitWidth = rect.Width;
            int fitHeight = rect.Height;

            if (windowWidth - fitWidth > 0)
            {
                double ratio = (double) windowWidth/fitWidth;
                if (percent > 0)
                {
                    ratio = 1.0 + (ratio - 1.0)*percent/100.0;
                }
                double newHeight = fitHeight*ratio;
                double deltaHeight = newHeight - fitHeight;
                double top = rect.Top - deltaHeight/2.0;
                double bottom = rect.Bottom + deltaHeight/2.0;
                rect.Top = (int) Math.Round(top);
                rect.Bottom = (int) Math.Round(bottom);
                if (percent > 0)
                {
                    double newWidth = fitWidth*ratio;
                    double deltaWidth = newWidth - fitWidth;
                    double left = rect.Left - deltaWidth/2.0;
                    double right = rect.Right + deltaWidth/2.0;
                    rect.Left = (int) Math.Round(left);
                    rect.Right = (int) Math.Round(right);
                }
                else
                {
                    rect.Left = windowRect.Left;
                    rect.Right = windowRect.Right;
                }
            }
            else if (windowHeight - fitHeight > 0)
            {
                double ratio = (double) windowHeight/fitHeight;
                if (percent > 0)
                {
                    ratio = 1.0 + (ratio - 1.0)*percent/100.0;
                }
                double newWidth = fitWidth*ratio;
                double deltaWidth = newWidth - fitWidth;
                double left = rect.Left - deltaWidth/2.0;
                double right = rect.Right + deltaWidth/2.0;
                rect.Left = (int) Math.Round(left);
                rect.Right = (int) Math.Round(right);
                if (percent > 0)
                {
                    double newHeight = fitHeight*ratio;
                    double deltaHeight = newHeight - fitHeight;
                    double top = rect.Top - deltaHeight/2.0;
                    double bottom = rect.Bottom + deltaHeight/2.0;
                    rect.Top = (int) Math.Round(top);
                    rect.Bottom = (int) Math.Round(bottom);
                }
                else
                {
                    rect.Top = windowRect.Top;
                    rect.Bottom = windowRect.Bottom;
                }
            }
            return rect;
        }

        /// <summary>
        /// Uses the pixel size when no aspect ratio is given. Example: a 1920x1200 window with 16:9
        /// gives a fit height of 1080 and 60-pixel bars top and bottom. A window too short for the
        /// full width is trimmed on the sides instead. An odd difference leaves the extra pixel on
        /// the far edge.
        /// </summary>
        private static WinApi.RECT FitRectangle(WinApi.RECT windowRect, int videoWidth, int videoHeight,
            int arX, int arY)
        {
            if (videoWidth == 0 || videoHeight == 0)
                return windowRect;

            if (arX == 0 || arY == 0)
            {
                arX = videoWidth;
                arY = videoHeight;
            }

            int windowWidth = windowRect.Width;
            int windowHeight = windowRect.Height;
            int fitHeight = (int) Math.Round((double) (windowWidth*arY)/arX);
            int deltaHeight = windowHeight - fitHeight;
            if (deltaHeight > 0)
            {
                int margin = deltaHeight/2;
                windowRect.Top = windowRect.Top + margin;
                windowRect.Bottom = windowRect.Bottom - margin;
            }
            else if (deltaHeight < 0)
            {
                int fitWidth = (int) Math.Round((double) (windowHeight*arX)/arY);
                int deltaWidth = windowWidth - fitWidth;
                int margin = deltaWidth/2;
                windowRect.Left = windowRect.Left + margin;
                windowRect.Right = windowRect.Right - margin;
            }
            return windowRect;
        }

        private static void FillPlanes(IntPtr y, IntPtr u, IntPtr v, int lumaSize, int chromaSize,
            byte yValue, byte uValue, byte vValue)
        {
            WinApi.MemSet(y, yValue, (uint) lumaSize);
            WinApi.MemSet(u, uValue, (uint) chromaSize);
            WinApi.MemSet(v, vValue, (uint) chromaSize);
        }

        /// <summary>
        /// count is a number of 16-bit elements, not bytes.
        /// </summary>
        private static unsafe void FillUInt16(IntPtr buffer, ushort value, int count)
        {
            var ptr = (ushort*) buffer.ToPointer();
            for (var i = 0; i < count; i++)
            {
                *ptr++ = value;
            }
        }

        private static void FillPlanes16(IntPtr y, IntPtr u, IntPtr v, int lumaCount, int chromaCount,
            ushort yValue, ushort uValue, ushort vValue)
        {
            FillUInt16(y, yValue, lumaCount);
            FillUInt16(u, uValue, chromaCount);
            FillUInt16(v, vValue, chromaCount);
        }

        #endregion

        /// <summary>
        /// Dictionary key for m_ScalerCache. Equality uses the scaler's own Equals plus the
        /// effective tap count, so a scaler at the stretched tap count gets its own entry.
        /// </summary>
        private struct ScalerCacheKey
        {
            private readonly IScaler m_Scaler;
            private readonly int m_KernelTaps;

            public ScalerCacheKey(IScaler scaler, int kernelTaps)
            {
                if (scaler == null)
                    throw new ArgumentNullException("scaler");

                m_Scaler = scaler;
                m_KernelTaps = kernelTaps;
            }

            private bool Equals(ScalerCacheKey other)
            {
                return object.Equals(m_Scaler, other.m_Scaler) && m_KernelTaps == other.m_KernelTaps;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                    return false;
                return obj is ScalerCacheKey && Equals((ScalerCacheKey) obj);
            }

            public override int GetHashCode()
            {
                return (m_Scaler.GetHashCode()*397) ^ m_KernelTaps;
            }
        }
    }
}
