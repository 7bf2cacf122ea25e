/*
 * Two wrappers each hold a Direct3D 11 texture, 3D or 2D, that is either passed in or opened from
 * a shared resource handle. They expose its size, a pixel format mapped from DXGI, and views that
 * are created on first request and then reused. Each wrapper owns its texture and views and
 * releases the views before the texture, whether it is disposed explicitly or finalized. Only four
 * DXGI formats are mapped; any other format makes Format throw.
 */
using System;
using Ixvanor.Utilities;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using D3D11 = SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer
{
    public class RenderTarget3D11 : ITexture3D11
    {
        private ShaderResourceView m_ShaderResourceView;
        private Texture3D m_Texture3D;

        /// <summary>
        /// Opens a resource shared from another device by its handle and wraps it; the new wrapper
        /// owns the opened texture.
        /// </summary>
        public static RenderTarget3D11 CreateFromSharedHandle(D3D11.Device device, IntPtr sharedHandle)
        {
            return new RenderTarget3D11(device, device.OpenSharedResource<Texture3D>(sharedHandle));
        }

        public RenderTarget3D11(D3D11.Device device, Texture3D texture3D)
        {
            Device = device;
            m_Texture3D = texture3D;
        }

        public D3D11.Device Device { get; private set; }
        public Texture3D Texture3D { get { return m_Texture3D; } }

        public ShaderResourceView ShaderResourceView
        {
            get
            {
                // Created on first access over the whole volume and reused until Dispose.
                return m_ShaderResourceView ?? (m_ShaderResourceView = new ShaderResourceView(Device, m_Texture3D));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RenderTarget3D11()
        {
            Dispose(false);
        }

        /// <summary>
        /// Views are released before the texture they refer to. disposing is not checked, so the
        /// finalizer path releases the same objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_ShaderResourceView);
            SafeDispose.Dispose(ref m_Texture3D);
        }

        /// <summary>
        /// Each read goes to the texture's Description instead of a cached copy.
        /// </summary>
        public int Width { get { return m_Texture3D.Description.Width; } }
        public int Height { get { return m_Texture3D.Description.Height; } }
        public int Depth { get { return m_Texture3D.Description.Depth; } }

        public TextureFormat Format
        {
            get
            {
                // Maps the four supported four-channel formats: 16-bit unorm, 16-bit float, 32-bit
                // float and 8-bit BGRA unorm. For example, R16G16B16A16_Float gives Float16.
                switch (m_Texture3D.Description.Format)
                {
                    case SharpDX.DXGI.Format.R16G16B16A16_UNorm:
                        return TextureFormat.Unorm16;
                    case SharpDX.DXGI.Format.R16G16B16A16_Float:
                        return TextureFormat.Float16;
                    case SharpDX.DXGI.Format.R32G32B32A32_Float:
                        return TextureFormat.Float32;
                    case SharpDX.DXGI.Format.B8G8R8A8_UNorm:
                        return TextureFormat.Unorm8;
                    default:
                        throw new NotSupportedException("Unsupported format encountered");
                }
            }
        }
    }

    public class RenderTarget11 : ITexture11
    {
        private RenderTargetView m_RenderTargetView;
        private ShaderResourceView m_ShaderResourceView;
        private Texture2D m_Texture2D;

        /// <summary>
        /// Same as the 3D variant, but opens a 2D texture.
        /// </summary>
        public static RenderTarget11 CreateFromSharedHandle(D3D11.Device device, IntPtr sharedHandle)
        {
            return new RenderTarget11(device, device.OpenSharedResource<Texture2D>(sharedHandle));
        }

        public RenderTarget11(D3D11.Device device, Texture2D texture2D)
        {
            Device = device;
            m_Texture2D = texture2D;
        }

        public D3D11.Device Device { get; private set; }
        public Texture2D Texture2D { get { return m_Texture2D; } }

        /// <summary>
        /// Created on first access and cached. Under Direct3D 11 rules the texture must allow
        /// render-target binding, which the constructor does not check.
        /// </summary>
        public RenderTargetView RenderTargetView
        {
            get { return m_RenderTargetView ?? (m_RenderTargetView = new RenderTargetView(Device, Texture2D)); }
        }

        public ShaderResourceView ShaderResourceView
        {
            get
            {
                return m_ShaderResourceView ?? (m_ShaderResourceView = new ShaderResourceView(Device, m_Texture2D));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RenderTarget11()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both views are released first and the texture last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_RenderTargetView);
            SafeDispose.Dispose(ref m_ShaderResourceView);
            SafeDispose.Dispose(ref m_Texture2D);
        }

        public int Width { get { return m_Texture2D.Description.Width; } }
        public int Height { get { return m_Texture2D.Description.Height; } }

        public TextureFormat Format
        {
            get
            {
                // Same mapping as RenderTarget3D11.Format; any other format throws
                // NotSupportedException.
                switch (m_Texture2D.Description.Format)
                {
                    case SharpDX.DXGI.Format.R16G16B16A16_UNorm:
                        return TextureFormat.Unorm16;
                    case SharpDX.DXGI.Format.R16G16B16A16_Float:
                        return TextureFormat.Float16;
                    case SharpDX.DXGI.Format.R32G32B32A32_Float:
                        return TextureFormat.Float32;
                    case SharpDX.DXGI.Format.B8G8R8A8_UNorm:
                        return TextureFormat.Unorm8;
                    default:
                        throw new NotSupportedException("Unsupported format encountered");
                }
            }
        }
    }
}
