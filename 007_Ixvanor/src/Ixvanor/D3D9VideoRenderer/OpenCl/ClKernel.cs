/*
 * Wraps a native OpenCL kernel handle exposed through D3D9NativeServices.dll, setting its
 * arguments and releasing it. Every argument setter funnels into TrySetValueArg or
 * TrySetObjectArg, which run the native call through the device's CommandThread. CheckError then
 * either ignores a failure or throws an OpenClException built from the kernel's last native error.
 * Texture arguments are resolved to their ClSurface, set as object arguments, and on success
 * registered with the device as input, output or temporary surfaces. The native handle is closed
 * on the command thread only when Dispose is called explicitly; the finalizer path only marks the
 * object disposed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixvanor.OpenCl;
using Ixvanor.Threading;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClKernel : IKernel, IShaderBase, IDisposable
    {
        /// <summary>
        /// Supplies the CommandThread that runs the native argument-setting and close calls, and
        /// receives the texture surfaces this kernel uses.
        /// </summary>
        private readonly OpenClDevice m_Device;
        /// <summary>
        /// Raw native kernel handle, passed to every native call and returned by NativePointer.
        /// </summary>
        private readonly IntPtr m_Handle;
        /// <summary>
        /// Set by the first Dispose call so later calls, including the finalizer's, do nothing.
        /// </summary>
        private bool m_Disposed;

        public IntPtr NativePointer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Handle; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ClKernel(OpenClDevice device, IntPtr handle)
        {
            // Neither argument is validated; a null device fails only later, when a native call is
            // routed through its CommandThread.
            m_Device = device;
            m_Handle = handle;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~ClKernel()
        {
            // Passing false skips the CommandThread call, so a kernel that was never disposed
            // explicitly is not closed here.
            Dispose(false);
        }

        [DllImport("D3D9NativeServices.dll")]
        private static extern void CloseClKernel(IntPtr p0);

        [DllImport("D3D9NativeServices.dll")]
        private static extern int GetLastClKernelError(IntPtr p0);

        [DllImport("D3D9NativeServices.dll")]
        private static extern unsafe bool ClKernelSetArg(IntPtr p0, int p1, int p2, void* p3);

        [DllImport("D3D9NativeServices.dll")]
        private static extern unsafe bool ClKernelSetObjectArg(IntPtr p0, int p1, int p2, void* p3);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before the close is queued, so calling Dispose twice closes the
            // handle only once.
            if (m_Disposed)
                return;

            m_Disposed = true;

            if (disposing)
                m_Device.CommandThread.Invoke(DisposeImpl, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe bool SetObjectArg(int index, IntPtr value, bool throwOnError = true)
        {
            // The handle value itself is passed as the data pointer, with the size of a pointer: 8
            // bytes in a 64-bit process, 4 in a 32-bit one.
            var result = TrySetObjectArg(
                m_Handle,
                index,
                sizeof(IntPtr),
                value.ToPointer());

            CheckError(result, throwOnError);

            // Returning the result lets callers with throwOnError false detect a failure;
            // SetTextureArg relies on this to decide whether to register the surface.
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBufferArg(int index, IDisposable buffer, bool throwOnError = true)
        {
            // Only ClBuffer carries the native pointer needed here; any other IDisposable, or
            // null, is rejected before a native call is made.
            var clBuffer = buffer as ClBuffer;

            if (clBuffer == null)
            {
                throw new ArgumentException(@"Buffer must be a valid ClBuffer", "buffer");
            }

            SetObjectArg(index, clBuffer.NativePointer, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInputTextureArg(int index, ITexture2D texture, bool throwOnError = true)
        {
            var surface = SetTextureArg(index, texture, throwOnError);

            // A null surface means the set failed without throwing, because throwOnError was
            // false, so nothing is registered with the device.
            if (surface != null)
            {
                m_Device.AddInputSurface(surface);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOutputTextureArg(int index, ITexture2D texture, bool throwOnError = true)
        {
            var surface = SetTextureArg(index, texture, throwOnError);

            if (surface != null)
            {
                m_Device.AddOutputSurface(surface);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTempTextureArg(int index, ITexture2D texture, bool throwOnError = true)
        {
            var surface = SetTextureArg(index, texture, throwOnError);

            if (surface != null)
            {
                m_Device.AddMiscSurface(surface);
            }
        }

        /// <summary>
        /// Size comes from Marshal.SizeOf, which gives 4 bytes for bool, and the address passed
        /// points at a 4-byte int holding the value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, bool value, bool throwOnError = true)
        {
            int intValue = value ? 1 : 0;
            // For example, SetArg(0, true) passes the address of an int holding 1 together with
            // size 4.
            var result = TrySetValueArg(
                m_Handle,
                index,
                Marshal.SizeOf(typeof (bool)),
                &intValue);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, char value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                Marshal.SizeOf(typeof (char)),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, byte value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(byte),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, sbyte value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(sbyte),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, ushort value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(ushort),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, short value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(short),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, int value, bool throwOnError = true)
        {
            // Like the other fixed-size overloads, this passes the address of its own parameter
            // copy; for example, SetArg(3, 42) sends 4 bytes holding 42.
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(int),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, uint value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(uint),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, long value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(long),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, ulong value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(ulong),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, Half value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(Half),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, float value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(float),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg(int index, double value, bool throwOnError = true)
        {
            var result = TrySetValueArg(
                m_Handle,
                index,
                sizeof(double),
                &value);

            CheckError(result, throwOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void SetArg<T>(int index, T value, bool throwOnError = true) where T : struct
        {
            // Struct arguments are marshalled into an unmanaged block so that their native layout,
            // not the managed one, reaches the kernel.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf(value));

            try
            {
                // Passing false for fDeleteOld skips DestroyStructure on the fresh AllocHGlobal
                // block, which holds no prior structure.
                Marshal.StructureToPtr(value, buffer, false);

                var result = TrySetValueArg(
                    m_Handle,
                    index,
                    Marshal.SizeOf(typeof (T)),
                    buffer.ToPointer());

                CheckError(result, throwOnError);
            }
            finally
            {
                // Runs even when CheckError throws, so the block is freed whether or not the
                // argument is accepted.
                Marshal.FreeHGlobal(buffer);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ClSurface SetTextureArg(int index, ITexture2D texture, bool throwOnError)
        {
            // The casts throw InvalidCastException if the texture is not an ITextureEx or its
            // ClSurface is not a ClSurface; a null texture throws NullReferenceException when its
            // ClSurface property is read.
            var surfaceHolder = (ITextureEx)texture;
            var surface = (ClSurface)surfaceHolder.ClSurface;

            return SetObjectArg(index, surface.NativePointer, throwOnError) ? surface : null;          
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private unsafe bool TrySetValueArg(IntPtr handle, int index, int size, void* value)
        {
            bool result = false;

            // The delegate writes the captured local; the method returns whatever result holds
            // once Invoke returns, and that is false if the delegate has not set it.
            m_Device.CommandThread.Invoke(_ => result = ClKernelSetArg(handle, index, size, value), null);

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private unsafe bool TrySetObjectArg(IntPtr handle, int index, int size, void* value)
        {
            bool result = false;

            // Same pattern as TrySetValueArg, but it calls the native entry point used for
            // memory-object arguments.
            m_Device.CommandThread.Invoke(_ => result = ClKernelSetObjectArg(handle, index, size, value), null);

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckError(bool result, bool throwOnError = true)
        {
            // With throwOnError false, a failed native call passes silently; only the return value
            // of SetObjectArg reports it.
            if (!throwOnError)
                return;

            if (result)
                return;

            ThrowLastError();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ThrowLastError()
        {
            // Unlike the setters, this query runs directly on the calling thread rather than
            // through the CommandThread.
            var errorCode = (ErrorCode)GetLastClKernelError(m_Handle);

            // A Success code means the native side recorded no error for the failed call, so a
            // generic message is used instead.
            if (errorCode == ErrorCode.Success)
            {
                throw new OpenClException("Unknown OpenCL error");
            }

            throw new OpenClException(errorCode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DisposeImpl(object _)
        {
            // Runs on the CommandThread, queued from Dispose(true).
            CloseClKernel(m_Handle);
        }

        public byte[] ObjectByteCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { throw new NotSupportedException("Use ClKernelManager to build program objects first."); }
        }
    }
}
