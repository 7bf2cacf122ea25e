/*
 * Turns decoded video frames into presented images through a Direct3D 9 device. A caller sets
 * video parameters with SetVideoParams, then calls Render for each frame: Render uploads the frame
 * into three plane textures, runs an optional pre-blur, a scaling pass and a final
 * colour-conversion and dither pass (or a render script), and enqueues the pooled render target it
 * drew into. Present dequeues the head of that queue into m_NextFrame, has FrameComposer draw it
 * to the back buffer and present it, and then promotes it to m_CurrentFrame. Methods that need
 * several of the three locks take them in the order m_RenderScriptLock, m_CsLock, m_PresentLock.
 * Any change of size, mode or script rebuilds targets, shaders and vertex buffers through
 * RecreateResources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11;
using Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.D3D9VideoRenderer.Scaler;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.D3D9VideoRenderer.Script;
using Ixvanor.Logging;
using Ixvanor.OpenCl;
using Ixvanor.RenderScript;
using Ixvanor.Threading;
using Ixvanor.Utilities;
using Ixvanor.Utilities.Timer.HighResolution;
using Ixvanor.VideoFrameServices;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D9;
using SharpDX.Windows;
using Device = SharpDX.Direct3D9.DeviceEx;
using PixelShader = Ixvanor.D3D9VideoRenderer.Shader.PixelShader;
using VertexShader = Ixvanor.D3D9VideoRenderer.Shader.VertexShader;
using Renderer = Ixvanor.D3D9VideoRenderer.Script.Renderer;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = SharpDX.RectangleF;
using Point = System.Drawing.Point;
using PresentParameters = SharpDX.Direct3D9.PresentParameters;
using Rect = Ixvanor.Utilities.WinApi.RECT;
using Timer = Ixvanor.Threading.Timer;

namespace Ixvanor.D3D9VideoRenderer
{
    public partial class VideoRenderer : IDisposable
    {
        /// <summary>
        /// Queue depth used until RenderQueueSize is changed. It also sizes the initial pool, which
        /// CreateRenderTargets later replaces.
        /// </summary>
        private const int DEFAULT_RENDER_QUEUE_COUNT = 8;

        public delegate void PaintOverlayEventHandler(object sender, PaintOverlayEventArgs e);

        /// <summary>
        /// Each Y, U and V plane is its own single-channel texture. GetYuvPlaneFormat picks the
        /// 8-bit or 16-bit one from the input format.
        /// </summary>
        private const Format YUV_PLANE_8_BIT_FORMAT = Format.L8;
        private const Format YUV_PLANE_16_BIT_FORMAT = Format.L16;

        /// <summary>
        /// Indexes into m_VideoTextures. The U and V planes share the chroma size from
        /// GetChromaSize.
        /// </summary>
        private const int Y_PLANE = 0;
        private const int U_PLANE = 1;
        private const int V_PLANE = 2;

        /// <summary>
        /// Compared with GetHalfCount, the log2 ratio of source height to post-scale height. For
        /// 2160 to 1080 the ratio is 1.0, which is above it, so pre-blur is used. For 1080 to 720
        /// it is about 0.585, so no blur.
        /// </summary>
        private const float BLUR_THRESHOLD = 0.8f;

        /// <summary>
        /// Targets allocated beyond the queue depth, so RenderTargetBufferCount is queue size plus
        /// 3. With the default queue of 8 that makes 11 targets.
        /// </summary>
        private const int RENDER_TARGET_EXTRA_BUFFER_COUNT = 3;
        private const int INITIAL_RENDER_TARGET_BUFFER_COUNT = DEFAULT_RENDER_QUEUE_COUNT + RENDER_TARGET_EXTRA_BUFFER_COUNT;

        /// <summary>
        /// GetHalfCount divides a difference of base-10 logs by this to get a base-2 log.
        /// </summary>
        private static readonly double s_Log2 = Math.Log10(2);

        private const string VERTEX_SHADER_FILENAME = "vs.cso";
        /// <summary>
        /// Resource names passed to PixelShader with the third argument true. The vertex shader
        /// above is loaded with false.
        /// </summary>
        private const string BLUR_PIXELSHADER_FILENAME = @"Resources.Shaders.Objects.blur.cso";
        private const string DITHER_ORDERED_PIXELSHADER_FILENAME = @"Resources.Shaders.Objects.dither_ordered.cso";
        private const string DITHER_RANDOM_PIXELSHADER_FILENAME = @"Resources.Shaders.Objects.dither_random.cso";

        private readonly object m_CsLock = new object(); // Lock for access to the member variables of this class
        /// <summary>
        /// Outermost lock. Render, FlushRenderQueue and property setters hold it while the render
        /// script or its inputs may change.
        /// </summary>
        private readonly object m_RenderScriptLock = new object();
        /// <summary>
        /// Innermost lock. It guards back-buffer drawing and the FrameComposer present path,
        /// including m_IsBackBufferPainted.
        /// </summary>
        private readonly object m_PresentLock = new object();

        private readonly Direct3DEx m_D3D9 = new Direct3DEx();
        private readonly ShaderFactory m_ShaderFactory = new ShaderFactory();

        private RenderQueueItem m_CurrentFrame; // Current frame being displayed; consumer is rendering thread
        private RenderQueueItem m_NextFrame; // Next frame to become the current frame during presentation; consumer is render thread
        /// <summary>
        /// Item most recently enqueued by RenderToTexture. DiscardRenderTargets resets it to null.
        /// </summary>
        private RenderQueueItem m_LastRenderedItem;

        /// <summary>
        /// Y, U and V plane textures that UpdateFrameBuffer writes into. SetVideoParams disposes
        /// and recreates them.
        /// </summary>
        private readonly VideoTexture[] m_VideoTextures = new VideoTexture[3];

        /// <summary>
        /// Up to four RGBA float lookup textures per scaler, each holding four taps. A scaler can
        /// therefore use at most 16 taps here.
        /// </summary>
        private readonly VideoTexture[] m_LumaWeightTextures = new VideoTexture[4];
        private readonly VideoTexture[] m_ChromaWeightTextures = new VideoTexture[4];

        private Ixvanor.VideoFrameServices.VSync m_VSync;

        /// <summary>
        /// Blurred copies of the planes at reduced size. They exist only when GetHalfCount is at
        /// least BLUR_THRESHOLD, and SetupLuma/ChromaPixelShader read them instead of the raw
        /// planes when pre-blur is on.
        /// </summary>
        private readonly RenderTarget[] m_YuvRenderTargets = new RenderTarget[3];
        /// <summary>
        /// Outputs of the scaling pass, one per plane. Their width is already the post-scale width,
        /// while their height still derives from the source (see CreateScalingRenderTargets).
        /// </summary>
        private readonly RenderTarget[] m_ScaledYuvRenderTargets = new RenderTarget[3];

        /// <summary>
        /// Created only when a render script is set. The built-in passes then draw here and the
        /// script writes the pooled queue target; otherwise it is null and those passes draw
        /// straight into the queue target.
        /// </summary>
        private RenderTarget m_PostScaleRenderTarget;

        /// <summary>
        /// Pool of all queue items. Every item is kept in exactly one place: the free stack, the
        /// queue, m_NextFrame or m_CurrentFrame. Render moves one from the free stack to the queue,
        /// the present path moves the queue head to m_NextFrame, and SetCurrentFrame returns the
        /// old m_CurrentFrame to the stack.
        /// </summary>
        private RenderQueueItem[] m_RenderTargets = new RenderQueueItem[INITIAL_RENDER_TARGET_BUFFER_COUNT];
        private Queue<RenderQueueItem> m_RenderTargetQueue = new Queue<RenderQueueItem>(INITIAL_RENDER_TARGET_BUFFER_COUNT);
        private Stack<RenderQueueItem> m_RenderTargetFreeStack = new Stack<RenderQueueItem>(INITIAL_RENDER_TARGET_BUFFER_COUNT);

        /// <summary>
        /// Every 500 ms its tick posts WM_PAINT to the windowed handle; Initialize starts it and
        /// Dispose stops it.
        /// </summary>
        private readonly Timer m_RepaintTimer = new Timer();

        /// <summary>
        /// Windowed output window and exclusive-mode window. Both are handed to the frame composer,
        /// and only the windowed one is used for client size and repaint messages.
        /// </summary>
        private IntPtr m_WindowedHandle;
        private IntPtr m_FseModeHandle;
        /// <summary>
        /// Hidden form that serves only as the device window of the D3D9 device. Frames reach the
        /// screen through FrameComposer instead.
        /// </summary>
        private readonly RenderForm m_RenderForm = new RenderForm();

        /// <summary>
        /// Object handed to render scripts through Ixvanor.RenderScript.Renderer.
        /// UpdateBaseRendererParams and DoRenderScript fill in its sizes, textures, queue snapshot
        /// and targets.
        /// </summary>
        private Renderer m_Renderer;
        private IRenderScript m_RenderScript;

        /// <summary>
        /// Set last in Dispose. Public entry points check it and return early.
        /// </summary>
        private bool m_Disposed;

        private FrameBufferInputFormat m_InputFormat;
        private InterlaceFlags m_InterlaceFlags;
        private double m_FrameRate;
        private string m_VideoFileName;

        private int m_AspectRatioX;
        private int m_AspectRatioY;
        private readonly HwPoint m_HwLumaScaler = new HwPointLuma();
        private readonly HwPoint m_HwChromaScaler = new HwPointChroma();
        private readonly Ixvanor.D3D9VideoRenderer.Ditherer.DitherNone m_DitherNone = new Ixvanor.D3D9VideoRenderer.Ditherer.DitherNone();

        /// <summary>
        /// Video area inside the client rect after FillMode boxing. Every queue render target has
        /// this size.
        /// </summary>
        private Rect m_TargetRect;
        /// <summary>
        /// Size the built-in passes scale to. It is the target size, unless a script asks for
        /// prescaling, in which case it is the script's PrescaleSize or the video size.
        /// </summary>
        private Size m_PostScaleSize;

        /// <summary>
        /// Quads drawn by RenderToTarget. Each buffer's texture coordinates are offset for one
        /// output size (see CreateVertexBuffer), and the subframe buffer is rewritten for each
        /// subtitle.
        /// </summary>
        private VertexBuffer m_PostScaleVertexBuffer;
        private VertexBuffer m_TargetVertexBuffer;
        private VertexBuffer m_BlurVertexBuffer;
        private VertexBuffer m_LumaVertexBuffer;
        private VertexBuffer m_ChromaVertexBuffer;
        private VertexBuffer m_SubframeVertexBuffer;

        private VertexDeclaration m_VertexDeclaration;
        private VertexShader m_VertexShader;

        private int m_VideoHeight;
        private int m_VideoWidth;
        /// <summary>
        /// Only Width and Height are written, and nothing changes while the window is minimized.
        /// The last usable size therefore survives a minimize.
        /// </summary>
        private Rect m_ClientRect;

        private PixelShader m_ScalingLumaShader;
        private PixelShader m_ScalingChromaShader;
        private PixelShader m_FinalPassShader;

        /// <summary>
        /// True when the client area has zero width or height. PresentInternal then skips
        /// presenting and returns Ok.
        /// </summary>
        private bool m_IsMinimized;
        /// <summary>
        /// Set after anything is drawn to the back buffer and cleared once it is presented or a
        /// present fails. PresentInternal never presents an unpainted back buffer.
        /// </summary>
        private bool m_IsBackBufferPainted;
        /// <summary>
        /// Selects exclusive mode in ResizeSwapChain and the output depth in BackBufferBitDepth.
        /// </summary>
        private volatile bool m_FullScreenModeActive; // This flag is volatile

        /// <summary>
        /// Both are set by EnsureMinOsVersion. CreateFrameComposer uses them to allow flip-ex only
        /// on Windows 7+ for Dx9 and Windows 8+ for Dx11.
        /// </summary>
        private bool m_IsWin8OrNewer;
        private bool m_IsWin7OrNewer;

        /// <summary>
        /// Scalers chosen by GetScalers for the current size ratio, and the ditherer in effect. The
        /// ditherer is m_DitherNone whenever a render script is set.
        /// </summary>
        private IScaler m_LumaScaler;
        private IScaler m_ChromaScaler;
        private IDitherer m_Ditherer;
        private ShaderSettings m_LumaShaderSettings;
        private ShaderSettings m_ChromaShaderSettings;
        private PixelShader m_BlurPixelShader;
        private PixelShader m_DitherOrderedPixelShader;
        private PixelShader m_DitherRandomPixelShader;

        /// <summary>
        /// The blur flags are set by GetScalers, and the prescale and YUV flags by
        /// UpdateRenderScripts. RenderToTexture and the shader setup read them.
        /// </summary>
        private bool m_LumaPreBlur;
        private bool m_ChromaPreBlur;
        private bool m_Prescale;
        private bool m_WantYuv;
        /// <summary>
        /// D3D9Ex device, through the Device alias. It is created in Initialize, and every texture,
        /// target and shader here belongs to it.
        /// </summary>
        public Device Device { get; private set; }

        public SharpDX.Direct3D11.Device Device11 { get; private set; }
        /// <summary>
        /// Queried once and cached. Device11 is null when no D3D11 device could be made, so callers
        /// check Device11 before touching this.
        /// </summary>
        public SharpDX.DXGI.Device DxgiDevice11
        {
            get { return m_DxgiDevice11 ?? (m_DxgiDevice11 = Device11.QueryInterface<SharpDX.DXGI.Device>()); }
        }
        private SharpDX.DXGI.Device m_DxgiDevice11;

        /// <summary>
        /// Null when OpenCL creation failed.
        /// </summary>
        public OpenClDevice OpenClDevice { get; private set; }

        public Ixvanor.D3D9VideoRenderer.FrameComposer.IFrameComposer FrameComposer { get; private set; }

        public int AdapterId { get; private set; }
        public SharpDX.DXGI.Adapter Adapter { get; private set; }

        public FillMode FillMode { get; set; }
        public YuvColorimetric YuvColorimetric { get; set; }
        public BitDepth OutputBitDepth { get; set; }

        public IScaler LumaUpscaler { get; set; }
        public IScaler ChromaUpscaler { get; set; }
        public IScaler LumaDownscaler { get; set; }
        public IScaler ChromaDownscaler { get; set; }
        public IDitherer Ditherer { get; set; }

        public bool ReduceSubtitleAliasing { get; set; }

        public bool OutputLimitedRange { get; set; }
        public RenderQuality RenderQuality { get; set; }
        public bool LimitChroma { get; set; }
        public bool RenderScriptError { get; private set; }

        public PointF ChromaOffset { get; set; }

        /// <summary>
        /// True when the screen holding the windowed window has exactly the same bounds as the
        /// monitor of AdapterId.
        /// </summary>
        public bool CanEnableFseMode
        {
            get
            {
                var monitorInfo = GetMonitorInfo(AdapterId);
                var monitor = (Rectangle) monitorInfo.Monitor;
                return Screen.FromHandle(m_WindowedHandle).Bounds.Equals(monitor);
            }
        }

        /// <summary>
        /// Setting takes all three locks and ignores a repeated value. The flag is stored even
        /// after disposal, but the swap chain is rebuilt, with modeSwitch true, only while the
        /// renderer is alive.
        /// </summary>
        public bool EnableFullScreen
        {
            get { return m_FullScreenModeActive; }
            set
            {
                lock (m_RenderScriptLock)
                lock (m_CsLock)
                lock (m_PresentLock)
                {
                    if (m_FullScreenModeActive == value) return;

                    m_FullScreenModeActive = value;
                    if (m_Disposed) return;

                    RecreateResources(true);
                }
            }
        }

        /// <summary>
        /// The new script takes effect by rebuilding resources. Before SetVideoParams gives a size,
        /// it is only stored and picked up by the next rebuild.
        /// </summary>
        public IRenderScript RenderScript
        {
            get { return m_RenderScript; }
            set
            {
                lock (m_RenderScriptLock)
                lock (m_CsLock)
                lock (m_PresentLock)
                {
                    m_RenderScript = value;
                    if (m_VideoWidth == 0 || m_VideoHeight == 0) return;

                    RecreateResources();
                }
            }
        }

        /// <summary>
        /// These values come straight from the VSync object created for AdapterId in Initialize.
        /// </summary>
        public int CurrentScanLine
        {
            get { return m_VSync.ScanLine; }
        }

        public int ScanLineCount
        {
            get { return m_VSync.ScanLineCount; }
        }

        public double VSyncIntervalQpc
        {
            get { return m_VSync.IntervalQpc; }
        }

        public double QpcPerScanLine
        {
            get { return m_VSync.QpcPerLine; }
        }

        public double VBlankQpc
        {
            get { return m_VSync.VBlankQpc; }
        }

        /// <summary>
        /// Reported as one minus the VSync confidence; for example, a confidence of 0.95 gives
        /// 0.05.
        /// </summary>
        public double VSyncVariance
        {
            get { return 1.0 - m_VSync.Confidence; }
        }

        public double CompositionRateHz
        {
            get { return m_VSync.CompositionRateHz; }
        }

        public Rectangle TargetRectangle
        {
            get { return m_TargetRect; }
        }

        /// <summary>
        /// Requested depth. It takes effect at the next CreateRenderTargets, which copies it into
        /// ActiveRenderQueueSize, the depth the current pool was built with.
        /// </summary>
        public int RenderQueueSize { get; set; }
        public int ActiveRenderQueueSize { get; private set; }

        public FrameBufferInputFormat InputFormat
        {
            get { return m_InputFormat; }
        }

        private int RenderTargetBufferCount
        {
            get { return ActiveRenderQueueSize + RENDER_TARGET_EXTRA_BUFFER_COUNT; }
        }

        public event PaintOverlayEventHandler PaintOverlay;

        /// <summary>
        /// FrameComposer calls this while drawing the back buffer. Handlers get the composer and
        /// client rect so they can draw overlays on top of the frame.
        /// </summary>
        protected virtual void HandlePaintOverlay()
        {
            var handler = PaintOverlay;
            if (handler != null) handler(this, new PaintOverlayEventArgs(FrameComposer, m_ClientRect));
        }

#region Constructor

        /// <summary>
        /// Checks the OS version and DPI awareness before creating any device, applies the default
        /// output and scaler settings, and then creates the devices and composer in Initialize.
        /// SetVideoParams must still be called before frames can be rendered.
        /// </summary>
        public VideoRenderer(
            IWin32Window displayWindow, IWin32Window fseDisplayWindow, FrameComposerType frameComposerType,
            int adapterId = 0, bool useFlipExIfAvail = false, bool noWindowedVSync = false, bool debugDx11 = false)
        {
            EnsureMinOsVersion();
            EnsureProcessDpiAware();

            AdapterId = adapterId;
            FillMode = FillMode.Fit;
            YuvColorimetric = YuvColorimetric.Auto;
            OutputBitDepth = BitDepth.Bit8;
            ReduceSubtitleAliasing = false;
            RenderQuality = RenderQuality.SubPixel;
            LimitChroma = true;
            ChromaOffset = PointF.Empty;

            LumaUpscaler = new SoftcubicLuma(0.75f);
            ChromaUpscaler = new BicubicChroma(0.75f, false);
            LumaDownscaler = new SoftcubicLuma(0.75f);
            ChromaDownscaler = new SoftcubicChroma(0.75f);
            Ditherer = new Ixvanor.D3D9VideoRenderer.Ditherer.DitherRandom();

            RenderQueueSize = DEFAULT_RENDER_QUEUE_COUNT;
            ActiveRenderQueueSize = RenderQueueSize;

            Initializer.Init();

            Initialize(
                displayWindow, fseDisplayWindow, frameComposerType, useFlipExIfAvail, noWindowedVSync,
                debugDx11);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer path. With disposing false the hidden RenderForm is not disposed, but the
        /// graphics resources still are.
        /// </summary>
        ~VideoRenderer()
        {
            Dispose(false);
        }
#endregion

        /// <summary>
        /// Runs under all three locks and only once, because of m_Disposed. It releases objects
        /// created on the devices before the OpenCL, D3D11 and D3D9 devices, and the Direct3DEx
        /// factory last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (m_RenderScriptLock)
            lock (m_CsLock)
            lock (m_PresentLock)
            {
                if (m_Disposed) return;

                m_RepaintTimer.StopTimer();

                DiscardResources();
                DiscardYuvPlanes();

                SafeDispose.Dispose(m_VertexShader);

                SafeDispose.Dispose(m_ShaderFactory);

                SafeDispose.Dispose(m_BlurPixelShader);
                SafeDispose.Dispose(m_DitherOrderedPixelShader);
                SafeDispose.Dispose(m_DitherRandomPixelShader);

                SafeDispose.Dispose(m_VertexDeclaration);

                DiscardRenderTargets();

                SafeDispose.Dispose(FrameComposer);
                SafeDispose.Dispose(OpenClDevice);
                SafeDispose.Dispose(m_DxgiDevice11);
                SafeDispose.Dispose(Device11);
                SafeDispose.Dispose(Device);
                SafeDispose.Dispose(m_D3D9);

                if (disposing)
                    SafeDispose.Dispose(m_RenderForm);

                m_Disposed = true;
            }
        }

        /// <summary>
        /// Copies a tightly packed 4-byte-per-pixel buffer into the locked texture one row at a
        /// time, so a surface pitch wider than the row is handled. For example, width 640 copies
        /// 2560 bytes per row while the destination advances by the pitch.
        /// </summary>
        public unsafe void UpdateSubFrameBuffer(VideoTexture subFrameTexture, IntPtr subFrameBuffer)
        {
            var tex = subFrameTexture;
            var rect = tex.Surface.LockRectangle(LockFlags.Discard);
            try
            {
                // pLockedAdult walks the locked surface, advancing by the driver's pitch per row.
                var pLockedAdult = (byte*) rect.DataPointer;
                var lockPitch = (uint) rect.Pitch;

                var srcBuf = (byte*) subFrameBuffer.ToPointer();
                for (int i = 0; i < tex.Height; i++)
                {
                    Native.CopyMemorySSE2(new IntPtr(pLockedAdult), new IntPtr(srcBuf), (uint)(tex.Width * 4));
                    pLockedAdult += lockPitch;
                    srcBuf += tex.Width * 4;
                }
            }
            finally
            {
                tex.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Copies three already separated planes, each tightly packed with bytesPerPixel bytes per
        /// sample (1 or 2). The row counts and widths come from the plane textures made in
        /// SetupYuvPlanes, so sources must match those sizes.
        /// </summary>
        public unsafe void UpdateFrameBuffer(IntPtr y, IntPtr u, IntPtr v, int bytesPerPixel)
        {
            var texY = m_VideoTextures[Y_PLANE];
            var texU = m_VideoTextures[U_PLANE];
            var texV = m_VideoTextures[V_PLANE];
            var lumaW = (uint) texY.Width;
            var lumaH = (uint) texY.Height;
            var chromaW = (uint) texU.Width;
            var chromaH = (uint) texU.Height;

            var lockedLuma = texY.Surface.LockRectangle(LockFlags.Discard);
            var lockedChromaU = texU.Surface.LockRectangle(LockFlags.Discard);
            var lockedChromaV = texV.Surface.LockRectangle(LockFlags.Discard);

            try
            {
                var pLockedLuma = (byte*) lockedLuma.DataPointer;
                var lockPitchLuma = (uint) lockedLuma.Pitch;

                var pLockedChromaU = (byte*) lockedChromaU.DataPointer;
                var lockPitchChromaU = (uint) lockedChromaU.Pitch;

                var pLockedChromaV = (byte*) lockedChromaV.DataPointer;
                var lockPitchChromaV = (uint) lockedChromaV.Pitch;

                var srcY = (byte*) y.ToPointer();
                var srcU = (byte*) u.ToPointer();
                var srcV = (byte*) v.ToPointer();

                for (var i = 0; i < lumaH; i++)
                {
                    Native.CopyMemorySSE2(
                        new IntPtr(pLockedLuma), new IntPtr(srcY), (uint) (lumaW*bytesPerPixel));
                    pLockedLuma += lockPitchLuma;
                    srcY += (lumaW*bytesPerPixel);
                }

                for (var i = 0; i < chromaH; i++)
                {
                    Native.CopyMemorySSE2(
                        new IntPtr(pLockedChromaU), new IntPtr(srcU), (uint) (chromaW*bytesPerPixel));
                    pLockedChromaU += lockPitchChromaU;
                    srcU += (chromaW*bytesPerPixel);
                }

                for (var i = 0; i < chromaH; i++)
                {
                    Native.CopyMemorySSE2(
                        new IntPtr(pLockedChromaV), new IntPtr(srcV), (uint) (chromaW*bytesPerPixel));
                    pLockedChromaV += lockPitchChromaV;
                    srcV += (chromaW*bytesPerPixel);
                }
            }
            finally
            {
                texY.Surface.UnlockRectangle();
                texU.Surface.UnlockRectangle();
                texV.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Converts one packed or semi-planar frame into the three plane textures with a native
        /// converter per input format. The converter gets the luma size and each destination pitch.
        /// Chroma layout follows the texture sizes from GetChromaSize, and an unknown format throws
        /// after all three surfaces are locked; the finally still unlocks them.
        /// </summary>
        public unsafe void UpdateFrameBuffer(IntPtr frameBuffer)
        {
            var texY = m_VideoTextures[Y_PLANE];
            var texU = m_VideoTextures[U_PLANE];
            var texV = m_VideoTextures[V_PLANE];
            var lumaW = (uint) texY.Width;
            var lumaH = (uint) texY.Height;

            var lockedLuma = texY.Surface.LockRectangle(LockFlags.Discard);
            var lockedChromaU = texU.Surface.LockRectangle(LockFlags.Discard);
            var lockedChromaV = texV.Surface.LockRectangle(LockFlags.Discard);

            try
            {
                var pLockedLuma = (byte*) lockedLuma.DataPointer;
                var lockPitchLuma = (uint) lockedLuma.Pitch;

                var pLockedChromaU = (byte*) lockedChromaU.DataPointer;
                var lockPitchChromaU = (uint) lockedChromaU.Pitch;

                var pLockedChromaV = (byte*) lockedChromaV.DataPointer;
                var lockPitchChromaV = (uint) lockedChromaV.Pitch;

                switch (m_InputFormat)
                {
                    case FrameBufferInputFormat.Nv12:
                        Native.CopyNv12ToYuv420(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Yv12:
                        Native.CopyYv12ToYuv420(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    // P010 and P016 share one converter, as do P210/P216. The plane textures for
                    // these are L16.
                    case FrameBufferInputFormat.P010:
                    case FrameBufferInputFormat.P016:
                        Native.CopyP016ToYuv420(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Yuy2:
                        Native.CopyYuy2ToYuv422(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Uyvy:
                        Native.CopyUyvyToYuv422(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.P210:
                    case FrameBufferInputFormat.P216:
                        Native.CopyP216ToYuv422(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Yv24:
                        Native.CopyYv24ToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Ayuv:
                        Native.CopyAyuvToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Y410:
                        Native.CopyY410ToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Y416:
                        Native.CopyY416ToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    // RGB inputs also go through the same three L8 or L16 planes, sized as 4:4:4
                    // by GetChromaSize.
                    case FrameBufferInputFormat.Rgb24Pc:
                        Native.CopyRgb24ToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Rgb32Pc:
                        Native.CopyRgb32ToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    case FrameBufferInputFormat.Rgb48Pc:
                        Native.CopyRgb48ToYuv444(
                            frameBuffer, lumaW, lumaH,
                            new IntPtr(pLockedLuma), lockPitchLuma,
                            new IntPtr(pLockedChromaU), lockPitchChromaU,
                            new IntPtr(pLockedChromaV), lockPitchChromaV);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            finally
            {
                texY.Surface.UnlockRectangle();
                texU.Surface.UnlockRectangle();
                texV.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Full means no free target is left: each target sits in the queue or in the next or
        /// current slot.
        /// </summary>
        public bool IsRenderQueueFull
        {
            get
            {
                lock (m_CsLock)
                    return m_RenderTargetFreeStack.Count == 0;
            }
        }

        public int RenderQueueCount
        {
            get
            {
                lock (m_CsLock)
                    return m_RenderTargetQueue.Count;
            }
        }

        public RenderQueueItem LastRenderedItem
        {
            get
            {
                lock (m_CsLock)
                    return m_LastRenderedItem;
            }
        }

        /// <summary>
        /// Returns false when the renderer is disposed, no target is free, or RenderToTexture finds
        /// none. Subtitle buffers whose size is empty leave a null entry that RenderSubtitles
        /// skips, and the per-call subtitle textures are disposed after drawing.
        /// subFrameBufferSizes and subTargetRects must have an entry for every index of
        /// subFrameBuffers.
        /// </summary>
        public bool Render(
            long timeStampUsec, IntPtr frameBuffer, IList<IntPtr> subFrameBuffers,
            IList<Size> subFrameBufferSizes, IList<RectangleF> subTargetRects,
            bool flushAfterRender = true)
        {
            if (m_Disposed) return false;

            lock (m_RenderScriptLock)
            {
                lock (m_CsLock)
                {
                    // Checked before uploading so a full queue does not overwrite the plane
                    // textures.
                    if (m_RenderTargetFreeStack.Count == 0) return false;

                    UpdateFrameBuffer(frameBuffer);

                    var subVideoTexture = new VideoTexture[subFrameBuffers.Count];
                    try
                    {
                        for (int i = 0; i < subFrameBuffers.Count; i++)
                        {
                            if (subFrameBufferSizes[i].IsEmpty)
                                continue;

                            subVideoTexture[i] = new VideoTexture(this,
                                subFrameBufferSizes[i],
                                Format.A8R8G8B8);

                            UpdateSubFrameBuffer(subVideoTexture[i], subFrameBuffers[i]);
                        }

                        if (!RenderToTexture(timeStampUsec, subVideoTexture, subTargetRects)) return false;
                    }
                    finally
                    {
                        SafeDispose.Dispose(subVideoTexture);
                    }
                }
            }

            // The wait happens after m_RenderScriptLock is released, but it holds m_CsLock until
            // the GPU has consumed the frame.
            if (flushAfterRender)
            {
                lock(m_CsLock)
                    FlushGpu(GpuFlushOption.Wait);
            }

            return true;
        }

        /// <summary>
        /// Drops every queued, next and current frame and puts all pool items back on the free
        /// stack. The targets themselves are kept.
        /// </summary>
        public void FlushRenderQueue()
        {
            lock (m_RenderScriptLock)
            lock (m_CsLock)
            {
                if (m_Disposed) return;

                DiscardRenderQueue();
                ResetRenderTargetFreeStack();
            }
        }

        public void FlushPresenter()
        {
            FrameComposer.FlushGpu();
        }

        /// <summary>
        /// Draws the head of the queue to the back buffer, presents it and promotes it, discarding
        /// the status and timing.
        /// </summary>
        public void Present()
        {
            long durationQpc;
            Result result;
            Present(true, false, out result, out durationQpc);
        }

        /// <summary>
        /// Returns false only when the renderer is disposed or no queued frame could be drawn.
        /// Presentation failures are reported through result while the method still returns true.
        /// m_NextFrame becomes the current frame only when the result succeeded, and skipPresent
        /// counts as success.
        /// </summary>
        public bool Present(bool updateBackBuffer, bool skipPresent, out Result result, out long presentDurationQpc)
        {
            result = Result.Ok;
            presentDurationQpc = 0;

            if (updateBackBuffer)
            {
                lock (m_CsLock)
                {
                    if (m_Disposed) return false;

                    if (!RenderToBackBuffer()) return false;
                }
            }

            var duration = 0L;
            result = skipPresent ? Result.Ok : PresentInternal(out duration);
            if (result.Success)
            {
                presentDurationQpc = duration;

                lock (m_CsLock)
                    SetCurrentFrame();
            }

            return true;
        }

        /// <summary>
        /// A failed flush rethrows unless the renderer was disposed meanwhile, in which case the
        /// error is swallowed.
        /// </summary>
        public void FlushGpu(GpuFlushOption flushOption = GpuFlushOption.Wait)
        {
            try
            {
                FlushGpu(Device, flushOption);
            }
            catch (Exception)
            {
                lock (m_CsLock)
                {
                    if (!m_Disposed) throw;
                }
            }
        }

        /// <summary>
        /// Does nothing without a D3D11 device. Otherwise it behaves like FlushGpu, swallowing
        /// errors only after disposal.
        /// </summary>
        public void FlushGpu11()
        {
            if (Device11 == null) return;

            try
            {
                FlushGpu11(Device11);
            }
            catch (Exception)
            {
                lock (m_CsLock)
                {
                    if (!m_Disposed) throw;
                }
            }
        }

        /// <summary>
        /// Waits for the GPU, then redraws and presents the frame already current. With no current
        /// frame it clears and presents a blank back buffer instead.
        /// </summary>
        public void Flip()
        {
            lock (m_RenderScriptLock)
            lock (m_CsLock)
            lock (m_PresentLock)
            {
                if (m_Disposed) return;

                FlushGpu(GpuFlushOption.Wait);

                if (!RenderCurrentToBackBuffer())
                {
                    Clear();
                    return;
                }

                PresentInternal();
            }
        }

        public void OnWindowSizeChanged()
        {
            lock (m_RenderScriptLock)
            lock (m_CsLock)
            lock (m_PresentLock)
            {
                if (m_Disposed) return;

                RecreateResources();
            }
        }

        /// <summary>
        /// Width or height of zero throws ArgumentNullException with the parameter's name; for
        /// example, width 0 gives "width". The file name, format, interlace flags and rate are
        /// stored before that check. Afterwards the plane textures are rebuilt for the new size and
        /// format, and all resources are recreated.
        /// </summary>
        public void SetVideoParams(string videoFileName, FrameBufferInputFormat inputFormat, int width, int height, int aspectRatioX, int aspectRatioY, InterlaceFlags interlaceFlags, double fps)
        {
            m_VideoFileName = videoFileName;
            m_InputFormat = inputFormat;
            m_InterlaceFlags = interlaceFlags;
            m_FrameRate = fps;

            var size = width*height;
            if (size == 0)
            {
                var name = (width == 0) ? "width" : "height";
                throw new ArgumentNullException(name);
            }

            lock (m_RenderScriptLock)
            lock (m_CsLock)
            lock (m_PresentLock)
            {
                DiscardYuvPlanes();
                SetupYuvPlanes(width, height, aspectRatioX, aspectRatioY, inputFormat);
                RecreateResources();

                ClearFrameBuffer(); // Workaround: This clears a possible uninitialized color artifact, as the input stride seems to be bigger than it seems
            }
        }

        /// <summary>
        /// Returns without drawing until CreateVertexBuffers has run. Marking the back buffer
        /// painted makes PresentInternal actually present the cleared image.
        /// </summary>
        public void Clear()
        {
            lock (m_RenderScriptLock)
            lock (m_CsLock)
            lock (m_PresentLock)
            {
                if (m_TargetVertexBuffer == null) return;

                FrameComposer.ClearBackBuffer();
                m_IsBackBufferPainted = true;

                PresentInternal();
            }
        }

        /// <summary>
        /// Fills the frame with neutral values through a helper chosen by chroma layout (4:2:0,
        /// 4:2:2 or 4:4:4) and sample size (8 or 16 bit). The RGB formats count as 4:4:4.
        /// </summary>
        public void ClearFrameBuffer()
        {
            lock (m_RenderScriptLock)
            lock (m_CsLock)
            lock (m_PresentLock)
            {
                var size = m_VideoWidth*m_VideoHeight;
                if (size == 0) return;

                switch (m_InputFormat)
                {
                    case FrameBufferInputFormat.Nv12:
                    case FrameBufferInputFormat.Yv12:
                        ClearFrameBuffer4208(size);
                        break;
                    case FrameBufferInputFormat.P010:
                    case FrameBufferInputFormat.P016:
                        ClearFrameBuffer42016(size);
                        break;
                    case FrameBufferInputFormat.Yuy2:
                    case FrameBufferInputFormat.Uyvy:
                        ClearFrameBuffer4228(size);
                        break;
                    case FrameBufferInputFormat.P210:
                    case FrameBufferInputFormat.P216:
                        ClearFrameBuffer42216(size);
                        break;
                    case FrameBufferInputFormat.Yv24:
                    case FrameBufferInputFormat.Ayuv:
                    case FrameBufferInputFormat.Rgb24Pc:
                    case FrameBufferInputFormat.Rgb32Pc:
                        ClearFrameBuffer4448(size);
                        break;
                    case FrameBufferInputFormat.Y410:
                    case FrameBufferInputFormat.Y416:
                    case FrameBufferInputFormat.Rgb48Pc:
                        ClearFrameBuffer44416(size);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Public wrapper that takes m_CsLock around the skip, blend or normal modes of
        /// RenderToBackBuffer.
        /// </summary>
        public bool RenderBackBuffer(bool skip = false, bool blend = false, float blendFactor = 0f)
        {
            var success = false;
            lock (m_CsLock)
                success = RenderToBackBuffer(skip, blend, blendFactor);
            return success;
        }

        /// <summary>
        /// Moves the queue head into the next-frame slot without drawing it, returning any previous
        /// next frame to the free stack. It returns false on an empty queue.
        /// </summary>
        public bool RemoveRenderTargetQueue()
        {
            if (m_RenderTargetQueue.Count == 0) return false;

            var item = m_RenderTargetQueue.Dequeue();

            if (m_NextFrame != null) m_RenderTargetFreeStack.Push(m_NextFrame);

            m_NextFrame = item;

            return true;
        }

        public Ixvanor.Utilities.WinApi.MONITORINFO GetExclusiveModeMonitorinfo()
        {
            return GetMonitorInfo(AdapterId);
        }

        /// <summary>
        /// Windowed output is always 8-bit; only exclusive mode uses OutputBitDepth.
        /// </summary>
        private BitDepth BackBufferBitDepth
        {
            get { return m_FullScreenModeActive ? OutputBitDepth : BitDepth.Bit8; }
        }

        /// <summary>
        /// Packs major and minor as (major &lt;&lt; 16) + minor so versions compare as integers.
        /// Windows 7 (6.1) is 393217 and Windows 8 (6.2) is 393218.
        /// </summary>
        private void EnsureMinOsVersion()
        {
            int version = GetVersion(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
            int win7Version = GetVersion(6, 1);

            var win7VersionInRegister = win7Version;
            if (version < win7VersionInRegister)
                throw new NotSupportedException("The minimum OS version supported is Windows 7");

            // After the throw above this is always true.
            m_IsWin7OrNewer = version >= win7Version;

            int win8Version = GetVersion(6, 2);
            m_IsWin8OrNewer = version >= win8Version;
        }

        private static int GetVersion(int major, int minor)
        {
            return (major << 16) + minor;
        }

        private static void EnsureProcessDpiAware()
        {
            if (!WinApi.IsProcessDPIAware())
                throw new NotSupportedException("The process hosting the renderer must be DPI aware");
        }

        /// <summary>
        /// Both window handles must be live windows. The client rect is read first because
        /// GetPresentParams uses it, and the D3D9 device comes before D3D11 and OpenCL because both
        /// look through it. The script renderer is built from what the devices report, and the
        /// composer, shared shaders and repaint timer are created last.
        /// </summary>
        private void Initialize(
            IWin32Window displayWindow, IWin32Window fseDisplayWindow, FrameComposerType frameComposerType,
            bool useFlipExIfAvail, bool noWindowedVSync, bool debugDx11)
        {
            if (displayWindow != null && WinApi.IsWindow(displayWindow.Handle) &&
                fseDisplayWindow != null && WinApi.IsWindow(fseDisplayWindow.Handle))
            {
                m_WindowedHandle = displayWindow.Handle;
                m_FseModeHandle = fseDisplayWindow.Handle;
            }
            else
            {
                throw new ArgumentException("Not a valid window", "displayWindow");
            }

            UpdateClientRect();

            m_VSync = new Ixvanor.VideoFrameServices.VSync(AdapterId);

            CreateD3D9Device(GetD3D9DeviceCreateFlags());
            CreateD3D11Device(debugDx11);
            CreateOpenCl();

            m_Renderer = new Renderer(this, m_VertexShader)
            {
                IsOpenClAvailable = OpenClDevice != null,
                IsDx11Available = Device11 != null,
                Dx9GpuInfo = m_D3D9.AdaptersEx[AdapterId],
                DxgiGpuInfo = Device11 != null ? DxgiDevice11.Adapter.Description : new SharpDX.DXGI.AdapterDescription(),
                OpenClGpuInfo = (OpenClDevice == null) ? null : OpenClDevice.DeviceInfo
            };
            Ixvanor.RenderScript.Renderer.SetRenderer(m_Renderer);

            FrameComposer = CreateFrameComposer(frameComposerType, useFlipExIfAvail, noWindowedVSync);

            m_BlurPixelShader = new PixelShader(Device, BLUR_PIXELSHADER_FILENAME, true);
            m_DitherOrderedPixelShader = new PixelShader(Device, DITHER_ORDERED_PIXELSHADER_FILENAME, true);
            m_DitherRandomPixelShader = new PixelShader(Device, DITHER_RANDOM_PIXELSHADER_FILENAME, true);

            m_RepaintTimer.Interval = 500;
            m_RepaintTimer.TimerTick += RepaintTimerTick;
            m_RepaintTimer.StartTimer(this);
        }

        /// <summary>
        /// Dx9 gets flip-ex only on Windows 7 or newer and Dx11 only on Windows 8 or newer, and
        /// only when the caller asked for it. Unknown types throw.
        /// </summary>
        private Ixvanor.D3D9VideoRenderer.FrameComposer.IFrameComposer CreateFrameComposer(FrameComposerType frameComposerType, bool useFlipExIfAvail, bool noWindowedVSync)
        {
            switch (frameComposerType)
            {
                case FrameComposerType.Dx9:
                    return new Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9.FrameComposer(
                        AdapterId, m_WindowedHandle, m_FseModeHandle, m_ClientRect.Size,
                        m_IsWin7OrNewer && useFlipExIfAvail, noWindowedVSync);
                case FrameComposerType.Dx11Immediate:
                    return new Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11.FrameComposer(Device, AdapterId,
                        m_WindowedHandle, m_FseModeHandle, m_ClientRect.Size, FrameComposerType.Dx11Immediate,
                        m_IsWin8OrNewer && useFlipExIfAvail, noWindowedVSync);
                case FrameComposerType.Dx11Deferred:
                    return new Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11.FrameComposer(Device, AdapterId,
                        m_WindowedHandle, m_FseModeHandle, m_ClientRect.Size, FrameComposerType.Dx11Deferred,
                        m_IsWin8OrNewer && useFlipExIfAvail, noWindowedVSync);
                default:
                    throw new ArgumentOutOfRangeException("frameComposerType");
            }
        }

        private void RepaintTimerTick(object sender, TimerTickEventArgs e)
        {
            WinApi.PostMessage(m_WindowedHandle, WinApi.WindowsMessages.WM_PAINT, 0, 0);
        }

        /// <summary>
        /// Requires shader model 3 and hardware vertex processing and throws NotSupportedException
        /// otherwise. Multithreaded asks the runtime to serialize calls on the device, since Render
        /// and Present take different locks.
        /// </summary>
        private CreateFlags GetD3D9DeviceCreateFlags()
        {
            var capabilities = m_D3D9.GetDeviceCaps(AdapterId, DeviceType.Hardware);
            if (capabilities.VertexShaderVersion.Major < 3 || capabilities.PixelShaderVersion.Major < 3)
            {
                throw new NotSupportedException("GPU does not support vertex/pixel shader version 3.0");
            }

            if (capabilities.VertexProcessingCaps == VertexProcessingCaps.None)
            {
                throw new NotSupportedException("GPU does not support hardware vertex processing");
            }

            return CreateFlags.FpuPreserve |
                   CreateFlags.Multithreaded |
                   CreateFlags.HardwareVertexProcessing |
                   CreateFlags.NoWindowChanges;
        }

        /// <summary>
        /// The device is created windowed on the hidden form using the client size. The shader
        /// factory, vertex shader and vertex declaration all need it, so they follow it here.
        /// </summary>
        private void CreateD3D9Device(CreateFlags createFlags)
        {
            var presentParams = GetPresentParams();

            Device = new Device(
                m_D3D9, AdapterId, DeviceType.Hardware, m_RenderForm.Handle, createFlags, presentParams);
            SetupDevice();

            m_ShaderFactory.Initialize(Device);

            m_VertexShader = new VertexShader(Device, VERTEX_SHADER_FILENAME, false);
            m_VertexDeclaration = new VertexDeclaration(Device, Vertex.VERTEX_ELEMENTS);
            Device.VertexDeclaration = m_VertexDeclaration;
        }

        /// <summary>
        /// Finds the DXGI adapter whose output drives the same monitor as the D3D9 adapter and
        /// creates a feature level 11.0 device on it. A SharpDX error is logged and leaves Device11
        /// null, which scripts see as IsDx11Available false. A monitor lookup failure throws before
        /// the try.
        /// </summary>
        private void CreateD3D11Device(bool debug)
        {
            SharpDX.DXGI.Adapter adapter = null;
            SharpDX.DXGI.Output monitor = null;
            GetMonitorFromAdapterId(AdapterId, out adapter, out monitor);
            try
            {
                Adapter = adapter;
                Device11 = null;
                var debugFlag = debug
                    ? SharpDX.Direct3D11.DeviceCreationFlags.Debug
                    : SharpDX.Direct3D11.DeviceCreationFlags.None;
                Device11 = new SharpDX.Direct3D11.Device(adapter,
                    debugFlag | SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport,
                    new[] {SharpDX.Direct3D.FeatureLevel.Level_11_0});
            }
            catch (SharpDXException e)
            {
                Ixvanor.Logging.Trace.WriteLine(e);
                // Fail silently; no Dx11
            }
        }

        /// <summary>
        /// OpenCL is created on the D3D9 device. Its failure is logged and leaves OpenClDevice
        /// null.
        /// </summary>
        private void CreateOpenCl()
        {
            try
            {
                OpenClDevice = new OpenClDevice(Device);
            }
            catch (OpenClException e)
            {
                Ixvanor.Logging.Trace.WriteLine(e);
                // Fail silently; no OpenCl
            }
            Initializer.Init();
        }

        /// <summary>
        /// Matches on monitor handle and returns the first adapter/output pair that drives the D3D9
        /// adapter's monitor. It throws ArgumentOutOfRangeException if none does.
        /// </summary>
        private void GetMonitorFromAdapterId(
            int adapterId, out SharpDX.DXGI.Adapter adapter, out SharpDX.DXGI.Output monitor)
        {
            var d3DMonitor = Device.Direct3D.GetAdapterMonitor(adapterId);

            using (var factory = new SharpDX.DXGI.Factory1())
            {
                foreach (var adapterEx in factory.Adapters1)
                {
                    foreach (var output in adapterEx.Outputs)
                    {
                        if (output.Description.MonitorHandle != d3DMonitor)
                            continue;

                        adapter = adapterEx;
                        monitor = output;
                        return;
                    }
                }
            }

            throw new ArgumentOutOfRangeException("adapterId");
        }

        /// <summary>
        /// Issues an event query at the end of the command stream and polls it. DoNotWait polls
        /// once, which only flushes. Wait spins until the GPU reaches the event, sleeping 1 ms on
        /// iterations 0, 500, 1000 and so on, and yielding the thread otherwise.
        /// </summary>
        private void FlushGpu(Device device, GpuFlushOption flushOption)
        {
            using (var query = new Query(device, QueryType.Event))
            {
                query.Issue(Issue.End);

                bool data;
                if (flushOption == GpuFlushOption.DoNotWait)
                {
                    // This is an async flush; we do not want to wait
                    query.GetData(out data, true);
                    return;
                }

                // This is a blocking flush; keep retrying
                if (query.GetData(out data, true)) return;

                int i = 0;
                do
                {
                    if ((i++ % 500) == 0) HighResTimer.Sleep(1); else Thread.Yield();
                }
                while (!query.GetData(out data, true));
            }
        }

        /// <summary>
        /// D3D11 version of the blocking wait: ends an event query on the immediate context and
        /// spins with the same sleep/yield pattern until it completes.
        /// </summary>
        private void FlushGpu11(SharpDX.Direct3D11.Device device)
        {
            using (var query
                = new SharpDX.Direct3D11.Query(device, new SharpDX.Direct3D11.QueryDescription {Type = SharpDX.Direct3D11.QueryType.Event}))
            {
                device.ImmediateContext.End(query);

                if (device.ImmediateContext.IsDataAvailable(query)) return;

                // Blocking flush; keep retrying
                int i = 0;
                do
                {
                    if ((i++ % 500) == 0) HighResTimer.Sleep(1); else Thread.Yield();
                }
                while (!device.ImmediateContext.IsDataAvailable(query));
            }
        }

        /// <summary>
        /// Pops a free target and draws the frame into it. An exception in any pass is logged, sets
        /// RenderScriptError and still lets the item be enqueued with whatever it holds.
        /// PresentFrame is copied from the script renderer and then reset to true, so a script must
        /// clear it again for each frame it wants hidden.
        /// </summary>
        private bool RenderToTexture(
            long timeStampUsec, IList<VideoTexture> subVideoTexture = null, IList<RectangleF> subTargetRect = null)
        {
            if (m_RenderTargetFreeStack.Count == 0) return false;

            var nextItem = m_RenderTargetFreeStack.Pop();
            
            try
            {
                var rt = (RenderTarget) nextItem.Frame;
                // With a script, the built-in passes go to the post-scale target and the script
                // writes rt. Without one, output is rt itself.
                var output = m_PostScaleRenderTarget ?? rt;

                Device.SetRenderTarget(0, output.Surface);
                Device.Clear(ClearFlags.Target, (ColorBGRA) SharpDX.Color.Transparent, 1.0f, 0);

                // False only when a script's descriptor turns prescaling off. The script then
                // starts from a cleared target and does all the work.
                if (m_Prescale)
                {
                    RenderBlurs();
                    RenderScaling();

                    // Setup colorimetric conversion if we're not doing script-gen YUV planes
                    if (!m_WantYuv)
                    {
                        // Auto is treated as BT.709 here. When the script wants YUV planes this
                        // conversion is skipped.
                        Colorimetric.SetYuvToRgb(
                            m_FinalPassShader,
                            YuvColorimetric == YuvColorimetric.Auto ? YuvColorimetric.ItuR709 : YuvColorimetric,
                            m_InputFormat, OutputLimitedRange, LimitChroma);
                    }


                    m_Ditherer.Set(m_FinalPassShader, GetDitherTargetBits());
                    m_Ditherer.SetSeed(m_FinalPassShader, m_PostScaleSize);

                    m_LumaScaler.ApplyFinalPassShaderSettings(m_FinalPassShader, m_LumaShaderSettings);
                    m_ChromaScaler.ApplyFinalPassShaderSettings(m_FinalPassShader, m_ChromaShaderSettings);

                    RenderToTarget(output.Surface, m_PostScaleVertexBuffer, m_VertexShader, m_FinalPassShader);
                }

                DoRenderScript(timeStampUsec, output, rt);
                DoPostDithering(rt);

                RenderSubtitles(rt, subVideoTexture, subTargetRect);
            }
            catch (Exception e)
            {
                RenderScriptError = true;
                System.Diagnostics.Trace.WriteLine(e);
            }

            // These fields are set even after a failed render, so the queue ordering and
            // timestamps stay continuous.
            nextItem.TimeStampMicrosec = timeStampUsec;
            nextItem.Present = m_Renderer.PresentFrame;
            m_Renderer.PresentFrame = true;

            m_RenderTargetQueue.Enqueue(nextItem);
            m_LastRenderedItem = nextItem;
            return true;
        }

        /// <summary>
        /// Draws each non-null subtitle texture onto the target as a blended quad with clamped,
        /// bilinear sampling. Blending uses One / InverseSourceAlpha from SetupDevice, so subtitle
        /// colours are expected premultiplied, and the finally turns blending off again. Passing no
        /// shaders to RenderToTarget selects the fixed-function path.
        /// </summary>
        private void RenderSubtitles(ITextureEx renderTarget, IList<VideoTexture> subtitleTexture, IList<RectangleF> subtitleTargetRect)
        {
            if (subtitleTexture == null) return;

            Device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Clamp);
            Device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Clamp);
            Device.SetSamplerState(0, SamplerState.MipFilter, TextureFilter.None);
            Device.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
            Device.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
            Device.SetRenderState(RenderState.AlphaBlendEnable, true);

            try
            {
                // Render sub-picture to surface
                for (int i = 0; i < subtitleTexture.Count; i++)
                {
                    if (subtitleTexture[i] == null)
                        continue;

                    Device.SetTexture(0, subtitleTexture[i].Texture);
                    // The texture-coordinate shift is 0.25 texel with ReduceSubtitleAliasing and
                    // 0.5 texel without, divided by the rectangle size in
                    // UpdateSubframeVertexBuffer.
                    UpdateSubframeVertexBuffer(subtitleTargetRect[i], ReduceSubtitleAliasing ? 0.25f : 0.5f);
                    RenderToTarget(renderTarget.Surface, m_SubframeVertexBuffer);
                }
            }
            finally
            {
                Device.SetRenderState(RenderState.AlphaBlendEnable, false);
            }
        }

        /// <summary>
        /// Dithers the finished target in place, only for ordered or random dithering and only when
        /// a script ran. Without a script the final-pass shader already dithered, because
        /// SetupTextureSampler built it with the real ditherer.
        /// </summary>
        private void DoPostDithering(ITextureEx renderTarget)
        {
            var ditherer = Ditherer;
            if (ditherer.DitherType != DitherType.Ordered && ditherer.DitherType != DitherType.Random)
                return;

            if (m_RenderScript == null) return; // Don't generate noise for script-less render

            var shader = (ditherer.DitherType == DitherType.Ordered) ? m_DitherOrderedPixelShader : m_DitherRandomPixelShader;

            ditherer.Set(shader, GetDitherTargetBits());
            ditherer.SetSeed(shader, m_TargetRect.Size);

            // Sampling is unfiltered and wrapped; the seed and bit depth above match the target
            // size and output depth.
            shader.SetTextureConstant("Tex", renderTarget.Texture, filter: false, wrap: true);

            RenderToTarget(renderTarget.Surface, m_TargetVertexBuffer, m_VertexShader, shader);
        }

        /// <summary>
        /// Hands the script the timestamp, a newest-first copy of the queue (Queue enumerates
        /// oldest first, hence Reverse) and the input and output targets. m_CsLock is released
        /// while the script runs and retaken in finally; Monitor.Exit drops only one hold, so the
        /// caller must hold it exactly once. Afterwards it waits for any OpenCL or D3D11 work the
        /// script started before the D3D9 passes that follow.
        /// </summary>
        private void DoRenderScript(long timeStampUsec, RenderTarget input, RenderTarget output)
        {
            if (m_RenderScript == null) return;

            m_Renderer.FrameTimeStampMicrosec = timeStampUsec;
            m_Renderer.RenderQueue = m_RenderTargetQueue.Reverse().ToArray();
            m_Renderer.InputRenderTarget = input;
            m_Renderer.OutputRenderTarget = output;
            {
                // Script execution allows any modifications to this object.
                Monitor.Exit(m_CsLock);
                try
                {
                    m_RenderScript.Render();
                }
                finally
                {
                    Monitor.Enter(m_CsLock);
                    m_Renderer.InputRenderTarget = null;
                    m_Renderer.OutputRenderTarget = null;

                    if (m_Renderer.IsInOpenClMode)
                    {
                        OpenClDevice.Finish();
                        m_Renderer.IsInOpenClMode = false;
                    }

                    if (m_Renderer.IsInDx11Mode)
                    {
                        FlushGpu11();
                        m_Renderer.IsInDx11Mode = false;
                    }
                }
            }
        }

        /// <summary>
        /// Luma first, then chroma. Each pass renders only when the chosen scaler needs a separate
        /// prescaling pass.
        /// </summary>
        private void RenderScaling()
        {
            RenderScalingLuma();
            RenderScalingChroma();
        }

        /// <summary>
        /// Renders the luma plane, raw or blurred depending on TexY, through the scaling shader
        /// into m_ScaledYuvRenderTargets[0] using the luma vertex buffer.
        /// </summary>
        private void RenderScalingLuma()
        {
            var scaler = m_LumaScaler;
            if (!ShaderFactory.NeedPrescaling(scaler))
                return;

            var targetY = m_ScaledYuvRenderTargets[0];
            var vertexBufferY = m_LumaVertexBuffer;
            var shaderSettings = m_LumaShaderSettings;

            var pixelShader = m_ScalingLumaShader;
            var vertexShader = m_VertexShader;
            {
                scaler.ApplyScalingPassShaderSettings(pixelShader, shaderSettings, shaderSettings.TexY);
                RenderToTarget(targetY.Surface, vertexBufferY, vertexShader, pixelShader);
            }
        }

        /// <summary>
        /// One chroma shader and vertex buffer serve both planes. The shader settings are reapplied
        /// with TexU, then TexV, before each draw.
        /// </summary>
        private void RenderScalingChroma()
        {
            var scaler = m_ChromaScaler;
            if (!ShaderFactory.NeedPrescaling(scaler))
                return;

            var targetU = m_ScaledYuvRenderTargets[1];
            var targetV = m_ScaledYuvRenderTargets[2];
            var vertexBufferC = m_ChromaVertexBuffer;
            var shaderSettings = m_ChromaShaderSettings;

            var pixelShader = m_ScalingChromaShader;
            var vertexShader = m_VertexShader;
            {
                scaler.ApplyScalingPassShaderSettings(pixelShader, shaderSettings, shaderSettings.TexU);
                RenderToTarget(targetU.Surface, vertexBufferC, vertexShader, pixelShader);

                scaler.ApplyScalingPassShaderSettings(pixelShader, shaderSettings, shaderSettings.TexV);
                RenderToTarget(targetV.Surface, vertexBufferC, vertexShader, pixelShader);
            }
        }

        /// <summary>
        /// The blur step is radius divided by plane size. For radius 1.25 on 3840x2160 luma that
        /// gives about (0.000326, 0.000579), and the chroma step divides the same radius by the
        /// chroma size.
        /// </summary>
        private void RenderBlurs()
        {
            var lumaRadius = GetHalfCount2();
            var texelSizeLuma = new Vector2(lumaRadius / m_VideoWidth, lumaRadius / m_VideoHeight);
            RenderBlurLuma(texelSizeLuma);

            var chromaSize = GetChromaSize();
            var texelSizeChroma = new Vector2(lumaRadius / chromaSize.Width, lumaRadius / chromaSize.Height);
            RenderBlurChroma(texelSizeChroma);
        }

        /// <summary>
        /// Radius is the height ratio plus the luma scaler's blur strength minus 0.5; for example,
        /// a ratio of 1.0 with strength 0.75 gives 1.25.
        /// </summary>
        private float GetHalfCount2()
        {
            var lumaStrength = m_LumaScaler.BlurStrength;
            var radius = GetHalfCount() + lumaStrength - 0.5f;
            return radius;
        }

        /// <summary>
        /// Writes the blurred luma into m_YuvRenderTargets[0], which SetupLumaPixelShader selected
        /// as TexY whenever m_LumaPreBlur is set.
        /// </summary>
        private void RenderBlurLuma(Vector2 texelSize)
        {
            if (!m_LumaPreBlur)
                return;

            m_BlurPixelShader.SetTextureConstant("Tex", m_VideoTextures[0].Texture, filter: true, wrap: true);
            m_BlurPixelShader.SetConstant("TexelSize", texelSize, computed: true);

            RenderToTarget(m_YuvRenderTargets[0].Surface, m_BlurVertexBuffer, m_VertexShader, m_BlurPixelShader);
        }

        /// <summary>
        /// Blurs U and V separately with the same shader and step into the chroma pre-blur targets.
        /// </summary>
        private void RenderBlurChroma(Vector2 texelSize)
        {
            if (!m_ChromaPreBlur)
                return;

            m_BlurPixelShader.SetTextureConstant("Tex", m_VideoTextures[1].Texture, filter: true, wrap: true);
            m_BlurPixelShader.SetConstant("TexelSize", texelSize, computed: true);
            RenderToTarget(m_YuvRenderTargets[1].Surface, m_BlurVertexBuffer, m_VertexShader, m_BlurPixelShader);

            m_BlurPixelShader.SetTextureConstant("Tex", m_VideoTextures[2].Texture, filter: true, wrap: true);
            m_BlurPixelShader.SetConstant("TexelSize", texelSize, computed: true);
            RenderToTarget(m_YuvRenderTargets[2].Surface, m_BlurVertexBuffer, m_VertexShader, m_BlurPixelShader);
        }

        /// <summary>
        /// Draws one quad as a two-triangle fan from the four vertices CreateVertexBuffer writes.
        /// Null shaders select the fixed-function pipeline. EndScene runs even if a draw throws.
        /// </summary>
        private void RenderToTarget(
            Surface surface, VertexBuffer vertexBuffer,
            VertexShader vertexShader = null, PixelShader pixelShader = null)
        {
            Device.SetRenderTarget(0, surface);
            {
                Device.BeginScene();
                try
                {
                    Device.VertexShader = vertexShader;
                    Device.PixelShader = pixelShader;

                    Device.SetStreamSource(0, vertexBuffer, 0, SharpDX.Utilities.SizeOf<Vertex>());
                    Device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
                }
                finally
                {
                    Device.EndScene();
                }
            }
        }

        /// <summary>
        /// Returns the previous current frame to the free stack and makes the next frame current.
        /// </summary>
        private void SetCurrentFrame()
        {
            // if the next frame is nil, something is wrong so we don't want to discard the previous frame
            if (m_NextFrame == null) return;

            if (m_CurrentFrame != null) m_RenderTargetFreeStack.Push(m_CurrentFrame);

            m_CurrentFrame = m_NextFrame;
            m_NextFrame = null;
        }

        /// <summary>
        /// Returns false on an empty queue. Skip moves the head into the next slot without drawing.
        /// Blend draws a mix of the current frame and the queue head but leaves the head queued and
        /// the next slot unchanged, and fails without a current frame. The normal path draws the
        /// head and moves it to the next slot.
        /// </summary>
        private bool RenderToBackBuffer(bool skip = false, bool blend = false, float blendFactor = 0f)
        {
            if (m_RenderTargetQueue.Count == 0) return false;

            if (skip)
            {
                var queueSkipped = m_RenderTargetQueue.Dequeue();
                if (m_NextFrame != null) m_RenderTargetFreeStack.Push(m_NextFrame);
                m_NextFrame = queueSkipped;
            }
            else
            if (blend)
            {
                var prevFrame = m_CurrentFrame;
                var nextFrame = m_RenderTargetQueue.Peek();

                if (prevFrame == null || nextFrame == null)
                    return false;

                RenderToBackBuffer(
                    (RenderTarget) prevFrame.Frame,
                    (RenderTarget)nextFrame.Frame,
                    blendFactor);
            }
            else
            {
                var queueItem = m_RenderTargetQueue.Dequeue();
                RenderToBackBuffer((RenderTarget)queueItem.Frame);
                if (m_NextFrame != null) m_RenderTargetFreeStack.Push(m_NextFrame);
                m_NextFrame = queueItem;
            }
            return true;
        }

        /// <summary>
        /// Redraws the frame already on screen; false when nothing has been shown yet.
        /// </summary>
        private bool RenderCurrentToBackBuffer()
        {
            var frame = m_CurrentFrame;
            if (frame == null)
                return false;

            RenderToBackBuffer((RenderTarget)frame.Frame);
            return true;
        }

        /// <summary>
        /// Draws under m_PresentLock and marks the back buffer painted so the next PresentInternal
        /// presents it.
        /// </summary>
        private void RenderToBackBuffer(RenderTarget renderTarget)
        {
            lock (m_PresentLock)
            {
                FrameComposer.RenderToBackBuffer(renderTarget, BackBufferBitDepth, HandlePaintOverlay);
                m_IsBackBufferPainted = true;
            }
        }

        /// <summary>
        /// blendFactor weights between the two targets, and FrameComposer performs the mix.
        /// </summary>
        private void RenderToBackBuffer(RenderTarget renderTarget1, RenderTarget renderTarget2, float blendFactor)
        {
            lock (m_PresentLock)
            {
                FrameComposer.RenderToBackBuffer(
                    renderTarget1,
                    renderTarget2,
                    blendFactor,
                    BackBufferBitDepth, HandlePaintOverlay);
                m_IsBackBufferPainted = true;
            }
        }

        /// <summary>
        /// Calls to this exist only in DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void EnsureDeviceInitialized()
        {
            if (Device == null)
                throw new NullReferenceException("VideoRenderer has not been initialized");
        }

        /// <summary>
        /// Order matters. Targets and buffers are released before the swap chain is resized, and
        /// the target rect comes from the new client size. The script is updated next because it
        /// may change m_PostScaleSize, which the post-scale target, scalers and vertex buffers
        /// depend on. Shaders and buffers come last, since they reference the new targets.
        /// </summary>
        private void RecreateResources(bool modeSwitch = false)
        {
            DiscardRenderTargets();
            DiscardResources();
            UpdateClientRect();

            FrameComposer.ResizeSwapChain(!m_FullScreenModeActive, modeSwitch, m_ClientRect.Size, BackBufferBitDepth);
            m_TargetRect = GetTargetRect(m_ClientRect);
            m_PostScaleSize = m_TargetRect.Size;

            UpdateRenderScripts();

            CreateRenderTargets();
            CreateResources();

            // Both devices get the same GPU thread priority after every rebuild.
            Device.GPUThreadPriority = -7;
            if (Device11 != null) DxgiDevice11.GPUThreadPriority = -7;
        }

        /// <summary>
        /// Defaults to prescaling without YUV output. A script's descriptor can override both and
        /// set the prescale size, where Size.Empty means the video size. A failing script is
        /// logged, and the rebuild carries on with whatever values were already set.
        /// </summary>
        private void UpdateRenderScripts()
        {
            m_Prescale = true;
            m_WantYuv = false;

            UpdateBaseRendererParams();

            if (m_RenderScript == null) return;

            try
            {
                m_RenderScript.Update();

                var p = m_RenderScript.Descriptor;

                m_Prescale = p.Prescale;
                m_WantYuv = p.WantYuv;

                if (m_Prescale)
                {
                    var size = p.PrescaleSize;
                    m_PostScaleSize = size == Size.Empty ? m_Renderer.VideoSize : size;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                RenderScriptError = true;
            }
        }

        /// <summary>
        /// Pushes the current video, target and output settings into the script renderer and resets
        /// its per-frame fields. The timestamp becomes -1, the queue empty, PresentFrame true and
        /// both compute modes off.
        /// </summary>
        private void UpdateBaseRendererParams()
        {
            m_Renderer.VideoFileName = m_VideoFileName;

            m_Renderer.VideoSize = new Size(m_VideoWidth, m_VideoHeight);
            m_Renderer.TargetSize = m_TargetRect.Size;
            m_Renderer.LumaSize = new Size(m_VideoWidth, m_VideoHeight);
            m_Renderer.ChromaSize = GetChromaSize();
            m_Renderer.ChromaOffset = new Vector2(ChromaOffset.X, ChromaOffset.Y);
            m_Renderer.AspectRatio = new Point(m_AspectRatioX, m_AspectRatioY);
            m_Renderer.Colorimetric = YuvColorimetric;
            m_Renderer.OutputLimitedRange = OutputLimitedRange;

            m_Renderer.IsInOpenClMode = false;
            m_Renderer.IsInDx11Mode = false;

            m_Renderer.InputFormat = m_InputFormat;
            m_Renderer.InterlaceFlags = m_InterlaceFlags;
            m_Renderer.FrameRateHz = m_FrameRate;
            m_Renderer.RenderQuality = RenderQuality;
            m_Renderer.LimitChroma = LimitChroma;

            m_Renderer.FrameTimeStampMicrosec = -1;
            m_Renderer.RenderQueue = new RenderQueueItem[] {};

            m_Renderer.PresentFrame = true;

            m_Renderer.OutputBitDepth = FrameComposer.CurrentOutputBitDepth;

            // Reset textures
            m_Renderer.TextureY = m_VideoTextures[0];
            m_Renderer.TextureU = m_VideoTextures[1];
            m_Renderer.TextureV = m_VideoTextures[2];

            // Reset scalers 
            m_Renderer.LumaUpscaler = LumaUpscaler;
            m_Renderer.LumaDownscaler = LumaDownscaler;

            m_Renderer.ChromaUpscaler = ChromaUpscaler;
            m_Renderer.ChromaDownscaler = ChromaDownscaler;
        }

        /// <summary>
        /// A zero-width or zero-height client area only sets m_IsMinimized, so later rebuilds keep
        /// the last nonzero size.
        /// </summary>
        private void UpdateClientRect()
        {
            Rect lpClientRect;

            WinApi.GetClientRect(m_WindowedHandle, out lpClientRect);
            m_IsMinimized = lpClientRect.Width == 0 || lpClientRect.Height == 0;
            if (m_IsMinimized) return;

            m_ClientRect.Width = lpClientRect.Width;
            m_ClientRect.Height = lpClientRect.Height;
        }

    /// <summary>
    /// Also clears RenderScriptError, so each rebuild starts with no recorded script error.
    /// </summary>
    private void DiscardResources()
        {
            SafeDispose.Dispose(m_LumaWeightTextures);
            SafeDispose.Dispose(m_ChromaWeightTextures);

            SafeDispose.Dispose(ref m_BlurVertexBuffer);
            SafeDispose.Dispose(ref m_LumaVertexBuffer);
            SafeDispose.Dispose(ref m_ChromaVertexBuffer);
            SafeDispose.Dispose(ref m_PostScaleVertexBuffer);
            SafeDispose.Dispose(ref m_TargetVertexBuffer);
            SafeDispose.Dispose(ref m_SubframeVertexBuffer);

            if (FrameComposer != null)
                FrameComposer.DiscardVertexBuffer();

            RenderScriptError = false;
        }

        private void DiscardYuvPlanes()
        {
            SafeDispose.Dispose(m_VideoTextures);
        }

        /// <summary>
        /// Empties all queue slots before disposing the pooled targets. The composer is told so it
        /// can drop its references to them.
        /// </summary>
        private void DiscardRenderTargets()
        {
            DiscardRenderQueue();

            m_LastRenderedItem = null;

            if (m_RenderTargets != null)
                SafeDispose.Dispose(m_RenderTargets);

            SafeDispose.Dispose(ref m_PostScaleRenderTarget);

            if (FrameComposer != null)
                FrameComposer.OnRendererRenderTargetsDiscarded();

            SafeDispose.Dispose(m_YuvRenderTargets);
            SafeDispose.Dispose(m_ScaledYuvRenderTargets);
        }

        /// <summary>
        /// Pushes every pool item. Callers must have emptied the stack and queue first
        /// (DiscardRenderQueue or fresh collections), or items would appear twice.
        /// </summary>
        private void ResetRenderTargetFreeStack()
        {
            foreach (var rt in m_RenderTargets)
            {
                m_RenderTargetFreeStack.Push(rt);
            }
        }

        /// <summary>
        /// Detaches every item from the queue, the free stack and the next/current slots without
        /// disposing anything. Clearing m_IsBackBufferPainted stops a stale back buffer from being
        /// presented.
        /// </summary>
        private void DiscardRenderQueue()
        {
            lock (m_RenderScriptLock)
            lock (m_PresentLock)
            {
                m_NextFrame = null;
                m_CurrentFrame = null;
                m_IsBackBufferPainted = false;
                while (m_RenderTargetQueue.Count > 0)
                {
                    m_RenderTargetQueue.Dequeue();
                }
                while (m_RenderTargetFreeStack.Count > 0)
                {
                    m_RenderTargetFreeStack.Pop();
                }
            }
        }

        private void PresentInternal()
        {
            long ignore;
            PresentInternal(out ignore);
        }

        /// <summary>
        /// Returns Ok without presenting when minimized or when nothing new was painted. A success
        /// clears the painted flag. ErrorWasStillDrawing keeps it set so a later call retries the
        /// same back buffer. Other errors clear it and go to the composer's device-error handler,
        /// and are logged only if that handler declines them.
        /// </summary>
        private Result PresentInternal(out long presentDurationQpc)
        {
            presentDurationQpc = 0;
            lock (m_PresentLock)
            {
                if (m_IsMinimized || !m_IsBackBufferPainted)
                    return Result.Ok;

                var result = FrameComposer.Present(out presentDurationQpc);

                if (result.Success)
                {
                    m_IsBackBufferPainted = false;
                    return result;
                }
                else if (result == FrameComposer.ErrorWasStillDrawingResult)
                {
                    return result;
                }
                else
                {
                    m_IsBackBufferPainted = false;

                    if (FrameComposer.HandleDeviceError(result)) return result;

                    Ixvanor.Logging.Trace.WriteLine(
                        "D3D presentation glitch - PresentEx error 0x{0:X8}",
                        result.Code);
                    return result;
                }
            }
        }

        /// <summary>
        /// Scalers and shaders come first because they select which textures the vertex passes use.
        /// Vertex buffers follow from the current sizes.
        /// </summary>
        private void CreateResources()
        {
            SetupTextureSampler();
            SetupVertexBuffers();
        }

        /// <summary>
        /// Bit8 and SubPixel give integer formats, while Bit16 and FloatingPoint give float
        /// formats. SetupLuma/ChromaPixelShader mark the integer ones as UnormTexture.
        /// </summary>
        private Format GetRenderTargetFormat()
        {
            switch (RenderQuality)
            {
                case RenderQuality.Bit8:
                    return Format.A8R8G8B8;
                case RenderQuality.Bit16:
                    return Format.A16B16G16R16F;
                case RenderQuality.SubPixel:
                    return Format.A16B16G16R16;
                case RenderQuality.FloatingPoint:
                    return Format.A32B32G32R32F;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds a new pool of ActiveRenderQueueSize + 3 targets, each the size of the target
        /// rect; 8 gives 11. The post-scale target is added only when a script is set. All items
        /// start on the free stack, and the composer receives the same targets.
        /// </summary>
        private void CreateRenderTargets()
        {
            ActiveRenderQueueSize = RenderQueueSize;
            var arraySize = RenderTargetBufferCount;

            m_RenderTargets = new RenderQueueItem[arraySize];
            m_RenderTargetQueue = new Queue<RenderQueueItem>(arraySize);
            m_RenderTargetFreeStack = new Stack<RenderQueueItem>(arraySize);

            for (var i = 0; i < m_RenderTargets.Length; i++)
            {
                m_RenderTargets[i] = new RenderQueueItem(
                    new RenderTarget(this, i, m_TargetRect.Size, GetRenderTargetFormat()));
            }

            if (m_RenderScript != null)
                m_PostScaleRenderTarget = new RenderTarget(this, m_PostScaleSize, GetRenderTargetFormat());

            ResetRenderTargetFreeStack();


            FrameComposer.SetRendererRenderTargets(
                m_RenderTargets.Select(i => (RenderTarget) i.Frame).ToArray());

            CreateScalingRenderTargets();
            CreatePreBlurRenderTargets();
        }

        /// <summary>
        /// The scaled planes already have the post-scale width, while their height stays at source
        /// height, or source height over the ratio once pre-blur applies. For 1920x1080 NV12 to
        /// 1280x720 the ratio is 0.585, so luma is 1280x1080 and each chroma target 1280x540.
        /// </summary>
        private void CreateScalingRenderTargets()
        {
            var dims = GetHalfCount();

            var outW = m_PostScaleSize.Width;
            var outH = ((dims < BLUR_THRESHOLD)
                                ? m_VideoHeight
                                : (int) (m_VideoHeight/dims));

            var chromaSize = GetChromaSize();

            m_ScaledYuvRenderTargets[0] = new RenderTarget(this, 0, outW, outH, GetRenderTargetFormat());
            m_ScaledYuvRenderTargets[1] = new RenderTarget(this, 0, outW, chromaSize.Height, GetRenderTargetFormat());
            m_ScaledYuvRenderTargets[2] = new RenderTarget(this, 0, outW, chromaSize.Height, GetRenderTargetFormat());
        }

        /// <summary>
        /// Only made when the ratio reaches BLUR_THRESHOLD. Luma shrinks by the ratio, for example
        /// 7680x4320 to 1080 high gives a ratio of 2 and 3840x2160, while the chroma targets keep
        /// the full chroma size.
        /// </summary>
        private void CreatePreBlurRenderTargets()
        {
            var dims = GetHalfCount();

            if (dims < BLUR_THRESHOLD)
                return;

            var outW = ((int) (m_VideoWidth/dims));
            var outH = ((int) (m_VideoHeight/dims));

            var chromaSize = GetChromaSize();

            m_YuvRenderTargets[0] = new RenderTarget(this, 0, outW, outH, GetRenderTargetFormat());
            m_YuvRenderTargets[1] = new RenderTarget(this, 0, chromaSize.Width, chromaSize.Height, GetRenderTargetFormat());
            m_YuvRenderTargets[2] = new RenderTarget(this, 0, chromaSize.Width, chromaSize.Height, GetRenderTargetFormat());
        }

        private Size GetChromaSize()
        {
            return GetChromaSize(new Size(m_VideoWidth, m_VideoHeight), m_InputFormat);
        }

        /// <summary>
        /// 4:2:0 formats halve both dimensions and 4:2:2 halves only the width; 4:4:4 and RGB keep
        /// the luma size. 1920x1080 NV12 gives 960x540, and odd sizes round down, so a width of
        /// 1919 gives 959.
        /// </summary>
        private static Size GetChromaSize(Size lumaSize, FrameBufferInputFormat format)
        {
            switch (format)
            {
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P016:
                    return new Size(lumaSize.Width / 2, lumaSize.Height / 2);
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.P210:
                case FrameBufferInputFormat.P216:
                    return new Size(lumaSize.Width / 2, lumaSize.Height);
                case FrameBufferInputFormat.Yv24:
                case FrameBufferInputFormat.Ayuv:
                case FrameBufferInputFormat.Y410:
                case FrameBufferInputFormat.Y416:
                case FrameBufferInputFormat.Rgb24Pc:
                case FrameBufferInputFormat.Rgb32Pc:
                case FrameBufferInputFormat.Rgb48Pc:
                    return lumaSize;
                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }

        /// <summary>
        /// Stores the video size and aspect, then creates the Y plane at luma size and U/V at
        /// chroma size in the format GetYuvPlaneFormat picks.
        /// </summary>
        private void SetupYuvPlanes(int width, int height, int aspectRatioX, int aspectRatioY, FrameBufferInputFormat inputFormat)
        {
            var lumaSize = new Size(width, height);
            var chromaSize = GetChromaSize(lumaSize, inputFormat);

            m_VideoWidth = lumaSize.Width;
            m_VideoHeight = lumaSize.Height;
            m_AspectRatioX = aspectRatioX;
            m_AspectRatioY = aspectRatioY;

            var yuvPlaneFormat = GetYuvPlaneFormat();
            m_VideoTextures[Y_PLANE] = new VideoTexture(this, lumaSize, yuvPlaneFormat);
            m_VideoTextures[U_PLANE] = new VideoTexture(this, chromaSize, yuvPlaneFormat);
            m_VideoTextures[V_PLANE] = new VideoTexture(this, chromaSize, yuvPlaneFormat);
        }

        /// <summary>
        /// P010 and Y410 carry fewer than 16 significant bits but still use 16-bit planes.
        /// </summary>
        private Format GetYuvPlaneFormat()
        {
            switch (m_InputFormat)
            {
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.Yv24:
                case FrameBufferInputFormat.Ayuv:
                case FrameBufferInputFormat.Rgb24Pc:
                case FrameBufferInputFormat.Rgb32Pc:
                    return YUV_PLANE_8_BIT_FORMAT;
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P016:
                case FrameBufferInputFormat.P210:
                case FrameBufferInputFormat.P216:
                case FrameBufferInputFormat.Y410:
                case FrameBufferInputFormat.Y416:
                case FrameBufferInputFormat.Rgb48Pc:
                    return YUV_PLANE_16_BIT_FORMAT;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Picks scalers for the current size, fetches their scaling shaders and builds the
        /// final-pass shader from both scalers, the effective ditherer and the YUV and chroma
        /// flags. With a script the ditherer is DitherNone, because DoPostDithering dithers
        /// afterwards.
        /// </summary>
        private void SetupTextureSampler()
        {
            GetScalers(out m_LumaScaler, out m_ChromaScaler);

            var scalingLumaPixelShader = m_ShaderFactory.GetScalingShader(m_LumaScaler);
            var scalingChromaPixelShader = m_ShaderFactory.GetScalingShader(m_ChromaScaler);

            m_Ditherer = m_RenderScript != null ? (IDitherer) m_DitherNone : Ditherer;
            var finalPassPixelShader = m_ShaderFactory.GetFinalPassShader(m_LumaScaler, m_ChromaScaler, m_Ditherer, m_WantYuv, LimitChroma);

            SetupPixelShaders(scalingLumaPixelShader, scalingChromaPixelShader, finalPassPixelShader);
        }

        /// <summary>
        /// A post-scale size equal to the luma size uses hardware point for luma; one equal to the
        /// chroma size uses point for chroma. Otherwise either upscaler is chosen when either
        /// dimension grows. Pre-blur is enabled above the threshold unless the scaler type is None.
        /// Chroma compares ratio over the integer height ratio (2 for 4:2:0, else 1): 2160 to 1080
        /// in 4:2:0 gives 0.5 and no chroma blur, while 4320 to 1080 gives 1.0 and blur.
        /// </summary>
        private void GetScalers(out IScaler lumaScaler, out IScaler chromaScaler)
        {
            m_LumaPreBlur = false;
            m_ChromaPreBlur = false;

            var destW = m_PostScaleSize.Width;
            var destH = m_PostScaleSize.Height;

            var lumaW = m_VideoWidth;
            var lumaH = m_VideoHeight;

            var chromaSize = GetChromaSize();
            var chromaW = chromaSize.Width;
            var chromaH = chromaSize.Height;

            if (destW == lumaW && destH == lumaH)
            {
                lumaScaler =  m_HwLumaScaler;
                chromaScaler = ChromaUpscaler;
            }
            else
            if (destW == chromaW && destH == chromaH)
            {
                lumaScaler = LumaUpscaler;
                chromaScaler = m_HwChromaScaler;
            }
            else
            {
                var verticalUpsample = destH > lumaH || destW > lumaW;
                lumaScaler = verticalUpsample ? LumaUpscaler : LumaDownscaler;

                var horizontalUpsample = destH > chromaH || destW > chromaW;
                chromaScaler =  horizontalUpsample ? ChromaUpscaler : ChromaDownscaler;
            }

            var dims = GetHalfCount();
            m_LumaPreBlur = dims > BLUR_THRESHOLD && !(lumaScaler.ScalerType == ImageScaler.None);

            var ratio = m_VideoHeight/GetChromaSize().Height;
            m_ChromaPreBlur = (dims/ratio) > BLUR_THRESHOLD && !(chromaScaler.ScalerType == ImageScaler.None);
        }

        /// <summary>
        /// Weight textures and shader settings are built before the shaders are stored. The
        /// settings read the pre-blur flags that GetScalers just set.
        /// </summary>
        private void SetupPixelShaders(
            PixelShader scalingLumaShader, PixelShader scalingChromaShader, PixelShader finalPassShader)
        {
            SetupWeightTexture(m_LumaWeightTextures, m_LumaScaler);
            SetupWeightTexture(m_ChromaWeightTextures, m_ChromaScaler);

            SetupLumaPixelShader();
            SetupChromaPixelShader();

            m_ScalingLumaShader = scalingLumaShader;
            m_ScalingChromaShader = scalingChromaShader;
            m_FinalPassShader = finalPassShader;
        }

        /// <summary>
        /// Samples per kernel tap in the weight lookup table. Higher render quality gives a finer
        /// table, for example 24 per tap for SubPixel.
        /// </summary>
        private int GetWeightPointCountPerTap()
        {
            switch (RenderQuality)
            {
                case RenderQuality.Bit8:
                    return 16;
                case RenderQuality.Bit16:
                    return 16;
                case RenderQuality.SubPixel:
                    return 24;
                case RenderQuality.FloatingPoint:
                    return 64;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds a normalized kernel table. For sample i, posFactor runs from 0 to 1 and tap j is
        /// weighted at distance 1 + j - taps/2 - posFactor; with 4 taps that spans -1..2 at
        /// posFactor 0 and -2..1 at 1. SubPixel with 4 taps gives 96 samples. Rows are normalized
        /// to sum 1. A scaler with zero taps gets no textures.
        /// </summary>
        private unsafe void SetupWeightTexture(IList<VideoTexture> planes, IScaler scaler)
        {
            var taps = scaler.KernelTaps;
            if (taps == 0)
                return;

            // Generate LUT for weighting per texel
            var weightPointCount = GetWeightPointCountPerTap()*taps;
            var weight = new float[weightPointCount, taps];
            for (var i = 0; i < weightPointCount; i++)
            {
                var posFactor = ((float) i)/(weightPointCount - 1);

                int j;
                for (j = 0; j < taps; j++)
                    weight[i, j] = scaler.GetKernel(1.0f + j - (taps/2.0f) - posFactor);

                double sum = 0;
                for (var k = 0; k < taps; k++)
                    sum += weight[i, k];
                for (var k = 0; k < taps; k++)
                    weight[i, k] = (float) (weight[i, k]/sum);
            }

            // Four taps go into each RGBA float texel across ceil(taps/4) one-row textures.
            // Indices wrap modulo taps, so with 6 taps the second texture holds taps 4, 5, 0 and
            // 1.
            for (var i = 0; i < Math.Ceiling((double) taps/4); i++)
            {
                planes[i] = new VideoTexture(this, new Size(weightPointCount, 1), Format.A32B32G32R32F);

                var tex = planes[i];
                var lockedRect = tex.Surface.LockRectangle(LockFlags.Discard);

                try
                {
                    var rect = (float*) lockedRect.DataPointer;
                    for (var x = 0; x < weightPointCount; x++)
                    {
                        *rect++ = weight[x, (i*4 + 0)%taps];
                        *rect++ = weight[x, (i*4 + 1)%taps];
                        *rect++ = weight[x, (i*4 + 2)%taps];
                        *rect++ = weight[x, (i*4 + 3)%taps];
                    }
                }
                finally
                {
                    tex.Surface.UnlockRectangle();
                }
            }
        }

        /// <summary>
        /// Lets shader settings pass null for targets that were never created, such as pre-blur or
        /// unused weight textures.
        /// </summary>
        private static Texture GetTexture(ITextureEx tex)
        {
            return tex != null ? tex.Texture : null;
        }

        /// <summary>
        /// TexY is the blurred plane when luma pre-blur is on and the raw plane otherwise, and
        /// ScaledTexY is the scaling-pass output. UnormTexture is true exactly for the integer
        /// render target formats.
        /// </summary>
        private void SetupLumaPixelShader()
        {
            m_LumaShaderSettings = new ShaderSettings
            {
                TexY = m_LumaPreBlur ? GetTexture(m_YuvRenderTargets[0]) : GetTexture(m_VideoTextures[0]),
                ScaledTexY = GetTexture(m_ScaledYuvRenderTargets[0]),
                TexWeight1 = GetTexture(m_LumaWeightTextures[0]),
                TexWeight2 = GetTexture(m_LumaWeightTextures[1]),
                TexWeight3 = GetTexture(m_LumaWeightTextures[2]),
                TexWeight4 = GetTexture(m_LumaWeightTextures[3]),
                Offset = Vector2.Zero,
                UnormTexture = (RenderQuality == RenderQuality.SubPixel) ||
                               (RenderQuality == RenderQuality.Bit8)
            };
        }

        /// <summary>
        /// Offset converts ChromaOffset from chroma texels to texture coordinates; for example, 0.5
        /// over a 960-wide plane gives about 0.00052.
        /// </summary>
        private void SetupChromaPixelShader()
        {
            var chromaSize = GetChromaSize();

            m_ChromaShaderSettings = new ShaderSettings
            {
                TexU =
                    m_ChromaPreBlur
                        ? GetTexture(m_YuvRenderTargets[1])
                        : GetTexture(m_VideoTextures[1]),
                TexV =
                    m_ChromaPreBlur
                        ? GetTexture(m_YuvRenderTargets[2])
                        : GetTexture(m_VideoTextures[2]),
                ScaledTexU = GetTexture(m_ScaledYuvRenderTargets[1]),
                ScaledTexV = GetTexture(m_ScaledYuvRenderTargets[2]),
                TexWeight1 = GetTexture(m_ChromaWeightTextures[0]),
                TexWeight2 = GetTexture(m_ChromaWeightTextures[1]),
                TexWeight3 = GetTexture(m_ChromaWeightTextures[2]),
                TexWeight4 = GetTexture(m_ChromaWeightTextures[3]),
                Offset = new Vector2(ChromaOffset.X/chromaSize.Width, ChromaOffset.Y/chromaSize.Height),
                UnormTexture = (RenderQuality == RenderQuality.SubPixel) ||
                               (RenderQuality == RenderQuality.Bit8)
            };
        }

        /// <summary>
        /// Returns log2(video height / post-scale height): 2160 to 1080 gives 1, 1080 to 720 about
        /// 0.585, and 1080 to 2160 gives -1.
        /// </summary>
        private float GetHalfCount()
        {
            var halfCount = (Math.Log10(m_VideoHeight) - Math.Log10(m_PostScaleSize.Height))/s_Log2;
            return (float) halfCount;
        }

        /// <summary>
        /// Maps the composer's current output depth to a bit count for the ditherer; other depths
        /// throw.
        /// </summary>
        private int GetDitherTargetBits()
        {
            var bits = 0;
            switch (FrameComposer.CurrentOutputBitDepth)
            {
                case BitDepth.Bit8:
                    bits = 8;
                    break;
                case BitDepth.Bit10:
                    bits = 10;
                    break;
                case BitDepth.Bit16:
                    bits = 16;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return bits;
        }

        /// <summary>
        /// Fixed state for 2D quad drawing. The blend factors are set once here, but blending is
        /// switched on only while subtitles are drawn.
        /// </summary>
        private void SetupDevice()
        {
            // initialize device state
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
        /// The composer gets its own quad sized to the target rect.
        /// </summary>
        private void SetupVertexBuffers()
        {
            CreateVertexBuffers();
            FrameComposer.SetupVertexBuffer(m_TargetRect.Width, m_TargetRect.Height);
        }

        /// <summary>
        /// The blur ratio is clamped to at least 1 so blur sizes never exceed the video; for
        /// example, 7680x4320 down to 1080 gives a blur size of 3840x2160. Each buffer's texel
        /// shift is computed for the size of the surface it draws into.
        /// </summary>
        private void CreateVertexBuffers()
        {
            var dims = Math.Max(GetHalfCount(), 1);
            var blurW = (int) (m_VideoWidth/dims);
            var blurH = (int) (m_VideoHeight/dims);
            var chromaSize = GetChromaSize();

            m_BlurVertexBuffer = CreateVertexBuffer(blurW, blurH);
            m_LumaVertexBuffer = CreateVertexBuffer(m_PostScaleSize.Width, blurH);
            m_ChromaVertexBuffer = CreateVertexBuffer(m_PostScaleSize.Width, chromaSize.Height);
            m_PostScaleVertexBuffer = CreateVertexBuffer(m_PostScaleSize.Width, m_PostScaleSize.Height);
            m_TargetVertexBuffer = CreateVertexBuffer(m_TargetRect.Width, m_TargetRect.Height);

            m_SubframeVertexBuffer = CreateVertexBuffer();
        }

        /// <summary>
        /// Maps a pixel rectangle in target space to clip space with x' = x/width*2-1 and y' =
        /// 1-y/height*2. In a 1920-wide target, left 480 becomes -0.5. Texture coordinates are
        /// shifted by offset divided by the rectangle size.
        /// </summary>
        private void UpdateSubframeVertexBuffer(RectangleF rect, float offset)
        {
            double tw = m_TargetRect.Width;
            double th = m_TargetRect.Height;
            float tx = offset/rect.Width;
            float ty = offset/rect.Height;

            double left = rect.Left/tw*2 - 1;
            double right = rect.Right/tw*2 - 1;
            double top = 1 - rect.Top/th*2;
            double bottom = 1 - rect.Bottom/th*2;

            var stream = m_SubframeVertexBuffer.Lock(0, 0, LockFlags.Discard);
            {
                stream.WriteRange(
                    new[]
                        {
                            // Subframe Subtitle vertex buffer
                            new Vertex {Pos = new Vector3((float) left, (float) top, 0.0f), TexPos = new Vector2(0.0f + tx, 0.0f + ty)},
                            new Vertex {Pos = new Vector3((float) right, (float) top, 0.0f), TexPos = new Vector2(1.0f + tx, 0.0f + ty)},
                            new Vertex {Pos = new Vector3((float) right, (float) bottom, 0.0f), TexPos = new Vector2(1.0f + tx, 1.0f + ty)},
                            new Vertex {Pos = new Vector3((float) left, (float) bottom, 0.0f), TexPos = new Vector2(0.0f + tx, 1.0f + ty)}
                        });
            }
            m_SubframeVertexBuffer.Unlock();
        }

        /// <summary>
        /// Four-vertex dynamic, write-only buffer in the default pool. Contents are written later
        /// under a Discard lock.
        /// </summary>
        private VertexBuffer CreateVertexBuffer()
        {
            return new VertexBuffer(Device, Vertex.Size*4, Usage.WriteOnly | Usage.Dynamic, VertexFormat.None, Pool.Default);
        }

        /// <summary>
        /// Full-screen quad in clip space whose texture coordinates run 0..1, shifted by 0.51
        /// divided by the given width and height. For width 1920 the shift is about 0.000266.
        /// </summary>
        private VertexBuffer CreateVertexBuffer(int w, int h)
        {
            var vertexBuffer = CreateVertexBuffer();

            const double h2 = 0.51;
            var x = h2/(double) w;
            var y = h2/(double) h;

            var stream = vertexBuffer.Lock(0, 0, LockFlags.Discard);
            stream.WriteRange(
                new[]
                {
                    new Vertex { Pos = new Vector3(-1.0f, +1.0f, 0.0f), TexPos = new Vector2((float)(0.0f + x), (float)(0.0f + y)) },
                    new Vertex { Pos = new Vector3(+1.0f, +1.0f, 0.0f), TexPos = new Vector2((float)(1.0f + x), (float)(0.0f + y)) },
                    new Vertex { Pos = new Vector3(+1.0f, -1.0f, 0.0f), TexPos = new Vector2((float)(1.0f + x), (float)(1.0f + y)) },
                    new Vertex { Pos = new Vector3(-1.0f, -1.0f, 0.0f), TexPos = new Vector2((float)(0.0f + x), (float)(1.0f + y)) },
                });
            vertexBuffer.Unlock();

            return vertexBuffer;
        }

        /// <summary>
        /// The device is always created windowed at the client size with no depth buffer. Output to
        /// the screen goes through FrameComposer.
        /// </summary>
        private PresentParameters GetPresentParams()
        {
            return new PresentParameters(m_ClientRect.Width, m_ClientRect.Height)
            {
                Windowed = true,
                DeviceWindowHandle = m_RenderForm.Handle,
                EnableAutoDepthStencil = false,
            };
        }

        /// <summary>
        /// Throws Win32Exception with the last Win32 error when GetMonitorInfo fails.
        /// </summary>
        private WinApi.MONITORINFO GetMonitorInfo(int adapterId)
        {
            var monitorInfo = new WinApi.MONITORINFO();
            monitorInfo.Size = Marshal.SizeOf(monitorInfo);

            var monitor = m_D3D9.GetAdapterMonitor(adapterId);
            if (!WinApi.GetMonitorInfo(monitor, ref monitorInfo)) throw new Win32Exception();

            return monitorInfo;
        }

        /// <summary>
        /// Fit letterboxes, the Zoomed modes grow the letterboxed area partly toward filling the
        /// window, Fill fills it completely, and Stretch uses the whole client rect.
        /// </summary>
        private Rect GetTargetRect(Rect renderTargetArea)
        {
            var srcW = m_VideoWidth;
            var srcH = m_VideoHeight;
            var aspectX = m_AspectRatioX;
            var aspectY = m_AspectRatioY;

            switch (FillMode)
            {
                case FillMode.Fit:
                    return ApplyLetterBoxing(renderTargetArea, srcW, srcH, aspectX, aspectY);
                case FillMode.Zoomed25:
                    return ApplyZoomedBoxing(renderTargetArea, srcW, srcH, aspectX, aspectY, 25);
                case FillMode.Zoomed50:
                    return ApplyZoomedBoxing(renderTargetArea, srcW, srcH, aspectX, aspectY, 50);
                case FillMode.Zoomed75:
                    return ApplyZoomedBoxing(renderTargetArea, srcW, srcH, aspectX, aspectY, 75);
                case FillMode.Fill:
                    return ApplyZoomedBoxing(renderTargetArea, srcW, srcH, aspectX, aspectY, 0);
                case FillMode.Stretch:
                    return renderTargetArea;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Starts from the letterboxed rect and uses step, the window size over the letterboxed
        /// size along the boxed axis, interpolated from 1 by percentZoom. With a 1920x1080 window
        /// and a 4:3 letterbox 1440 wide at left 240, step is 1.333. At 50% step is 1.1667, giving
        /// top -90, bottom 1170, left 120, right 1800. At 0% (Fill), height grows to 1440 (top
        /// -180, bottom 1260) and width becomes the full window.
        /// </summary>
        private static Rect ApplyZoomedBoxing(
            Rect renderTargetArea, int frameWidth, int frameHeight, int aspectRatioX, int aspectRatioY,
            int percentZoom)
        {
            var windowWidth = renderTargetArea.Width;
            var windowHeight = renderTargetArea.Height;

            if (frameWidth == 0 || frameHeight == 0)
            {
                return renderTargetArea;
            }

            var letterBoxedArea = ApplyLetterBoxing(renderTargetArea, frameWidth, frameHeight, aspectRatioX, aspectRatioY);

            var horzDiff = windowWidth - letterBoxedArea.Width;
            if (horzDiff > 0) // Window width is larger than frame + letterboxing
            {
                const double step2 = 1.00;
                double step = (double) windowWidth/letterBoxedArea.Width;

                if (percentZoom > 0)
                {
                    // calc fill percent
                    step = step2 + ((step - step2)/100.0)*percentZoom;
                }

                // calc width & height
                var newHeight = (letterBoxedArea.Height*step);
                var diffHeight = newHeight - letterBoxedArea.Height;

                // calc top & bottom
                double dpiTop = letterBoxedArea.Top - diffHeight/2.0;
                double dpiBottom = letterBoxedArea.Bottom + diffHeight/2.0;

                // set top & bottom
                letterBoxedArea.Top = (int) Math.Round(dpiTop);
                letterBoxedArea.Bottom = (int) Math.Round(dpiBottom);

                // check for zoom
                if (percentZoom > 0)
                {
                    // calc width & height
                    var newWidth = (letterBoxedArea.Width*step);
                    var diffWidth = newWidth - letterBoxedArea.Width;

                    // calc left & right
                    double dpiLeft = letterBoxedArea.Left - diffWidth/2.0;
                    double dpiRight = letterBoxedArea.Right + diffWidth/2.0;

                    // set left & right
                    letterBoxedArea.Left = (int) Math.Round(dpiLeft);
                    letterBoxedArea.Right = (int) Math.Round(dpiRight);
                }
                else
                {
                    // restore left & right
                    letterBoxedArea.Left = renderTargetArea.Left;
                    letterBoxedArea.Right = renderTargetArea.Right;
                }
            }
            else
            {
                var vertDiff = windowHeight - letterBoxedArea.Height;
                if (vertDiff > 0) // Window height is larger than frame + letterboxing
                {
                    const double step2 = 1.00;
                    double step = (double) windowHeight/letterBoxedArea.Height;

                    if (percentZoom > 0)
                    {
                        // calc fill percent
                        step = step2 + ((step - step2)/100.0)*percentZoom;
                    }

                    // calc width & height
                    var newWidth = (letterBoxedArea.Width*step);
                    var diffWidth = newWidth - letterBoxedArea.Width;

                    // calc left & right
                    double dpiLeft = letterBoxedArea.Left - diffWidth/2.0;
                    double dpiRight = letterBoxedArea.Right + diffWidth/2.0;

                    // set left & right
                    letterBoxedArea.Left = (int) Math.Round(dpiLeft);
                    letterBoxedArea.Right = (int) Math.Round(dpiRight);

                    // check for zoom
                    if (percentZoom > 0)
                    {
                        // calc width & height
                        var newHeight = (letterBoxedArea.Height*step);
                        var diffHeight = newHeight - letterBoxedArea.Height;

                        // calc top & bottom
                        double dpiTop = letterBoxedArea.Top - diffHeight/2.0;
                        double dpiBottom = letterBoxedArea.Bottom + diffHeight/2.0;

                        // set top & bottom
                        letterBoxedArea.Top = (int) Math.Round(dpiTop);
                        letterBoxedArea.Bottom = (int) Math.Round(dpiBottom);
                    }
                    else
                    {
                        // restore top & bottom
                        letterBoxedArea.Top = renderTargetArea.Top;
                        letterBoxedArea.Bottom = renderTargetArea.Bottom;
                    }
                }
            }

            return letterBoxedArea;
        }

        /// <summary>
        /// Zero aspect values fall back to the frame size. The height is computed for the full
        /// window width; if it is shorter than the window, the area is centred vertically with any
        /// odd pixel taken from the bottom; otherwise the width for the full height is centred
        /// horizontally. A 1920x1200 window at 16:9 gives height 1080, so top +60 and bottom -60;
        /// an offset of 121 gives top +60 and bottom -61.
        /// </summary>
        private static Rect ApplyLetterBoxing(Rect renderTargetArea, int frameWidth, int frameHeight, int aspectRatioX, int aspectRatioY)
        {
            if (frameWidth == 0 || frameHeight == 0)
            {
                return renderTargetArea;
            }

            if (aspectRatioX == 0 || aspectRatioY == 0)
            {
                aspectRatioX = frameWidth;
                aspectRatioY = frameHeight;
            }

            var windowWidth = renderTargetArea.Width;
            var windowHeight = renderTargetArea.Height;
            int horzBoxHeight = (int) Math.Round((double) (windowWidth*aspectRatioY)/aspectRatioX);
            int horzOffset = windowHeight - horzBoxHeight;
            if (horzOffset > 0)
            {
                int a = horzOffset/2;
                int b = horzOffset%2;
                renderTargetArea.Top = renderTargetArea.Top + a;
                renderTargetArea.Bottom = renderTargetArea.Bottom - (a + b);
            }
            else if (horzOffset < 0)
            {
                int vertBoxWidth = (int) Math.Round((double) (windowHeight*aspectRatioX)/aspectRatioY);
                int vertOffset = windowWidth - vertBoxWidth;
                int a = vertOffset/2;
                int b = vertOffset%2;
                renderTargetArea.Left = renderTargetArea.Left + a;
                renderTargetArea.Right = renderTargetArea.Right - (a + b);
            }

            return renderTargetArea;
        }

        /// <summary>
        /// Byte fill of each plane; lengths are in bytes, and U and V share one length.
        /// </summary>
        private static void Fill(IntPtr bufferY, IntPtr bufferU, IntPtr bufferV,
                                 int bufferLumaLen, int bufferChromaLen,
                                 byte valY, byte valU, byte valV)
        {
            WinApi.MemSet(bufferY, valY, (uint) bufferLumaLen);
            WinApi.MemSet(bufferU, valU, (uint) bufferChromaLen);
            WinApi.MemSet(bufferV, valV, (uint) bufferChromaLen);
        }

        /// <summary>
        /// Writes len 16-bit values, so len counts samples, not bytes.
        /// </summary>
        private static unsafe void MemSet16(IntPtr dest, ushort value, int len)
        {
            var p = (ushort*) dest.ToPointer();

            for (int i = 0; i < len; ++i) *p++ = value;
        }

        private static void Fill(IntPtr bufferY, IntPtr bufferU, IntPtr bufferV,
                                 int bufferLumaLen, int bufferChromaLen,
                                 ushort valY, ushort valU, ushort valV)
        {
            MemSet16(bufferY, valY, bufferLumaLen);
            MemSet16(bufferU, valU, bufferChromaLen);
            MemSet16(bufferV, valV, bufferChromaLen);
        }
    }
}
