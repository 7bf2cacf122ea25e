using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Ixvanor.Utilities
{
    /// <summary>
    /// A WaitHandle over a handle it borrows, so that handle can go into WaitHandle.WaitAny. It never
    /// closes the handle; its owner does.
    /// </summary>
    public class NativeWaitHandle : WaitHandle
    {
        public NativeWaitHandle(SafeWaitHandle handle)
        {
            SafeWaitHandle = new SafeWaitHandle(handle.DangerousGetHandle(), false);
        }
    }
}
