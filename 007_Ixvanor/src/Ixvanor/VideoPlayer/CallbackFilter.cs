/*
 * Loads a COM server DLL from an architecture-specific folder under the application base directory
 * and creates an object from it without registry lookup. It resolves the DLL's DllGetClassObject
 * export, asks that export for a class factory using an empty class id, has the factory create an
 * instance requesting IUnknown, and casts the resulting runtime-callable wrapper to
 * ICallbackFilter. The module handle is kept in filterDll and freed by Dispose, by the finalizer,
 * or at once if any step fails. The returned object relies on code in that module, so the
 * CallbackFilter should stay undisposed while the object is used.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixvanor.Utilities;

namespace Ixvanor.VideoPlayer
{
    public class CallbackFilter : IDisposable
    {
        /// <summary>
        /// Declares only the two IClassFactory methods, in vtable order; PreserveSig makes
        /// CreateInstance hand back its HRESULT instead of throwing.
        /// </summary>
        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IClassFactory
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int LockServer(bool fLock);
        }

        /// <summary>
        /// StdCall matches the export's calling convention, and LPStruct passes each Guid by
        /// pointer, as REFCLSID and REFIID expect.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DllGetClassObject(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Module handle from LoadLibrary, or IntPtr.Zero when nothing is loaded; Dispose relies on
        /// zero to mean the module is already freed.
        /// </summary>
        IntPtr filterDll;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ICallbackFilter CreateInstance()
        {
            return (ICallbackFilter)CreateInstanceInternal();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            // Suppressed because the module has just been freed and the finalizer would have
            // nothing left to do.
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        object CreateInstanceInternal()
        {
            // Each throw below happens before success is set, so the finally block frees the
            // library on every failure path.
            var success = false;
            try
            {
                // For example, a 64-bit process resolves to
                // BaseDirectory\IxvanorCallback\x64\IxvanorCallback.dll.
                var callbackFilter = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "IxvanorCallback",
                    Environment.Is64BitProcess ? "x64" : "x86",
                    @"IxvanorCallback.dll");
                filterDll = WinApi.LoadLibrary(callbackFilter);
                if (filterDll == IntPtr.Zero)
                    throw new Win32Exception();

                var procAddress = WinApi.GetProcAddress(filterDll, "DllGetClassObject");
                if (procAddress == IntPtr.Zero)
                    throw new Win32Exception();

                var dllGetClassObject =
                    (DllGetClassObject)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(DllGetClassObject));

                var emptyId = Guid.Empty;
                // This is the IClassFactory interface id.
                var classFactoryId = new Guid("00000001-0000-0000-C000-000000000046");
                // IUnknown interface id, requested for the created object.
                var unknownId = new Guid("00000000-0000-0000-C000-000000000046");
                object classFactoryObject;
                Marshal.ThrowExceptionForHR(dllGetClassObject(emptyId, classFactoryId, out classFactoryObject));

                var classFactory = (IClassFactory)classFactoryObject;
                if (classFactory == null)
                    throw new Win32Exception();

                IntPtr unknown;
                // The returned HRESULT is not checked; failure is detected only by a null out
                // pointer.
                classFactory.CreateInstance(IntPtr.Zero, ref unknownId, out unknown);
                if (unknown == IntPtr.Zero)
                    throw new Win32Exception();

                success = true;
                // GetObjectForIUnknown takes its own reference for the wrapper, so the raw
                // reference from CreateInstance is released next and the wrapper keeps the object
                // alive.
                var filter = Marshal.GetObjectForIUnknown(unknown);
                Marshal.Release(unknown);
                return filter;
            }
            finally
            {
                if (!success)
                {
                    // Resets filterDll to zero, so a later CreateInstance call starts by loading
                    // the library again.
                    Dispose(true);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~CallbackFilter()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Dispose(bool disposing)
        {
            // Returns early when nothing is loaded, so repeated Dispose calls and a finalizer run
            // after Dispose do nothing.
            if (filterDll == IntPtr.Zero)
                return;

            WinApi.FreeLibrary(filterDll);
            filterDll = IntPtr.Zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CallbackFilter()
        {
            ZlExceptionManager.Init();
            filterDll = IntPtr.Zero;
        }
    }
}
