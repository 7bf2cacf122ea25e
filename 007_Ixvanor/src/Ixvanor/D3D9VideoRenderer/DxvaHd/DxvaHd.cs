/*
 * Wraps a native DXVA-HD processor from D3D9NativeServices.dll that writes one Direct3D 9 surface
 * into another, with its own input and output sizes and formats. The constructor creates the
 * native object on the renderer's device and keeps its handle. Render passes both surfaces and a
 * rising frame counter to that handle and turns any native error into a DxvaHdException. Dispose,
 * or the finalizer if Dispose was not called, closes the handle.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixvanor;
using Ixvanor.D3D9VideoRenderer.Script;
using Ixvanor.DxvaHd;
using Ixvanor.Utilities;
using static Ixvanor.Utilities.WinApi;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.DxvaHd
{
    public class DxvaHd : IDxvaHd, IDisposable
    {
        private readonly Renderer m_Renderer;
        private readonly IntPtr m_Ptr;
        /// <summary>
        /// This is the frame index given to the native Render, incremented after each call.
        /// </summary>
        private uint m_Counter;
        private bool m_IsDisposed;

        [DllImport("D3D9NativeServices.dll", EntryPoint = "InitDxvaHd")]
        private static extern IntPtr InitializeDxvaHd(IntPtr hd3D9Dev, UNSIGNED_RATIO fps, SIZE inputSize,
                                                      SIZE outputSize, DxvaHdQuality quality, Format inputFormat,
                                                      Format outputFormat);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "DxvaHdGetLastError")]
        private static extern int GetLastError();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "Render")]
        private static extern bool Render(IntPtr hdi, IntPtr source, IntPtr destination, uint frame);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "CloseDxvaHd")]
        private static extern bool CloseDxvaHd(IntPtr pDxvaHd);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DxvaHd(Renderer renderer, UNSIGNED_RATIO fps, SIZE inputSize, SIZE outputSize, DxvaHdQuality quality,
                      Format inputFormat, Format outputFormat)
        {
            IntPtr ptr = InitializeDxvaHd(renderer.VideoRenderer.Device.NativePointer, fps, inputSize, outputSize,
                                          quality,
                                          inputFormat, outputFormat);
            // A zero handle means creation failed, so the native error code is read straight away
            // to describe this failure.
            if (ptr == IntPtr.Zero)
            {
                throw new DxvaHdException(GetLastError());
            }
            m_Ptr = ptr;
            m_Renderer = renderer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~DxvaHd()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes CloseDxvaHd run at most once, even if Dispose is called again or the
            // finalizer runs later.
            if (m_IsDisposed)
                return;
            m_IsDisposed = true;
            CloseDxvaHd(m_Ptr);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(ITexture2D source, ITargetTexture target)
        {
            m_Renderer.Dx9Mode();
            // Both textures must implement ITextureEx, or the cast throws InvalidCastException.
            IntPtr hSource = ((ITextureEx)source).Surface.NativePointer;
            IntPtr hTarget = ((ITextureEx)target).Surface.NativePointer;

            Render(m_Ptr, hSource, hTarget, m_Counter++);
            // The bool that Render returns is ignored; success is judged only by whether the
            // native error code is non-zero.
            int lastError = GetLastError();
            if (lastError != 0)
            {
                throw new DxvaHdException(lastError);
            }
        }
    }
}
