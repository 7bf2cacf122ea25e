/*
 * Wraps a Direct3D11 3D texture and exposes its width, height, depth, its format as a
 * TextureFormat, and a shader-resource view. The texture is either passed in or opened from a
 * shared handle. The view is created on first access and cached. Dispose releases the view and
 * then the texture but leaves the device to the caller. No render-target view is offered for the
 * volume texture.
 */
using System;
using SharpDX.Direct3D11;
using Ixvanor.Utilities;
using Resource = SharpDX.Direct3D11.Resource;

namespace Ixvanor.D3D9VideoRenderer
{
    public class RenderTarget3D11 : ITexture3D11
    {
        private ShaderResourceView m_ShaderResourceView;
        private Texture3D m_Texture3D;
        private Device m_Device;

        public static RenderTarget3D11 CreateFromSharedHandle(Device device, IntPtr sharedHandle)
        {
            // Opens a 3D texture shared by another device; the wrapper owns it from here on and
            // releases it on disposal.
            return new RenderTarget3D11(device, device.OpenSharedResource<Texture3D>(sharedHandle));
        }

        public RenderTarget3D11(Device device, Texture3D texture3D)
        {
            Device = device;
            m_Texture3D = texture3D;
        }

        public Device Device
        {
            get { return m_Device; }
            private set { m_Device = value; }
        }

        public Texture3D Texture3D
        {
            get { return m_Texture3D; }
        }

        public ShaderResourceView ShaderResourceView
        {
            // Created on first read and then reused, so every caller shares one view of the
            // volume.
            get { return m_ShaderResourceView ?? (m_ShaderResourceView = new ShaderResourceView(Device, m_Texture3D)); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RenderTarget3D11()
        {
            Dispose(disposing: false);
        }

        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_ShaderResourceView);
            // The view is released first because it refers to the texture.
            SafeDispose.Dispose(ref m_Texture3D);
        }

        public int Width
        {
            get { return m_Texture3D.Description.Width; }
        }

        public int Height
        {
            get { return m_Texture3D.Description.Height; }
        }

        public int Depth
        {
            // Depth is the number of slices in the volume, read live from the description like
            // width and height.
            get { return m_Texture3D.Description.Depth; }
        }

        public TextureFormat Format
        {
            get
            {
                // This uses the same five-format mapping as the 2D target, so B8G8R8A8_UNorm
                // becomes A8R8G8B8. Any other DXGI format throws NotSupportedException.
                switch (m_Texture3D.Description.Format)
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
