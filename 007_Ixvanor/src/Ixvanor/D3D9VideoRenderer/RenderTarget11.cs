/*
 * Wraps a Direct3D11 2D texture and exposes its size, its format as a TextureFormat, and
 * render-target and shader-resource views. The texture is either passed in or opened from a shared
 * handle on the given device. Each view is created on first access and cached, so later reads
 * return the same object. Dispose releases both views and then the texture. The device is never
 * released here, so it stays with the caller.
 */
using System;
using SharpDX.Direct3D11;
using Ixvanor.Utilities;
using Resource = SharpDX.Direct3D11.Resource;

namespace Ixvanor.D3D9VideoRenderer
{
    public class RenderTarget11 : ITexture11
    {
        private RenderTargetView m_RenderTargetView;
        private ShaderResourceView m_ShaderResourceView;
        private Texture2D m_Texture2D;
        private Device m_Device;

        public static RenderTarget11 CreateFromSharedHandle(Device device, IntPtr sharedHandle)
        {
            // The handle refers to a resource shared by another device; the opened texture is then
            // owned by the new object and released when it is disposed.
            return new RenderTarget11(device, device.OpenSharedResource<Texture2D>(sharedHandle));
        }

        public RenderTarget11(Device device, Texture2D texture2D)
        {
            Device = device;
            m_Texture2D = texture2D;
        }

        public Device Device
        {
            get { return m_Device; }
            private set { m_Device = value; }
        }

        public Texture2D Texture2D
        {
            get { return m_Texture2D; }
        }

        public RenderTargetView RenderTargetView
        {
            // The render-target view is built lazily here and reused until disposal.
            get { return m_RenderTargetView ?? (m_RenderTargetView = new RenderTargetView(Device, Texture2D)); }
        }

        public ShaderResourceView ShaderResourceView
        {
            get { return m_ShaderResourceView ?? (m_ShaderResourceView = new ShaderResourceView(Device, m_Texture2D)); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RenderTarget11()
        {
            Dispose(disposing: false);
        }

        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_RenderTargetView);
            SafeDispose.Dispose(ref m_ShaderResourceView);
            // The views refer to the texture, so they are released before it.
            SafeDispose.Dispose(ref m_Texture2D);
        }

        public int Width
        {
            // Width and height are read from the texture's description on each call rather than
            // cached.
            get { return m_Texture2D.Description.Width; }
        }

        public int Height
        {
            get { return m_Texture2D.Description.Height; }
        }

        public TextureFormat Format
        {
            get
            {
                // Only these five DXGI formats are mapped. The DXGI name lists channels in a
                // different order from the returned name for the same layout, so B8G8R8A8_UNorm
                // maps to A8R8G8B8. Any other format, such as R8G8B8A8_UNorm, throws
                // NotSupportedException.
                switch (m_Texture2D.Description.Format)
                {
                    case SharpDX.DXGI.Format.B8G8R8A8_UNorm:
                        return TextureFormat.A8R8G8B8;
                    case SharpDX.DXGI.Format.R10G10B10A2_UNorm:
                        return TextureFormat.A2B10G10R10;
                    case SharpDX.DXGI.Format.R16G16B16A16_UNorm:
                        return TextureFormat.A16B16G16R16;
                    case SharpDX.DXGI.Format.R16G16B16A16_Float:
                        return TextureFormat.A16B16G16R16F;
                    case SharpDX.DXGI.Format.R32G32B32A32_Float:
                        return TextureFormat.A32B32G32R32F;
                    default:
                        throw new NotSupportedException(@"Texture format not supported");
                }
            }
        }
    }
}
