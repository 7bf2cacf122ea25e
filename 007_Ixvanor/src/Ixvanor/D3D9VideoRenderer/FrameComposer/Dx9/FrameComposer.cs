/*
 * Presents video frames through a Direct3D 9Ex device that it creates and owns on the video
 * window. Construction builds the device, fixed render states, a vertex declaration, a presenter
 * and a shader pair. The caller then supplies render targets through SetRendererRenderTargets and
 * a quad through SetupVertexBuffer before any RenderToBackBuffer call. Each render call binds the
 * captured back buffer, clears it to black and draws a textured or shader-blended quad, and
 * Present then queues that frame without waiting. ResizeSwapChain resets the presenter for
 * windowed or exclusive output, and HandleDeviceError turns lost or not-reset results into
 * DeviceState changes and the DeviceLost event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Ixvanor.Logging;
using Ixvanor.RenderScript;
using Ixvanor.Utilities;
using Ixvanor.Utilities.Timer.HighResolution;
using Ixvanor.VideoFrameServices;
using SharpDX;
using SharpDX.Direct3D9;
using Color = SharpDX.Color;
using Query = SharpDX.Direct3D9.Query;
using ResultCode = SharpDX.Direct3D9.ResultCode;
using FontDescription = SharpDX.Direct3D9.FontDescription;
using Surface = SharpDX.Direct3D9.Surface;
using VertexShader = Ixvanor.D3D9VideoRenderer.Shader.VertexShader;
using PixelShader = Ixvanor.D3D9VideoRenderer.Shader.PixelShader;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9
{
    public class FrameComposer : IFrameComposer
    {
        /// <summary>
        /// Raised by HandleDeviceLost with the new DeviceState; Dispose(true) drops all
        /// subscribers.
        /// </summary>
        public event DeviceLostEventHandler DeviceLost;

        /// <summary>
        /// Matches the result Present can return when the GPU is still busy, because Present uses
        /// DoNotWait.
        /// </summary>
        public Result ErrorWasStillDrawingResult
        {
            get { return ResultCode.WasStillDrawing; }
        }

        public FrameComposerType FrameComposerType
        {
            get { return FrameComposerType.Direct3D9Ex; }
        }

        /// <summary>
        /// Set to EightBits at device creation and on windowed resets; only an exclusive reset with
        /// 10-bit support and a request other than EightBits gives TenBits.
        /// </summary>
        public BitDepth CurrentOutputBitDepth { get; private set; }

        public bool IsBackBufferLinearColored
        {
            get { return false; }
        }

        /// <summary>
        /// Back buffer counts read by CreatePresentParameters; both are still zero while the
        /// constructor creates the device, and Direct3D 9 treats a count of zero as one.
        /// </summary>
        public int WindowedBackBufferSize { get; set; }

        public int ExclusiveBackBufferSize { get; set; }

        public DeviceEx Device { get; private set; }

        /// <summary>
        /// Set to Lost or Reset by HandleDeviceError, and also settable from outside.
        /// </summary>
        public DeviceState DeviceState { get; set; }

        public bool Has10BitSupport { get; private set; }

        private readonly Direct3DEx m_Direct3D9;

        private const CreateFlags FlagsHardware = CreateFlags.FpuPreserve |
                                                  CreateFlags.HardwareVertexProcessing |
                                                  CreateFlags.Multithreaded;

        private readonly int m_AdapterNumber;

        private readonly IntPtr m_AdapterWindow;

        private readonly bool m_BufferedPresent;

        private readonly bool m_TripleBuffer;

        private readonly IntPtr m_Handle;

        /// <summary>
        /// Back buffer surface captured by SetRendererRenderTargets; it is null until then and
        /// after OnRendererRenderTargetsDiscarded, which is what ClearBackBuffer checks.
        /// </summary>
        private Surface m_DefaultRenderTarget;

        /// <summary>
        /// Adapter display mode read once at construction; its format becomes the windowed back
        /// buffer format.
        /// </summary>
        private DisplayMode m_CurrentMode;

        private bool disposed;

        private PresentParameters m_Parameters;

        private Presenter m_Presenter;

        /// <summary>
        /// Wrappers stored at each renderer target's Index, so both RenderToBackBuffer overloads
        /// look them up by that number.
        /// </summary>
        private RenderTarget[] m_RenderTargets;

        private VertexDeclaration m_VertexDecl;

        private VertexBuffer m_VertexBuffer;

        /// <summary>
        /// Client size that SetupVertexBuffer divides by; it is updated on every resize, but the
        /// quad only changes when SetupVertexBuffer runs again.
        /// </summary>
        private Size m_ViewportSize;

        private VertexShader m_VertexShader;

        private PixelShader m_PixelShader;

        /// <summary>
        /// Creates its own Direct3D 9Ex device on the video window; the full-screen window is used
        /// for exclusive mode. The windowed back buffer takes the adapter's current display mode
        /// format, and 10-bit output is offered only when the adapter accepts an A2R10G10B10
        /// full-screen mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FrameComposer(int adapterNumber, IntPtr handle, IntPtr adapterWindow, Size clientSize,
            bool bufferedPresent, bool tripleBuffer)
        {
            m_AdapterNumber = adapterNumber;
            m_Handle = handle;
            m_AdapterWindow = adapterWindow;
            m_BufferedPresent = bufferedPresent;
            m_TripleBuffer = tripleBuffer;
            m_Direct3D9 = new Direct3DEx();
            // Read before CreateDevice because CreatePresentParameters uses its format for the
            // windowed back buffer.
            m_CurrentMode = m_Direct3D9.GetAdapterDisplayMode(adapterNumber);
            Has10BitSupport = m_Direct3D9.CheckDeviceType(adapterNumber, SharpDX.Direct3D9.DeviceType.Hardware,
                Format.A2R10G10B10, Format.A2R10G10B10, false);
            m_ViewportSize = clientSize;
            // The device always starts windowed at eight bits; exclusive mode is reached only
            // through ResizeSwapChain.
            CreateDevice(GetBufferedPresenterFlags(), clientSize, BitDepth.EightBits);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~FrameComposer()
        {
            Dispose(false);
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
            // Guards against repeat calls from Dispose and the finalizer.
            if (disposed)
                return;

            // Event subscribers are managed objects, so they are released only on explicit
            // disposal, not from the finalizer.
            if (disposing)
            {
                DeviceLost = null;
            }

            // Resources made on the device are released before the device, and the device before
            // the Direct3DEx object that created it.
            DiscardVertexBuffer();
            OnRendererRenderTargetsDiscarded();
            SafeDispose.Dispose(m_VertexDecl);
            SafeDispose.Dispose(m_Presenter);
            SafeDispose.Dispose(m_VertexShader);
            SafeDispose.Dispose(m_PixelShader);
            SafeDispose.Dispose(Device);
            SafeDispose.Dispose(m_Direct3D9);

            disposed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResizeSwapChain(bool windowed, bool modeSwitch, Size clientSize, BitDepth bitDepth)
        {
            m_ViewportSize = clientSize;
            // Only the exclusive branch passes a display mode built from these parameters, so a
            // full-screen reset switches the monitor to the back buffer's size and format.
            var d3Dppv = CreatePresentParameters(windowed, clientSize, bitDepth);
            if (windowed)
            {
                m_Presenter.ResetEx(ref d3Dppv);
                CurrentOutputBitDepth = BitDepth.EightBits;
            }
            else
            {
                Trace.WriteLine("Resizing swap chain... FOO");
                var displayMode = GetDisplayMode(d3Dppv);
                m_Presenter.ResetEx(ref d3Dppv, displayMode);
                // Mirrors the format choice in CreatePresentParameters: a TenBits request on an
                // adapter without A2R10G10B10 support gets X8R8G8B8 and reports EightBits.
                CurrentOutputBitDepth = Has10BitSupport && bitDepth != BitDepth.EightBits
                    ? BitDepth.TenBits
                    : BitDepth.EightBits;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRendererRenderTargets(global::Ixvanor.D3D9VideoRenderer.RenderTarget[] rendererRenderTargets)
        {
            // The array is sized by the input count and filled by each target's Index, so indices
            // must be unique and run from 0 to count minus one; an index at or past count throws,
            // and a repeated one leaves some slot null.
            var count = rendererRenderTargets.Length;
            m_RenderTargets = new RenderTarget[count];
            for (int i = 0; i < count; i++)
            {
                var rendererRenderTarget = rendererRenderTargets[i];
                var index = rendererRenderTarget.Index;
                m_RenderTargets[index] = new RenderTarget(Device, rendererRenderTarget);
            }
            // Taken after the wrappers are built; every render path in this class binds only this
            // surface to slot 0, so it stays the back buffer.
            m_DefaultRenderTarget = Device.GetRenderTarget(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRendererRenderTargetsDiscarded()
        {
            // Nothing is released before the first SetRendererRenderTargets; Dispose also relies
            // on this early return.
            if (m_RenderTargets == null)
                return;

            for (int i = 0; i < m_RenderTargets.Length; i++)
            {
                SafeDispose.Dispose(ref m_RenderTargets[i]);
            }
            // The back buffer reference has to be let go before a device reset, and the next
            // SetRendererRenderTargets takes it again.
            SafeDispose.Dispose(ref m_DefaultRenderTarget);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearBackBuffer()
        {
            // Guards against use before SetRendererRenderTargets or after the targets were
            // discarded.
            if (m_DefaultRenderTarget == null)
                throw new InvalidOperationException("Pipeline not initialised");
            Device.SetRenderTarget(0, m_DefaultRenderTarget);
            Device.Clear(ClearFlags.Target, (ColorBGRA) Color.Black, 1.0f, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderToBackBuffer(global::Ixvanor.D3D9VideoRenderer.RenderTarget rendererRenderTarget,
                                       BitDepth backBufferBitDepth, Action actionAfterRender = null)
        {
            // Draws this target's texture with no shaders bound, so the fixed-function pipeline
            // samples stage 0 across the quad.
            var index = rendererRenderTarget.Index;
            RenderToRenderTarget(m_DefaultRenderTarget, m_RenderTargets[index].Texture, m_VertexBuffer, actionAfterRender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderToBackBuffer(global::Ixvanor.D3D9VideoRenderer.RenderTarget renderTarget1, global::Ixvanor.D3D9VideoRenderer.RenderTarget renderTarget2,
                                       float blendFactor, BitDepth backBufferBitDepth, Action actionAfterRender = null)
        {
            var index1 = renderTarget1.Index;
            var index2 = renderTarget2.Index;

            // The two textures and the factor reach the pixel shader as named constants before
            // drawing; the quad from SetupVertexBuffer must already exist.
            m_PixelShader.SetTextureConstant("blendLhs", m_RenderTargets[index1].Texture, true);
            m_PixelShader.SetTextureConstant("blendRhs", m_RenderTargets[index2].Texture, true);
            m_PixelShader.SetConstant("blendFactor", blendFactor, true);

            RenderToRenderTarget(m_DefaultRenderTarget, m_VertexBuffer, m_VertexShader, m_PixelShader, actionAfterRender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FlushGpu()
        {
            FlushGpu(Device);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result Present(out long presentDurationQpc)
        {
            // With DoNotWait the call returns WasStillDrawing instead of blocking when the GPU
            // cannot take another frame yet.
            var result = m_Presenter.PresentEx(SharpDX.Direct3D9.Present.DoNotWait);
            // Copied from the presenter whatever the result of the present was.
            presentDurationQpc = m_Presenter.LastPresentDurationQpc;
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HandleDeviceError(Result result)
        {
            // Only two results are handled: DeviceLost moves to Lost and DeviceNotReset moves to
            // Reset, each raising DeviceLost; any other result returns false and is left to the
            // caller.
            if (result == ResultCode.DeviceLost)
            {
                DeviceState = DeviceState.Lost;
                HandleDeviceLost(new DeviceLostEventArgs(DeviceState));
                return true;
            }
            else if (result == ResultCode.DeviceNotReset)
            {
                DeviceState = DeviceState.Reset;
                HandleDeviceLost(new DeviceLostEventArgs(DeviceState));
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupVertexBuffer(int width, int height)
        {
            // Sizes the quad as a fraction of the viewport in clip space, where -1 to 1 spans it;
            // a 960x540 video in a 1920x1080 client gives 0.5 and 0.5, a centred quad half as wide
            // and half as high.
            var normW = width/(float) m_ViewportSize.Width;
            var normH = height/(float) m_ViewportSize.Height;
            m_VertexBuffer = CreateVertexBuffer(width, height, normW, normH);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardVertexBuffer()
        {
            SafeDispose.Dispose(ref m_VertexBuffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQuad CreateQuad()
        {
            return new Quad(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IFont CreateFont(global::Ixvanor.D3D9VideoRenderer.FrameComposer.FontDescription fontDescription)
        {
            // Copies each field across and casts the enums by value, so both sets of font enums
            // must share their numbering.
            var description = new SharpDX.Direct3D9.FontDescription
                {
                    Height = fontDescription.Height,
                    Width = fontDescription.Width,
                    Weight = (SharpDX.Direct3D9.FontWeight) fontDescription.Weight,
                    MipLevels = fontDescription.MipLevels,
                    Italic = fontDescription.Italic,
                    CharacterSet = (SharpDX.Direct3D9.FontCharacterSet) fontDescription.CharacterSet,
                    OutputPrecision = (SharpDX.Direct3D9.FontPrecision) fontDescription.OutputPrecision,
                    Quality = (SharpDX.Direct3D9.FontQuality) fontDescription.Quality,
                    PitchAndFamily = (SharpDX.Direct3D9.FontPitchAndFamily) fontDescription.PitchAndFamily,
                    FaceName = fontDescription.FaceName,
                };
            return new Font(this, description);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static CreateFlags GetBufferedPresenterFlags()
        {
            // NoWindowChanges keeps Direct3D from changing the focus window, which stays under the
            // application's control.
            return FlagsHardware | CreateFlags.NoWindowChanges;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateDevice(CreateFlags createFlags, Size destClientSize, BitDepth bitDepth)
        {
            // The device is created windowed, so bitDepth only matters on the exclusive branch of
            // CreatePresentParameters, which is not taken here.
            CurrentOutputBitDepth = BitDepth.EightBits;
            
            m_Parameters = CreatePresentParameters(true, destClientSize, bitDepth);
            Device = new DeviceEx(m_Direct3D9, m_AdapterNumber, SharpDX.Direct3D9.DeviceType.Hardware, m_Handle,
                                  createFlags, m_Parameters);
            

            // Render states are set before the resources below and before any draw; they suit a
            // single textured, alpha-blended quad.
            ConfigureDevice();
            // Must match the Vertex layout, because SetStreamSource steps through the buffer by
            // Vertex.Size.
            m_VertexDecl = new VertexDeclaration(Device, Vertex.VERTEX_ELEMENTS);
            m_Presenter = new Presenter(Device);

            // Shaders are loaded last, once the device exists; the blend overload of
            // RenderToBackBuffer binds both of them.
            m_VertexShader = new VertexShader(Device, "ro.mrv", false);
            m_PixelShader = new PixelShader(Device, "ro.mrp", loadFromResource: true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConfigureDevice()
        {
            // Backface culling off
            Device.SetRenderState(RenderState.CullMode, Cull.None);
            // No Z-buffering
            Device.SetRenderState(RenderState.ZEnable, ZBufferType.DontUseZBuffer);

            // No Lighting, Dithering or Multisampling
            Device.SetRenderState(RenderState.Lighting, false);
            Device.SetRenderState(RenderState.DitherEnable, false);
            Device.SetRenderState(RenderState.MultisampleAntialias, false);

            // Enable Blending
            Device.SetRenderState(RenderState.AlphaBlendEnable, true);
            Device.SetRenderState(RenderState.BlendOperation, BlendOperation.Add);
            Device.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
            Device.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);

            // Set Texture Clamp Uv
            Device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Clamp);
            Device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Clamp);

            // No mipmap filtering
            Device.SetSamplerState(0, SamplerState.MipFilter, TextureFilter.None);

            // GPU options
            Device.GPUThreadPriority = 7;
            // Up to four frames may be queued before the device blocks; the priority of 7 above is
            // the highest value Direct3D 9Ex accepts.
            Device.MaximumFrameLatency = 4;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DisplayModeEx GetDisplayMode(PresentParameters parameters)
        {
            // Only size and format are set, so refresh rate and scanline ordering keep their
            // defaults.
            var displayMode = new DisplayModeEx
                {
                    Format = parameters.BackBufferFormat,
                    Height = parameters.BackBufferHeight,
                    Width = parameters.BackBufferWidth,
                };
            return displayMode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PresentParameters CreatePresentParameters(bool windowed, Size destClientSize, BitDepth bitDepth)
        {
            int width;
            int height;
            IntPtr hWnd;
            // Exclusive output covers the whole monitor of the adapter and uses the adapter
            // window; windowed output uses the client size and the video window.
            if (!windowed)
            {
                var monitorInfo = GetMonitorInfo(m_AdapterNumber);
                var monitor = (System.Drawing.Rectangle) monitorInfo.Monitor;
                width = monitor.Width;
                height = monitor.Height;
                hWnd = m_AdapterWindow;
            }
            else
            {
                width = destClientSize.Width;
                height = destClientSize.Height;
                hWnd = m_Handle;
            }

	        // FlipEx is valid only in windowed mode, hence the windowed test in the swap effect.
	        return new PresentParameters(width, height)
	            {
	                Windowed = windowed,
	                DeviceWindowHandle = hWnd,
	                SwapEffect = m_BufferedPresent && windowed ? SwapEffect.FlipEx : SwapEffect.Discard,
	                PresentationInterval = windowed && m_TripleBuffer
	                                           ? PresentInterval.Immediate
	                                           : PresentInterval.One,
	                BackBufferFormat = windowed
	                                       ? m_CurrentMode.Format
	                                       : Has10BitSupport && bitDepth != BitDepth.EightBits
	                                             ? Format.A2R10G10B10
	                                             : Format.X8R8G8B8,
	                BackBufferCount = windowed ? WindowedBackBufferSize : ExclusiveBackBufferSize,
	                EnableAutoDepthStencil = false,
	            };
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        private VertexBuffer CreateVertexBuffer(int width, int height, float normW, float normH)
        {
            // Four vertices in the default pool, so the buffer has to be rebuilt after a device
            // reset; Dynamic with Discard lets the whole buffer be rewritten at once.
            var vertexBuffer = new VertexBuffer(Device, Vertex.Size*4, Usage.Dynamic |
                                                                       Usage.WriteOnly, VertexFormat.None, Pool.Default);
            // Texture coordinates are offset by about half a texel.
            float depthOffsetW = 0.51f/width;
            // For a 1920x1080 source the offsets are about 0.000266 and 0.000472, each just over
            // half a texel.
            float depthOffsetH = 0.51f/height;

            // Offsets of zero lock the whole buffer, and Discard lets the driver hand back fresh
            // memory.
            DataStream vertexStream = vertexBuffer.Lock(0, 0, LockFlags.Discard);
            var v = new Vertex[4];
            // Corners run clockwise from top left (top-left, top-right, bottom-right, bottom-left)
            // with matching texture corners, the order the triangle fan expects.
            v[0] = new Vertex // Vertex 0
            {
                Pos = new Vector3(-normW, normH, 0.0f),
                TexPos = new Vector2(0 + depthOffsetW, 0 + depthOffsetH)
            };
            v[1] = new Vertex // Vertex 1
            {
                Pos = new Vector3(normW, normH, 0.0f),
                TexPos = new Vector2(1 + depthOffsetW, 0 + depthOffsetH)
            };
            v[2] = new Vertex // Vertex 2
            {
                Pos = new Vector3(normW, -normH, 0.0f),
                TexPos = new Vector2(1 + depthOffsetW, 1 + depthOffsetH)
            };
            v[3] = new Vertex // Vertex 3
            {
                Pos = new Vector3(-normW, -normH, 0.0f),
                TexPos = new Vector2(0 + depthOffsetW, 1 + depthOffsetH)
            };
            vertexStream.WriteRange(v);
            vertexBuffer.Unlock();
            return vertexBuffer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderToRenderTarget(Surface renderTarget, VertexBuffer vertexBuffer,
                                          VertexShader vertexShader, PixelShader pixelShader, Action actionAfterRender = null)
        {
            // No texture is bound on this path; the pixel shader reads its textures from the
            // constants set by the caller.
            RenderToRenderTargetNoTexture(renderTarget, vertexBuffer, vertexShader, pixelShader, actionAfterRender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderToRenderTarget(Surface renderTarget, Texture texture, VertexBuffer vertexBuffer,
                                          Action actionAfterRender = null)
        {
            // Stage 0 is what the fixed-function pipeline samples when both shaders are null.
            Device.SetTexture(0, texture);
            RenderToRenderTargetNoTexture(renderTarget, vertexBuffer, null, null, actionAfterRender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderToRenderTargetNoTexture(Surface renderTarget, VertexBuffer vertexBuffer,
                                                   VertexShader vertexShader, PixelShader pixelShader, Action actionAfterRender)
        {
            Device.SetRenderTarget(0, renderTarget);
            // Each draw clears the target to black first, so the area around a quad smaller than
            // the viewport stays black.
            Device.Clear(ClearFlags.Target, (ColorBGRA) Color.Black, 1.0f, 0);

            // EndScene sits in finally, so a throw from drawing or from the callback still closes
            // the scene.
            Device.BeginScene();
            try
            {
                Device.VertexShader = (SharpDX.Direct3D9.VertexShader) vertexShader;
                Device.PixelShader = (SharpDX.Direct3D9.PixelShader) pixelShader;
                Device.VertexDeclaration = m_VertexDecl;
                Device.SetStreamSource(0, vertexBuffer, 0, Vertex.Size);
                // Two triangles from the fan's four vertices, 0-1-2 and 0-2-3, cover the quad.
                Device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);

                // The callback runs inside the scene after the quad is drawn, so anything it draws
                // lands on top of the video.
                if (actionAfterRender != null)
                {
                    actionAfterRender();
                }
            }
            finally
            {
                Device.EndScene();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private WinApi.MONITORINFO GetMonitorInfo(int adapterNumber)
        {
            var monitorInfo = new WinApi.MONITORINFO();
            // GetMonitorInfo requires the structure's size to be filled in before the call.
            monitorInfo.Size = Marshal.SizeOf(monitorInfo);
            IntPtr hMon = m_Direct3D9.GetAdapterMonitor(adapterNumber);
            if (!WinApi.GetMonitorInfo(hMon, ref monitorInfo))
            {
                throw new Win32Exception();
            }

            return monitorInfo;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FlushGpu(Device device)
        {
            using (var query = new Query(device, QueryType.Event))
            {
                // Issue End places an event after all work queued so far; GetData with flush set
                // pushes the command buffer so that event can complete.
                query.Issue(Issue.End);
                bool dummy;

                // Try to grab the event result
                if (query.GetData(out dummy, true))
                {
                    // Result is available so GPU must be finished
                    return;
                }

                // If the GPU is not finished yet loop while waiting
                int iterations = 0;
                do
                {
                    // Pass 0 sleeps, passes 1 to 24 yield, and pass 25 sleeps again, so polling
                    // sleeps once in every 25 passes while it waits.
                    if (iterations++%25 == 0)
                    {
                        HighResTimer.Sleep(500);
                    }
                    else
                    {
                        Thread.Yield();
                    }
                } while (!query.GetData(out dummy, true));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void HandleDeviceLost(DeviceLostEventArgs e)
        {
            // Copied to a local so that a handler removed on another thread between the check and
            // the call cannot lead to a call on null.
            var handler = DeviceLost;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
