/*
 * Opens a one-level render-target texture on the given device, backed by another renderer's shared
 * surface. It copies that surface's width, height and format and passes its shared handle. Texture
 * exposes the result, and Dispose or the finalizer releases it.
 */
using System;
using Ixvanor.Utilities;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9
{
    public class RenderTarget : IDisposable
    {
        private Texture m_Texture;

        public RenderTarget(Device device, D3D9VideoRenderer.RenderTarget sharedRenderTarget)
        {
            var source = sharedRenderTarget.Surface.Description;
            var handle = sharedRenderTarget.SharedHandle;

            // The handle is a local copy passed by ref, as this Texture constructor takes it, so
            // the source object's handle field is not written here.
            m_Texture = new Texture(
                device,
                source.Width,
                source.Height,
                1,
                Usage.RenderTarget,
                source.Format,
                Pool.Default,
                ref handle);
        }

        public Texture Texture
        {
            get { return m_Texture; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RenderTarget()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Texture);
        }
    }
}
