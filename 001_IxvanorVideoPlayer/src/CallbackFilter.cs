/*
 * Loads a native filter module from an architecture-specific folder under the application
 * directory, then builds a callback filter from it through the module's COM class-factory export;
 * off Windows it returns a managed implementation instead. The module handle is the only shared
 * state and stays held until Dispose or the finalizer frees it. A failed creation frees the handle
 * before the exception propagates.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Ixvanor.Utilities;

namespace Ixvanor.VideoPlayer
{
    public class CallbackFilter : IDisposable
    {
        private const string CALLBACK_FILTER_CLSID = "420C1BFA-5EEB-40B0-B454-161A68AEBDB7";
        /// <summary>
        /// Zero means no module is loaded, which makes Dispose a no-op.
        /// </summary>
        private IntPtr m_CallbackFilterLib = IntPtr.Zero;

        /// <summary>
        /// Runs only if Dispose was never called.
        /// </summary>
        ~CallbackFilter()
        {
            Dispose(false);
        }

        public ICallbackFilter CreateInstance()
        {
            // Off Windows the native module cannot be loaded: the same filter, written in C#.
            if (!WinApi.IsWindows)
                return new ManagedCallbackFilter();
            return (ICallbackFilter) CreateCallbackFilter();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private object CreateCallbackFilter()
        {
            var success = false;

            try
            {
                // Load the callback filter library
                string filterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Native",
                    Environment.Is64BitProcess ? "x64" : "x86", "CallbackFilter.ax");

                m_CallbackFilterLib = WinApi.LoadLibrary(filterPath);
                // With no arguments, Win32Exception takes its message from the last Win32 error.
                if (m_CallbackFilterLib == IntPtr.Zero)
                    throw new Win32Exception();

                // Create a class factory to instantiate the filter
                IntPtr pDllGetClassObject = WinApi.GetProcAddress(m_CallbackFilterLib, "DllGetClassObject");
                if (pDllGetClassObject == IntPtr.Zero)
                    throw new Win32Exception();

                var getClassObject =
                    (DllGetClassObjectDelegate)
                        Marshal.GetDelegateForFunctionPointer(pDllGetClassObject, typeof (DllGetClassObjectDelegate));

                const string iidStr = "00000000-0000-0000-C000-000000000046";
                object factoryObj;
                var iid = new Guid(iidStr);
                Marshal.ThrowExceptionForHR(getClassObject(new Guid(CALLBACK_FILTER_CLSID), iid, out factoryObj));

                var classFactory = (IClassFactory) factoryObj;
                if (classFactory == null)
                    throw new Win32Exception();

                // Instantiate the callback filter
                IntPtr pFilter;
                // The returned HRESULT is ignored; failure shows only as a null pointer.
                classFactory.CreateInstance(IntPtr.Zero, ref iid, out pFilter);
                if (pFilter == IntPtr.Zero)
                    throw new Win32Exception();

                // Set before wrapping so the finally block keeps the module loaded for the
                // returned object.
                success = true;

                var filter = Marshal.GetObjectForIUnknown(pFilter);
                // The runtime wrapper holds its own reference, so the one from CreateInstance is
                // dropped.
                Marshal.Release(pFilter);
                return filter;
            }
            finally
            {
                if (!success)
                    Dispose(true);
            }
        }

        /// <summary>
        /// The flag is ignored; clearing the handle makes repeated calls harmless.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (m_CallbackFilterLib == IntPtr.Zero)
                return;

            WinApi.FreeLibrary(m_CallbackFilterLib);
            m_CallbackFilterLib = IntPtr.Zero;
        }

        #region Nested type: DllGetClassObjectDelegate

        /// <summary>
        /// LPStruct passes each Guid by pointer; IidParameterIndex = 1 makes riid decide the
        /// interface marshalled into ppv.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllGetClassObjectDelegate(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out object ppv);

        #endregion

        #region Nested type: IClassFactory

        [ComImport]
        [Guid("00000001-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IClassFactory
        {
            [PreserveSig]
            int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

            [PreserveSig]
            int LockServer(bool fLock);
        }

        #endregion
    }
}
