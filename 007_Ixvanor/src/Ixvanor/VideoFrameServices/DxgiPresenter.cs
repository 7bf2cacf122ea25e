/*
 * Wraps a native DXGI presenter handle created in D3D9NativeServices.dll from a SharpDX swap
 * chain's native pointer. PresentEx and ResetEx forward to the native side and turn its unsigned
 * HRESULT into a SharpDX Result. LastPresentDurationQpc reads a timing value the native side keeps
 * for the handle. Dispose or the finalizer closes the handle, and a flag stops it from being
 * closed twice.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.DXGI;

namespace Ixvanor.VideoFrameServices
{
    public class DxgiPresenter : IDisposable
    {
        /// <summary>
        /// Opaque handle from CreateDxgiPresenter; every other native call in this class takes it
        /// as its first argument.
        /// </summary>
        readonly IntPtr dxgiPresenter;

        /// <summary>
        /// Set after the first close so a later Dispose or the finalizer returns without closing
        /// the handle again.
        /// </summary>
        bool disposed;

        [DllImport("D3D9NativeServices.dll", EntryPoint = "CreateDxgiPresenter")]
        static extern IntPtr CreateDxgiPresenter(IntPtr ptr);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "CloseDxgiPresenter")]
        static extern void CloseDxgiPresenter(IntPtr presenter);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "DxgiPresentEx", SetLastError = true)]
        static extern uint DxgiPresentEx(IntPtr presenter, int interval);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "DxgiResetEx", SetLastError = true)]
        static extern uint DxgiResetEx(IntPtr presenter, IntPtr ptr);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetLastDxgiPresentDurationQpc")]
        static extern long GetLastDxgiPresentDurationQpc(IntPtr presenter);

        public long LastPresentDurationQpc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetLastDxgiPresentDurationQpc(dxgiPresenter); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DxgiPresenter(SwapChain swapChain)
        {
            ZlExceptionManager.Init();
            dxgiPresenter = CreateDxgiPresenter(swapChain.NativePointer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~DxgiPresenter()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Finalization is not suppressed here; the finalizer's later Dispose(false) returns at
            // once because disposed is already true.
            Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            CloseDxgiPresenter(dxgiPresenter);
            disposed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result PresentEx(int syncInterval)
        {
            // The uint is reinterpreted as int, so a code with the high bit set becomes negative,
            // which Result treats as failure. Unlike ResetEx, nothing is thrown here and the
            // caller must inspect the returned Result.
            var hresult = DxgiPresentEx(dxgiPresenter, syncInterval);
            var result = new Result((int) hresult);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetEx(SwapChain swapChain)
        {
            // The presenter is reset against the given swap chain's native pointer; CheckError
            // throws a SharpDX exception if the HRESULT is a failure.
            var hresult = DxgiResetEx(dxgiPresenter, swapChain.NativePointer);
            var result = new Result((int)hresult);
            result.CheckError();
        }
    }
}
