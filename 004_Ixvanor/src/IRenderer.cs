/*
 * Renderer surface offered to render scripts. It reports the current video's sizes, chroma offset,
 * aspect ratio, colorimetry, input format, interlace flags, frame rate, output bit depth, GPU
 * adapter details and chosen scalers. It creates and fills GPU resources: ISourceTexture objects
 * are filled by UpdateTexture, and ITargetTexture objects from CreateRenderTarget receive the
 * output of Render, Scale, Compute, ConvertToRgb, ConvertToYuv and Merge. Three kinds of program
 * are exposed side by side: IShader, IShader11 and OpenCL IKernel objects, each with
 * compile-from-file and compile-from-string forms.
 */
namespace Ixvanor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using DxvaHd;
    using OpenCl;
    using SharpDX;
    using SharpDX.Direct3D9;
    using SharpDX.DXGI;
    using Point = System.Drawing.Point;

    public interface IRenderer
    {
        string VideoFileName { get; }
        Size VideoSize { get; }
        Size LumaSize { get; }
        Size ChromaSize { get; }
        Vector2 ChromaOffset { get; }
        Point AspectRatio { get; }
        Size TargetSize { get; }
        AdapterInformationEx Dx9GpuInfo { get; }
        AdapterDescription DxgiGpuInfo { get; }
        OpenClDeviceInfo OpenClGpuInfo { get; }
        bool IsOpenClAvailable { get; }
        bool IsDx11Available { get; }
        bool IsInDx11Mode { get; }
        bool IsInOpenClMode { get; }
        YuvColorimetric Colorimetric { get; }
        bool OutputLimitedRange { get; }
        FrameBufferInputFormat InputFormat { get; }
        InterlaceFlags InterlaceFlags { get; }
        double FrameRateHz { get; }
        BitDepth OutputBitDepth { get; }
        ITargetTexture TextureY { get; }
        ITargetTexture TextureU { get; }
        ITargetTexture TextureV { get; }
        IScaler LumaUpscaler { get; }
        IScaler LumaDownscaler { get; }
        IScaler ChromaUpscaler { get; }
        IScaler ChromaDownscaler { get; }
        ITargetTexture InputRenderTarget { get; }
        ITargetTexture OutputRenderTarget { get; }
        RenderQuality RenderQuality { get; }
        bool LimitChroma { get; }
        IList<RenderQueueItem> RenderQueue { get; }

        long FrameTimeStampMicrosec { get; }
        /// <summary>
        /// PresentFrame and FallbackOccurred are the only settable members here, so these two flags
        /// are all a caller can change.
        /// </summary>
        bool PresentFrame { get; set; }
        bool FallbackOccurred { get; set; }

        IDxvaHd CreateDxvaHd(Size inputSize, TextureFormat inputFormat, Size outputSize, TextureFormat outputFormat,
            DxvaHdQuality quality);

        /// <summary>
        /// Every texture and render-target creation overload defaults its format to
        /// TextureFormat.Float16. The Size form and the width/height form take the same data in two
        /// ways.
        /// </summary>
        ITargetTexture CreateRenderTarget(Size size, TextureFormat format = TextureFormat.Float16);
        ITargetTexture CreateRenderTarget(int width, int height, TextureFormat format = TextureFormat.Float16);
        ISourceTexture CreateTexture(Size size, TextureFormat format = TextureFormat.Float16);
        ISourceTexture CreateTexture(int width, int height, TextureFormat format = TextureFormat.Float16);
        /// <summary>
        /// Int3 carries the three dimensions in one value, while the other overload takes width,
        /// height and depth separately.
        /// </summary>
        ISourceTexture3D CreateTexture3D(Int3 size3D, TextureFormat format = TextureFormat.Float16);
        ISourceTexture3D CreateTexture3D(int width, int height, int depth, TextureFormat format = TextureFormat.Float16);
        /// <summary>
        /// The struct constraint limits both buffers to value types. The structured buffer takes an
        /// array and the constant buffer takes a single value.
        /// </summary>
        IDisposable CreateStructuredBuffer<T>(T[] data) where T : struct;
        IDisposable CreateConstantBuffer<T>(T data) where T : struct;

        /// <summary>
        /// There is one overload per element type, thirteen in all, and each returns only an
        /// IDisposable.
        /// </summary>
        IDisposable CreateClBuffer(bool[] data);
        IDisposable CreateClBuffer(char[] data);
        IDisposable CreateClBuffer(byte[] data);
        IDisposable CreateClBuffer(sbyte[] data);
        IDisposable CreateClBuffer(short[] data);
        IDisposable CreateClBuffer(ushort[] data);
        IDisposable CreateClBuffer(int[] data);
        IDisposable CreateClBuffer(uint[] data);
        IDisposable CreateClBuffer(long[] data);
        IDisposable CreateClBuffer(ulong[] data);
        IDisposable CreateClBuffer(Half[] data);
        IDisposable CreateClBuffer(float[] data);
        IDisposable CreateClBuffer(double[] data);

        /// <summary>
        /// Each element type (byte, ushort, float, Half) has a pointer form, a flat-array form and
        /// a 2D-array form. The pointer form takes no length argument.
        /// </summary>
        unsafe void UpdateTexture(ISourceTexture texture, byte* data);
        void UpdateTexture(ISourceTexture texture, byte[] data);
        void UpdateTexture(ISourceTexture texture, byte[,] data);

        /// <summary>
        /// The 3D uploads mirror the 2D set but use three-dimensional arrays.
        /// </summary>
        unsafe void UpdateTexture3D(ISourceTexture3D texture, byte* data);
        void UpdateTexture3D(ISourceTexture3D texture, byte[] data);
        void UpdateTexture3D(ISourceTexture3D texture, byte[,,] data);

        unsafe void UpdateTexture(ISourceTexture texture, ushort* data);
        void UpdateTexture(ISourceTexture texture, ushort[] data);
        void UpdateTexture(ISourceTexture texture, ushort[,] data);

        unsafe void UpdateTexture3D(ISourceTexture3D texture, ushort* data);
        void UpdateTexture3D(ISourceTexture3D texture, ushort[] data);
        void UpdateTexture3D(ISourceTexture3D texture, ushort[,,] data);

        unsafe void UpdateTexture(ISourceTexture texture, float* data);
        void UpdateTexture(ISourceTexture texture, float[] data);
        void UpdateTexture(ISourceTexture texture, float[,] data);
        
        unsafe void UpdateTexture3D(ISourceTexture3D texture, float* data);
        void UpdateTexture3D(ISourceTexture3D texture, float[] data);
        void UpdateTexture3D(ISourceTexture3D texture, float[,,] data);

        unsafe void UpdateTexture(ISourceTexture texture, Half* data);
        void UpdateTexture(ISourceTexture texture, Half[] data);
        void UpdateTexture(ISourceTexture texture, Half[,] data);

        unsafe void UpdateTexture3D(ISourceTexture3D texture, Half* data);
        void UpdateTexture3D(ISourceTexture3D texture, Half[] data);
        void UpdateTexture3D(ISourceTexture3D texture, Half[,,] data);

        /// <summary>
        /// macroDefinitions is optional and defaults to null. LoadShader takes only a filename,
        /// with no entry point or profile.
        /// </summary>
        IShader CompileShader(string filename, string entryPoint, string profile, string macroDefinitions = null);

        IShader CompileShaderFromString(string shaderCode, string entryPoint, string profile,
            string macroDefinitions = null);

        IShader LoadShader(string filename);

        /// <summary>
        /// These variants return IShader11, the only shader type that Compute accepts.
        /// </summary>
        IShader11 CompileShader11(string filename, string entryPoint, string profile, string macroDefinitions = null);

        IShader11 CompileShader11FromString(string shaderCode, string entryPoint, string profile,
            string macroDefinitions = null);

        IShader11 LoadShader11(string filename);

        IKernel CompileClKernel(string filename, string entryPoint, string options = null);
        IKernel CompileClKernelFromString(string kernelCode, string entryPoint, string options = null);
        /// <summary>
        /// Global work sizes are always required, while localWorkSizes may be omitted and defaults
        /// to null.
        /// </summary>
        void RunClKernel(IKernel kernel, int[] globalWorkSizes, int[] localWorkSizes = null);

        /// <summary>
        /// Thread-group counts are passed as a separate int for each axis.
        /// </summary>
        void Compute(ITargetTexture renderTarget, IShader11 shader11, int threadGroupX, int threadGroupY,
            int threadGroupZ);

        void Render(ITargetTexture renderTarget, IShader11 shader11);
        void Render(ITargetTexture renderTarget, IShader shader);
        void Render(ITargetTexture renderTarget, IShader vertexShader, IShader pixelShader);
        /// <summary>
        /// This overload draws a texture instead of running a shader, with a flag for hardware
        /// filtering.
        /// </summary>
        void Render(ITargetTexture renderTarget, ITexture2D texture, bool enableHwFiltering);
        
        /// <summary>
        /// The ScalerPair form supplies an X and a Y scaler for each role. The IScaler form below
        /// uses one scaler per role and lets convolver default to null.
        /// </summary>
        void Scale(ITargetTexture renderTarget, ITexture2D texture, TextureChannels channels, Vector2 offset,
            ScalerPair upscaler, ScalerPair downscaler, ScalerPair convolver);

        void Scale(ITargetTexture renderTarget, ITexture2D texture, TextureChannels channels, Vector2 offset,
            IScaler upscaler, IScaler downscaler, IScaler convolver = null);

        /// <summary>
        /// ConvertToRgb accepts one, two or three input textures, and every form takes toRgbLimited
        /// and limitChroma.
        /// </summary>
        void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texture, YuvColorimetric yuvColorimetric,
            bool toRgbLimited, bool limitChroma);

        void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texUv,
            YuvColorimetric yuvColorimetric,
            bool toRgbLimited, bool limitChroma);

        void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texU, ITexture2D texV,
            YuvColorimetric yuvColorimetric,
            bool toRgbLimited, bool limitChroma);

        /// <summary>
        /// The YUV direction mirrors that with one, two or three textures and a fromRgbLimited
        /// flag, but it has no limitChroma.
        /// </summary>
        void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texture, YuvColorimetric yuvColorimetric,
            bool fromRgbLimited);

        void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texGb, YuvColorimetric yuvColorimetric,
            bool fromRgbLimited);

        void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texG, ITexture2D texB,
            YuvColorimetric yuvColorimetric, bool fromRgbLimited);

        /// <summary>
        /// Merge writes either a Y and a UV texture, or R, G and B textures, into one target.
        /// </summary>
        void Merge(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texUv);
        void Merge(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texG, ITexture2D texB);
    }
}
