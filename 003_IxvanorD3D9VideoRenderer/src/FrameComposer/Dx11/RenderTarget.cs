/*
 * Pairs a Texture2D with a render target view created over it, and owns both. The texture passed
 * in is taken over: disposing, explicitly or from the finalizer, releases the view first and then
 * the texture, so the view never outlives the resource it refers to.
 */
using SharpDX.Direct3D11;
using Ixvanor.Utilities;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class RenderTarget : System.IDisposable
    {
        public Device Device { get; private set; }

        private RenderTargetView m_RenderTargetView;
        public RenderTargetView RenderTargetView
        {
            get { return m_RenderTargetView; }
        }

        private Texture2D m_Texture2D;
        public Texture2D Texture2D
        {
            get { return m_Texture2D; }
        }

        public RenderTarget(Device device, Texture2D texture2D)
        {
            Device = device;
            m_Texture2D = texture2D;
            // The view is created at once, so the texture must support binding as a render target.
            m_RenderTargetView = new RenderTargetView(Device, Texture2D);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~RenderTarget()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_RenderTargetView);
            SafeDispose.Dispose(ref m_Texture2D);
        }
    }
}
