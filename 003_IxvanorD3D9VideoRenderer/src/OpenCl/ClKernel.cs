/*
 * Wraps a native OpenCL kernel handle and sets its arguments through D3D9NativeServices.dll. Every
 * native call is passed as a closure to the device's CommandThread.Invoke, which writes its result
 * into a captured local. The primitive SetArg overloads pass the address of a local copy of the
 * value along with its marshaled size; struct arguments are copied into temporary unmanaged memory
 * first. Texture arguments look up the ClSurface behind the texture and, on success, register it
 * with the device as an input, output or temporary surface. On failure the kernel's last error
 * code is read and an OpenClException is thrown, unless throwOnError is false.
 */
using System;
using System.Runtime.InteropServices;
using Ixvanor.OpenCl;
using Ixvanor.RenderScript;
using SharpDX;
namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClKernel
        : IKernel
    {
        private readonly OpenClDevice m_Device;
        private readonly IntPtr m_Handle;

        #region Native Imports

        [DllImport("D3D9NativeServices.dll", EntryPoint = "CloseClKernel")]
        private static extern void CloseClKernel(IntPtr kernelHandle);

        /// <summary>
        /// ThrowError reads this to describe the failure of the last call on the handle.
        /// </summary>
        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetLastClKernelError")]
        private static extern int GetLastClKernelError(
            [In] IntPtr kernelHandle
            );

        /// <summary>
        /// Used for plain values; memory-object handles go through ClKernelSetObjectArg instead.
        /// </summary>
        [DllImport("D3D9NativeServices.dll", EntryPoint = "ClKernelSetArg")]
        unsafe private static extern bool ClKernelSetArg(
            [In] IntPtr kernelHandle,
            [In] int index,
            [In] int size,
            [In] void* value
            );

        [DllImport("D3D9NativeServices.dll", EntryPoint = "ClKernelSetObjectArg")]
        unsafe private static extern bool ClKernelSetObjectArg(
            [In] IntPtr kernelHandle,
            [In] int index,
            [In] int size,
            [In] void* value
            );

        #endregion

        public IntPtr NativePointer
        {
            get { return m_Handle; }
        }

        #region Constructors

        public ClKernel(OpenClDevice device, IntPtr handle)
        {
            m_Device = device;
            m_Handle = handle;
        }

        #endregion

        #region Background

        ~ClKernel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Ensures the native handle is closed at most once.
        /// </summary>
        private bool m_Disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;
            m_Disposed = true;

            // Only an explicit Dispose closes the handle; the finalizer path just sets the flag.
            if (disposing)
            {
                m_Device.CommandThread.Invoke(s => CloseClKernel(m_Handle), null);
            }
        }

        #endregion

        /// <summary>
        /// Passes the handle value itself as the pointer argument, with a size of one IntPtr (4 or
        /// 8 bytes depending on the process). Returns the native result even when throwOnError is
        /// false.
        /// </summary>
        public unsafe bool SetObjectArg(int index, System.IntPtr value, bool throwOnError = true)
        {
            bool result = SetObjectArg(m_Handle, index, Marshal.SizeOf(typeof(System.IntPtr)), value.ToPointer());
            CheckResult(result, throwOnError);
            return result;
        }

        #region Surface Arguments

        /// <summary>
        /// Any object that is not a ClBuffer throws ArgumentException, whatever the value of
        /// throwOnError.
        /// </summary>
        public void SetBufferArg(int index, IDisposable buffer, bool throwOnError = true)
        {
            
            ClBuffer config = buffer as ClBuffer;
            if (config == null)
            {
                throw new ArgumentException("Buffer is not a valid OpenCL buffer", "buffer");
            }

            SetObjectArg(index, config.NativePointer, throwOnError);
        }

        /// <summary>
        /// The surface is registered only when the argument was set successfully; a failure with
        /// throwOnError true throws before registration.
        /// </summary>
        public void SetInputTextureArg(int index, ITexture2D texture, bool throwOnError = true)
        {
            ClSurface surface = SetTextureArg(index, texture, throwOnError);
            if (surface == null)
            {
                return;
            }

            m_Device.AddInputSurface(surface);
        }

        public void SetOutputTextureArg(int index, ITexture2D texture, bool throwOnError = true)
        {
            ClSurface surface = SetTextureArg(index, texture, throwOnError);
            if (surface == null)
            {
                return;
            }

            m_Device.AddOutputSurface(surface);
        }

        public void SetTempTextureArg(int index, ITexture2D texture, bool throwOnError = true)
        {
            ClSurface surface = SetTextureArg(index, texture, throwOnError);
            if (surface == null)
            {
                return;
            }

            m_Device.AddMiscSurface(surface);
        }

        /// <summary>
        /// The casts throw InvalidCastException if the texture is not an ITextureEx or its
        /// ClSurface is of another type. Returns null only when setting the argument failed and
        /// throwOnError was false.
        /// </summary>
        private ClSurface SetTextureArg(int index, ITexture2D texture, bool throwOnError)
        {
            ITextureEx textureEx = (ITextureEx)texture;
            ClSurface surface = (ClSurface) textureEx.ClSurface;
            if (!SetObjectArg(index, surface.NativePointer, throwOnError))
            {
                return null;
            }
            return surface;
        }

        #endregion

        #region Primitive Arguments

        /// <summary>
        /// The bool is widened to an int, and Marshal.SizeOf(bool) is 4, so the size and the data
        /// match.
        /// </summary>
        public unsafe void SetArg(int index, bool value, bool throwOnError = true)
        {
            int intValue = value ? 1 : 0;
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(bool)), &intValue);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, char value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(char)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, byte value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(byte)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, sbyte value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(sbyte)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, ushort value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(ushort)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, short value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(short)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, int value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(int)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, uint value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(uint)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, long value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(long)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, ulong value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(ulong)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, SharpDX.Half value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(SharpDX.Half)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, float value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(float)), &value);
            CheckResult(result, throwOnError);
        }

        public unsafe void SetArg(int index, double value, bool throwOnError = true)
        {
            bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(double)), &value);
            CheckResult(result, throwOnError);
        }

        /// <summary>
        /// The value is marshaled into unmanaged memory so that the native side reads its marshaled
        /// layout. The allocation is freed in finally, even if CheckResult throws.
        /// </summary>
        public unsafe void SetArg<T>(int index, T value, bool throwOnError = true)
            where T : struct
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(value));
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                bool result = SetArg(m_Handle, index, Marshal.SizeOf(typeof(T)), ptr.ToPointer());
                CheckResult(result, throwOnError);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// result and the pointed-to value are meaningful only if Invoke has run the delegate
        /// before it returns; the pointer refers to the caller's local.
        /// </summary>
        private unsafe bool SetArg(IntPtr handle, int index, int size, void* value)
        {
            bool result = false;
            m_Device.CommandThread.Invoke(s =>
            {
                result = ClKernelSetArg(handle, index, size, value);
            }, null);
            return result;
        }

        private unsafe bool SetObjectArg(IntPtr handle, int index, int size, void* value)
        {
            bool result = false;
            m_Device.CommandThread.Invoke(s =>
            {
                result = ClKernelSetObjectArg(handle, index, size, value);
            }, null);
            return result;
        }

        #endregion

        /// <summary>
        /// With throwOnError false, failures are silent and callers see only the returned bool,
        /// where one is returned.
        /// </summary>
        private void CheckResult(bool result, bool throwOnError = true)
        {
            if (!throwOnError)
            {
                return;
            }

            if (result)
            {
                return;
            }

            ThrowError();
        }

        /// <summary>
        /// A zero code means the native side recorded no specific error, so a generic message is
        /// used.
        /// </summary>
        private void ThrowError()
        {
            ErrorCode errorCode = (ErrorCode) GetLastClKernelError(m_Handle);
  
            if (errorCode == 0)
            {
                throw new OpenClException("Unknown error");
            }

            throw new OpenClException(errorCode);
        }

        #region IShaderBase

        /// <summary>
        /// Bytecode is not available for OpenCL kernels; any read throws.
        /// </summary>
        public byte[] ObjectByteCode
        {
            get
            {
                throw new NotSupportedException("Not supported for OpenCL yet!");
            }
        }

        #endregion
    }
}
