/*
 * Wraps a single-level Direct3D 9 render-target texture that is created with a shared handle, so
 * the same GPU memory can also be opened as a Direct3D 11 texture or an OpenCL surface. Every
 * constructor passes through to the four-argument one, which creates the texture and takes its
 * level-0 surface. The Direct3D 11 and OpenCL views are created on first access and cached, and
 * each needs the owning renderer to have that device. Most accessors check for disposal first.
 * Dispose releases the shared views before the texture and surface they open.
 */
using System;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer
{
    public class RenderTarget : ITextureEx, ITargetTexture, ISourceTexture, ITexture2D, IBaseTexture, IDisposable
    {
        /// <summary>
        /// The texture's only level, taken once in the constructor and handed to OpenCL when a CL
        /// surface is made.
        /// </summary>
        private Surface m_Surface;
        private Texture m_Texture;
        /// <summary>
        /// Cached Direct3D 11 texture opened from the shared handle; null until Texture11 is first
        /// read.
        /// </summary>
        private RenderTarget11 m_Texture11;
        private ClSurface m_ClSurface;
        private readonly VideoRenderer m_VideoRenderer;
        /// <summary>
        /// Filled by the Texture constructor through its ref argument; if it is still zero after
        /// creation, the constructor throws.
        /// </summary>
        private readonly IntPtr m_SharedHandle;
        /// <summary>
        /// Set to -1 by the constructors that take no index.
        /// </summary>
        public int Index { get; private set; }

        public RenderTarget(
            VideoRenderer videoRenderer, int width, int height,
            SharpDX.Direct3D9.Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
            : this(videoRenderer, -1, width, height, format) {}

        public RenderTarget(VideoRenderer videoRenderer, System.Drawing.Size size,
            SharpDX.Direct3D9.Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
            : this(videoRenderer, -1, size.Width, size.Height, format) {}

        public RenderTarget(VideoRenderer videoRenderer, int index, System.Drawing.Size size,
            SharpDX.Direct3D9.Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
            : this(videoRenderer, index, size.Width, size.Height, format) {}

        public RenderTarget(
            VideoRenderer videoRenderer, int index, int width, int height,
            SharpDX.Direct3D9.Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
        {
            Index = index;
            // One mip level in the default pool. The ref argument makes Direct3D 9 create a
            // shareable resource and write its handle into m_SharedHandle.
            m_Texture = new Texture(videoRenderer.Device, width, height, 1,
                Usage.RenderTarget, format, Pool.Default, ref m_SharedHandle);

            // A zero handle would leave Texture11 and ClSurface with nothing to open, so it is
            // reported as out of memory.
            if (m_Texture == null || m_SharedHandle == IntPtr.Zero)
                throw new SharpDXException(Result.OutOfMemory);

            m_Surface = m_Texture.GetSurfaceLevel(0);
            m_VideoRenderer = videoRenderer;
        }

        public Texture Texture
        {
            get
            {
                ThrowIfDisposed();
                return m_Texture;
            }
        }

        public Surface Surface
        {
            get
            {
                ThrowIfDisposed();
                return m_Surface;
            }
        }

        public ITexture11 Texture11
        {
            get
            {
                ThrowIfDisposed();
                // Without a Direct3D 11 device there is nothing to open the shared handle on, so
                // the call fails instead of returning null.
                if (m_VideoRenderer.Device11 == null)
                    throw new InvalidOperationException();
                // Opened once from the shared handle and then reused, so Direct3D 9 and Direct3D
                // 11 work on the same pixels.
                return m_Texture11 ?? (m_Texture11 = RenderTarget11.CreateFromSharedHandle(m_VideoRenderer.Device11,
                    m_SharedHandle));
            }
        }

        public IDisposable ClSurface
        {
            get
            {
                ThrowIfDisposed();
                if (m_VideoRenderer.OpenClDevice == null)
                    throw new InvalidOperationException();
                // Cached like Texture11; built from the level-0 surface together with the shared
                // handle.
                return m_ClSurface ?? (m_ClSurface = m_VideoRenderer.OpenClDevice.GetClSurface(m_Surface, m_SharedHandle, true));
            }
        }

        public int Width
        {
            get
            {
                ThrowIfDisposed();
                // Read from level 0, the texture's only level.
                return m_Texture.GetLevelDescription(0).Width;
            }
        }

        public int Height
        {
            get
            {
                ThrowIfDisposed();
                return m_Texture.GetLevelDescription(0).Height;
            }
        }

        public IntPtr SharedHandle
        {
            get
            {
                ThrowIfDisposed();
                return m_SharedHandle;
            }
        }

        ~RenderTarget()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The shared views are released first so they go before the texture they open; the level-0
        /// surface is released last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Texture11);
            SafeDispose.Dispose(ref m_ClSurface);
            SafeDispose.Dispose(ref m_Texture);
            SafeDispose.Dispose(ref m_Surface);
        }

        private void ThrowIfDisposed()
        {
            // A null texture marks the object as disposed; the constructor never leaves it null.
            if (m_Texture == null)
                throw new ObjectDisposedException(null);
        }

        public TextureFormat Format
        {
            get
            {
                // Maps the Direct3D 9 format to the renderer's own enum. For example, the default
                // A16B16G16R16 gives Unorm16, and any format other than the five listed throws
                // NotSupportedException.
                switch (m_Texture.GetLevelDescription(0).Format)
                {
                    case SharpDX.Direct3D9.Format.A8R8G8B8:
                        return TextureFormat.Unorm8;
                    case SharpDX.Direct3D9.Format.A2R10G10B10:
                        return TextureFormat.Unorm10;
                    case SharpDX.Direct3D9.Format.A16B16G16R16:
                        return TextureFormat.Unorm16;
                    case SharpDX.Direct3D9.Format.A16B16G16R16F:
                        return TextureFormat.Float16;
                    case SharpDX.Direct3D9.Format.A32B32G32R32F:
                        return TextureFormat.Float32;
                    default:
                        throw new NotSupportedException();
                }
            }
        }
    }
}
