/*
 * Pairs a Direct3D 11 texture with a render target view created over it and takes ownership of
 * both. Disposing releases the view first and then the texture.
 */
using System;
using Ixvanor.Utilities;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class RenderTarget : IDisposable
    {
        private RenderTargetView m_RenderTargetView;
        private Texture2D m_Texture2D;
        private Device m_pDevice;

        public RenderTarget(Device device, Texture2D texture2D)
        {
            Device = device;
            m_Texture2D = texture2D;
            // The view is built over the texture passed in, so that texture must have been created
            // with render-target binding.
            m_RenderTargetView = new RenderTargetView(Device, Texture2D);
        }

        public Device Device
        {
            get { return m_pDevice; }
            private set { m_pDevice = value; }
        }

        public Texture2D Texture2D
        {
            get { return m_Texture2D; }
        }

        public RenderTargetView RenderTargetView
        {
            get { return m_RenderTargetView; }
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
            SafeDispose.Dispose(ref m_RenderTargetView);
            SafeDispose.Dispose(ref m_Texture2D);
        }
    }
}
