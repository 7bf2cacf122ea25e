/*
 * Wraps Direct3D 9 default-pool textures, both 2D and volume, that are created with a shared
 * handle. The same GPU memory can then be opened as a Direct3D 11 render target or an OpenCL
 * surface. Those extra views are created on first access, cached in fields and released with the
 * texture. Format turns the Direct3D 9 level-0 format into the renderer's TextureFormat. A
 * finalizer calls the same release path when Dispose is not called.
 */
using System;
using System.Drawing;
using Ixvanor.D3D9VideoRenderer.OpenCl;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D9;
using SharpDX.Direct3D11;
using Device9 = SharpDX.Direct3D9.Device;

namespace Ixvanor.D3D9VideoRenderer
{
    /// <summary>
    /// Volume texture with a single level, whose level-0 volume is kept open.
    /// </summary>
    public class VideoTexture3D : ITexture3DEx
    {
        private Volume m_Volume;
        private VolumeTexture m_Texture;
        private RenderTarget3D11 m_RenderTarget3D11;
        private readonly VideoRenderer m_VideoRenderer;
        /// <summary>
        /// Readonly, yet written once by the texture constructor through ref. It starts as zero.
        /// </summary>
        private readonly IntPtr m_SharedHandle;

        /// <summary>
        /// Creates one level with dynamic usage in the default pool. The default format is
        /// A16B16G16R16, and passing the handle by ref asks for a shared resource.
        /// </summary>
        public VideoTexture3D(VideoRenderer videoRenderer, int width, int height, int depth, Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
        {
            Width = width;
            Height = height;
            Depth = depth;

            // The renderer exposes its device in a general form, so it is cast to the Direct3D 9
            // device here.
            m_Texture = new VolumeTexture((Device9)videoRenderer.Device, width,
                                          height, depth, 1, Usage.Dynamic, format,
                                          Pool.Default, ref m_SharedHandle);

            m_Volume = m_Texture.GetVolumeLevel(0);
            m_VideoRenderer = videoRenderer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public VolumeTexture Texture
        {
            get { return m_Texture; }
        }

        public Volume Volume
        {
            get { return m_Volume; }
        }

        public IntPtr SharedHandle
        {
            get { return m_SharedHandle; }
        }

        /// <summary>
        /// The first call opens the shared handle on the renderer's Direct3D 11 device and stores
        /// the result. Later calls return that same object. It throws when no Direct3D 11 device
        /// exists.
        /// </summary>
        public ITexture3D11 Texture3D11
        {
            get
            {
                if (m_VideoRenderer.Device11 == null)
                {
                    throw new InvalidOperationException("GPU does not support Direct3D 11");
                }

                return m_RenderTarget3D11 ?? (m_RenderTarget3D11 = RenderTarget3D11.CreateFromSharedHandle(m_VideoRenderer.Device11, m_SharedHandle));
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Depth { get; private set; }

        /// <summary>
        /// Runs only if Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~VideoTexture3D()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposing flag is not read, so Dispose and the finalizer release the same objects.
        /// The Direct3D 11 view goes first, then the texture and its volume.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_RenderTarget3D11);
            SafeDispose.Dispose(ref m_Texture);
            SafeDispose.Dispose(ref m_Volume);
        }

        /// <summary>
        /// Reads the level-0 description on each access. Only the four listed formats map, and any
        /// other throws NotSupportedException.
        /// </summary>
        public TextureFormat Format
        {
            get
            {
                switch (m_Texture.GetLevelDescription(0).Format)
                {
                    case SharpDX.Direct3D9.Format.A8R8G8B8:
                        return TextureFormat.Unorm8;
                    case SharpDX.Direct3D9.Format.A16B16G16R16:
                        return TextureFormat.Unorm16;
                    case SharpDX.Direct3D9.Format.A16B16G16R16F:
                        return TextureFormat.Float16;
                    case SharpDX.Direct3D9.Format.A32B32G32R32F:
                        return TextureFormat.Float32;
                    default:
                        throw new NotSupportedException("Unsupported format encountered");
                }
            }
        }
    }

    /// <summary>
    /// Single-level 2D texture whose level-0 surface is kept open for copies and OpenCL sharing.
    /// </summary>
    public class VideoTexture : ITextureEx
    {
        private Surface m_Surface;
        private Texture m_Texture;
        private RenderTarget11 m_RenderTarget11;
        private ClSurface m_ClSurface;
        private readonly VideoRenderer m_VideoRenderer;
        private readonly IntPtr m_SharedHandle;

        /// <summary>
        /// The size gives Width and Height. The other creation settings match the volume texture,
        /// including the A16B16G16R16 default.
        /// </summary>
        public VideoTexture(VideoRenderer videoRenderer, Size size, Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
        {
            Width = size.Width;
            Height = size.Height;

            m_Texture = new Texture((Device9)videoRenderer.Device, size.Width, size.Height,
                                    1, Usage.Dynamic, format, Pool.Default, ref m_SharedHandle);

            // A texture created without a shared handle is treated as out of memory, because
            // Texture11 and ClSurface both need that handle.
            if (m_Texture == null || m_SharedHandle == IntPtr.Zero)
            {
                throw new SharpDXException(Result.OutOfMemory);
            }

            // The Texture property returns m_Texture, so this is level 0 of the texture just
            // created.
            m_Surface = Texture.GetSurfaceLevel(0);
            m_VideoRenderer = videoRenderer;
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

        /// <summary>
        /// Opened lazily from the shared handle and cached, in the same way as the volume texture.
        /// It throws when there is no Direct3D 11 device.
        /// </summary>
        public ITexture11 Texture11
        {
            get
            {
                if (m_VideoRenderer.Device11 == null)
                {
                    throw new InvalidOperationException("GPU does not support Direct3D 11");
                }

                return m_RenderTarget11 ??
                       (m_RenderTarget11 = RenderTarget11.CreateFromSharedHandle(m_VideoRenderer.Device11, m_SharedHandle));
            }
        }

        /// <summary>
        /// Needs the renderer's OpenCL device. The first call builds the surface from the level-0
        /// surface and the shared handle, and later calls reuse it. Callers only get it as
        /// IDisposable.
        /// </summary>
        public IDisposable ClSurface
        {
            get
            {
                if (m_VideoRenderer.OpenClDevice == null)
                {
                    throw new InvalidOperationException("GPU does not fulfill minimum OpenCL requirements");
                }

                return m_ClSurface ??
                       (m_ClSurface = m_VideoRenderer.OpenClDevice.GetClSurface(m_Surface, m_SharedHandle, false));
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        ~VideoTexture()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the Direct3D 11 and OpenCL views before the Direct3D 9 texture and surface,
        /// whatever the flag says.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_RenderTarget11);
            SafeDispose.Dispose(ref m_ClSurface);
            SafeDispose.Dispose(ref m_Texture);
            SafeDispose.Dispose(ref m_Surface);
        }

        /// <summary>
        /// Single-channel L8 and L16 map to the same values as the four-channel formats. For
        /// example, both L16 and A16B16G16R16 give Unorm16, so the result describes component
        /// depth, not channel count.
        /// </summary>
        public TextureFormat Format
        {
            get
            {
                switch (m_Texture.GetLevelDescription(0).Format)
                {
                    case SharpDX.Direct3D9.Format.A8R8G8B8:
                        return TextureFormat.Unorm8;
                    case SharpDX.Direct3D9.Format.A16B16G16R16:
                        return TextureFormat.Unorm16;
                    case SharpDX.Direct3D9.Format.A16B16G16R16F:
                        return TextureFormat.Float16;
                    case SharpDX.Direct3D9.Format.A32B32G32R32F:
                        return TextureFormat.Float32;
                    case SharpDX.Direct3D9.Format.L8:
                        return TextureFormat.Unorm8;
                    case SharpDX.Direct3D9.Format.L16:
                        return TextureFormat.Unorm16;
                    default:
                        throw new NotSupportedException("Unsupported format encountered");
                }
            }
        }
    }
}
