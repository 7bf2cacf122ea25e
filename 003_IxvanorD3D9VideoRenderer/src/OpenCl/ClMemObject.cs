/*
 * Holds a native OpenCL memory object handle together with the device that owns it. An explicit
 * Dispose asks the device to release the handle, only once, and suppresses finalization. The
 * finalizer path only sets the disposed flag and makes no native call.
 */
using SharpDX;
using Ixvanor.OpenCl;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClMemObject
        : System.IDisposable
    {
        public OpenClDevice Device { get; private set; }
        public System.IntPtr NativePointer { get; private set; }

        private bool m_Disposed = false;

        public ClMemObject(OpenClDevice device, System.IntPtr obj)
        {
            Device = device;
            NativePointer = obj;
        }

        ~ClMemObject()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            m_Disposed = true;

            if (disposing)
            {
                Device.Release(NativePointer);
            }
        }
    }
}
