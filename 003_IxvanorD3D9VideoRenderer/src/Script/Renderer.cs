/*
 * Implements the render-script API on top of a Direct3D 9 device. It creates textures and render
 * targets, uploads pixel data into them, builds D3D9 pixel shaders, D3D11 pixel or compute shaders
 * and OpenCL kernels, and runs each pass by drawing a full-screen quad into a target. IsInDx11Mode
 * and IsInOpenClMode record which API did the last work, and each entry point flushes or finishes
 * the previous API before issuing its own commands. Scale chooses a scaler by comparing source and
 * target sizes, may pre-blur before a large downscale, and then either does one hardware-filtered
 * pass or a horizontal-then-vertical pass driven by kernel weight textures. The weight textures
 * and the intermediate scaled and blur targets are cached on the instance, reused while their
 * scaler, size and format match, and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.OpenCl;
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.Utilities;
using Ixvanor.VideoFrameServices;
using SharpDX;
using SharpDX.Direct3D9;
using Device = SharpDX.Direct3D9.Device;
using Device11 = SharpDX.Direct3D11.Device;
using Direct3D11 = SharpDX.Direct3D11;
using DXGI = SharpDX.DXGI;
using Texture11 = SharpDX.Direct3D11.Texture2D;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    public class Renderer : IRenderer
    {
        /// <summary>
        /// Input layout elements for the D3D11 quad vertices. They are built once and handed to
        /// every D3D11 pixel pass through SetVertexBuffer11.
        /// </summary>
        private static readonly Direct3D11.InputElement[] s_Vertex11InputElements = Vertex11.GetInputElements();
        /// <summary>
        /// Holds log10(2). Dividing a difference of log10 values by it gives a base-2 logarithm,
        /// which GetHalfCount uses to count halvings.
        /// </summary>
        private static readonly double s_Log2 = Math.Log10(2);

        /// <summary>
        /// Used by the 1:1 branch of Scale when the caller passes no convolver.
        /// </summary>
        private readonly HwPoint m_HwPointScaler = new HwPoint();
        /// <summary>
        /// Used only for D3D9 passes that have a pixel shader; passes with a null shader draw with
        /// no vertex shader.
        /// </summary>
        private readonly SharpDX.Direct3D9.VertexShader m_VertexShader;
        private readonly VideoRenderer m_VideoRenderer;

        /// <summary>
        /// Cached by CreateBlurRenderTarget and reused while its width and height match the next
        /// request.
        /// </summary>
        private ITargetTexture m_BlurRenderTarget;
        private IScaler m_ChromaDownscaler;
        private IScaler m_ChromaUpscaler;

        /// <summary>
        /// Minimum number of halvings (from GetHalfCount) before a downscale is pre-blurred. For
        /// example, 1080 to 720 gives log2(1.5) ≈ 0.585, so there is no blur. 2160 to 1080 gives
        /// 1.0, so the blur runs.
        /// </summary>
        private const float BLUR_THRESHOLD = 0.8f;
        private bool m_Disposed;
        private IScaler m_LumaDownscaler;
        private IScaler m_LumaUpscaler;
        private ShaderFactory m_ShaderFactory = new ShaderFactory();
        /// <summary>
        /// Intermediate target for the horizontal pass of RenderTwoPasses. It is reused while its
        /// width, height and format all match.
        /// </summary>
        private ITargetTexture m_ScaledRenderTarget;
        /// <summary>
        /// The scaler whose weights are currently stored in m_WeightTextures; CreateWeightTextures
        /// compares against it with Equals.
        /// </summary>
        private IScaler m_Scaler;
        /// <summary>
        /// Holds exactly four Vertex entries, which UpdateVertexBuffer rewrites before every D3D9
        /// draw.
        /// </summary>
        private SharpDX.Direct3D9.VertexBuffer m_VertexBuffer;
        /// <summary>
        /// Four planes, each texel carrying four taps in RGBA, so the weights for up to 16 kernel
        /// taps fit.
        /// </summary>
        private VideoTexture[] m_WeightTextures = new VideoTexture[4];

        public Renderer(VideoRenderer videoRenderer, SharpDX.Direct3D9.VertexShader vertexShader)
        {
            m_VideoRenderer = videoRenderer;
            m_VertexShader = vertexShader;
            // Dynamic, write-only usage in the default pool allows the Discard lock in
            // UpdateVertexBuffer on every pass. The size is exactly four vertices, one per quad
            // corner.
            m_VertexBuffer = new SharpDX.Direct3D9.VertexBuffer(m_VideoRenderer.Device,
                SharpDX.Utilities.SizeOf<Vertex>()*4,
                Usage.WriteOnly | Usage.Dynamic, VertexFormat.None, Pool.Default);
            m_ShaderFactory.Initialize(videoRenderer);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Renderer()
        {
            Dispose(false);
        }

        /// <summary>
        /// The m_Disposed flag turns a second call into a no-op. The same resources are released
        /// whether the call comes from Dispose or from the finalizer. The vertex shader passed to
        /// the constructor and the scaler objects are not released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            SafeDispose.Dispose(ref m_VertexBuffer);
            SafeDispose.Dispose(m_BlurRenderTarget);
            m_BlurRenderTarget = null;
            SafeDispose.Dispose(m_ScaledRenderTarget);
            m_ScaledRenderTarget = null;
            SafeDispose.Dispose(m_WeightTextures);
            m_WeightTextures = null;
            SafeDispose.Dispose(ref m_ShaderFactory);

            m_Disposed = true;
        }

        public string VideoFileName { get; internal set; }

        public Size VideoSize { get; internal set; }

        public Size LumaSize { get; internal set; }

        public Size ChromaSize { get; internal set; }

        public Vector2 ChromaOffset { get; internal set; }

        public System.Drawing.Point AspectRatio { get; internal set; }

        public Size TargetSize { get; internal set; }

        public AdapterInformationEx Dx9GpuInfo { get; internal set; }

        public SharpDX.DXGI.AdapterDescription DxgiGpuInfo { get; internal set; }

        public OpenClDeviceInfo OpenClGpuInfo { get; internal set; }

        public bool IsOpenClAvailable { get; internal set; }

        public bool IsDx11Available { get; internal set; }

        public bool IsInDx11Mode { get; internal set; }

        public bool IsInOpenClMode { get; internal set; }

        public YuvColorimetric Colorimetric { get; internal set; }

        public bool OutputLimitedRange { get; internal set; }

        public FrameBufferInputFormat InputFormat { get; internal set; }

        public InterlaceFlags InterlaceFlags { get; internal set; }

        public double FrameRateHz { get; internal set; }

        public BitDepth OutputBitDepth { get; internal set; }

        public ITargetTexture TextureY { get; internal set; }

        public ITargetTexture TextureU { get; internal set; }

        public ITargetTexture TextureV { get; internal set; }

        /// <summary>
        /// A value that IsSimilar judges equal to the current one leaves the existing instance in
        /// place. Otherwise GetScriptScaler builds a new scaler from the value's settings, so the
        /// getter returns that new object rather than the one assigned. The same rule holds for the
        /// other three scaler properties.
        /// </summary>
        public IScaler LumaUpscaler
        {
            get { return m_LumaUpscaler; }
            internal set
            {
                if (IsSimilar(value, m_LumaUpscaler))
                    return;

                m_LumaUpscaler = GetScriptScaler(value);
            }
        }

        /// <summary>
        /// Keeps the current downscaler when IsSimilar matches; otherwise stores a new scaler
        /// converted by GetScriptScaler.
        /// </summary>
        public IScaler LumaDownscaler
        {
            get { return m_LumaDownscaler; }
            internal set
            {
                if (IsSimilar(value, m_LumaDownscaler))
                    return;

                m_LumaDownscaler = GetScriptScaler(value);
            }
        }

        /// <summary>
        /// Same replace-only-when-different rule as the luma scalers.
        /// </summary>
        public IScaler ChromaUpscaler
        {
            get { return m_ChromaUpscaler; }
            internal set
            {
                if (IsSimilar(value, m_ChromaUpscaler))
                    return;

                m_ChromaUpscaler = GetScriptScaler(value);
            }
        }

        /// <summary>
        /// Same replace-only-when-different rule as the luma scalers.
        /// </summary>
        public IScaler ChromaDownscaler
        {
            get { return m_ChromaDownscaler; }
            internal set
            {
                if (IsSimilar(value, m_ChromaDownscaler))
                    return;

                m_ChromaDownscaler = GetScriptScaler(value);
            }
        }

        public ITargetTexture InputRenderTarget { get; internal set; }

        public ITargetTexture OutputRenderTarget { get; internal set; }

        public RenderQuality RenderQuality { get; internal set; }

        public bool LimitChroma { get; internal set; }

        public IList<RenderQueueItem> RenderQueue { get; internal set; }

        public long FrameTimeStampMicrosec { get; internal set; }

        public bool PresentFrame { get; set; }

        /// <summary>
        /// Creates a new target every time, defaulting to half-float RGBA. The result is not
        /// tracked by this class. GetDxFormat throws for any format it does not map.
        /// </summary>
        public ITargetTexture CreateRenderTarget(Size size, TextureFormat format = TextureFormat.A16B16G16R16F)
        {
            return new RenderTarget(m_VideoRenderer, size, GetDxFormat(format));
        }

        public ITargetTexture CreateRenderTarget(int width, int height,
            TextureFormat format = TextureFormat.A16B16G16R16F)
        {
            return new RenderTarget(m_VideoRenderer, new Size(width, height), GetDxFormat(format));
        }

        /// <summary>
        /// The texture format must match the element type later passed to UpdateTexture: A8R8G8B8
        /// for byte, A16B16G16R16 for ushort, A32B32G32R32F for float and A16B16G16R16F for Half.
        /// </summary>
        public ISourceTexture CreateTexture(Size size, TextureFormat format = TextureFormat.A16B16G16R16F)
        {
            return new VideoTexture(m_VideoRenderer, size, GetDxFormat(format));
        }

        public ISourceTexture CreateTexture(int width, int height, TextureFormat format = TextureFormat.A16B16G16R16F)
        {
            return new VideoTexture(m_VideoRenderer, new Size(width, height), GetDxFormat(format));
        }

        /// <summary>
        /// Volume texture counterpart of CreateTexture. It is filled slice by slice through the
        /// UpdateTexture3D overloads, which follow the same format rule.
        /// </summary>
        public ISourceTexture3D CreateTexture3D(Int3 size3D, TextureFormat format = TextureFormat.A16B16G16R16F)
        {
            return new VideoTexture3D(m_VideoRenderer, size3D.X, size3D.Y, size3D.Z, GetDxFormat(format));
        }

        public ISourceTexture3D CreateTexture3D(int width, int height, int depth,
            TextureFormat format = TextureFormat.A16B16G16R16F)
        {
            return new VideoTexture3D(m_VideoRenderer, width, height, depth, GetDxFormat(format));
        }

        /// <summary>
        /// Each CreateClBuffer overload forwards the array to the OpenCL device's CreateBuffer; the
        /// element type of the array selects the overload.
        /// </summary>
        public IDisposable CreateClBuffer(bool[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(char[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(byte[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(sbyte[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(short[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(ushort[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(int[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(uint[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(long[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(ulong[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(Half[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(float[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        public IDisposable CreateClBuffer(double[] data)
        {
            return m_VideoRenderer.OpenClDevice.CreateBuffer(data);
        }

        /// <summary>
        /// Explicit interface methods cannot be called by simple name, so the inner call resolves
        /// to the private static pointer overload that does the copy.
        /// </summary>
        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, byte* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture(texture, data);
        }

        /// <summary>
        /// The fixed statement pins the array so the garbage collector cannot move it during the
        /// copy. The array must hold at least Width*Height*4 elements, because that many are read.
        /// </summary>
        public unsafe void UpdateTexture(ISourceTexture texture, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (byte* pSrc = data)
            {
                UpdateTexture(texture, pSrc);
            }
        }

        /// <summary>
        /// Pointer entry point for volume uploads; after the null check it calls the private static
        /// byte* UpdateTexture3D.
        /// </summary>
        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, byte* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture3D(texture, data);
        }

        /// <summary>
        /// The array must hold at least Width*Height*Depth*4 elements, because the slices are read
        /// back to back.
        /// </summary>
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (byte* pSrc = data)
            {
                UpdateTexture3D(texture, pSrc);
            }
        }

        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, ushort* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture(texture, data);
        }

        /// <summary>
        /// Pins the array and forwards it to the 16-bit unorm upload, which requires an
        /// A16B16G16R16 texture.
        /// </summary>
        public unsafe void UpdateTexture(ISourceTexture texture, ushort[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (ushort* pSrc = data)
            {
                UpdateTexture(texture, pSrc);
            }
        }

        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, ushort* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture3D(texture, data);
        }

        /// <summary>
        /// Volume form of the 16-bit upload; it needs Width*Height*Depth*4 elements.
        /// </summary>
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, ushort[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (ushort* pSrc = data)
            {
                UpdateTexture3D(texture, pSrc);
            }
        }

        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, float* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture(texture, data);
        }

        /// <summary>
        /// Pins the array and forwards it to the 32-bit float upload, which requires an
        /// A32B32G32R32F texture.
        /// </summary>
        public unsafe void UpdateTexture(ISourceTexture texture, float[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (float* pSrc = data)
            {
                UpdateTexture(texture, pSrc);
            }
        }

        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, float* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture3D(texture, data);
        }

        /// <summary>
        /// Volume form of the 32-bit float upload; it needs Width*Height*Depth*4 floats.
        /// </summary>
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, float[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (float* pSrc = data)
            {
                UpdateTexture3D(texture, pSrc);
            }
        }

        unsafe void IRenderer.UpdateTexture(ISourceTexture texture, Half* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture(texture, data);
        }

        /// <summary>
        /// Pins the array and forwards it to the half-float upload, which requires an A16B16G16R16F
        /// texture.
        /// </summary>
        public unsafe void UpdateTexture(ISourceTexture texture, Half[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (Half* pSrc = data)
            {
                UpdateTexture(texture, pSrc);
            }
        }

        unsafe void IRenderer.UpdateTexture3D(ISourceTexture3D texture, Half* data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            UpdateTexture3D(texture, data);
        }

        /// <summary>
        /// Volume form of the half-float upload; it needs Width*Height*Depth*4 Half values.
        /// </summary>
        public unsafe void UpdateTexture3D(ISourceTexture3D texture, Half[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            fixed (Half* pSrc = data)
            {
                UpdateTexture3D(texture, pSrc);
            }
        }

        /// <summary>
        /// Compiles against the fixed ps_3_0 profile for the D3D9 device. The macros always include
        /// the __IXVANOR__ entry added by GetMacros.
        /// </summary>
        public IShader CompileShader(string filename, string entryPoint, string macroDefinitions)
        {
            var macros = GetMacros(macroDefinitions).Select(m => new Macro(m.Item1, m.Item2));

            var byteCode = Shader.Compiler.Compile(filename, entryPoint, "ps_3_0", macros.ToArray());

            return new ScriptPixelShader(m_VideoRenderer.Device, byteCode);
        }

        /// <summary>
        /// Loads precompiled D3D9 bytecode. The existence check comes first, so a missing file
        /// raises FileNotFoundException carrying the path.
        /// </summary>
        public IShader LoadShader(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("Shader file not found", filename);

            using (var shaderStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var byteCode = ShaderBytecode.FromStream(shaderStream);

                if (byteCode == null)
                    throw new FileLoadException("Failed to load shader");

                return new ScriptPixelShader(m_VideoRenderer.Device, byteCode);
            }
        }

        /// <summary>
        /// The D3D11 check runs before any compile work. The caller supplies the profile, and
        /// CreateShader11 later picks pixel or compute from the compiled bytecode itself.
        /// </summary>
        public IShader11 CompileShader11(string filename, string entryPoint, string profile,
            string macroDefinitions)
        {
            EnsureDx11Available();

            var macros = GetMacros(macroDefinitions).Select(m => new SharpDX.Direct3D.ShaderMacro(m.Item1, m.Item2));

            var byteCode = Shader.Compiler11.Compile(filename, entryPoint, profile, macros.ToArray());

            return CreateShader11(byteCode);
        }

        /// <summary>
        /// The existence check runs before the D3D11 check, so a missing file is reported even on a
        /// GPU without D3D11.
        /// </summary>
        public IShader11 LoadShader11(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("Shader file not found", filename);

            EnsureDx11Available();

            using (var shaderStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var byteCode = SharpDX.D3DCompiler.ShaderBytecode.FromStream(shaderStream);

                if (byteCode == null)
                    throw new FileLoadException("Failed to load shader");

                return CreateShader11(byteCode);
            }
        }

        /// <summary>
        /// Reads the whole file and decodes it as ASCII, so any byte above 127 becomes '?' in the
        /// kernel source.
        /// </summary>
        public IKernel CompileClKernel(string filename, string entryPoint, string options)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("OpenCL file not found", filename);

            EnsureOpenClAvailable();

            var data = File.ReadAllBytes(filename);

            var source = Encoding.ASCII.GetString(data);

            return m_VideoRenderer.OpenClDevice.Compile(source, entryPoint, options);
        }

        /// <summary>
        /// Switches the GPU to OpenCL mode. Pending D3D11 work is flushed first, and IsInOpenClMode
        /// stays true after a successful dispatch, so the next D3D9 or D3D11 pass calls Finish
        /// before it issues commands. localWorkSizes is passed through unchecked.
        /// </summary>
        public void RunClKernel(IKernel kernel, int[] globalWorkSizes, int[] localWorkSizes)
        {
            if (kernel == null)
                throw new ArgumentNullException("kernel");
            if (globalWorkSizes == null)
                throw new ArgumentNullException("globalWorkSizes");

            EnsureOpenClAvailable();

            // Leaving D3D11 for OpenCL: flushing D3D11 first makes its commands complete before
            // the kernel runs.
            if (IsInDx11Mode)
            {
                m_VideoRenderer.FlushGpu11();
                IsInDx11Mode = false;
            }

            IsInOpenClMode = true;

            try
            {
                // The cast requires a kernel produced by CompileClKernel; any other IKernel
                // implementation throws InvalidCastException.
                m_VideoRenderer.OpenClDevice.Dispatch((ClKernel) kernel, globalWorkSizes, localWorkSizes);
            }
            catch
            {
                // On failure, Finish drains queued OpenCL work and the mode flag is cleared before
                // the exception propagates, so the next pass does not try to finish again.
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
                throw;
            }
        }

        /// <summary>
        /// Runs a compute shader into a temporary texture that allows unordered access, then copies
        /// that texture into renderTarget with a pass-through pixel shader through
        /// Render(IShader11). The target itself is never bound as a UAV.
        /// </summary>
        public void Compute(ITargetTexture renderTarget, IShader11 shader11, int threadGroupX, int threadGroupY,
            int threadGroupZ)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");
            if (shader11 == null)
                throw new ArgumentNullException("shader11");
            // The type check lets the later cast to ScriptComputeShader11 succeed; a pixel shader
            // passed here is rejected with ArgumentException.
            if (!(shader11 is ScriptComputeShader11))
                throw new ArgumentException("shader11 is not a compute shader", "shader11");

            EnsureDx11Available();

            // renderTarget must implement ITextureEx, which holds for targets made by
            // CreateRenderTarget.
            var rt = ((ITextureEx) renderTarget).Texture11;

            // D3D11 allows a texture to be both rendered to and behave as a shader resource, so we need explicit detection
            var shader11S = (ScriptComputeShader11) shader11;
            if (shader11S.Textures.Values.Any(t => ReferenceEquals(t, rt)))
                ThrowRenderToSelfError();

            // Leaving OpenCL: Finish blocks until queued kernels complete before D3D11 work
            // begins.
            if (IsInOpenClMode)
            {
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
            }

            // Entering D3D11 from D3D9: FlushGpu with Wait lets pending D3D9 commands complete
            // before the dispatch.
            if (!IsInDx11Mode)
            {
                m_VideoRenderer.FlushGpu(GpuFlushOption.Wait);
                IsInDx11Mode = true;
            }

            var device = m_VideoRenderer.Device11;

            // The temporary texture copies the target's format and size. It is created and
            // disposed on every call.
            using (var rt11 = CreateUavTexture(device, rt.Texture2D.Description.Format, rt.Width, rt.Height))
                // Result of the compute shader is always dumped in a texture before blit
            {
                using (var uav = new Direct3D11.UnorderedAccessView(device, rt11.Texture2D))
                {
                    var deviceContext = device.ImmediateContext;
                    // The inner cast goes through Shader.ComputeShader11 to reach the native D3D11
                    // compute shader.
                    deviceContext.ComputeShader.Set((Direct3D11.ComputeShader) (Shader.ComputeShader11) shader11S);
                    deviceContext.ComputeShader.SetUnorderedAccessView(0, uav);
                    try
                    {
                        deviceContext.Dispatch(threadGroupX, threadGroupY, threadGroupZ);
                    }
                    finally
                    {
                        // Unbinding the UAV and the shader in finally leaves the compute stage
                        // clean, even when Dispatch throws, before the view is disposed.
                        deviceContext.ComputeShader.SetUnorderedAccessView(0, null);
                        deviceContext.ComputeShader.Set(null);
                    }
                }

                // Because rt11 was created in this call, the self-render check in
                // Render(IShader11) cannot trip on it.
                var passShader11 = m_ShaderFactory.GetPassThroughPixelShader11();
                passShader11.SetTextureConstant("texture2d", rt11, false, true);
                ((IRenderer) this).Render(renderTarget, passShader11);
            }
        }

        /// <summary>
        /// Draws a full-target quad with the pass-through vertex shader and the given pixel shader.
        /// A new vertex buffer is built for each call, and the viewport is sized to the target.
        /// </summary>
        public void Render(ITargetTexture renderTarget, IShader11 shader11)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");
            if (shader11 == null)
                throw new ArgumentNullException("shader11");
            // Compute shaders are rejected here; they must go through Compute.
            if (!(shader11 is ScriptPixelShader11))
                throw new ArgumentException("shader11 is not a pixel shader", "shader11");

            EnsureDx11Available();

            var rt = ((ITextureEx) renderTarget).Texture11;
            var shader11S = (ScriptPixelShader11) shader11;

            // The target's width and height feed CreateVertexBuffer11, which uses them for its
            // sub-texel texture-coordinate offset.
            int w = rt.Width, h = rt.Height;

            // D3D11 allows a texture to be both rendered to and behave as a shader resource, so we need explicit detection
            if (shader11S.Textures.Values.Any(t => ReferenceEquals(t, rt)))
                ThrowRenderToSelfError();

            // Leaving OpenCL: wait for queued kernels before drawing.
            if (IsInOpenClMode)
            {
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
            }

            // Entering D3D11 from D3D9: wait for pending D3D9 commands.
            if (!IsInDx11Mode)
            {
                m_VideoRenderer.FlushGpu(GpuFlushOption.Wait);
                IsInDx11Mode = true;
            }

            var device = m_VideoRenderer.Device11;
            // The buffer is disposed in the outer finally, so it lives only for this draw.
            var vertexBuffer = CreateVertexBuffer11(w, h);
            try
            {
                var vertexShader11 = (Shader.VertexShader11) m_ShaderFactory.GetPassThroughVertexShader11();
                var pixelShader11 = (PixelShader11) shader11;
                SetVertexBuffer11(vertexShader11, vertexBuffer);
                SetRenderTarget11(rt);

                var deviceContext = device.ImmediateContext;
                deviceContext.VertexShader.Set((Direct3D11.VertexShader) vertexShader11);
                deviceContext.PixelShader.Set((Direct3D11.PixelShader) pixelShader11);
                try
                {
                    // Four vertices with the TriangleStrip topology set by SetVertexBuffer11 form
                    // two triangles that cover the viewport.
                    deviceContext.Draw(4, 0);
                }
                finally
                {
                    // Clears both stages so later D3D11 passes start from unbound shaders, even if
                    // Draw throws.
                    deviceContext.VertexShader.Set(null);
                    deviceContext.PixelShader.Set(null);
                }
            }
            finally
            {
                vertexBuffer.Dispose();
            }
        }

        /// <summary>
        /// A null shader draws with fixed-function texturing, which relies on the texture and
        /// sampler state set on stage 0 by the private Render overload. A non-null shader that is
        /// not a ScriptPixelShader throws InvalidCastException at the cast.
        /// </summary>
        public void Render(ITargetTexture renderTarget, IShader shader)
        {
            if (renderTarget == null)
                throw new ArgumentNullException("renderTarget");

            var rt = (ITextureEx) renderTarget;
            var shader9Ex = (ScriptPixelShader) shader;

            var device = m_VideoRenderer.Device;

            int w = rt.Width, h = rt.Height;

            // The self-render check only runs when a shader is present; the texture bound in the
            // null-shader path is checked by its caller.
            if (shader9Ex != null && shader9Ex.Textures.Values.Any(t => ReferenceEquals(t, rt.Texture)))
                ThrowRenderToSelfError();

            // The quad is rewritten for this target's size before any mode switch or draw.
            UpdateVertexBuffer(w, h);

            if (IsInOpenClMode)
            {
                m_VideoRenderer.OpenClDevice.Finish();
                IsInOpenClMode = false;
            }

            // Leaving D3D11 for D3D9: flush D3D11 so its results are complete before D3D9 draws.
            if (IsInDx11Mode)
            {
                m_VideoRenderer.FlushGpu11();
                IsInDx11Mode = false;
            }

            device.SetRenderTarget(0, rt.Surface);
            device.BeginScene();
            try
            {
                // The vertex shader is bound only together with a pixel shader; a null shader
                // leaves both stages null.
                device.VertexShader = (shader == null) ? null : m_VertexShader;
                device.PixelShader = (SharpDX.Direct3D9.PixelShader) (Shader.PixelShader) shader;
                device.SetStreamSource(0, m_VertexBuffer, 0, SharpDX.Utilities.SizeOf<Vertex>());
                // Two triangles in a fan over the four vertices written by UpdateVertexBuffer
                // cover the whole target.
                device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
            }
            finally
            {
                // EndScene and shader reset sit in finally so BeginScene is always balanced, even
                // if the draw throws.
                device.EndScene();
                device.VertexShader = null;
                device.PixelShader = null;
            }
        }

        /// <summary>
        /// Copies a texture into a target with point or linear hardware filtering. The wrappers are
        /// compared by reference to catch a self-copy before the private Render overload runs.
        /// </summary>
        public void Render(ITargetTexture renderTarget, ITexture2D texture, bool enableHwFiltering)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");

            if (ReferenceEquals(renderTarget, texture))
                ThrowRenderToSelfError();

            Render(renderTarget, ((ITextureEx) texture).Texture, enableHwFiltering);
        }

        /// <summary>
        /// Scales with separate kernels per axis. On each axis, an equal size uses the convolver
        /// and a larger size uses the upscaler, while any shrink throws. For example, 960x540 to
        /// 1920x540 runs upscaler.X horizontally and convolver.Y vertically. Point and Bilinear
        /// scalers are rejected because they cannot be split into two passes.
        /// </summary>
        public void Scale(ITargetTexture renderTarget, ITexture2D texture, TextureChannels channels, Vector2 offset,
            ScalerPair upscaler, ScalerPair convolver)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");
            if (upscaler == null || convolver == null)
                throw new ArgumentNullException(upscaler == null ? "upscaler" : "convolver");
            if (upscaler.X == null || upscaler.Y == null)
                throw new ArgumentNullException(upscaler.X == null ? "upscaler.X" : "upscaler.Y");
            if (convolver.X == null || convolver.Y == null)
                throw new ArgumentNullException(convolver.X == null ? "convolver.X" : "convolver.Y");
            if (upscaler.X.ScalerType == ImageScaler.Point || upscaler.X.ScalerType == ImageScaler.Bilinear
                || upscaler.Y.ScalerType == ImageScaler.Point || upscaler.Y.ScalerType == ImageScaler.Bilinear
                || convolver.X.ScalerType == ImageScaler.Point || convolver.X.ScalerType == ImageScaler.Bilinear
                || convolver.Y.ScalerType == ImageScaler.Point || convolver.Y.ScalerType == ImageScaler.Bilinear)
                throw new ArgumentException(
                    "Point and bilinear scalers do not support scaling with two separate kernels");

            if (ReferenceEquals(renderTarget, texture))
                ThrowRenderToSelfError();

            int srcW = texture.Width, srcH = texture.Height;
            int destW = renderTarget.Width, destH = renderTarget.Height;

            // No blur happens on this path, so the source is always the caller's texture.
            var scalableReference = texture;
            IScaler scalerX;
            if (srcW == destW)
            {
                scalerX = convolver.X;
            }
            else if (destW > srcW)
            {
                scalerX = upscaler.X;
            }
            else
            {
                // Downscaling with two different kernel scalers makes no sense
                throw new InvalidOperationException("Downscale with two separate kernels is not a valid operation");
            }

            IScaler scalerY;
            if (srcH == destH)
            {
                scalerY = convolver.Y;
            }
            else if (destH > srcH)
            {
                scalerY = upscaler.Y;
            }
            else
            {
                throw new InvalidOperationException("Downscale with two separate kernels is not a valid operation");
            }
            // The intermediate target is destW by srcH: the first pass changes only width and the
            // second only height.
            RenderTwoPasses(renderTarget, scalableReference, channels, offset, scalerX, scalerY, srcH, destW);
        }

        /// <summary>
        /// Chooses one scaler for both axes. The choice is the convolver (or hardware point) at
        /// 1:1, the upscaler when either dimension grows, and the downscaler otherwise. Point and
        /// Bilinear scalers use a single hardware-filtered pass, and every other scaler uses
        /// RenderTwoPasses.
        /// </summary>
        public void Scale(ITargetTexture renderTarget, ITexture2D texture, TextureChannels channels, Vector2 offset,
            IScaler upscaler, IScaler downscaler, IScaler convolver = null)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");
            if (upscaler == null || downscaler == null)
                throw new ArgumentNullException(upscaler == null ? "upscaler" : "downscaler");

            if (ReferenceEquals(renderTarget, texture))
                ThrowRenderToSelfError();

            int srcW = texture.Width, srcH = texture.Height;
            int destW = renderTarget.Width, destH = renderTarget.Height;

            var scalableReference = texture;
            IScaler scaler;
            // A growth on either axis selects the upscaler even if the other axis shrinks. For
            // example, 1280x720 to 1920x540 uses the upscaler for both axes.
            if (srcW == destW && srcH == destH)
                // 1:1 texture to render target
            {
                scaler = convolver ?? m_HwPointScaler;
            }
            else if (destW > srcW || destH > srcH)
            {
                scaler = upscaler;
            }
            else
            {
                scaler = downscaler;

                // Apply blur for super-sampling
                float halfCount = GetHalfCount(srcH, destH);
                if (halfCount >= BLUR_THRESHOLD && scaler.ScalerType != ImageScaler.Point)
                {
                    // Apply blur first
                    RenderBlur(scaler, halfCount, ref scalableReference, ref srcW, ref srcH);
                }
            }

            // Hardware sampling handles these scalers in one pass. Linear filtering is enabled for
            // HwBilinear or a Bilinear type, and point filtering is used otherwise.
            if (scaler.ScalerType == ImageScaler.Point || scaler.ScalerType == ImageScaler.Bilinear)
            {
                // 1:1 or magnify with nearest neighbor/bilinear
                var shader = m_ShaderFactory.GetPassThroughOpaqueShader();
                shader.SetTextureConstant(0, ((ITextureEx) scalableReference).Texture,
                    (scaler is HwBilinear || scaler.ScalerType == ImageScaler.Bilinear), true);
                // Converts the offset from texels to texture coordinates using the reference size;
                // after a blur, that is the reduced blur-target size. For example, 0.5 on a
                // 1920-wide texture gives about 0.00026.
                shader.SetConstant("Offset", offset/new Vector2(scalableReference.Width, scalableReference.Height), true);
                ((IRenderer) this).Render(renderTarget, shader);
            }
            else
            {
                // Kernel scalers reuse the same scaler for the horizontal and vertical passes.
                RenderTwoPasses(renderTarget, scalableReference, channels, offset, scaler, scaler, srcH, destW);
            }
        }

        /// <summary>
        /// Auto is rejected because a concrete matrix is required. The input format passed to the
        /// colour setup comes from the video renderer, not from this object's InputFormat property.
        /// </summary>
        public void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texture, YuvColorimetric yuvColorimetric,
            bool toRgbLimited, bool limitChroma)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");
            if (yuvColorimetric == YuvColorimetric.Auto)
                throw new InvalidEnumArgumentException("yuvColorimetric", (int) YuvColorimetric.Auto,
                    typeof (YuvColorimetric));

            var yTexture = (ITextureEx) texture;
            var shader = m_ShaderFactory.GetYuvToRgbShader(limitChroma);
            shader.SetTextureConstant("Tex", yTexture.Texture, false, true);
            D3D9VideoRenderer.Colorimetric.SetYuvToRgb(shader, yuvColorimetric, m_VideoRenderer.InputFormat, toRgbLimited, limitChroma);
            ((IRenderer) this).Render(renderTarget, shader);
        }

        /// <summary>
        /// Inverse of ConvertToRgb, following the same Auto rule and the same source of input
        /// format.
        /// </summary>
        public void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texture, YuvColorimetric yuvColorimetric,
            bool fromRgbLimited)
        {
            if (renderTarget == null || texture == null)
                throw new ArgumentNullException(renderTarget == null ? "renderTarget" : "texture");
            if (yuvColorimetric == YuvColorimetric.Auto)
                throw new InvalidEnumArgumentException("yuvColorimetric", (int) YuvColorimetric.Auto,
                    typeof (YuvColorimetric));

            var texRgb = (ITextureEx) texture;
            var shader = m_ShaderFactory.GetRgbToYuvShader();
            shader.SetTextureConstant("Tex", texRgb.Texture, false, true);
            D3D9VideoRenderer.Colorimetric.SetRgbToYuv(shader, yuvColorimetric, m_VideoRenderer.InputFormat, fromRgbLimited);
            ((IRenderer) this).Render(renderTarget, shader);
        }

        /// <summary>
        /// __IXVANOR__=1 is always defined first. The string is a list of NAME=VALUE pairs separated
        /// by semicolons, with blank entries skipped.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> GetMacros(string macroDefinitions)
        {
            // Seeding the list here means a null or blank string still yields this one macro.
            var macros = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("__IXVANOR__", "1")
            };

            if (string.IsNullOrWhiteSpace(macroDefinitions))
                return macros;

            // For example, "A=1; B = 2" gives (__IXVANOR__, 1), (A, 1) and (B, 2).
            var definitions = macroDefinitions.Split(';');
            foreach (string macro in definitions)
            {
                if (String.IsNullOrWhiteSpace(macro))
                    continue;

                // Splitting on every '=' means a value that itself contains '=' (as in "A=B=C")
                // gives three parts and is rejected.
                var parts = macro.Split('=');
                if (parts.Length != 2)
                    throw new ArgumentException("Macro must be in the form of MACRO_NAME=MACRO_DEFINITION",
                        "macroDefinitions");

                // Trimming allows spaces around names and values, but a name or value left empty
                // after trimming throws.
                var name = parts[0].Trim();
                var definition = parts[1].Trim();
                if (String.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Macro name cannot be empty", "macroDefinitions");
                if (String.IsNullOrWhiteSpace(definition))
                    throw new ArgumentException("Macro definition cannot be empty", "macroDefinitions");

                macros.Add(new Tuple<string, string>(name, definition));
            }

            return macros;
        }

        /// <summary>
        /// Maps only the four supported formats; any other enum value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Format GetDxFormat(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.A8R8G8B8:
                    return Format.A8R8G8B8;
                case TextureFormat.A16B16G16R16F:
                    return Format.A16B16G16R16F;
                case TextureFormat.A16B16G16R16:
                    return Format.A16B16G16R16;
                case TextureFormat.A32B32G32R32F:
                    return Format.A32B32G32R32F;
                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }

        /// <summary>
        /// Checks that level 0 is A8R8G8B8 and locks the whole surface with Discard. It copies
        /// Height rows of Width*4 bytes, stepping the destination by the surface pitch. The unlock
        /// in finally releases the surface even if the copy fails.
        /// </summary>
        private static unsafe void UpdateTexture(ISourceTexture texture, byte* src)
        {
            var textureEx = (ITextureEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A8R8G8B8)
                throw new ArgumentException("Unable to update texture - format mismatch (Unorm8 texture expected)",
                    "texture");

            // Now, the expensive part: Copy texture in memory
            DataRectangle dr = textureEx.Surface.LockRectangle(LockFlags.Discard);

            try
            {
                var dest = (byte*) dr.DataPointer;

                // src is passed by reference only to match the helper's signature; its advanced
                // value is not used afterwards.
                UpdateTexture2D(ref src, dest, texture.Height, texture.Width, dr.Pitch);
            }
            finally
            {
                textureEx.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Each slice copies Height rows and then moves the destination by SlicePitch. Because src
        /// is advanced by reference, the source slices must be packed back to back with no padding.
        /// </summary>
        private static unsafe void UpdateTexture3D(ISourceTexture3D texture, byte* src)
        {
            var textureEx = (ITexture3DEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A8R8G8B8)
                throw new ArgumentException("Unable to update texture - format mismatch (Unorm8 texture expected)",
                    "texture");

            DataBox db = textureEx.Volume.LockBox(LockFlags.Discard);

            try
            {
                var bits = (byte*) db.DataPointer;

                for (int i = 0; i < texture.Depth; i++)
                {
                    UpdateTexture2D(ref src, bits, texture.Height, texture.Width, db.RowPitch);

                    // SlicePitch is in bytes; dividing by the element size turns it into an
                    // element count for pointer arithmetic.
                    bits += db.SlicePitch/sizeof (byte);
                }
            }
            finally
            {
                textureEx.Volume.UnlockBox();
            }
        }

        /// <summary>
        /// Copies one 2D region of four-channel texels. Source rows are tightly packed, while
        /// destination rows step by the pitch, which can exceed the row size. For example, width
        /// 1920 copies 7680 bytes per row and moves dest by the pitch.
        /// </summary>
        private static unsafe void UpdateTexture2D(ref byte* src, byte* dest, int height, int width, int pitch)
        {
            int lineLength = width*4;

            for (int y = 0; y < height; y++)
            {
                //copy a line of data into the surface
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) lineLength);

                src += lineLength;
                dest += pitch/sizeof (byte);
            }
        }

        /// <summary>
        /// 16-bit unorm upload: the surface must be A16B16G16R16, and each texel holds four
        /// ushorts.
        /// </summary>
        private static unsafe void UpdateTexture(ISourceTexture texture, ushort* src)
        {
            var textureEx = (ITextureEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16)
                throw new ArgumentException("Unable to update texture - format mismatch (Unorm16 texture expected)",
                    "texture");

            // Now, the expensive part: Copy texture in memory
            DataRectangle dr = textureEx.Surface.LockRectangle(LockFlags.Discard);

            try
            {
                var dest = (ushort*) dr.DataPointer;

                UpdateTexture2D(ref src, dest, texture.Height, texture.Width, dr.Pitch);
            }
            finally
            {
                textureEx.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Volume form of the 16-bit upload, with each slice copied separately because of the slice
        /// pitch.
        /// </summary>
        private static unsafe void UpdateTexture3D(ISourceTexture3D texture, ushort* src)
        {
            var textureEx = (ITexture3DEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16)
                throw new ArgumentException("Unable to update texture - format mismatch (Unorm16 texture expected)",
                    "texture");

            DataBox db = textureEx.Volume.LockBox(LockFlags.Discard);

            try
            {
                var bits = (ushort*) db.DataPointer;

                for (int i = 0; i < texture.Depth; i++)
                {
                    UpdateTexture2D(ref src, bits, texture.Height, texture.Width, db.RowPitch);

                    bits += db.SlicePitch/sizeof (ushort);
                }
            }
            finally
            {
                textureEx.Volume.UnlockBox();
            }
        }

        /// <summary>
        /// lineLength counts ushort elements, and the copy length converts it to bytes. For
        /// example, width 100 gives 400 elements, or 800 bytes per row.
        /// </summary>
        private static unsafe void UpdateTexture2D(ref ushort* src, ushort* dest, int height, int width, int pitch)
        {
            int lineLength = width*4;

            for (int y = 0; y < height; y++)
            {
                //copy a line of data into the surface
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof (ushort)));

                src += lineLength;
                dest += pitch/sizeof (ushort);
            }
        }

        /// <summary>
        /// 32-bit float upload: the surface must be A32B32G32R32F, so each texel is 16 bytes.
        /// </summary>
        private static unsafe void UpdateTexture(ISourceTexture texture, float* src)
        {
            var textureEx = (ITextureEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A32B32G32R32F)
                throw new ArgumentException("Unable to update texture - format mismatch (Float32 texture expected)",
                    "texture");

            // Now, the expensive part: Copy texture in memory
            DataRectangle dr = textureEx.Surface.LockRectangle(LockFlags.Discard);

            try
            {
                var dest = (float*) dr.DataPointer;

                UpdateTexture2D(ref src, dest, texture.Height, texture.Width, dr.Pitch);
            }
            finally
            {
                textureEx.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Volume form of the float upload; slices advance by SlicePitch/4 floats.
        /// </summary>
        private static unsafe void UpdateTexture3D(ISourceTexture3D texture, float* src)
        {
            var textureEx = (ITexture3DEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A32B32G32R32F)
                throw new ArgumentException("Unable to update texture - format mismatch (Float32 texture expected)",
                    "texture");

            DataBox db = textureEx.Volume.LockBox(LockFlags.Discard);

            try
            {
                var bits = (float*) db.DataPointer;

                for (int i = 0; i < texture.Depth; i++)
                {
                    UpdateTexture2D(ref src, bits, texture.Height, texture.Width, db.RowPitch);

                    bits += db.SlicePitch/sizeof (float);
                }
            }
            finally
            {
                textureEx.Volume.UnlockBox();
            }
        }

        /// <summary>
        /// Same row copy as the other helpers, but each element is 4 bytes. For example, width 64
        /// copies 1024 bytes per row.
        /// </summary>
        private static unsafe void UpdateTexture2D(ref float* src, float* dest, int height, int width, int pitch)
        {
            int lineLength = width*4;

            for (int y = 0; y < height; y++)
            {
                //copy a line of data into the surface
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof (float)));

                src += lineLength;
                dest += pitch/sizeof (float);
            }
        }

        /// <summary>
        /// Half-float upload: the surface must be A16B16G16R16F, matching the default format of
        /// CreateTexture.
        /// </summary>
        private static unsafe void UpdateTexture(ISourceTexture texture, Half* src)
        {
            var textureEx = (ITextureEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16F)
                throw new ArgumentException("Unable to update texture - format mismatch (Float16 texture expected)",
                    "texture");

            // Now, the expensive part: Copy texture in memory
            DataRectangle dr = textureEx.Surface.LockRectangle(LockFlags.Discard);

            try
            {
                var dest = (Half*) dr.DataPointer;

                UpdateTexture2D(ref src, dest, texture.Height, texture.Width, dr.Pitch);
            }
            finally
            {
                textureEx.Surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Volume form of the half-float upload.
        /// </summary>
        private static unsafe void UpdateTexture3D(ISourceTexture3D texture, Half* src)
        {
            var textureEx = (ITexture3DEx) texture;

            if (textureEx.Texture.GetLevelDescription(0).Format != Format.A16B16G16R16F)
                throw new ArgumentException("Unable to update texture - format mismatch (Float16 texture expected)",
                    "texture");

            DataBox db = textureEx.Volume.LockBox(LockFlags.Discard);

            try
            {
                var bits = (Half*) db.DataPointer;

                for (int i = 0; i < texture.Depth; i++)
                {
                    UpdateTexture2D(ref src, bits, texture.Height, texture.Width, db.RowPitch);

                    bits += db.SlicePitch/sizeof (Half);
                }
            }
            finally
            {
                textureEx.Volume.UnlockBox();
            }
        }

        /// <summary>
        /// Each Half is 2 bytes, so a row of width w copies w*8 bytes.
        /// </summary>
        private static unsafe void UpdateTexture2D(ref Half* src, Half* dest, int height, int width, int pitch)
        {
            int lineLength = width*4;

            for (int y = 0; y < height; y++)
            {
                //copy a line of data into the surface
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof (Half)));

                src += lineLength;
                dest += pitch/sizeof (Half);
            }
        }

        /// <summary>
        /// Single-mip, non-multisampled texture bound for both unordered access and shader reads,
        /// so a compute shader can write it and a pixel shader can then sample it.
        /// </summary>
        private static RenderTarget11 CreateUavTexture(Device11 device, DXGI.Format format, int width, int height)
        {
            var texUav = new Texture11(device, new Direct3D11.Texture2DDescription
            {
                ArraySize = 1,
                BindFlags = Direct3D11.BindFlags.ShaderResource | Direct3D11.BindFlags.UnorderedAccess,
                CpuAccessFlags = Direct3D11.CpuAccessFlags.None,
                Format = format,
                Width = width,
                Height = height,
                MipLevels = 1,
                OptionFlags = Direct3D11.ResourceOptionFlags.None,
                SampleDescription = new DXGI.SampleDescription(1, 0),
                Usage = Direct3D11.ResourceUsage.Default
            });

            return new RenderTarget11(device, texUav);
        }

        /// <summary>
        /// The viewport matches the target's full size so the clip-space quad maps onto every
        /// pixel.
        /// </summary>
        private void SetRenderTarget11(ITexture11 target)
        {
            var deviceContext = m_VideoRenderer.Device11.ImmediateContext;
            deviceContext.OutputMerger.SetTargets(target.RenderTargetView);

            var desc = target.Texture2D.Description;
            deviceContext.Rasterizer.SetViewport(new ViewportF(0, 0, desc.Width, desc.Height, 0f, 1.0f));
        }

        /// <summary>
        /// Builds the input layout from the shader's signature and s_Vertex11InputElements, then
        /// binds the buffer as a triangle strip with a Vertex11.Size stride.
        /// </summary>
        private void SetVertexBuffer11(Shader.Shader11 shader, Direct3D11.Buffer vertexBuffer)
        {
            var device = m_VideoRenderer.Device11;
            var deviceContext = device.ImmediateContext;
            deviceContext.InputAssembler.InputLayout = shader.GetInputLayout(device, s_Vertex11InputElements);
            deviceContext.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleStrip;
            deviceContext.InputAssembler.SetVertexBuffers(0,
                new Direct3D11.VertexBufferBinding(vertexBuffer, Vertex11.Size, 0));
        }

        /// <summary>
        /// The corners in strip order are bottom-left, top-left, bottom-right and top-right, with
        /// texture v flipped so the top of the texture lands at the top of the target. The small
        /// offset is 0.01 texel; for width 1920, dx ≈ 0.0000052.
        /// </summary>
        private SharpDX.Direct3D11.Buffer CreateVertexBuffer11(int w, int h)
        {
            float dx = 0.01f/w;
            float dy = 0.01f/h;

            return SharpDX.Direct3D11.Buffer.Create(m_VideoRenderer.Device11, Direct3D11.BindFlags.VertexBuffer,
                new[]
                {
                    new Vertex10
                    {Pos = new Vector4(-1, -1, 0, 1), TexPos = new Vector2(0 + dx, 1 + dy)},
                    new Vertex10
                    {Pos = new Vector4(-1, 1, 0, 1), TexPos = new Vector2(0 + dx, 0 + dy)},
                    new Vertex10
                    {Pos = new Vector4(1, -1, 0, 1), TexPos = new Vector2(1 + dx, 1 + dy)},
                    new Vertex10
                    {Pos = new Vector4(1, 1, 0, 1), TexPos = new Vector2(1 + dx, 0 + dy)},
                });
        }

        private static void ThrowRenderToSelfError()
        {
            throw new InvalidOperationException("Rendering from a texture to itself is not allowed");
        }

        /// <summary>
        /// Returns null for missing planes, which is the case for weight slots above ceil(taps/4).
        /// </summary>
        private static Texture GetTexture(ITargetTexture tex)
        {
            return (tex == null) ? (Texture) null : ((ITextureEx) tex).Texture;
        }

        /// <summary>
        /// Sets sampler 0 to clamp addressing with no mip filtering, then draws with a null shader
        /// so fixed-function texturing samples the bound texture. This sampler state stays set on
        /// the device after the call.
        /// </summary>
        private void Render(ITargetTexture renderTarget, BaseTexture dxTexture, bool enableHwFiltering)
        {
            var device = m_VideoRenderer.Device;

            device.SetTexture(0, dxTexture);
            device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Clamp);
            device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Clamp);
            device.SetSamplerState(0, SamplerState.MipFilter, TextureFilter.None);

            TextureFilter filter = enableHwFiltering ? TextureFilter.Linear : TextureFilter.Point;
            device.SetSamplerState(0, SamplerState.MagFilter, filter);
            device.SetSamplerState(0, SamplerState.MinFilter, filter);

            ((IRenderer) this).Render(renderTarget, shader: null);
        }

        /// <summary>
        /// The first pass scales source horizontally into a destWidth by srcHeight intermediate,
        /// and the second scales that vertically into renderTarget. Both passes receive the same
        /// settings object, including the weight textures built from scalerX.
        /// </summary>
        private void RenderTwoPasses(ITargetTexture renderTarget, ITexture2D source, TextureChannels channels,
            Vector2 offset, IScaler scalerX, IScaler scalerY, int srcHeight, int destWidth)
        {
            // First pass: Horizontal
            var scaled = CreateScaledRenderTarget(destWidth, srcHeight);

            // Weight textures are cached per scaler, so repeated calls with an equal scaler skip
            // rebuilding them.
            var kernelD3DX = CreateWeightTextures(scalerX);
            var shaderSettings = new ShaderSettings
            {
                Tex = ((ITextureEx) source).Texture,
                ScaledTex = ((ITextureEx) scaled).Texture,
                TexWeight1 = GetTexture(kernelD3DX[0]),
                TexWeight2 = GetTexture(kernelD3DX[1]),
                TexWeight3 = GetTexture(kernelD3DX[2]),
                TexWeight4 = GetTexture(kernelD3DX[3]),
                Offset = offset/new Vector2(source.Width, source.Height),
                UnormTexture =
                    (RenderQuality == RenderQuality.Quality || RenderQuality == RenderQuality.Fast)
            };

            var shaderX = m_ShaderFactory.GetScalingShaderX(scalerX, channels);
            // The horizontal pass is configured against the original source texture, and the
            // vertical pass against the shared settings.
            scalerX.ApplyScalingPassShaderSettings(shaderX, shaderSettings, ((ITextureEx) source).Texture);
            ((IRenderer) this).Render(scaled, shaderX);

            var shaderY = m_ShaderFactory.GetScalingShaderY(scalerY, channels);
            scalerY.ApplyFinalPassShaderSettings(shaderY, shaderSettings);
            ((IRenderer) this).Render(renderTarget, shaderY);
        }

        /// <summary>
        /// Renders a blurred, reduced copy and then replaces source, srcWidth and srcHeight through
        /// the ref parameters, so the caller downscales from the blurred copy. The new size is the
        /// old size divided by halfCount. For example, 3840x2160 with halfCount 1.585 gives
        /// 2422x1362.
        /// </summary>
        private void RenderBlur(IScaler scaler, float halfCount, ref ITexture2D source, ref int srcWidth, ref int srcHeight)
        {
            int newWidth = (int) (srcWidth/halfCount);
            int newHeight = (int) (srcHeight/halfCount);
            float blurFactor = scaler.BlurStrength;

            // The texel size grows with the halving count and the scaler's BlurStrength. For
            // example, halfCount 1 with strength 0.5 gives 1 texel, divided by the source size.
            float hlfTexel = halfCount + blurFactor - 0.5f;
            var tex = new Vector2(hlfTexel/srcWidth, hlfTexel/srcHeight);

            var blurRenderTarget = CreateBlurRenderTarget(newWidth, newHeight);
            var shader = m_ShaderFactory.GetBlurShader();
            var srcTex = ((ITextureEx) source).Texture;

            shader.SetConstant("TexelSize", tex, true);
            shader.SetTextureConstant("Tex", srcTex, true, true);
            ((IRenderer)this).Render(blurRenderTarget, shader);

            // The returned texture is the cached blur target, so it stays owned by this renderer
            // and may be reused on the next call.
            source = blurRenderTarget;
            srcWidth = newWidth;
            srcHeight = newHeight;
        }

        /// <summary>
        /// Returns the cached planes when the scaler equals the one they were built for. Otherwise
        /// it disposes the old planes before building new ones.
        /// </summary>
        private VideoTexture[] CreateWeightTextures(IScaler scaler)
        {
            if (m_WeightTextures != null && scaler.Equals(m_Scaler))
                return m_WeightTextures;

            SafeDispose.Dispose(m_WeightTextures);
            m_WeightTextures = null;

            var weightTextures = new VideoTexture[4];
            SetupWeightTexture(weightTextures, scaler);
            m_Scaler = scaler;
            m_WeightTextures = weightTextures;

            return m_WeightTextures;
        }

        /// <summary>
        /// Weight samples per kernel tap for each quality; an unknown quality throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private int GetWeightPointCountPerTap()
        {
            switch (RenderQuality)
            {
                case RenderQuality.Fast:
                    return 16;
                case RenderQuality.Balanced:
                    return 16;
                case RenderQuality.Quality:
                    return 24;
                case RenderQuality.Ultra:
                    return 64;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// For each of pointCount sub-pixel positions, this evaluates the kernel at every tap and
        /// normalizes the weights to sum to 1, then packs four taps per RGBA texel. Zero taps
        /// leaves every plane null.
        /// </summary>
        private unsafe void SetupWeightTexture(IList<VideoTexture> planes, IScaler scaler)
        {
            int tapCount = scaler.KernelTaps;

            if (tapCount == 0)
            {
                // No data required
                return;
            }

            int pointCount = GetWeightPointCountPerTap()*tapCount;
            var weightTemp = new float[pointCount, tapCount];
            // Weight for pixel texture; should store the converted kernel fxn
            for (int j = 0; j < pointCount; j++)
            {
                // pointCount is at least 16 here, so the divisor is never zero, and step runs from
                // 0 to 1 inclusive.
                float step = j/(float) (pointCount - 1);
                // step denotes offset 
                for (int i = 0; i < tapCount; i++)
                {
                    // For 4 taps, step 0 samples the kernel at -1, 0, 1 and 2, and step 1 samples
                    // it at -2, -1, 0 and 1.
                    weightTemp[j, i] = scaler.GetKernel(1.0f + i - tapCount/2.0f - step);
                }
                // Normalize

                {
                    // The sum is kept in double before each weight is divided by it, so every row
                    // of weights adds up to 1.
                    double sum = 0;
                    for (int i = 0; i < tapCount; i++)
                        sum += weightTemp[j, i];
                    for (int i = 0; i < tapCount; i++)
                        weightTemp[j, i] = (float) (weightTemp[j, i]/sum);
                }
            }

            // ceil(taps/4) planes are filled, so the four-slot array limits kernels to 16 taps.
            // Indices wrap modulo tapCount; for example, with 6 taps the second plane holds taps
            // 4, 5, 0 and 1.
            for (int plane = 0; plane < Math.Ceiling(tapCount/4.0); plane++)
            {
                // Each plane is pointCount by 1 texels in 32-bit float RGBA, written directly
                // through a Discard lock.
                planes[plane] = (VideoTexture) CreateTexture(new Size(pointCount, 1), TextureFormat.A32B32G32R32F);
                var tx = planes[plane];
                var data = tx.Surface.LockRectangle(LockFlags.Discard);
                try
                {
                    var dataPtr = (float*) data.DataPointer;
                    for (int j = 0; j < pointCount; j++)
                    {
                        *dataPtr++ = weightTemp[j, (plane*4 + 0)%tapCount];
                        *dataPtr++ = weightTemp[j, (plane*4 + 1)%tapCount];
                        *dataPtr++ = weightTemp[j, (plane*4 + 2)%tapCount];
                        *dataPtr++ = weightTemp[j, (plane*4 + 3)%tapCount];
                    }
                }
                finally
                {
                    tx.Surface.UnlockRectangle();
                }
            }
        }

        /// <summary>
        /// Reuses the cached target only when width, height and the format for the current quality
        /// all match. Otherwise it disposes the old one and creates a replacement.
        /// </summary>
        private ITargetTexture CreateScaledRenderTarget(int w, int h)
        {
            TextureFormat fmt = GetScaledRtTextureFormat(RenderQuality);
            if (m_ScaledRenderTarget != null)
            {
                if (m_ScaledRenderTarget.Width == w && m_ScaledRenderTarget.Height == h &&
                    m_ScaledRenderTarget.Format == fmt)
                {
                    return m_ScaledRenderTarget;
                }
                SafeDispose.Dispose(ref m_ScaledRenderTarget);
            }
            return m_ScaledRenderTarget = CreateRenderTarget(new Size(w, h), fmt);
        }

        /// <summary>
        /// Fast uses 8-bit unorm, Balanced half float, Quality 16-bit unorm and Ultra 32-bit float.
        /// </summary>
        private static TextureFormat GetScaledRtTextureFormat(RenderQuality quality)
        {
            switch (quality)
            {
                case RenderQuality.Fast:
                    return TextureFormat.A8R8G8B8;
                case RenderQuality.Balanced:
                    return TextureFormat.A16B16G16R16F;
                case RenderQuality.Quality:
                    return TextureFormat.A16B16G16R16;
                case RenderQuality.Ultra:
                    return TextureFormat.A32B32G32R32F;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Gives log2(input/output). For example, 1080 to 540 gives 1.0. The value is negative when
        /// the output is taller.
        /// </summary>
        private static float GetHalfCount(int inputHeight, int outputHeight)
        {
            return (float)((Math.Log10(inputHeight) - Math.Log10(outputHeight))/s_Log2);
        }

        /// <summary>
        /// Size is the only key; the format is always half-float RGBA.
        /// </summary>
        private ITargetTexture CreateBlurRenderTarget(int w, int h)
        {
            if (m_BlurRenderTarget != null)
            {
                if (m_BlurRenderTarget.Width == w && m_BlurRenderTarget.Height == h)
                {
                    return m_BlurRenderTarget;
                }
                SafeDispose.Dispose(m_BlurRenderTarget);
                m_BlurRenderTarget = null;
            }
            return m_BlurRenderTarget = CreateRenderTarget(new Size(w, h), TextureFormat.A16B16G16R16F);
        }

        /// <summary>
        /// Writes the corners in fan order top-left, top-right, bottom-right and bottom-left, with
        /// texture coordinates shifted by about half a texel. For example, width 1920 gives an
        /// offset of about 0.000266.
        /// </summary>
        private void UpdateVertexBuffer(int w, int h)
        {
            // We need to force the render target to be the exact size of the
            // render window.  Anything less and we won't fill the window.

            // For some reason, it varies the size by 1.  Perhaps it has to do with
            // pixel centers.
            float xOffset = 0.51f/w;
            float yOffset = 0.51f/h;



            m_VertexBuffer.Lock(0, 0, LockFlags.Discard).WriteRange(new[]
            {
                new Vertex
                {Pos = new Vector3(-1.0f, 1.0f, 0.0f), TexPos = new Vector2(0 + xOffset, 0 + yOffset)},
                new Vertex
                {Pos = new Vector3(1.0f, 1.0f, 0.0f), TexPos = new Vector2(1 + xOffset, 0 + yOffset)},
                new Vertex
                {Pos = new Vector3(1.0f, -1.0f, 0.0f), TexPos = new Vector2(1 + xOffset, 1 + yOffset)},
                new Vertex
                {Pos = new Vector3(-1.0f, -1.0f, 0.0f), TexPos = new Vector2(0 + xOffset, 1 + yOffset)}
            });
            m_VertexBuffer.Unlock();
        }

        /// <summary>
        /// Pixel (ps) and compute (cs) bytecode are accepted; any other stage, such as a vertex
        /// shader, throws ArgumentException.
        /// </summary>
        private IShader11 CreateShader11(SharpDX.D3DCompiler.ShaderBytecode byteCode)
        {
            // Must select correct shader type
            var version = byteCode.GetVersion();
            switch (version.GetTypePrefix().ToLower())
            {
                case "ps":
                    return new ScriptPixelShader11(m_VideoRenderer.Device11, byteCode);
                case "cs":
                    return new ScriptComputeShader11(m_VideoRenderer.Device11, byteCode);
            }
            throw new ArgumentException("Must be either a pixel or compute shader", "byteCode");
        }

        /// <summary>
        /// Two nulls are similar and a single null is not. Two Point scalers are similar only when
        /// neither is HwBilinear, so switching between point and hardware bilinear is never
        /// skipped.
        /// </summary>
        private static bool IsSimilar(IScaler val1, IScaler val2)
        {
            if (val1 == null && val2 != null)
                return false;

            if (val1 != null && val2 == null)
                return false;

            if (val1 == null)
                return true;

            // Differentiate Bilinear and HwBilinear for performance override
            if (val1.ScalerType == ImageScaler.Point && val2.ScalerType == ImageScaler.Point)
                return !(val1 is D3D9VideoRenderer.Scaler.HwBilinear || val2 is HwBilinear);

            // Two scalers of the same type with equal hash codes count as the same, so their
            // settings are compared only through GetHashCode.
            return (val1.ScalerType == val2.ScalerType) && (val1.GetHashCode() == val2.GetHashCode());
        }

        /// <summary>
        /// Converts a scaler into its script-side equivalent by ScalerType, copying the
        /// type-specific settings. The casts require the value to be the matching Scaler class, or
        /// they throw InvalidCastException.
        /// </summary>
        private static IScaler GetScriptScaler(IScaler value)
        {
            switch (value.ScalerType)
            {
                case ImageScaler.Point:
                    // HwBilinear reports the Point type, so it is told apart here to keep hardware
                    // bilinear sampling.
                    return value is D3D9VideoRenderer.Scaler.HwBilinear ? new HwBilinear() : (IScaler) new HwPoint();
                case ImageScaler.Bilinear:
                    return new Bilinear();
                case ImageScaler.Softcubic:
                    var softcubic = (Scaler.Softcubic) value;
                    return new Softcubic(softcubic.Softness);
                case ImageScaler.Bicubic:
                    var bicubic = (Scaler.Bicubic) value;
                    return new Bicubic(bicubic.Sharpness, bicubic.AntiRingingEnabled);
                case ImageScaler.Lanczos:
                    var lanczos = (Scaler.Lanczos) value;
                    return new Lanczos(lanczos.TapCount, lanczos.AntiRingingEnabled);
                case ImageScaler.Spline:
                    var spline = (Scaler.Spline) value;
                    return new Spline(spline.TapCount, spline.AntiRingingEnabled);
                case ImageScaler.Jinc:
                    var jinc = (Scaler.Jinc) value;
                    return new Jinc(jinc.TapCount, jinc.AntiRingingEnabled);
                case ImageScaler.Custom:
                    var custom = (Scaler.Custom) value;
                    return new Custom(custom.CustomScaler, custom.TapCount, custom.AntiRingingEnabled);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Called before any D3D11 compile, load or draw, so a missing D3D11 device fails with
        /// NotSupportedException.
        /// </summary>
        private void EnsureDx11Available()
        {
            if (!IsDx11Available)
                throw new NotSupportedException("GPU does not support Direct3D 11");
        }

        /// <summary>
        /// Guards CompileClKernel and RunClKernel before they touch the OpenCL device.
        /// </summary>
        private void EnsureOpenClAvailable()
        {
            if (!IsOpenClAvailable)
                throw new NotSupportedException("GPU does not support OpenCL 1.2 with media sharing extension");
        }
    }
}
