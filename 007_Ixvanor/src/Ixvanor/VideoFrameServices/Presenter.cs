/*
 * Wraps a native Direct3D 9Ex presenter handle created in D3D9NativeServices.dll from a SharpDX
 * DeviceEx. PresentEx forwards the Present flags and returns the HRESULT as a Result without
 * throwing. Every ResetEx overload funnels into one private overload that pins the caller's
 * PresentParameters and throws on failure. The full-screen overload marshals a DisplayModeEx into
 * a stack-local native struct and passes its address, while the other passes a null mode pointer.
 * Disposal closes the handle once, guarded by a flag.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixvanor.PlayerDX9;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.VideoFrameServices
{
    public class Presenter : IDisposable
    {
        readonly IntPtr presenter;

        bool disposed;

        [DllImport("D3D9NativeServices.dll", EntryPoint = "CreatePresenter")]
        static extern IntPtr CreatePresenter(IntPtr ptr);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "ClosePresenter")]
        static extern void ClosePresenter(IntPtr presenter);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "PresentEx", SetLastError = true)]
        static extern uint NativePresentEx(IntPtr presenter, int flags);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "ResetEx", SetLastError = true)]
        static extern uint NativeResetEx(IntPtr presenter, IntPtr presentationParametersRef, IntPtr fullScreenDisplayMode);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetLastPresentDurationQpc")]
        static extern long GetLastPresentDurationQpc(IntPtr presenter);

        public long LastPresentDurationQpc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetLastPresentDurationQpc(presenter); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Presenter(DeviceEx device)
        {
            ZlExceptionManager.Init();
            presenter = CreatePresenter(device.NativePointer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Presenter()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose or the finalizer after Dispose stops here, so ClosePresenter runs
            // at most once per instance.
            if (disposed)
                return;

            ClosePresenter(presenter);
            disposed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Result PresentEx(Present flags)
        {
            // The flags enum goes to native code as a plain int, and the unsigned HRESULT is
            // reinterpreted as signed so failure codes come out negative.
            var hresult = NativePresentEx(presenter, (int) flags);
            var result = new Result((int)hresult);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetEx(ref PresentParameters presentationParametersRef)
        {
            // Passes a null mode pointer instead of a marshalled display mode.
            ResetEx(ref presentationParametersRef, IntPtr.Zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void ResetEx(ref PresentParameters presentationParametersRef,
            DisplayModeEx fullScreenDisplayMode)
        {
            // The native struct lives on this method's stack, so its address stays valid only
            // until this method returns; the private overload finishes the native call before
            // then.
            var modeWrapper = DisplayModeExInterop.NewNative();
            fullScreenDisplayMode.MarshalTo(ref modeWrapper);
            ResetEx(ref presentationParametersRef, new IntPtr(&modeWrapper));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        unsafe void ResetEx(ref PresentParameters presentationParametersRef, IntPtr modePtr)
        {
            // Pinning keeps the ref argument at a fixed address during the native call, so
            // anything written through the pointer lands in the caller's variable.
            fixed (PresentParameters* ptr = &presentationParametersRef)
            {
                var hresult = NativeResetEx(presenter, new IntPtr(ptr), modePtr);
                var result = new Result((int)hresult);
                // If CheckError throws, the exception leaves the fixed block and the pin is
                // released.
                result.CheckError();
            }
        }
    }
}
