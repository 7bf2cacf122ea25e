/*
 * Argument binding for an OpenCL kernel, plus memory allocation flags. IKernel inherits
 * IShaderBase, so a kernel is disposable and exposes byte code. Arguments are set by integer
 * index: buffers, textures split into input, output and temp roles, then typed scalar overloads,
 * with a generic struct catch-all.
 */
using System;
using SharpDX;

namespace Ixvanor.OpenCl
{
    public interface IKernel : IShaderBase
    {
        void SetBufferArg(int index, IDisposable buffer, bool throwOnError = true);
        void SetInputTextureArg(int index, ITexture2D texture, bool throwOnError = true);
        void SetOutputTextureArg(int index, ITexture2D texture, bool throwOnError = true);
        void SetTempTextureArg(int index, ITexture2D texture, bool throwOnError = true);

        void SetArg(int index, bool value, bool throwOnError = true);
        void SetArg(int index, char value, bool throwOnError = true);

        void SetArg(int index, byte value, bool throwOnError = true);
        void SetArg(int index, sbyte value, bool throwOnError = true);

        void SetArg(int index, ushort value, bool throwOnError = true);
        void SetArg(int index, short value, bool throwOnError = true);

        void SetArg(int index, long value, bool throwOnError = true);
        void SetArg(int index, ulong value, bool throwOnError = true);

        void SetArg(int index, Half value, bool throwOnError = true);
        void SetArg(int index, float value, bool throwOnError = true);

        void SetArg(int index, int value, bool throwOnError = true);

        /// <summary>
        /// For an argument type that matches a fixed overload above, such as int, C# prefers the
        /// non-generic method; only other struct types reach this generic one.
        /// </summary>
        void SetArg<T>(int index, T value, bool throwOnError = true) where T : struct;
    }

    /// <summary>
    /// Each member is a distinct power of two (1, 2, 4, 8, 16, 32), so they combine with |; for
    /// example READ_ONLY | COPY_HOST_PTR is 4 | 32 = 36.
    /// </summary>
    [Flags]
    public enum MemFlags : ulong
    {
        READ_WRITE = 1 << 0,
        WRITE_ONLY = 1 << 1,
        READ_ONLY = 1 << 2,
        USE_HOST_PTR = 1 << 3,
        ALLOC_HOST_PTR = 1 << 4,
        COPY_HOST_PTR = 1 << 5
    }
}
