using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Ixvanor.D3D9VideoRenderer.Ditherer;
using Ixvanor.D3D9VideoRenderer.Scaler;
using SharpDX.Direct3D9;
using SharpDX.Windows;
using Window = System.Windows.Forms.IWin32Window;

namespace Ixvanor.D3D9VideoRenderer
{
    public partial class VideoRenderer
    {
        private const int DefaultRenderQueueSize = 8;

        /// <summary>
        /// Creates the renderer on the video window w1, with w2 as the window for exclusive
        /// full-screen, and its devices on the given adapter. The scalers default to soft cubic
        /// (bicubic for chroma upscaling), dithering to random, the queue to 8 frames. Throws when
        /// the system, the windows or the device cannot host the renderer.
        /// </summary>
        public VideoRenderer(Window w1, Window w2, FrameComposerType composerType, int adapterId = 0,
            bool flipPresent = false, bool waitableSwapChain = false, bool enableDebugLayer = false)
        {
            m_D3D = new Direct3DEx();
            m_ShaderFactory = new ShaderFactory();
            m_YuvTextures = new VideoTexture[3];
            m_LumaWeightsX = new VideoTexture[4];
            m_LumaWeightsY = new VideoTexture[4];
            m_ChromaWeightsX = new VideoTexture[4];
            m_ChromaWeightsY = new VideoTexture[4];
            m_ScalerCache = new Dictionary<ScalerCacheKey, VideoTexture[]>();
            m_InputScaleResult = new RenderTarget[3];
            m_FillQueue = new Queue<RenderQueueItem>();
            m_ReadyQueue = new Stack<RenderQueueItem>();
            m_AllRenderQueueItems = new RenderQueueItem[0];
            m_ResetTimer = new Ixvanor.Threading.Timer();
            m_D3DWindow = new RenderForm();
            m_LumaPointScaler = new HwPointLuma();
            m_ChromaPointScaler = new HwPointChroma();
            m_NoDitherer = new DitherNone();

            AdapterId = adapterId;
            FillMode = FillMode.ApplyLetterBoxing;
            YuvColorimetric = YuvColorimetric.Auto;
            OutputBitDepth = BitDepth.EightBits;
            ReduceSubtitleAliasing = false;
            RenderQuality = RenderQuality.Quality;
            LimitChroma = true;
            ChromaOffset = PointF.Empty;
            LumaUpscaler = new SoftcubicLuma(0.75f);
            ChromaUpscaler = new BicubicChroma(0.75f, false);
            LumaDownscaler = new SoftcubicLuma(0.75f);
            ChromaDownscaler = new SoftcubicChroma(0.75f);
            Ditherer = new DitherRandom();
            RenderQueueSize = DefaultRenderQueueSize;
            ActiveRenderQueueSize = RenderQueueSize;

            VerifyOsVersion();
            VerifyDpiAwareness();
            VerifyWindowHandles(w1, w2, composerType, flipPresent, waitableSwapChain, enableDebugLayer);
        }

        // Black frames: luma 16 and chroma 128 (the 8-bit values, moved to the top byte for 16-bit
        // planes), written as packed planes and uploaded like a decoded frame. size is the luma
        // sample count; the chroma planes hold a quarter (4:2:0), half (4:2:2) or all (4:4:4) of it.

        private void ClearYuv420FrameBuffer(int size)
        {
            ClearPlanes(size, size/4, false);
        }

        private void ClearYuv420FrameBuffer16(int size)
        {
            ClearPlanes(size, size/4, true);
        }

        private void ClearYuv422FrameBuffer(int size)
        {
            ClearPlanes(size, size/2, false);
        }

        private void ClearYuv422FrameBuffer16(int size)
        {
            ClearPlanes(size, size/2, true);
        }

        private void ClearYuv444FrameBuffer(int size)
        {
            ClearPlanes(size, size, false);
        }

        private void ClearYuv444FrameBuffer16(int size)
        {
            ClearPlanes(size, size, true);
        }

        private void ClearPlanes(int lumaCount, int chromaCount, bool sixteenBits)
        {
            var bytesPerSample = sixteenBits ? 2 : 1;
            var y = Marshal.AllocHGlobal(lumaCount*bytesPerSample);
            var u = Marshal.AllocHGlobal(chromaCount*bytesPerSample);
            var v = Marshal.AllocHGlobal(chromaCount*bytesPerSample);
            try
            {
                if (sixteenBits)
                    FillPlanes16(y, u, v, lumaCount, chromaCount, 16 << 8, 128 << 8, 128 << 8);
                else
                    FillPlanes(y, u, v, lumaCount, chromaCount, 16, 128, 128);
                UpdateFrameBuffer(y, u, v, bytesPerSample);
            }
            finally
            {
                Marshal.FreeHGlobal(y);
                Marshal.FreeHGlobal(u);
                Marshal.FreeHGlobal(v);
            }
        }
    }
}
