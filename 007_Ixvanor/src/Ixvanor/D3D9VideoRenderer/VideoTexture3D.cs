/*
 * Wraps a Direct3D 9 dynamic volume texture created with a shared handle and lets a Direct3D 11
 * device open the same memory. The constructor keeps the level-0 volume. Texture3D11 opens the
 * handle on the renderer's Direct3D 11 device on first read and caches the result. Dispose, called
 * by the caller or by the finalizer, releases that view before the texture and volume. Format maps
 * the level-0 format to a TextureFormat.
 */
using System;
using Ixvanor.Utilities;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer
{
    public class VideoTexture3D : ITexture3DEx
    {
        private Volume m_Volume;
        private VolumeTexture m_Texture;
        private RenderTarget3D11 m_D3D11Target;

        private readonly VideoRenderer m_Renderer;
        private readonly IntPtr m_SharedHandle;

        private int m_Width;
        private int m_Height;
        private int m_Depth;

        public VideoTexture3D(VideoRenderer videoRenderer, int width, int height, int depth, Format format = SharpDX.Direct3D9.Format.A16B16G16R16)
        {
            Width = width;
            Height = height;
            Depth = depth;

            // Single level, Usage.Dynamic, Pool.Default; the ref handle receives the share handle
            // that Direct3D 9 creates, and Texture3D11 later opens that handle.
            m_Texture = new VolumeTexture(videoRenderer.Device, width, height, depth, 1, Usage.Dynamic, format, Pool.Default, ref m_SharedHandle);
            m_Volume = m_Texture.GetVolumeLevel(0);

            m_Renderer = videoRenderer;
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

        public ITexture3D11 Texture3D11
        {
            get
            {
                if (m_Renderer.Device11 == null)
                    throw new InvalidOperationException("Direct3D 11 device is not initialized");

                // The first read builds the view from the shared handle and later reads return the
                // cached one, but a read still throws if Device11 has become null.
                return m_D3D11Target ?? (m_D3D11Target = RenderTarget3D11.CreateFromSharedHandle(m_Renderer.Device11, m_SharedHandle));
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

        public int Depth
        {
            get { return m_Depth; }
            private set { m_Depth = value; }
        }

        ~VideoTexture3D()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The Direct3D 11 view over the shared handle is released before the Direct3D 9
            // objects; the disposing flag is not read.
            SafeDispose.Dispose(ref m_D3D11Target);
            SafeDispose.Dispose(ref m_Texture);
            SafeDispose.Dispose(ref m_Volume);
        }

        public TextureFormat Format
        {
            get
            {
                // Reads the level-0 format on each call; unlike VideoTexture, L8 and L16 are not
                // listed here and throw NotSupportedException.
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
                }

                throw new NotSupportedException("Unsupported texture format");
            }
        }
    }
}
