/*
 * Wraps a native Direct3D 9 / OpenCL interop library behind a managed device object that compiles
 * kernels, maps Direct3D surfaces into OpenCL, creates read-only buffers and dispatches kernels.
 * Work that creates, registers, runs or releases native objects goes through CommandThread.Invoke,
 * so those native calls run on the task thread and the caller blocks only as long as Invoke does.
 * The device, platform, context and queue pointers are fetched lazily on the calling thread and
 * then cached. Failures come back as a zero pointer or false and are turned into OpenClException
 * using the native library's last error code. Disposal closes the native handle on the task thread
 * and then terminates that thread.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX.Direct3D9;
using Ixvanor.Logging;
using Ixvanor.OpenCl;
using Ixvanor.Threading;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    /// <summary>
    /// Returned ClKernel, ClSurface and ClBuffer objects keep a reference to this device and come
    /// back through Release to free their native object.
    /// </summary>
    public class OpenClDevice : IDisposable
    {
        #region Native Interop

        /// <summary>
        /// Each import below except IsOpenClAvailable and InitOpenCl takes the opaque native handle
        /// as its first argument; failure is signalled by a zero pointer or false, with the cause
        /// read back through GetLastOpenClError.
        /// </summary>
        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool IsOpenClAvailable();

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr InitOpenCl(IntPtr device);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetOpenClDeviceId(IntPtr handle);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetOpenClPlatformId(IntPtr handle);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetOpenClContext(IntPtr handle);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetOpenClCmdQueue(IntPtr handle);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern ErrorCode GetLastOpenClError(IntPtr handle);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetLastOpenClBuildError(IntPtr handle);

        /// <summary>
        /// All three strings are marshalled as ANSI C strings; a zero result means compilation
        /// failed and the build log is then available from GetLastOpenClBuildError.
        /// </summary>
        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr CompileOpenCl(IntPtr handle,
            [MarshalAs(UnmanagedType.LPStr)] string source,
            [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
            [MarshalAs(UnmanagedType.LPStr)] string options);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetOpenClSurface(IntPtr handle, IntPtr surface, IntPtr sharedHandle,
            bool writeAccess);

        /// <summary>
        /// dims is the number of entries used from both arrays; localWorkSizes may be passed as
        /// null.
        /// </summary>
        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenClDispatch(IntPtr handle, IntPtr kernel, int[] globalWorkSizes,
            int[] localWorkSizes, int dims);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenClRelease(IntPtr handle, IntPtr obj);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenClAddInputSurface(IntPtr handle, IntPtr surface);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenClAddOutputSurface(IntPtr handle, IntPtr surface);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenClAddMiscSurface(IntPtr handle, IntPtr surface);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenClFinish(IntPtr handle);

        [DllImport("D3D9NativeServices.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void CloseOpenCl(IntPtr handle);

        #endregion

        /// <summary>
        /// Delegate with an out parameter so each typed CreateBuffer overload can hand back the
        /// error code from OpenClInteropHelpers together with the buffer pointer.
        /// </summary>
        private delegate IntPtr BufferCreator(out ErrorCode errorCode);

        /// <summary>
        /// Opaque native handle passed to every instance import; it is closed only by
        /// Dispose(true).
        /// </summary>
        private readonly IntPtr m_Handle;

        /// <summary>
        /// Cached native pointers; zero means not fetched yet, and the properties below fill them
        /// on first access.
        /// </summary>
        private nint m_DeviceId;
        private nint m_PlatformId;
        private nint m_Context;
        private nint m_CommandQueue;
        private readonly OpenClDeviceInfo m_DeviceInfo;

        /// <summary>
        /// Thread on which the native creation, registration, dispatch, release and close calls are
        /// run.
        /// </summary>
        private readonly TaskThread m_TaskThread;

        /// <summary>
        /// Once set, CheckDisposed throws and Release quietly does nothing.
        /// </summary>
        private bool m_Disposed;

        /// <summary>
        /// Queries the native library on every read and needs no instance, so it can be checked
        /// before a device exists.
        /// </summary>
        public static bool IsAvailable
        {
            get { return IsOpenClAvailable(); }
        }

        public TaskThread CommandThread
        {
            get { return m_TaskThread; }
        }

        /// <summary>
        /// The finalizer path skips CloseOpenCl and only terminates the task thread.
        /// </summary>
        ~OpenClDevice()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Guarded by m_Disposed, so repeat calls do nothing; the flag is set only after the thread
        /// has been terminated.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            if (disposing)
            {
                // Closing runs through the task thread before Terminate, so it is ordered after
                // any native work already invoked there.
                m_TaskThread.Invoke(s => CloseOpenCl(m_Handle), null);
            }

            m_TaskThread.Terminate();
            m_Disposed = true;
        }

        /// <summary>
        /// Lazily fetched on the calling thread, not on CommandThread; two racing callers may both
        /// query the native library, and both store the same kind of value.
        /// </summary>
        public nint DeviceId
        {
            get
            {
                CheckDisposed();
                if (m_DeviceId == IntPtr.Zero)
                {
                    // Full fence before the native read, so it is not reordered ahead of earlier
                    // memory accesses on this thread.
                    Thread.MemoryBarrier();
                    var deviceId = GetOpenClDeviceId(m_Handle);
                    // A zero pointer throws via the native last error, leaving the cache at zero
                    // so the next read tries again.
                    EnsureNotZero(deviceId);
                    m_DeviceId = deviceId;
                }
                return m_DeviceId;
            }
        }

        public nint PlatformId
        {
            get
            {
                CheckDisposed();
                if (m_PlatformId == IntPtr.Zero)
                {
                    Thread.MemoryBarrier();
                    var platformId = GetOpenClPlatformId(m_Handle);
                    EnsureNotZero(platformId);
                    m_PlatformId = platformId;
                }
                return m_PlatformId;
            }
        }

        /// <summary>
        /// Also read by every CreateBuffer overload from inside the task thread, so the first
        /// buffer creation may be what fetches the context.
        /// </summary>
        public nint Context
        {
            get
            {
                CheckDisposed();
                if (m_Context == IntPtr.Zero)
                {
                    Thread.MemoryBarrier();
                    var context = GetOpenClContext(m_Handle);
                    EnsureNotZero(context);
                    m_Context = context;
                }
                return m_Context;
            }
        }

        public nint CommandQueue
        {
            get
            {
                CheckDisposed();
                if (m_CommandQueue == IntPtr.Zero)
                {
                    Thread.MemoryBarrier();
                    var commandQueue = GetOpenClCmdQueue(m_Handle);
                    EnsureNotZero(commandQueue);
                    m_CommandQueue = commandQueue;
                }
                return m_CommandQueue;
            }
        }

        public OpenClDeviceInfo DeviceInfo
        {
            get
            {
                CheckDisposed();
                return m_DeviceInfo;
            }
        }

        /// <summary>
        /// Reads the native build log on the calling thread; Marshal.PtrToStringAnsi yields null
        /// when the native side returns a zero pointer.
        /// </summary>
        public string GetLastCompileError()
        {
            CheckDisposed();
            Thread.MemoryBarrier();
            return Marshal.PtrToStringAnsi(GetLastOpenClBuildError(m_Handle));
        }

        /// <summary>
        /// source and entryPoint must be non-null while options may be null; on failure the message
        /// combines the error code with the build log.
        /// </summary>
        public ClKernel Compile(string source, string entryPoint, string options)
        {
            CheckDisposed();
            EnsureNotNull(source, nameof(source));
            EnsureNotNull(entryPoint, nameof(entryPoint));

            IntPtr nativeKernel = IntPtr.Zero;

            // The lambda writes into the captured local, which is read after Invoke returns.
            CommandThread.Invoke(s => { nativeKernel = CompileOpenCl(m_Handle, source, entryPoint, options); }, null);
            if (nativeKernel == IntPtr.Zero)
            {
                // The error code and build log are read on the calling thread after the
                // task-thread call has finished.
                var error = GetLastError();
                throw new OpenClException(string.Format(Resources.ErrorCouldNotCompileOpenClKernel, error, GetLastCompileError()), error);
            }

            return new ClKernel(this, nativeKernel);
        }

        /// <summary>
        /// Wraps a Direct3D surface as an OpenCL image through its native pointer and shared
        /// handle; writeAccess is forwarded unchanged, and a zero result throws via the native last
        /// error.
        /// </summary>
        public ClSurface GetClSurface(Surface surface, IntPtr sharedHandle, bool writeAccess)
        {
            CheckDisposed();
            EnsureNotNull(surface, nameof(surface));

            IntPtr result = IntPtr.Zero;

            CommandThread.Invoke(s => { result = GetOpenClSurface(m_Handle, surface.NativePointer, sharedHandle, writeAccess); }, null);
            EnsureNotZero(result);

            return new ClSurface(this, result);
        }

        /// <summary>
        /// Registers the surface with the native handle as an input; AddOutputSurface and
        /// AddMiscSurface follow the same pattern with their own entry points, and a false return
        /// throws.
        /// </summary>
        public void AddInputSurface(ClSurface surface)
        {
            CheckDisposed();
            EnsureNotNull(surface, nameof(surface));

            bool result = false;
            CommandThread.Invoke(s => { result = OpenClAddInputSurface(m_Handle, surface.NativePointer); }, null);
            EnsureSuccess(result);
        }

        public void AddOutputSurface(ClSurface surface)
        {
            CheckDisposed();
            EnsureNotNull(surface, nameof(surface));

            bool result = false;
            CommandThread.Invoke(s => { result = OpenClAddOutputSurface(m_Handle, surface.NativePointer); }, null);
            EnsureSuccess(result);
        }

        public void AddMiscSurface(ClSurface surface)
        {
            CheckDisposed();
            EnsureNotNull(surface, nameof(surface));

            bool result = false;
            CommandThread.Invoke(s => { result = OpenClAddMiscSurface(m_Handle, surface.NativePointer); }, null);
            EnsureSuccess(result);
        }

        /// <summary>
        /// Every typed overload builds a buffer with CopyHostPointer and ReadOnly, so the array
        /// contents are copied at creation and kernels may only read them.
        /// </summary>
        public ClBuffer CreateBuffer(bool[] data)
        {
            // Context is evaluated inside the lambda, which CreateBufferNew runs on the task
            // thread, so the lazy context fetch and its CheckDisposed happen there.
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(byte[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(sbyte[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(char[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(short[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(ushort[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(int[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(uint[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(long[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(ulong[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(SharpDX.Half[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(float[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        public ClBuffer CreateBuffer(double[] data)
        {
            return CreateBufferNew((out ErrorCode errorCode) => OpenClInteropHelpers.CreateBuffer(Context, MemFlags.CopyHostPointer | MemFlags.ReadOnly, data, out errorCode));
        }

        /// <summary>
        /// Unlike the other helpers, failure here is reported with the error code returned by the
        /// creator rather than the native library's last error.
        /// </summary>
        private ClBuffer CreateBufferNew(BufferCreator create)
        {
            ErrorCode errorCode = 0;
            IntPtr result = IntPtr.Zero;
            CommandThread.Invoke(s => { result = create(out errorCode); }, null);
            // A zero pointer with errorCode still 0 takes the CL_SUCCESS branch of HandleError and
            // raises the invalid-state exception.
            EnsureNotZero(result, errorCode);

            return new ClBuffer(this, result);
        }

        /// <summary>
        /// globalWorkSizes gives the dimension count; localWorkSizes, when given, must match it one
        /// for one.
        /// </summary>
        public void Dispatch(ClKernel kernel, int[] globalWorkSizes, int[] localWorkSizes = null)
        {
            CheckDisposed();
            EnsureNotNull(kernel, nameof(kernel));
            // int[] binds to the ICollection overload, so an empty array is rejected as well as
            // null, both with ArgumentNullException.
            EnsureNotNull(globalWorkSizes, nameof(globalWorkSizes));
            // For example, global {1920, 1080} with local {16, 16} passes and dispatches with dims
            // 2; global {1920, 1080} with local {16} throws ArgumentException.
            if (localWorkSizes != null && localWorkSizes.Length != globalWorkSizes.Length)
                throw new ArgumentException(Resources.ErrorLocalWorkDimsCountMustHaveSameLength, "localWorkSizes");

            bool result = false;
            CommandThread.Invoke(s => { result = OpenClDispatch(m_Handle, kernel.NativePointer, globalWorkSizes, localWorkSizes, globalWorkSizes.Length); }, null);
            EnsureSuccess(result);
        }

        /// <summary>
        /// Called by the wrapper objects; after this device is disposed it returns without touching
        /// the native handle instead of throwing.
        /// </summary>
        public void Release(IntPtr obj)
        {
            if (m_Disposed)
                return;

            bool result = false;
            CommandThread.Invoke(s => { result = OpenClRelease(m_Handle, obj); }, null);
            EnsureSuccess(result);
        }

        /// <summary>
        /// OpenCL failures here are only traced, not thrown; CheckDisposed sits outside the try, so
        /// use after disposal still throws ObjectDisposedException.
        /// </summary>
        public void Finish()
        {
            CheckDisposed();

            try
            {
                bool result = false;
                CommandThread.Invoke(s => { result = OpenClFinish(m_Handle); }, null);
                EnsureSuccess(result);
            }
            catch (OpenClException e)
            {
                // Any other exception type raised inside the try still propagates.
                Trace.WriteLine(string.Format(Resources.OpenClFinishHadAnError, e));
            }
        }

        /// <summary>
        /// Reads the native last error on the calling thread after a fence, like the lazy property
        /// getters.
        /// </summary>
        private ErrorCode GetLastError()
        {
            Thread.MemoryBarrier();
            return GetLastOpenClError(m_Handle);
        }

        private void EnsureSuccess(bool success)
        {
            if (success)
                return;

            HandleLastError();
        }

        private void EnsureNotZero(IntPtr val)
        {
            if (val != IntPtr.Zero)
                return;

            HandleLastError();
        }

        /// <summary>
        /// Static because the error code is supplied by the caller rather than read from the native
        /// handle.
        /// </summary>
        private static void EnsureNotZero(IntPtr val, ErrorCode errorCode)
        {
            if (val != IntPtr.Zero)
                return;

            HandleError(errorCode);
        }

        private void HandleLastError()
        {
            HandleError(GetLastError());
        }

        /// <summary>
        /// A failed call whose reported code is still CL_SUCCESS means the native error state is
        /// inconsistent, which gets its own message instead of a code.
        /// </summary>
        private static void HandleError(ErrorCode errorCode)
        {
            if (errorCode == ErrorCode.CL_SUCCESS)
                throw new OpenClException(Resources.OpenClIsInAnInvalidState);
            throw new OpenClException(errorCode);
        }

        private void CheckDisposed()
        {
            if (!m_Disposed)
                return;
            throw new ObjectDisposedException(Resources.ErrorAttemptedToUseDisposedOpenClDevice);
        }

        /// <summary>
        /// Treats an empty collection the same as null.
        /// </summary>
        private static void EnsureNotNull(ICollection obj, string name)
        {
            if ((obj != null) && (obj.Count > 0))
                return;
            throw new ArgumentNullException(name);
        }

        /// <summary>
        /// Chosen for strings and other non-collection arguments, where only null is rejected.
        /// </summary>
        private static void EnsureNotNull(object obj, string name)
        {
            if (obj != null)
                return;
            throw new ArgumentNullException(name);
        }
    }
}
