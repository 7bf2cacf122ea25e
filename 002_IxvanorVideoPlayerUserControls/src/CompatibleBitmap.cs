/*
 * Owns an off-screen GDI memory device context with a bitmap of the requested size selected into
 * it, both created compatible with the given control's display context. Handle exposes the memory
 * context rather than the bitmap, so callers draw into it with GDI and then copy it to the screen
 * with GraphicsHelper.DrawImageUnscaled. Dispose, or the finalizer, restores the original bitmap
 * and deletes both GDI objects once.
 */
using System;
using System.Windows.Forms;

namespace Ixvanor.VideoPlayer.UserControls
{
    public class CompatibleBitmap : IDisposable
    {
        private readonly IntPtr m_MemDc;
        private readonly IntPtr m_Bitmap;
        /// <summary>
        /// The bitmap that came selected in the fresh memory context; Dispose selects it back so
        /// m_Bitmap is no longer selected when it is deleted.
        /// </summary>
        private readonly IntPtr m_OldBmp;

        public int Width { get; private set; }
        public int Height { get; private set; }

        public IntPtr Handle
        {
            get { return m_MemDc; }
        }

        public CompatibleBitmap(Control control, int width, int height)
        {
            Width = width;
            Height = height;

            using (var g = control.CreateGraphics())
            {
                // The control's HDC is borrowed only to create compatible objects, and it is
                // released in finally even when creation throws.
                var desktopDc = g.GetHdc();
                try
                {
                    m_MemDc = Ixvanor.Utilities.WinApi.CreateCompatibleDC(desktopDc);
                    if (m_MemDc == IntPtr.Zero)
                        throw new InvalidOperationException("CreateCompatibleDC failed");

                    m_Bitmap = Ixvanor.Utilities.WinApi.CreateCompatibleBitmap(desktopDc, width, height);
                    if (m_Bitmap == IntPtr.Zero)
                        throw new InvalidOperationException("CreateCompatibleBitmap failed");

                    m_OldBmp = Ixvanor.Utilities.WinApi.SelectObject(m_MemDc, m_Bitmap);
                }
                finally
                {
                    g.ReleaseHdc(desktopDc);
                }
            }
        }

        ~CompatibleBitmap()
        {
            Dispose(false);
        }

        private bool m_Disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // m_Disposed makes repeated calls do nothing.
            if (m_Disposed)
                return;
            Ixvanor.Utilities.WinApi.SelectObject(m_MemDc, m_OldBmp);
            Ixvanor.Utilities.WinApi.DeleteObject(m_Bitmap);
            Ixvanor.Utilities.WinApi.DeleteDC(m_MemDc);
            m_Disposed = true;
        }
    }
}
