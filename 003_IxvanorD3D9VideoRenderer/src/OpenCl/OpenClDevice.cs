/*
 * Manages one OpenCL instance bound to a Direct3D 9Ex device through a native helper library, and
 * routes most native calls onto a dedicated high-priority command thread. The constructor starts
 * that thread, creates the native handle on it and throws if the handle is zero. Later calls
 * compile kernels, wrap shared D3D9 surfaces, register them as input, output or misc surfaces,
 * dispatch kernels, create read-only buffers and wait for completion. Native failures are turned
 * into OpenClException using the native last-error code. The handle, the cached ids and the
 * disposed flag are shared by all members; most members throw ObjectDisposedException once
 * disposed, while Release then does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Ixvanor.OpenCl;
using Ixvanor.Threading;
using static Ixvanor.Utilities.WinApi;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class OpenClDevice : IDisposable
    {
        /// <summary>
        /// Under the OpenCL standard, buffers made with these flags are read-only to kernels and
        /// are filled by copying the host array at creation, so later changes to the managed array
        /// do not reach the device.
        /// </summary>
        private const MemFlags CREATE_BUFFER_MEM_FLAGS = MemFlags.READ_ONLY | MemFlags.COPY_HOST_PTR;

        [DllImport("D3D9NativeServices.dll")]
        private static extern bool IsOpenClAvailable();

        /// <summary>
        /// Asks the native library directly, without creating a device or starting a thread, so it
        /// can be checked before an instance is constructed.
        /// </summary>
        public static bool IsAvailable
        {
            get { return IsOpenClAvailable(); }
        }

        /// <summary>
        /// Native handle returned by InitOpenCl; it is nonzero in every constructed instance and is
        /// passed to every native call.
        /// </summary>
        private readonly IntPtr m_Handle;
        private readonly OpenClDeviceInfo m_DeviceInfo;
        /// <summary>
        /// Caches for the lazily fetched properties below; IntPtr.Zero means not fetched yet.
        /// </summary>
        private IntPtr m_DeviceId;
        private IntPtr m_PlatformId;
        private IntPtr m_Context;
        private IntPtr m_CmdQueue;
        /// <summary>
        /// Set by Dispose(bool); it makes later Dispose calls no-ops and makes EnsureNotDisposed
        /// throw.
        /// </summary>
        private bool m_Disposed;

        public TaskThread CommandThread { get { return m_CmdThread; }  }

        public OpenClDevice(DeviceEx device)
        {
            // The thread must be running before Invoke, since the native handle is created on it.
            // m_CmdThread already exists at this point because field initializers run before the
            // constructor body.
            m_CmdThread.Start(Ixvanor.Utilities.WinApi.ThreadPriority.Highest);
            var handle = IntPtr.Zero;
            // handle is read as soon as Invoke returns, so this relies on Invoke waiting for the
            // delegate to finish.
            m_CmdThread.Invoke(_ => { handle = InitOpenCl(device.NativePointer); }, null);
            m_Handle = handle;

            if (m_Handle == IntPtr.Zero)
            {
                // Stops the thread started above before throwing, since no instance reaches the
                // caller to be disposed.
                m_CmdThread.Terminate();
                throw new OpenClException("OpenCL initialization failed");
            }

            // Reading DeviceId here fetches and caches the native device id during construction,
            // so a zero id also makes the constructor throw.
            m_DeviceInfo = new OpenClDeviceInfo(DeviceId);
        }

        ~OpenClDevice()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs only once. The finalizer path (disposing false) only terminates the command thread.
        /// An explicit Dispose first closes the native handle on the command thread and then
        /// terminates the thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            if (disposing)
                m_CmdThread.Invoke(_ => CloseOpenCl(m_Handle), null);

            m_CmdThread.Terminate();

            m_Disposed = true;
        }

        /// <summary>
        /// Fetched on the calling thread, not the command thread, and cached on first use. A zero
        /// result throws through CheckResult before the assignment, so the cache never stores zero.
        /// </summary>
        public IntPtr DeviceId
        {
            get
            {
                EnsureNotDisposed();
                if (m_DeviceId == IntPtr.Zero)
                {
                    // Full fence, so memory reads and writes are not reordered across this point
                    // before the native call.
                    Thread.MemoryBarrier();
                    var deviceId = GetOpenClDeviceId(m_Handle);
                    CheckResult(deviceId);
                    m_DeviceId = deviceId;
                }
                return m_DeviceId;
            }
        }

        /// <summary>
        /// Same lazy fetch-and-cache pattern as DeviceId.
        /// </summary>
        public IntPtr PlatformId
        {
            get
            {
                EnsureNotDisposed();
                if (m_PlatformId == IntPtr.Zero)
                {
                    Thread.MemoryBarrier();
                    var platformId = GetOpenClPlatformId(m_Handle);
                    CheckResult(platformId);
                    m_PlatformId = platformId;
                }
                return m_PlatformId;
            }
        }

        /// <summary>
        /// Also read inside CreateBuffer's delegate, so the first fetch may happen on the command
        /// thread.
        /// </summary>
        public IntPtr Context
        {
            get
            {
                EnsureNotDisposed();
                if (m_Context == IntPtr.Zero)
                {
                    Thread.MemoryBarrier();
                    var context = GetOpenClContext(m_Handle);
                    CheckResult(context);
                    m_Context = context;
                }
                return m_Context;
            }
        }

        public IntPtr CommandQueue
        {
            get
            {
                EnsureNotDisposed();
                if (m_CmdQueue == IntPtr.Zero)
                {
                    Thread.MemoryBarrier();
                    var cmdQueue = GetOpenClCmdQueue(m_Handle);
                    CheckResult(cmdQueue);
                    m_CmdQueue = cmdQueue;
                }
                return m_CmdQueue;
            }
        }

        public OpenClDeviceInfo DeviceInfo
        {
            get
            {
                EnsureNotDisposed();
                return m_DeviceInfo;
            }
        }

        /// <summary>
        /// Reads the native build log as ANSI text and returns null if the native pointer is zero.
        /// Compile calls it after a failed build.
        /// </summary>
        public string GetLastCompileError()
        {
            EnsureNotDisposed();
            Thread.MemoryBarrier();
            return Marshal.PtrToStringAnsi(GetLastOpenClBuildError(m_Handle));
        }

        /// <summary>
        /// Compiles source and returns a kernel wrapper for entryPoint. A null source or entryPoint
        /// throws ArgumentNullException, while options is passed to the native call as given, null
        /// included.
        /// </summary>
        public ClKernel Compile(string source, string entryPoint, string options)
        {
            EnsureNotDisposed();
            EnsureArgNotNull(source, "source");
            EnsureArgNotNull(entryPoint, "entryPoint");

            var kernel = IntPtr.Zero;
            m_CmdThread.Invoke(_ => { kernel = CompileOpenCl(m_Handle, source, entryPoint, options); }, null);

            if (kernel == IntPtr.Zero)
            {
                // The error code is read before the build log. The message holds the code, a blank
                // line and then the log text.
                var errorCode = GetLastError();
                throw new OpenClException(
                    string.Format("OpenCL Compile Error:\r\n{0}\r\n\r\n{1}", errorCode, GetLastCompileError()), errorCode);
            }

            return new ClKernel(this, kernel);
        }

        /// <summary>
        /// Wraps a Direct3D 9 surface, together with its shared handle, as an OpenCL object on the
        /// command thread. writeAccess is passed unchanged to the native call, and a zero result
        /// throws.
        /// </summary>
        public ClSurface GetClSurface(Surface surface, IntPtr sharedHandle, bool writeAccess)
        {
            EnsureNotDisposed();
            EnsureArgNotNull(surface, "surface");
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = GetOpenClSurface(m_Handle, surface.NativePointer, sharedHandle, writeAccess);
            }, null);
            CheckResult(result);
            return new ClSurface(this, result);
        }

        /// <summary>
        /// The three Add methods differ only in the native function they call. Each registers the
        /// wrapped surface in one group kept by the native handle and throws on a false result.
        /// </summary>
        public void AddInputSurface(ClSurface surface)
        {
            EnsureNotDisposed();
            EnsureArgNotNull(surface, "surface");
            var result = false;
            m_CmdThread.Invoke(_ => { result = OpenClAddInputSurface(m_Handle, surface.NativePointer); }, null);
            CheckResult(result);
        }

        public void AddOutputSurface(ClSurface surface)
        {
            EnsureNotDisposed();
            EnsureArgNotNull(surface, "surface");
            var result = false;
            m_CmdThread.Invoke(_ => { result = OpenClAddOutputSurface(m_Handle, surface.NativePointer); }, null);
            CheckResult(result);
        }

        public void AddMiscSurface(ClSurface surface)
        {
            EnsureNotDisposed();
            EnsureArgNotNull(surface, "surface");
            var result = false;
            m_CmdThread.Invoke(_ => { result = OpenClAddMiscSurface(m_Handle, surface.NativePointer); }, null);
            CheckResult(result);
        }

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr InitOpenCl(IntPtr deviceNativePointer);

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr GetOpenClDeviceId(IntPtr openClHandle);

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr GetOpenClPlatformId(IntPtr openClHandle);

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr GetOpenClContext(IntPtr openClHandle);

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr GetOpenClCmdQueue(IntPtr openClHandle);

        [DllImport("D3D9NativeServices.dll")]
        private static extern int GetLastOpenClError(IntPtr openClHandle);

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr GetLastOpenClBuildError(IntPtr openClHandle);

        /// <summary>
        /// All three strings are marshalled as null-terminated ANSI text.
        /// </summary>
        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr CompileOpenCl(IntPtr openCl,
            [MarshalAs(UnmanagedType.LPStr)] string source,
            [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
            [MarshalAs(UnmanagedType.LPStr)] string options);

        [DllImport("D3D9NativeServices.dll")]
        private static extern IntPtr GetOpenClSurface(IntPtr openCl, IntPtr surface, IntPtr sharedHandle, bool writeAccess);

        /// <summary>
        /// count is the number of dimensions, i.e. the length of globalWorkSizes; localWorkSizes
        /// may be null.
        /// </summary>
        [DllImport("D3D9NativeServices.dll")]
        private static extern bool OpenClDispatch(IntPtr openCl, IntPtr kernel, int[] globalWorkSizes,
            int[] localWorkSizes, int count);

        [DllImport("D3D9NativeServices.dll")]
        private static extern bool OpenClRelease(IntPtr openCl, IntPtr obj);

        [DllImport("D3D9NativeServices.dll")]
        private static extern bool OpenClAddInputSurface(IntPtr openCl, IntPtr surface);

        [DllImport("D3D9NativeServices.dll")]
        private static extern bool OpenClAddOutputSurface(IntPtr openCl, IntPtr surface);

        [DllImport("D3D9NativeServices.dll")]
        private static extern bool OpenClAddMiscSurface(IntPtr openCl, IntPtr surface);

        [DllImport("D3D9NativeServices.dll")]
        private static extern bool OpenClFinish(IntPtr openCl);

        [DllImport("D3D9NativeServices.dll")]
        private static extern void CloseOpenCl(IntPtr openClHandle);

        /// <summary>
        /// Reads the native last-error value and casts it to the managed ErrorCode enum.
        /// </summary>
        private Ixvanor.OpenCl.ErrorCode GetLastError()
        {
            Thread.MemoryBarrier();
            return (ErrorCode) GetLastOpenClError(m_Handle);
        }

        private void CheckResult(bool result)
        {
            if (result)
                return;

            ThrowError();
        }

        /// <summary>
        /// A zero result means failure, and the reason comes from the native last-error code.
        /// </summary>
        private void CheckResult(IntPtr result)
        {
            if (result != IntPtr.Zero)
                return;

            ThrowError();
        }

        /// <summary>
        /// Used for buffer creation, where the error code comes from the helper's out parameter
        /// instead of the native last error.
        /// </summary>
        private static void CheckResult(IntPtr result, ErrorCode errorCode)
        {
            if (result != IntPtr.Zero)
                return;

            ThrowError(errorCode);
        }

        private void ThrowError()
        {
            ThrowError(GetLastError());
        }

        /// <summary>
        /// A failure whose code still reads Success gets a generic message instead of a code-based
        /// one.
        /// </summary>
        private static void ThrowError(ErrorCode errorCode)
        {
            if (errorCode == ErrorCode.Success)
                throw new OpenClException("Unknown error");

            throw new OpenClException(errorCode);
        }

        /// <summary>
        /// Launches kernel over globalWorkSizes.Length dimensions. For example, global {1920, 1080}
        /// with local {16, 8} is a two-dimensional dispatch, while local {16} with the same global
        /// array throws ArgumentException because the lengths differ.
        /// </summary>
        public void Dispatch(ClKernel kernel, int[] globalWorkSizes, int[] localWorkSizes = null)
        {
            EnsureNotDisposed();
            EnsureArgNotNull(kernel, "kernel");
            EnsureArrayNotNull(globalWorkSizes, "globalWorkSizes");
            if (localWorkSizes != null && localWorkSizes.Length != globalWorkSizes.Length)
                throw new ArgumentException("localWorkSizes must have the same length as globalWorkSizes", "localWorkSizes");

            var result = false;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClDispatch(m_Handle, kernel.NativePointer, globalWorkSizes, localWorkSizes,
                    globalWorkSizes.Length);
            }, null);
            CheckResult(result);
        }

        /// <summary>
        /// Unlike the other members, this returns quietly once disposed instead of throwing, so a
        /// call after disposal has no effect. A failed native release on a live device still
        /// throws.
        /// </summary>
        public void Release(IntPtr obj)
        {
            if (m_Disposed)
                return;
            var result = false;
            m_CmdThread.Invoke(_ => { result = OpenClRelease(m_Handle, obj); }, null);
            CheckResult(result);
        }

        /// <summary>
        /// Waits through the native finish call. An OpenClException is only logged, but a disposed
        /// device still throws ObjectDisposedException, because that check sits outside the try.
        /// </summary>
        public void Finish()
        {
            EnsureNotDisposed();
            try
            {
                var result = false;
                m_CmdThread.Invoke(_ => { result = OpenClFinish(m_Handle); }, null);
                CheckResult(result);
            }
            catch (OpenClException e)
            {
                Logging.Trace.WriteLine(string.Format("Warning: OpenCL Finish() error.\r\n{0}", e));
            }
        }

        /// <summary>
        /// The CreateBuffer overloads differ only in element type. Each copies the array into a new
        /// read-only device buffer on the command thread and wraps the result in a ClBuffer. The
        /// disposed check happens inside the Context getter within the delegate.
        /// </summary>
        public ClBuffer CreateBuffer(bool[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(byte[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(sbyte[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(char[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(short[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(ushort[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(int[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(uint[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(long[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(ulong[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(SharpDX.Half[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(float[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        public ClBuffer CreateBuffer(double[] data)
        {
            var errorCode = ErrorCode.Success;
            var result = IntPtr.Zero;
            m_CmdThread.Invoke(_ =>
            {
                result = OpenClInteropHelpers.CreateBuffer(Context, CREATE_BUFFER_MEM_FLAGS, data, out errorCode);
            }, null);
            CheckResult(result, errorCode);
            return new ClBuffer(this, result);
        }

        /// <summary>
        /// Treats an empty collection like null, so callers get ArgumentNullException in both
        /// cases.
        /// </summary>
        private static void EnsureArrayNotNull(ICollection array, string argName)
        {
            if (array == null || array.Count == 0)
                throw new ArgumentNullException(argName);
        }

        private static void EnsureArgNotNull(object arg, string argName)
        {
            if (arg == null)
                throw new ArgumentNullException(argName);
        }

        private void EnsureNotDisposed()
        {
            if (m_Disposed)
                throw new ObjectDisposedException("OpenCL object had been disposed");
        }

        /// <summary>
        /// Thread on which InitOpenCl, CloseOpenCl and most other native calls run; it is exposed
        /// through CommandThread.
        /// </summary>
        private readonly TaskThread m_CmdThread = new TaskThread();
    }
}
