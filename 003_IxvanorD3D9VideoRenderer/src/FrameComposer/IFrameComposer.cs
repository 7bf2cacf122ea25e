/*
 * Contract for the object that owns the swap chain. It resizes the swap chain, takes the
 * renderer's render targets, and copies one target, or a blend of two, into the back buffer. It
 * then presents and reports device errors, and it also creates the quads and fonts used for
 * overlays.
 */
using System;
using System.Drawing;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    public interface IFrameComposer : IDisposable
    {
        event DeviceLostEventHandler DeviceLost;
        /// <summary>
        /// Exposes the Result value that signals an unfinished draw, so callers can tell it apart
        /// from other Present results.
        /// </summary>
        Result ErrorWasStillDrawingResult { get; }
        FrameComposerType FrameComposerType { get; }
        BitDepth CurrentOutputBitDepth { get; }
        bool IsBackBufferLinearColored { get; }

        int WindowedBackBufferSize { get; set; }
        int ExclusiveBackBufferSize { get; set; }

        void ResizeSwapChain(bool windowed, bool modeSwitch, Size clientSize, BitDepth bitDepth);
        void SetRendererRenderTargets(RenderTarget[] rendererRenderTargets);
        void OnRendererRenderTargetsDiscarded();
        void ClearBackBuffer();

        void RenderToBackBuffer(RenderTarget rendererRenderTarget, BitDepth backBufferBitDepth, Action actionAfterRender = null);
        /// <summary>
        /// Draws two render targets at once, mixed by blendFactor.
        /// </summary>
        void RenderToBackBuffer(RenderTarget renderTarget1, RenderTarget renderTarget2, float blendFactor, BitDepth backBufferBitDepth, Action actionAfterRender = null);

        void FlushGpu();
        /// <summary>
        /// Returns the Present result and reports through the out parameter how long presenting
        /// took.
        /// </summary>
        Result Present(out long presentDurationQpc);

        /// <summary>
        /// The bool return says whether the implementation dealt with the given error result.
        /// </summary>
        bool HandleDeviceError(Result result);
        void SetupVertexBuffer(int width, int height);
        void DiscardVertexBuffer();

        IQuad CreateQuad();
        IFont CreateFont(FontDescription fontDescription);
    }
}
