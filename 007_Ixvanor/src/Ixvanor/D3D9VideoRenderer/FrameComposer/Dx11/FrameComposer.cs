/*
 * Draws decoded video frames onto a Direct3D 11 swap chain. Frames rendered elsewhere arrive as
 * shared textures, which are opened on this device. A full-screen quad, drawn with one of four
 * shader effects, copies one frame or blends two into the back buffer, which Present then shows.
 * The expected order is: ResizeSwapChain with a mode switch to build the swap chain,
 * SetRendererRenderTargets to open the inputs and wrap back buffer 0, SetupVertexBuffer, then
 * ClearBackBuffer or RenderToBackBuffer, then Present. OnRendererRenderTargetsDiscarded and
 * DiscardVertexBuffer release what those calls created, and a device-removed error raises
 * DeviceLost.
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
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Color = SharpDX.Color;
using Device = SharpDX.Direct3D11.Device;
using Device1 = SharpDX.DXGI.Device1;
using Font = Ixvanor.D3D9VideoRenderer.Shader.Font;
using Resource = SharpDX.Direct3D11.Resource;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    /// <summary>
    /// Owns the D3D11 device, swap chain, presenter and pipeline states, and hands itself to the
    /// Quad and Font objects it creates.
    /// </summary>
    public class FrameComposer : IFrameComposer
    {
        #region Data

        /// <summary>
        /// Used here only by GetAdapterAndOutput, to turn an adapter ordinal into a monitor handle.
        /// </summary>
        private readonly SharpDX.Direct3D9.Device deviceDx9;
        /// <summary>
        /// Target window for windowed mode; exclusiveWindow is used instead in exclusive
        /// fullscreen, both for the swap chain output handle and for MakeWindowAssociation.
        /// </summary>
        private readonly IntPtr windowedWindow;
        private readonly IntPtr exclusiveWindow;
        /// <summary>
        /// Flip-sequential swapping is requested only when this is set and the swap chain is
        /// windowed; otherwise Discard is used.
        /// </summary>
        private readonly bool useFlipModel;
        /// <summary>
        /// When set, Present uses sync interval 0 in windowed mode instead of waiting for vertical
        /// blank.
        /// </summary>
        private readonly bool useTearing;
        /// <summary>
        /// Point-sampling copy effect, used unless the back buffer is Extended and
        /// linear10BitCorrect is false, in which case copyResizer is used.
        /// </summary>
        private readonly Effect11 copyPointResizer;
        private readonly Effect11 copyResizer;
        /// <summary>
        /// Two-frame blend effects, chosen by the same rule as the copy pair.
        /// </summary>
        private readonly Effect11 blendPointResizer;
        private readonly Effect11 blendResizer;

        /// <summary>
        /// Both are filled lazily by DxgiDevice and DxgiAdapter and disposed in Dispose.
        /// </summary>
        private Adapter adapterCached;
        private Device1 deviceCached;
        /// <summary>
        /// Wraps swap chain buffer 0; created in SetRendererRenderTargets and set to null by
        /// OnRendererRenderTargetsDiscarded.
        /// </summary>
        private RenderTarget backBuffer;
        private readonly Adapter outputAdapter;
        /// <summary>
        /// Its DesktopBounds supply the mode size for exclusive fullscreen.
        /// </summary>
        private readonly Output output;
        private DepthStencilState depthStencilState;
        private BlendState blendState;

        /// <summary>
        /// Created on the first InitSwapChain, then re-pointed at each new swap chain with ResetEx.
        /// </summary>
        private DxgiPresenter presenter;

        private bool disposed;

        private static readonly InputElement[] InputElements;

        /// <summary>
        /// Slots are addressed by each renderer target's Index, not by its position in the array
        /// passed in.
        /// </summary>
        private RenderTarget[] inputRenderTargets;
        private Buffer vertexBuffer;

        private readonly bool linear10BitCorrect;
        private bool fullScreenWindowed;
        /// <summary>
        /// Last client size given to ResizeSwapChain; SetupVertexBuffer divides by it.
        /// </summary>
        private Size clientSize;
        /// <summary>
        /// Only changes which composer type is reported.
        /// </summary>
        private readonly bool customDesktopSize;

        public event DeviceLostEventHandler DeviceLost;

        /// <summary>
        /// Lets callers compare a Present result with DXGI's WasStillDrawing without referencing
        /// DXGI themselves.
        /// </summary>
        public Result ErrorWasStillDrawingResult
        {
            get { return SharpDX.DXGI.ResultCode.WasStillDrawing; }
        }

        public FrameComposerType FrameComposerType
        {
            get { return customDesktopSize ? FrameComposerType.Dx11Split : FrameComposerType.Dx11; }
        }

        public BitDepth CurrentOutputBitDepth { get; private set; }

        public bool IsBackBufferLinearColored
        {
            // True exactly when RenderToBackBuffer picks the filtered effects rather than the
            // point-sampling ones.
            get { return CurrentOutputBitDepth == BitDepth.Extended && !linear10BitCorrect; }
        }

        public int WindowedBackBufferSize { get; set; }
        public int ExclusiveBackBufferSize { get; set; }

        public Device Device { get; private set; }

        public Device1 DxgiDevice
        {
            // Queried once from Device and cached; DxgiAdapter derives from it in the same way.
            get { return deviceCached ?? (deviceCached = Device.QueryInterface<Device1>()); }
        }

        public Adapter DxgiAdapter
        {
            get { return adapterCached ?? (adapterCached = DxgiDevice.GetParent<Adapter>()); }
        }

        public SwapChain SwapChain { get; private set; }

        private int BackBufferSize
        {
            // Buffer count for the swap chain; fullScreenWindowed is true for windowed
            // presentation and picks the windowed count.
            get { return fullScreenWindowed ? WindowedBackBufferSize : ExclusiveBackBufferSize; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Finalizer path; runs the same release sequence as Dispose.
        /// </summary>
        ~FrameComposer()
        {
            Dispose(false);
        }

        #endregion

        #region Public methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Either rebuilds the swap chain (modeSwitch) or resizes its buffers in place, then
        /// reapplies device states; device errors are reported through HandleDeviceError and then
        /// rethrown.
        /// </summary>
        public void ResizeSwapChain(bool windowed, bool modeSwitch, Size clientSize, BitDepth bitDepth)
        {
            fullScreenWindowed = windowed;
            this.clientSize = clientSize;
            try
            {
                // DXGI refuses to resize or release buffers that the pipeline still references, so
                // state is cleared, commands are flushed and the GPU is drained first.
                Device.ImmediateContext.ClearState();
                Device.ImmediateContext.Flush();
                FlushGpu();
                if (modeSwitch)
                {
                    if (!windowed)
                    {
                        Trace.WriteLine("Transiting to exclusive fullscreen...");
                    }
                    DeinitSwapChain();
                    InitSwapChain(windowed, clientSize, bitDepth);
                    // The reported depth is Integer whenever windowed, even though the swap chain
                    // format came from bitDepth; for example, windowed with Extended still reports
                    // Integer.
                    CurrentOutputBitDepth = windowed ? BitDepth.Integer : bitDepth;
                }
                else
                {
                    // A zero dimension, as from a minimized window, skips the resize and also
                    // skips SetupDeviceStates.
                    if (clientSize.Width == 0 || clientSize.Height == 0)
                        return;

                    // Format.Unknown keeps the existing buffer format; only the count and size
                    // change.
                    SwapChain.ResizeBuffers(BackBufferSize, clientSize.Width, clientSize.Height, Format.Unknown,
                                            SwapChainFlags.None);
                }
                Device.ImmediateContext.ClearState();
                Device.ImmediateContext.Flush();
                // ClearState above wiped the bound depth, blend and rasterizer states, so they
                // must be set again.
                SetupDeviceStates();
            }
            catch (SharpDXException e)
            {
                HandleDeviceError(e.ResultCode);
                throw;
            }
        }

        /// <summary>
        /// The array must hold Index values that are distinct and within 0..n-1; for example,
        /// targets with Index 2, 0, 1 fill slots 2, 0, 1, while an out-of-range Index throws.
        /// </summary>
        public void SetRendererRenderTargets(D3D9VideoRenderer.RenderTarget[] rendererRenderTargets)
        {
            int n = rendererRenderTargets.Length;

            inputRenderTargets = new RenderTarget[n];

            for (int i = 0; i < n; i++)
            {
                D3D9VideoRenderer.RenderTarget rendererRenderTarget = rendererRenderTargets[i];
                int index = rendererRenderTarget.Index;

                inputRenderTargets[index] = OpenSharedRenderTarget(rendererRenderTarget.SharedHandle);
            }

            // Buffer 0 of the current swap chain becomes the render target for every later draw
            // until it is discarded.
            backBuffer = new RenderTarget(Device, Resource.FromSwapChain<Texture2D>(SwapChain, 0));
        }

        public void OnRendererRenderTargetsDiscarded()
        {
            SafeDispose.Dispose(inputRenderTargets);
            inputRenderTargets = null;

            SafeDispose.Dispose(ref backBuffer);
        }

        public void ClearBackBuffer()
        {
            // Requires SetRendererRenderTargets to have run since the last discard.
            if (backBuffer == null) throw new InvalidOperationException("No backbuffer");

            SetRenderTarget(backBuffer);
            Device.ImmediateContext.ClearRenderTargetView(backBuffer.RenderTargetView, Color.Black);
        }

        public void RenderToBackBuffer(D3D9VideoRenderer.RenderTarget rendererRenderTarget, BitDepth backBufferBitDepth,
                                       Action actionAfterRender = null)
        {
            int index = rendererRenderTarget.Index;
            // The filtered effect is used only for an Extended back buffer without
            // linear10BitCorrect; all other depths use point sampling.
            Effect11 copyResizer = backBufferBitDepth == BitDepth.Extended && !linear10BitCorrect
                                       ? this.copyResizer
                                       : this.copyPointResizer;

            // Render binds the back buffer, clears it to black and draws the quad, then runs
            // actionAfterRender if it is given.
            copyResizer.SetTextureConstant("videoTexture", inputRenderTargets[index].Texture2D);
            Render(backBuffer, vertexBuffer, copyResizer, actionAfterRender);
        }

        public void RenderToBackBuffer(D3D9VideoRenderer.RenderTarget renderTarget1, D3D9VideoRenderer.RenderTarget renderTarget2,
                                       float blendFactor, BitDepth backBufferBitDepth, Action actionAfterRender = null)
        {
            int index1 = renderTarget1.Index;
            int index2 = renderTarget2.Index;
            Effect11 blendResizer = backBufferBitDepth == BitDepth.Extended && !linear10BitCorrect
                                        ? this.blendResizer
                                        : this.blendPointResizer;

            // Both source frames and the blend factor go to the shader as named constants; how
            // blendFactor weights the frames is decided in the effect.
            blendResizer.SetTextureConstant("frame0", inputRenderTargets[index1].Texture2D);
            blendResizer.SetTextureConstant("frame1", inputRenderTargets[index2].Texture2D);
            blendResizer.SetConstant("blendFactor", blendFactor);
            Render(backBuffer, vertexBuffer, blendResizer, actionAfterRender);
        }

        public void FlushGpu()
        {
            FlushGpu(Device);
        }

        /// <summary>
        /// Flushes pending commands so the present sees the whole frame, then presents with sync
        /// interval 0 only for windowed tearing and 1 otherwise; the duration comes from the
        /// presenter in QPC ticks.
        /// </summary>
        public Result Present(out long presentDurationQpc)
        {
            Device.ImmediateContext.Flush();
            var result = presenter.PresentEx(fullScreenWindowed && useTearing ? 0 : 1);
            presentDurationQpc = presenter.LastPresentDurationQpc;
            return result;
        }

        public bool HandleDeviceError(Result result)
        {
            // Only device removal is handled here, by tracing the reason and raising DeviceLost;
            // any other result returns false for the caller to deal with.
            if (result != SharpDX.DXGI.ResultCode.DeviceRemoved)
                return false;

            Trace.WriteLine(Device.DeviceRemovedReason.ToString());
            HandleDeviceLost(new DeviceLostEventArgs(DeviceState.Lost));
            return true;
        }

        public void SetupVertexBuffer(int width, int height)
        {
            // Scales the quad relative to the client area; for example, a 960-pixel-wide video in
            // a 1920-wide client gives s = 0.5, a centered quad from -0.5 to 0.5 in clip space.
            float s = (float) width/clientSize.Width; // Scale normalized clip coords
            float t = (float) height/clientSize.Height;
            vertexBuffer = CreateVertexBuffer(width, height, s, t);
        }

        public void DiscardVertexBuffer()
        {
            SafeDispose.Dispose(ref vertexBuffer);
        }

        public IQuad CreateQuad()
        {
            return new Quad(this);
        }

        public IFont CreateFont(FontDescription fontDescription)
        {
            return new Font(this, fontDescription);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases the effects, presenter, swap chain (after leaving fullscreen), states, output
        /// and adapters, then the device; the disposing flag does not change this path, and the
        /// disposed flag makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            SafeDispose.Dispose(copyPointResizer);
            SafeDispose.Dispose(copyResizer);
            SafeDispose.Dispose(blendPointResizer);
            SafeDispose.Dispose(blendResizer);

            SafeDispose.Dispose(presenter);

            DeinitSwapChain();

            SafeDispose.Dispose(blendState);
            SafeDispose.Dispose(depthStencilState);
            SafeDispose.Dispose(output);
            SafeDispose.Dispose(outputAdapter);

            SafeDispose.Dispose(deviceCached);
            SafeDispose.Dispose(adapterCached);

            // Dispose the device last since other IDisposables depend on it being still alive.
            SafeDispose.Dispose(Device);

            disposed = true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Binds an input layout built from the effect's signature for InputElements, a
        /// triangle-strip topology and the vertex buffer in slot 0.
        /// </summary>
        private void DefineDrawing(Effect11 eff, Buffer vertexBuffer)
        {
            Device.ImmediateContext.InputAssembler.InputLayout = eff.GetInputLayout(InputElements);
            Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                                                                    new VertexBufferBinding(vertexBuffer, Vertex10.Size,
                                                                                            0));
        }

        /// <summary>
        /// Finds the DXGI adapter and output showing the same monitor as the D3D9 adapter ordinal;
        /// it throws if the ordinal is past AdapterCount or if no output has that monitor handle.
        /// </summary>
        private void GetAdapterAndOutput(int AdapterOrdinal, out Adapter adapter, out Output output)
        {
            if (deviceDx9.Direct3D.AdapterCount <= AdapterOrdinal)
            {
                throw new ArgumentOutOfRangeException("AdapterOrdinal");
            }

            var monitor = deviceDx9.Direct3D.GetAdapterMonitor(AdapterOrdinal);
            using (var factory = new Factory1())
            {
                foreach (var currentAdapter in factory.Adapters1)
                {
                    foreach (var currentOutput in currentAdapter.Outputs)
                    {
                        if (currentOutput.Description.MonitorHandle != monitor)
                            continue;

                        adapter = currentAdapter;
                        output = currentOutput;
                        return;
                    }
                }
            }

            throw new ArgumentOutOfRangeException("AdapterOrdinal");
        }

        /// <summary>
        /// The factory is taken from the device's own adapter so that the swap chain belongs to the
        /// same adapter as Device.
        /// </summary>
        private void InitSwapChain(bool windowed, Size clientSize, BitDepth bitDepth)
        {
            var swapChainDescription = MakeSwapChainDescription(windowed, clientSize, GetSwapChainFormat(bitDepth));

            using (var factory = DxgiAdapter.GetParent<Factory>())
            {
                SwapChain = new SwapChain(factory, Device, swapChainDescription);
            }
            using (var factory = SwapChain.GetParent<Factory>())
            {
                // IgnoreAll stops DXGI from reacting to Alt+Enter and other window messages on its
                // own, leaving mode switches to ResizeSwapChain.
                factory.MakeWindowAssociation(windowed ? windowedWindow : exclusiveWindow,
                                              WindowAssociationFlags.IgnoreAll);
            }

            if (presenter == null)
            {
                presenter = new DxgiPresenter(SwapChain);
            }
            else
            {
                presenter.ResetEx(SwapChain);
            }
        }

        /// <summary>
        /// The depth-stencil and blend states are created once and reused; the rasterizer state is
        /// created anew on each call.
        /// </summary>
        private void SetupDeviceStates()
        {
            if (depthStencilState == null)
            {
                var depthStencilStateDesc = new DepthStencilStateDescription
                {
                    IsDepthEnabled = false,
                    IsStencilEnabled = false,
                    DepthWriteMask = DepthWriteMask.All,
                    DepthComparison = Comparison.Less
                };
                depthStencilState = new DepthStencilState(Device, depthStencilStateDesc);
            }
            Device.ImmediateContext.OutputMerger.SetDepthStencilState(depthStencilState);

            if (blendState == null)
            {
                // Standard alpha blending: color = source × source alpha + destination × (1 −
                // source alpha), while the written alpha is the source alpha.
                var blendDesc = new BlendStateDescription();
                blendDesc.RenderTarget[0].IsBlendEnabled = true;
                blendDesc.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
                blendDesc.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
                blendDesc.RenderTarget[0].BlendOperation = BlendOperation.Add;
                blendDesc.RenderTarget[0].SourceAlphaBlend = BlendOption.One;
                blendDesc.RenderTarget[0].DestinationAlphaBlend = BlendOption.Zero;
                blendDesc.RenderTarget[0].AlphaBlendOperation = BlendOperation.Add;
                blendDesc.RenderTarget[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
                blendState = new BlendState(Device, blendDesc);
            }
            Device.ImmediateContext.OutputMerger.SetBlendState(blendState);

            var rasterizerStateDesc = new RasterizerStateDescription
            {
                CullMode = CullMode.None,
                FillMode = FillMode.Solid,
                IsFrontCounterClockwise = true,
                DepthBias = 0,
                DepthBiasClamp = 0,
                SlopeScaledDepthBias = 0,
                IsDepthClipEnabled = false,
            };
            Device.ImmediateContext.Rasterizer.State = new RasterizerState(Device, rasterizerStateDesc);

            // 7 is the top of DXGI's GPU thread priority range of −7 to 7; up to 4 frames may be
            // queued ahead of display.
            DxgiDevice.GPUThreadPriority = 7;
            DxgiDevice.MaximumFrameLatency = 4;
        }

        /// <summary>
        /// Maps the requested depth to a swap chain format: 10-bit UNorm, 8-bit BGRA or 16-bit
        /// float; any other value throws.
        /// </summary>
        private static Format GetSwapChainFormat(BitDepth bitDepth)
        {
            switch (bitDepth)
            {
                case BitDepth.Preferred:
                    return Format.R10G10B10A2_UNorm;
                case BitDepth.Integer:
                    return Format.B8G8R8A8_UNorm;
                case BitDepth.Extended:
                    return Format.R16G16B16A16_Float;
                default:
                    throw new ArgumentOutOfRangeException("bitDepth");
            }
        }

        /// <summary>
        /// Exclusive mode takes its mode size from the monitor's desktop bounds, and windowed mode
        /// from the client size; a zero Rational leaves the refresh rate to DXGI.
        /// </summary>
        private SwapChainDescription MakeSwapChainDescription(bool windowed, Size clientSize, Format format)
        {
            int refreshWidth, refreshHeight;
            IntPtr outputHandle;
            if (!windowed)
            {
                var monitorRect = output.Description.DesktopBounds;
                refreshWidth = monitorRect.Width;
                refreshHeight = monitorRect.Height;
                outputHandle = exclusiveWindow;
            }
            else
            {
                refreshWidth = clientSize.Width;
                refreshHeight = clientSize.Height;
                outputHandle = windowedWindow;
            }

            return new SwapChainDescription
            {
                BufferCount = BackBufferSize,
                ModeDescription = new ModeDescription(refreshWidth, refreshHeight, new Rational(), format),
                IsWindowed = windowed,
                OutputHandle = outputHandle,
                SampleDescription = new SampleDescription(1, 0),
                Flags = SwapChainFlags.None,
                SwapEffect = useFlipModel & windowed ? SwapEffect.FlipSequential : SwapEffect.Discard,
                Usage = Usage.RenderTargetOutput
            };
        }

        /// <summary>
        /// Does nothing if no swap chain exists; a swap chain must leave fullscreen before it is
        /// released, which is why SetFullscreenState comes before Dispose.
        /// </summary>
        private void DeinitSwapChain()
        {
            if (SwapChain == null)
                return;

            SwapChain.SetFullscreenState(false, null);
            SwapChain.Dispose();
            SwapChain = null;
            Device.ImmediateContext.ClearState();
            Device.ImmediateContext.Flush();
        }

        /// <summary>
        /// Opens a texture shared from another device by its handle and wraps it for rendering and
        /// sampling.
        /// </summary>
        private RenderTarget OpenSharedRenderTarget(IntPtr sharedHandle)
        {
            var texture = Device.OpenSharedResource<Texture2D>(sharedHandle);
            return new RenderTarget(Device, texture);
        }

        /// <summary>
        /// The viewport always covers the whole target texture.
        /// </summary>
        private void SetRenderTarget(RenderTarget renderTarget)
        {
            Device.ImmediateContext.OutputMerger.SetTargets(renderTarget.RenderTargetView);

            var desc = renderTarget.Texture2D.Description;
            Device.ImmediateContext.Rasterizer.SetViewport(new ViewportF(0, 0, desc.Width, desc.Height));
        }

        private void Render(RenderTarget renderTarget, Buffer vertexBuffer, Effect11 resize,
                            Action actionAfterRender = null)
        {
            // Layout and vertex buffer are bound before the target because both depend on the
            // effect passed in.
            DefineDrawing(resize, vertexBuffer);
            SetRenderTarget(renderTarget);
            Device.ImmediateContext.ClearRenderTargetView(renderTarget.RenderTargetView, Color.Black);

            resize.Pass.Apply(Device.ImmediateContext);
            // Four vertices in a triangle strip form the two triangles of the quad.
            Device.ImmediateContext.Draw(4, 0);

            if (actionAfterRender == null)
                return;

            actionAfterRender();
        }

        /// <summary>
        /// The texture coordinates run from 0 to 1 with V = 1 at the bottom, because texture rows
        /// start at the top.
        /// </summary>
        private Buffer CreateVertexBuffer(int width, int height, float s,
                                          float t)
        {
            // The offset is 1% of a texel; for example, a width of 1920 gives dx ≈ 5.2e-6 added to
            // every U coordinate.
            float dx = 0.01f/width;
            float dy = 0.01f/height;
            return Buffer.Create(Device, BindFlags.VertexBuffer, new[]
            {
                new Vertex11 // Lower left
                {
                    Pos = new Vector4(-s, -t, 0, 1),
                    TexPos = new Vector2(0 + dx, 1 + dy)
                    },
                new Vertex11 // Upper left
                {
                    Pos = new Vector4(-s, +t, 0, 1),
                    TexPos = new Vector2(0 + dx, 0 + dy)
                    },
                new Vertex11 // Lower right
                {
                    Pos = new Vector4(+s, -t, 0, 1),
                    TexPos = new Vector2(1 + dx, 1 + dy)
                    },
                new Vertex11 // Upper right
                {
                    Pos = new Vector4(+s, +t, 0, 1),
                    TexPos = new Vector2(1 + dx, 0 + dy)
                    }
            });
        }

        /// <summary>
        /// Places an event query after all submitted work and polls until the GPU reaches it;
        /// returns at once if it is already done.
        /// </summary>
        private static void FlushGpu(Device device)
        {
            using (var query = new SharpDX.Direct3D11.Query(device, new QueryDescription {Type = QueryType.Event}))
            {
                device.ImmediateContext.Flush();
                device.ImmediateContext.End(query);
                if (device.ImmediateContext.IsDataAvailable(query))
                    return;

                int count = 0;
                do
                {
                    // Iterations 0, 25, 50 and so on sleep through HighResTimer and the rest only
                    // yield, so the first wait always sleeps.
                    if (count++%25 == 0)
                    {
                        HighResTimer.Sleep(500);
                    }
                    else
                    {
                        Thread.Yield();
                    }
                } while (!device.ImmediateContext.IsDataAvailable(query));
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raises DeviceLost to any subscribers; it does nothing when there are none.
        /// </summary>
        protected virtual void HandleDeviceLost(DeviceLostEventArgs e)
        {
            if (DeviceLost != null)
            {
                DeviceLost(this, e);
            }
        }

        #endregion

        #region Static constructors

        /// <summary>
        /// The vertex input description is built once for all instances and passed to each effect's
        /// GetInputLayout.
        /// </summary>
        static FrameComposer()
        {
            InputElements = Vertex11.GetInputElements();
        }

        #endregion
    }
}
