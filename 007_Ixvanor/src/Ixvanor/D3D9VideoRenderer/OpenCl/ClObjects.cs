/*
 * Wraps a native OpenCL memory handle together with the device that owns it. The handle is
 * released through that device only on an explicit Dispose. ClBuffer is the buffer form and adds
 * nothing of its own.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClMemObject : IDisposable
    {
        private bool m_Disposed;

        private OpenClDevice m_Device;
        private IntPtr m_NativePointer;

        public OpenClDevice Device
        {
            get { return m_Device; }
            private set { m_Device = value; }
        }

        public IntPtr NativePointer
        {
            get { return m_NativePointer; }
            private set { m_NativePointer = value; }
        }

        public ClMemObject(OpenClDevice device, IntPtr obj)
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
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            // Set before releasing so that a second Dispose returns early. The finalizer path only
            // sets this flag and never calls Device.Release.
            m_Disposed = true;

            if (disposing)
                Device.Release(NativePointer);
        }
    }

    public class ClBuffer : ClMemObject
    {
        public ClBuffer(OpenClDevice device, IntPtr buffer) : base(device, buffer)
        {
        }
    }
}
