/*
 * Shows frames rendered by a Direct3D 9 renderer through a Direct3D 10/11 swap chain. The
 * constructor finds the DXGI adapter and output whose monitor matches the D3D9 adapter, then
 * creates the device at the requested feature level, a windowed 8-bit swap chain, and four
 * pass-through effects. The renderer then hands over shared render-target handles, which are
 * opened as D3D11 textures. RenderToBackBuffer draws one of them, or a blend of two, as a textured
 * quad into the swap chain's back buffer, and Present shows it. ResizeSwapChain rebuilds or
 * resizes the swap chain, and DeviceRemoved errors raise DeviceLost.
 */
using System;
using System.Drawing;
using System.Threading;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.Logging;
using Ixvanor.Utilities;
using Ixvanor.Utilities.Timer.HighResolution;
using Ixvanor.VideoFrameServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D9.Device;
using Device11 = SharpDX.Direct3D11.Device;
using Dxgi = SharpDX.DXGI;
using Factory = SharpDX.DXGI.Factory;
using Format = SharpDX.DXGI.Format;
using Resource = SharpDX.Direct3D11.Resource;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class FrameComposer : IFrameComposer
    {
        /// <summary>
        /// Initial values for the windowed and exclusive back buffer counts; the public properties
        /// can change them before the next swap chain creation or resize.
        /// </summary>
        private const int BACKBUFFER_COUNT_WINDOWED = 16;
        private const int BACKBUFFER_COUNT_FSE = 16;

        /// <summary>
        /// Embedded effect resources. The lincolor variants are used for 16-bit float back buffers
        /// on non-AMD adapters, and the blend variants mix two textures.
        /// </summary>
        private const string NIL_EFFECT_FILENAME = "Resources.Shaders.Objects.nil.fxo11";
        private const string NIL_LINCOLOR_EFFECT_FILENAME = "Resources.Shaders.Objects.nil_lincolor.fxo11";
        private const string NIL_BLEND_EFFECT_FILENAME = "Resources.Shaders.Objects.nil_blend.fxo11";
        private const string NIL_LINCOLOR_BLEND_EFFECT_FILENAME = "Resources.Shaders.Objects.nil_lincolor_blend.fxo11";

        /// <summary>
        /// Numeric swap effect value, cast to Dxgi.SwapEffect; it is used only for windowed swap
        /// chains when m_UseFlipEx is set.
        /// </summary>
        private const int DXGI_SWAP_EFFECT_FLIP_SEQUENTIAL = 3;

        // PCIe ID 1002
        private const int AMD_GPU_VENDOR_ID = 0x1002;

        private readonly Device m_RendererDevice;
        private readonly IntPtr m_WindowedHandle;
        private readonly IntPtr m_FseHandle;
        private readonly bool m_UseFlipEx;
        private readonly bool m_NoWindowedVSync;
        private readonly Effect11 m_NilEffect;
        private readonly Effect11 m_NilLinColorEffect;
        private readonly Effect11 m_NilBlendEffect;
        private readonly Effect11 m_NilLinColorBlendEffect;
        /// <summary>
        /// Filled lazily by the DxgiAdapter and DxgiDevice properties and released in Dispose.
        /// </summary>
        private Dxgi.Adapter m_DxgiAdapter;
        private Dxgi.Device1 m_DxgiDevice;
        /// <summary>
        /// Wraps buffer 0 of the swap chain; it is created in SetRendererRenderTargets and released
        /// in OnRendererRenderTargetsDiscarded.
        /// </summary>
        private RenderTarget m_BackBuffer;
        private readonly Dxgi.Adapter m_Adapter;
        private readonly Dxgi.Output m_Monitor;
        private DepthStencilState m_DepthStencilState;
        private BlendState m_BlendState;
        private DxgiPresenter m_Presenter;
        private bool m_Disposed;
        /// <summary>
        /// Slots are indexed by each renderer target's Index, not by its position in the array
        /// passed in.
        /// </summary>
        private RenderTarget[] m_RenderTargets;
        private Buffer m_VertexBuffer;
        private readonly bool m_IsAmdGpu;
        /// <summary>
        /// Both are set by ResizeSwapChain. m_ClientSize stays 0x0 until the first ResizeSwapChain
        /// call, and SetupVertexBuffer divides by it.
        /// </summary>
        private bool m_Windowed;
        private Size m_ClientSize;
        private readonly bool m_Dx11;

        public FrameComposer(Device rendererDevice, int adapterId, IntPtr windowedHandle,
            IntPtr fseHandle, Size windowedClientSize, FrameComposerType frameComposerType,
            bool useFlipEx, bool noWindowedVSync)
        {
            m_RendererDevice = rendererDevice;
            m_WindowedHandle = windowedHandle;
            m_FseHandle = fseHandle;
            m_UseFlipEx = useFlipEx;
            m_NoWindowedVSync = noWindowedVSync;

            // These counts must be set before CreateSwapChain below reads BackBufferCount.
            WindowedBackBufferSize = BACKBUFFER_COUNT_WINDOWED;
            ExclusiveBackBufferSize = BACKBUFFER_COUNT_FSE;

            CurrentOutputBitDepth = BitDepth.EightBits;

            // Must run before the device is created, because the device is created on m_Adapter;
            // it throws when no output matches.
            GetMonitorFromAdapterId(adapterId, out m_Adapter, out m_Monitor);

            FeatureLevel featureLevel;
            switch (frameComposerType)
            {
                case FrameComposerType.Direct3D10:
                    // Direct3D10 asks for feature level 10.0 and Direct3D11 asks for 11.0.
                    // m_Dx11 lets FrameComposerType map back to the requested type.
                    featureLevel = FeatureLevel.Level_10_0;
                    break;
                case FrameComposerType.Direct3D11:
                    featureLevel = FeatureLevel.Level_11_0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("frameComposerType");
            }

            m_Dx11 = frameComposerType == FrameComposerType.Direct3D11;

            // The device is created on the adapter that drives the renderer's monitor.
            Device = new Device11(m_Adapter, DeviceCreationFlags.PreventThreadingOptimizations, featureLevel);

            if (m_Adapter.Description.VendorId == AMD_GPU_VENDOR_ID)
                m_IsAmdGpu = true;

            // The first swap chain is windowed at 8 bits, matching CurrentOutputBitDepth.
            // m_Windowed is still false at this point, so BackBufferCount returns the exclusive
            // count here.
            CreateSwapChain(windowed: true, size: windowedClientSize, bitDepth: BitDepth.EightBits);

            m_NilEffect = new Effect11(Device, NIL_EFFECT_FILENAME);
            m_NilLinColorEffect = new Effect11(Device, NIL_LINCOLOR_EFFECT_FILENAME);
            m_NilBlendEffect = new Effect11(Device, NIL_BLEND_EFFECT_FILENAME);
            m_NilLinColorBlendEffect = new Effect11(Device, NIL_LINCOLOR_BLEND_EFFECT_FILENAME);
        }

        ~FrameComposer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public event DeviceLostEventHandler DeviceLost;

        public SharpDX.Result ErrorWasStillDrawingResult
        {
            // Exposes DXGI's WasStillDrawing code as a Result so callers can compare it with what
            // Present returns.
            get { return (SharpDX.Result) Dxgi.ResultCode.WasStillDrawing; }
        }

        public FrameComposerType FrameComposerType
        {
            get { return m_Dx11 ? FrameComposerType.Direct3D11 : FrameComposerType.Direct3D10; }
        }

        public BitDepth CurrentOutputBitDepth { get; private set; }

        public bool IsBackBufferLinearColored
        {
            // True only for 16-bit float output on a non-AMD adapter. Font uses this to
            // gamma-correct text colours.
            get { return (CurrentOutputBitDepth == BitDepth.SixteenBits) && !m_IsAmdGpu; }
        }

        public int WindowedBackBufferSize { get; set; }
        public int ExclusiveBackBufferSize { get; set; }

        public Device11 Device { get; private set; }

        public Dxgi.Device1 DxgiDevice
        {
            // Queried from the device on first use and cached; DxgiAdapter in turn depends on it.
            get { return m_DxgiDevice ?? (m_DxgiDevice = Device.QueryInterface<Dxgi.Device1>()); }
        }

        public Dxgi.Adapter DxgiAdapter
        {
            get { return m_DxgiAdapter ?? (m_DxgiAdapter = DxgiDevice.GetParent<Dxgi.Adapter>()); }
        }

        public Dxgi.SwapChain SwapChain { get; private set; }

        private int BackBufferCount
        {
            get { return !m_Windowed ? ExclusiveBackBufferSize : WindowedBackBufferSize; }
        }

        public void ResizeSwapChain(bool windowed, bool modeSwitch, Size clientSize, BitDepth bitDepth)
        {
            // Stored first so that BackBufferCount and GetSwapChainDescription see the new mode. A
            // zero size is stored even though it returns early below.
            m_Windowed = windowed;
            m_ClientSize = clientSize;

            try
            {
                // Unbinds the back buffer and waits for the GPU before the swap chain is rebuilt
                // or its buffers resized.
                Device.ImmediateContext.ClearState();
                Device.ImmediateContext.Flush();
                FlushGpu();

                if (modeSwitch)
                {
                    if (!windowed)
                    {
                        Trace.WriteLine("Switching to Full Screen Exclusive mode!");
                    }
                    DiscardSwapChain();
                    CreateSwapChain(windowed, clientSize, bitDepth);
                    // Windowed output is always reported as 8 bits; for example, requesting 10
                    // bits in a window still gives EightBits.
                    CurrentOutputBitDepth = windowed ? BitDepth.EightBits : bitDepth;
                }
                else
                {
                    // A zero-sized client area, such as a minimised window, leaves the buffers as
                    // they are and also skips SetupDevice.
                    if ((clientSize.Width == 0) || (clientSize.Height == 0))
                        return;

                    // Format.Unknown keeps the buffers' current format.
                    SwapChain.ResizeBuffers(BackBufferCount, clientSize.Width, clientSize.Height, Format.Unknown,
                        Dxgi.SwapChainFlags.None);
                }

                // ClearState also wiped the depth, blend and rasterizer state, so SetupDevice
                // applies them again.
                Device.ImmediateContext.ClearState();
                Device.ImmediateContext.Flush();
                SetupDevice();
            }
            catch (SharpDXException e)
            {
                // DeviceRemoved raises DeviceLost; the exception is rethrown either way.
                HandleDeviceError(e.ResultCode);
                throw;
            }
        }

        /// <summary>
        /// Each Index must lie in 0..length-1. If two targets share an Index, the later one
        /// overwrites the slot and another slot stays null.
        /// </summary>
        public void SetRendererRenderTargets(D3D9VideoRenderer.RenderTarget[] rendererRenderTargets)
        {
            var length = rendererRenderTargets.Length;
            m_RenderTargets = new RenderTarget[length];

            for (var i = 0; i < length; i++)
            {
                var rendererRenderTarget = rendererRenderTargets[i];
                var index = rendererRenderTarget.Index;

                m_RenderTargets[index] = CreatedRenderTarget(rendererRenderTarget.SharedHandle);
            }

            // Wraps buffer 0 of whichever swap chain exists at the time of the call.
            m_BackBuffer = new RenderTarget(Device,
                Resource.FromSwapChain<Texture2D>(SwapChain, 0));
        }

        /// <summary>
        /// After this, ClearBackBuffer throws until SetRendererRenderTargets runs again.
        /// </summary>
        public void OnRendererRenderTargetsDiscarded()
        {
            SafeDispose.Dispose(m_RenderTargets);
            m_RenderTargets = null;

            SafeDispose.Dispose(ref m_BackBuffer);
        }

        public void ClearBackBuffer()
        {
            if (m_BackBuffer == null)
                throw new InvalidOperationException("Back buffer has not been created");

            SetRenderTarget(m_BackBuffer);
            Device.ImmediateContext.ClearRenderTargetView(m_BackBuffer.RenderTargetView, SharpDX.Color.Black);
        }

        public void RenderToBackBuffer(D3D9VideoRenderer.RenderTarget rendererRenderTarget,
            BitDepth backBufferBitDepth, Action actionAfterRender = null)
        {
            var index = rendererRenderTarget.Index;
            // The linear-colour effect is chosen from the bitDepth argument combined with the AMD
            // check, not from CurrentOutputBitDepth.
            var effect = (backBufferBitDepth == BitDepth.SixteenBits) && !m_IsAmdGpu
                ? m_NilLinColorEffect
                : m_NilEffect;
            effect.SetTextureConstant("texture2d", m_RenderTargets[index].Texture2D);            
            // RenderToTarget clears the back buffer to black before drawing the full quad.
            RenderToTarget(m_BackBuffer, m_VertexBuffer, effect, actionAfterRender);
        }

        public void RenderToBackBuffer(D3D9VideoRenderer.RenderTarget renderTarget1, D3D9VideoRenderer.RenderTarget renderTarget2,
            float blendFactor, BitDepth backBufferBitDepth, Action actionAfterRender = null)
        {
            // Both indices must refer to slots filled by SetRendererRenderTargets.
            var index1 = renderTarget1.Index;
            var index2 = renderTarget2.Index;
            var effect = (backBufferBitDepth == BitDepth.SixteenBits) && !m_IsAmdGpu
                ? m_NilLinColorBlendEffect
                : m_NilBlendEffect;
            effect.SetTextureConstant("texture2d1", m_RenderTargets[index1].Texture2D);
            effect.SetTextureConstant("texture2d2", m_RenderTargets[index2].Texture2D);
            // The factor is handed to the blend shader unchanged.
            effect.SetConstant("BlendFactor", blendFactor);
            RenderToTarget(m_BackBuffer, m_VertexBuffer, effect, actionAfterRender);
        }

        public void FlushGpu()
        {
            FlushGpu(Device);
        }

        public SharpDX.Result Present(out long presentDurationQpc)
        {
            // Sync interval 0 is used only when windowed with m_NoWindowedVSync; otherwise 1 waits
            // for one vertical blank. The result is returned rather than thrown, and the duration
            // is the presenter's last measurement in QPC ticks.
            Device.ImmediateContext.Flush();
            var result = m_Presenter.PresentEx(m_Windowed && m_NoWindowedVSync ? 0 : 1);
            presentDurationQpc = m_Presenter.LastPresentDurationQpc;
            return result;
        }

        public bool HandleDeviceError(SharpDX.Result result)
        {
            // Only DeviceRemoved is handled: the removal reason is logged, DeviceLost is raised,
            // and the method returns true; any other code returns false.
            if (result != (SharpDX.Result)Dxgi.ResultCode.DeviceRemoved)
                return false;

            Trace.WriteLine(Device.DeviceRemovedReason.ToString());
            HandleDeviceLost(new DeviceLostEventArgs(DeviceState.Lost));
            return true;
        }

        public void SetupVertexBuffer(int width, int height)
        {
            // Quad half-extents are the frame size as a fraction of the client area. For example,
            // 960x540 in a 1920x1080 client gives 0.5, so the quad spans -0.5..0.5 and fills the
            // middle half of each axis.
            var uh = (float) width/m_ClientSize.Width;
            var uv = (float) height/m_ClientSize.Height;
            m_VertexBuffer = CreateVertexBuffer(width, height, uh, uv);
        }

        public void DiscardVertexBuffer()
        {
            SafeDispose.Dispose(ref m_VertexBuffer);
        }

        public IQuad CreateQuad()
        {
            return new Quad(this);
        }

        public IFont CreateFont(FontDescription fontDescription)
        {
            return new Font(this, fontDescription);
        }

        /// <summary>
        /// The m_Disposed check makes repeat calls no-ops. The finaliser path releases the same
        /// objects, because disposing is not checked. The effects, presenter and swap chain go
        /// first, and the device goes last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            SafeDispose.Dispose(m_NilEffect);
            SafeDispose.Dispose(m_NilLinColorEffect);
            SafeDispose.Dispose(m_NilBlendEffect);
            SafeDispose.Dispose(m_NilLinColorBlendEffect);
            SafeDispose.Dispose(m_Presenter);
            DiscardSwapChain();
            SafeDispose.Dispose(m_BlendState);
            SafeDispose.Dispose(m_DepthStencilState);
            SafeDispose.Dispose(m_Monitor);
            SafeDispose.Dispose(m_Adapter);
            SafeDispose.Dispose(m_DxgiDevice);
            SafeDispose.Dispose(m_DxgiAdapter);
            SafeDispose.Dispose(Device);

            m_Disposed = true;
        }

        private void SetVertexBuffer(Effect11 effect, Buffer vertexBuffer)
        {
            // The input layout is built from the effect for the shared Vertex11 elements, and four
            // vertices form the quad as a triangle strip.
            Device.ImmediateContext.InputAssembler.InputLayout = effect.GetInputLayout(s_Vertex11InputElements);
            Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(vertexBuffer, Vertex10.Size, 0));
        }    

        private void GetMonitorFromAdapterId(int adapterId, out Dxgi.Adapter adapter, out Dxgi.Output monitor)
        {
            // Asks D3D9 for the monitor of the given adapter index, then walks every DXGI adapter
            // and output for the same monitor handle. The first match wins, and
            // ArgumentOutOfRangeException is thrown when none matches.
            var deviceMonitor = (IntPtr) m_RendererDevice.Direct3D.GetAdapterMonitor((int) adapterId);
            using (var dxgiFactory = new Dxgi.Factory1())
            {
                foreach (var deviceAdapter in dxgiFactory.Adapters1)
                {
                    foreach (var output in deviceAdapter.Outputs)
                    {
                        if (output.Description.MonitorHandle != deviceMonitor)
                            continue;
                        adapter = deviceAdapter;
                        monitor = output;
                        return;
                    }
                }
            }

            throw new ArgumentOutOfRangeException("adapterId");
        }

        private void CreateSwapChain(bool windowed, Size size, BitDepth bitDepth)
        {
            // The swap chain is created through the factory that owns the device's adapter.
            using (var dxgiFactory = DxgiAdapter.GetParent<Factory>())
            {
                SwapChain =
                    new Dxgi.SwapChain(dxgiFactory, Device,
                        GetSwapChainDescription(windowed, size, GetDxgiFormat(bitDepth)));
            }

            using (var dxgiFactory = SwapChain.GetParent<Factory>())
            {
                // IgnoreAll stops DXGI from reacting to Alt+Enter and window changes on the chosen
                // window, leaving mode switches to ResizeSwapChain.
                dxgiFactory.MakeWindowAssociation(windowed ? m_WindowedHandle : m_FseHandle,
                    Dxgi.WindowAssociationFlags.IgnoreAll);
            }

            // The presenter is created once and afterwards only rebound to each new swap chain.
            if (m_Presenter == null)
                m_Presenter = new DxgiPresenter(SwapChain);
            else
                m_Presenter.ResetEx(SwapChain);
        }

        private void SetupDevice()
        {
            // The depth-stencil and blend states are built on the first call and reused
            // afterwards; depth and stencil testing are both off.
            if (m_DepthStencilState == null)
            {
                var depthStencilDesc = new DepthStencilStateDescription
                {
                    IsDepthEnabled = false,
                    IsStencilEnabled = false,
                    DepthWriteMask = SharpDX.Direct3D11.DepthWriteMask.All,
                    DepthComparison = SharpDX.Direct3D11.Comparison.Less
                };

                m_DepthStencilState = new DepthStencilState(Device, depthStencilDesc);
            }

            Device.ImmediateContext.OutputMerger.SetDepthStencilState(m_DepthStencilState, 0);

            if (m_BlendState == null)
            {
                // Standard alpha blending: colour = src*srcAlpha + dst*(1-srcAlpha). For example,
                // a white source at alpha 0.25 over black gives 0.25. The written alpha is the
                // source alpha.
                var blendStateDesc = new BlendStateDescription();
                blendStateDesc.RenderTarget[0].IsBlendEnabled = true;
                blendStateDesc.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
                blendStateDesc.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
                blendStateDesc.RenderTarget[0].BlendOperation = SharpDX.Direct3D11.BlendOperation.Add;
                blendStateDesc.RenderTarget[0].SourceAlphaBlend = BlendOption.One;
                blendStateDesc.RenderTarget[0].DestinationAlphaBlend = BlendOption.Zero;
                blendStateDesc.RenderTarget[0].AlphaBlendOperation = SharpDX.Direct3D11.BlendOperation.Add;
                blendStateDesc.RenderTarget[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
                m_BlendState = new BlendState(Device, blendStateDesc);
            }

            Device.ImmediateContext.OutputMerger.SetBlendState(m_BlendState);

            // No culling, so the quad draws whatever its winding.
            var rasterDesc = new RasterizerStateDescription
            {
                CullMode = CullMode.None,
                FillMode = SharpDX.Direct3D11.FillMode.Solid,
                IsFrontCounterClockwise = true,
                DepthBias = 0,
                DepthBiasClamp = 0.0f,
                SlopeScaledDepthBias = 0.0f,
                IsDepthClipEnabled = false
            };

            Device.ImmediateContext.Rasterizer.State = new RasterizerState(Device, rasterDesc);

            // 7 is the highest GPU thread priority DXGI accepts. A maximum frame latency of 4 lets
            // up to four frames queue before the CPU blocks.
            DxgiDevice.GPUThreadPriority = 7;
            DxgiDevice.MaximumFrameLatency = 4;
        }

        private static Format GetDxgiFormat(BitDepth bitDepth)
        {
            // EightBits maps to BGRA 8-bit, TenBits to 10-bit RGB with 2-bit alpha, and
            // SixteenBits to 16-bit float; any other value throws.
            switch (bitDepth)
            {
                case BitDepth.EightBits:
                    return Format.B8G8R8A8_UNorm;
                case BitDepth.TenBits:
                    return Format.R10G10B10A2_UNorm;
                case BitDepth.SixteenBits:
                    return Format.R16G16B16A16_Float;
                default:
                    throw new ArgumentOutOfRangeException("bitDepth");
            }
        }

        private Dxgi.SwapChainDescription GetSwapChainDescription(bool windowed, Size size, Format format)
        {
            int width, height;
            IntPtr deviceWindowHandle;

            // Full screen uses the monitor's desktop bounds; for example, Left 1920 and Right 3840
            // give a width of 1920.
            if (!windowed)
            {
                width = m_Monitor.Description.DesktopBounds.Right - m_Monitor.Description.DesktopBounds.Left;
                height = m_Monitor.Description.DesktopBounds.Bottom - m_Monitor.Description.DesktopBounds.Top;
                deviceWindowHandle = m_FseHandle;
            }
            else
            {
                width = size.Width;
                height = size.Height;
                deviceWindowHandle = m_WindowedHandle;
            }

            var swapEffect = Dxgi.SwapEffect.Discard;

            // The default Rational requests no particular refresh rate. Flip-sequential is used
            // only in a window with m_UseFlipEx, otherwise Discard.
            return new Dxgi.SwapChainDescription
            {
                BufferCount = BackBufferCount,
                ModeDescription = new Dxgi.ModeDescription(width, height, new Dxgi.Rational(), format),
                IsWindowed = windowed,
                OutputHandle = deviceWindowHandle,
                SampleDescription = new Dxgi.SampleDescription(1, 0),
                Flags = Dxgi.SwapChainFlags.None,
                SwapEffect =
                    m_UseFlipEx && windowed
                        ? (Dxgi.SwapEffect) DXGI_SWAP_EFFECT_FLIP_SEQUENTIAL
                        : swapEffect,
                Usage = Dxgi.Usage.RenderTargetOutput
            };
        }

        private void DiscardSwapChain()
        {
            // A missing swap chain makes this a no-op, so it is safe to call more than once.
            if (SwapChain == null)
                return;

            // Full-screen mode is left before release, as DXGI requires for a full-screen swap
            // chain.
            SwapChain.SetFullscreenState(false, null);
            SwapChain.Dispose();
            SwapChain = null;

            Device.ImmediateContext.ClearState();
            Device.ImmediateContext.Flush();
        }

        private RenderTarget CreatedRenderTarget(IntPtr sharedHandle)
        {
            // Opens the D3D9 renderer's shared texture on this device, so both devices use the
            // same surface.
            var targetResource = Device.OpenSharedResource<Texture2D>(sharedHandle);
            return new RenderTarget(Device, targetResource);
        }

        private void SetRenderTarget(RenderTarget target)
        {
            // Setup targets and viewport for rendering
            Device.ImmediateContext.OutputMerger.SetTargets(target.RenderTargetView);
            var desc = target.Texture2D.Description;
            Device.ImmediateContext.Rasterizer.SetViewport(new ViewportF(0, 0,
                desc.Width, desc.Height, 0.0f, 1.0f));
        }

        /// <summary>
        /// The steps run in order: bind the vertex buffer and layout, bind the target and viewport,
        /// clear to black, apply the effect pass, draw four vertices, then run the optional
        /// callback.
        /// </summary>
        private void RenderToTarget(RenderTarget target, Buffer vertexBuffer, Effect11 effect, Action actionAfterRender = null)
        {
            SetVertexBuffer(effect, vertexBuffer);
            SetRenderTarget(target);
            Device.ImmediateContext.ClearRenderTargetView(target.RenderTargetView, SharpDX.Color.Black);
            effect.Pass.Apply(Device.ImmediateContext);
            Device.ImmediateContext.Draw(4, 0);
            if (actionAfterRender != null)
                actionAfterRender();
        }

        private Buffer CreateVertexBuffer(int w, int h, float dx, float dy)
        {
            // A tiny texture offset; for example, w = 1920 gives about 5.2e-6, which is added to
            // every texture coordinate.
            var uw = 0.01f/w;
            var uh = 0.01f/h;
            // Vertices run in strip order: bottom-left, top-left, bottom-right, top-right. V runs
            // from 1 at the bottom to 0 at the top, so the image is not flipped.
            var vBufer = Buffer.Create(Device, BindFlags.VertexBuffer,
                new[]
                {
                    new Vertex11
                    {
                        Pos = new Vector4(-dx, -dy, 0.0f, 1.0f),
                        TexPos = new Vector2(0.0f + uw, 1.0f + uh)
                    },
                    new Vertex11
                    {
                        Pos = new Vector4(-dx, dy, 0.0f, 1.0f),
                        TexPos = new Vector2(0.0f + uw, 0.0f + uh)
                    },
                    new Vertex11
                    {
                        Pos = new Vector4(dx, -dy, 0.0f, 1.0f),
                        TexPos = new Vector2(1.0f + uw, 1.0f + uh)

                    },
                    new Vertex11
                    {
                        Pos = new Vector4(dx, dy, 0.0f, 1.0f),
                        TexPos = new Vector2(1.0f + uw, 0.0f + uh)
                    },
                });
            return vBufer;
        }

        private static void FlushGpu(Device11 device)
        {
            // Flush the GPU Pipeline in case the user starts using the Renderer's D3D9 device
            using (var query = new Query(device, new QueryDescription {Type = QueryType.Event}))
            {
                device.ImmediateContext.Flush();
                // An event query completes once all earlier commands have finished on the GPU.
                device.ImmediateContext.End(query);
                if (device.ImmediateContext.IsDataAvailable(query))
                    return;

                // Every 25th poll, starting with the first, calls HighResTimer.Sleep(500); the
                // others yield the thread. There is no timeout, so this waits until the GPU
                // finishes.
                var n = 0;
                do
                {
                    if ((n++%25) == 0)
                        HighResTimer.Sleep(500);
                    else
                        Thread.Yield();
                } while (!device.ImmediateContext.IsDataAvailable(query));
            }
        }

        protected virtual void HandleDeviceLost(DeviceLostEventArgs e)
        {
            // Copying the event to a local keeps a handler removed on another thread from causing
            // a null call between the test and the call.
            var deviceLost = DeviceLost;

            if (deviceLost != null)
                deviceLost(this, e);
        }

        /// <summary>
        /// Built once from Vertex11 and shared by every instance for input-layout creation.
        /// </summary>
        private static readonly InputElement[] s_Vertex11InputElements = Vertex11.GetInputElements();
    }
}
