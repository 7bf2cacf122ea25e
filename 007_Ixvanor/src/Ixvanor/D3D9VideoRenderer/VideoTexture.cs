/*
 * Wraps one Direct3D 9 dynamic texture created with a shared handle and exposes that same memory
 * to other APIs on demand. The constructor creates the texture and keeps its level-0 surface.
 * Texture11 and ClSurface open the shared handle on the renderer's Direct3D 11 or OpenCL device
 * the first time they are read, then cache the result. Dispose, whether called directly or from
 * the finalizer, releases the cached views before the texture and surface. Format maps the level-0
 * Direct3D 9 format onto a TextureFormat value.
 */
using System;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D9;
using Texture = SharpDX.Direct3D9.Texture;

namespace Ixvanor.D3D9VideoRenderer
{
    public class VideoTexture : ITextureEx
    {
        private Surface m_Surface;
        private Texture m_Texture;
        private RenderTarget11 m_D3D11Target;
        private OpenCl.ClSurface m_ClSurface;

        private readonly VideoRenderer m_Renderer;
        private readonly IntPtr m_SharedHandle;

        private int m_Width;
        private int m_Height;

        public VideoTexture(VideoRenderer videoRenderer, System.Drawing.Size size, Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
        {
            Width = size.Width;
            Height = size.Height;

            // One mip level, Usage.Dynamic, Pool.Default; passing m_SharedHandle by ref asks
            // Direct3D 9 to create a shareable resource and write its handle there, and both
            // cross-API views below depend on that handle.
            m_Texture = new Texture(videoRenderer.Device, size.Width, size.Height, 1, Usage.Dynamic, format,
                Pool.Default, ref m_SharedHandle);
            // A zero handle is treated like an allocation failure, because without it neither the
            // Direct3D 11 view nor the OpenCL view can be opened.
            if (m_Texture == null || m_SharedHandle == IntPtr.Zero)
            {
                throw new SharpDXException(Result.OutOfMemory);
            }

            m_Surface = Texture.GetSurfaceLevel(0);
            m_Renderer = videoRenderer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Texture Texture
        {
            get { return m_Texture; }
        }

        public Surface Surface
        {
            get { return m_Surface; }
        }

        public IntPtr SharedHandle
        {
            get { return m_SharedHandle; }
        }

        public ITexture11 Texture11
        {
            get
            {
                if (m_Renderer.Device11 == null)
                    throw new InvalidOperationException("Direct3D 11 device is not initialized");

                // Created once from the shared handle and reused on later reads; the device check
                // above still runs on every read, even when a cached view exists.
                return m_D3D11Target ?? (m_D3D11Target = RenderTarget11.CreateFromSharedHandle(m_Renderer.Device11, m_SharedHandle));
            }
        }

        public IDisposable ClSurface
        {
            get
            {
                if (m_Renderer.OpenClDevice == null)
                    throw new InvalidOperationException("OpenCL device is not initialized");

                // Uses the same lazy caching as Texture11 and is built from the level-0 surface
                // plus the shared handle; the last argument is passed as false.
                return m_ClSurface ?? (m_ClSurface = m_Renderer.OpenClDevice.GetClSurface(m_Surface, m_SharedHandle, false));
            }
        }

        public int Width
        {
            get { return m_Width; }
            private set { m_Width = value; }
        }

        public int Height
        {
            get { return m_Height; }
            private set { m_Height = value; }
        }

        ~VideoTexture()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Views opened on the shared handle are released first, then the texture and its
            // surface; the disposing flag is not read, so the finalizer path releases the same
            // objects.
            SafeDispose.Dispose(ref m_D3D11Target);
            SafeDispose.Dispose(ref m_ClSurface);
            SafeDispose.Dispose(ref m_Texture);
            SafeDispose.Dispose(ref m_Surface);
        }

        public TextureFormat Format
        {
            get
            {
                // Reads the format from level 0 on each call; any format outside the listed cases
                // throws NotSupportedException.
                var format = m_Texture.GetLevelDescription(0).Format;
                switch (format)
                {
                    case SharpDX.Direct3D9.Format.A8R8G8B8:
                        return TextureFormat.ARGB8888;
                    case SharpDX.Direct3D9.Format.A2R10G10B10:
                        return TextureFormat.ARGB1010102;
                    case SharpDX.Direct3D9.Format.A16B16G16R16F:
                        return TextureFormat.ARGB16161616;
                    case SharpDX.Direct3D9.Format.A16B16G16R16:
                        return TextureFormat.XRGB8888;
                    case SharpDX.Direct3D9.Format.A32B32G32R32F:
                        return TextureFormat.ABGR8888;
                    case SharpDX.Direct3D9.Format.L16:
                        return TextureFormat.XRGB8888;
                    case SharpDX.Direct3D9.Format.L8:
                        return TextureFormat.ARGB8888;
                }

                throw new NotSupportedException("Unsupported texture format");
            }
        }
    }
}
