// Stand-in for SharpDX.Direct3D9 (not served): the memory behind textures, surfaces and volumes.
// A texture level is one block of unmanaged memory with a row pitch; a shared handle names the
// block so a second texture opened with that handle sees the same pixels.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharpDX.Direct3D9
{
    internal sealed class PixelMemory
    {
        private static readonly Dictionary<IntPtr, PixelMemory> s_Shared = new Dictionary<IntPtr, PixelMemory>();
        private static long s_NextHandle;

        private int m_References;

        public IntPtr Data { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Depth { get; private set; }
        public Format Format { get; private set; }
        public int RowPitch { get; private set; }
        public int SlicePitch { get; private set; }
        public IntPtr SharedHandle { get; private set; }

        private PixelMemory(int width, int height, int depth, Format format)
        {
            if (width <= 0 || height <= 0 || depth <= 0)
                throw new SharpDXException(ResultCode.InvalidCall);
            Width = width;
            Height = height;
            Depth = depth;
            Format = format;
            // Rows are padded to 16 bytes, as a driver may do, so callers must honour the pitch.
            RowPitch = (width*BytesPerPixel(format) + 15) & ~15;
            SlicePitch = RowPitch*height;
            var size = (long) SlicePitch*depth;
            Data = Marshal.AllocHGlobal(new IntPtr(size));
            Utilities.ClearMemory(Data, 0, (int) size);
            m_References = 1;
        }

        /// <summary>
        /// Allocates a new block, or, when sharedHandle is set, opens the block it names (which must
        /// match in size and format). On return sharedHandle names the block.
        /// </summary>
        public static PixelMemory Open(int width, int height, int depth, Format format, ref IntPtr sharedHandle)
        {
            lock (s_Shared)
            {
                PixelMemory memory;
                if (sharedHandle != IntPtr.Zero)
                {
                    if (!s_Shared.TryGetValue(sharedHandle, out memory) || memory.Width != width ||
                        memory.Height != height || memory.Depth != depth || memory.Format != format)
                        throw new SharpDXException(ResultCode.InvalidCall);
                    memory.m_References++;
                    return memory;
                }

                memory = new PixelMemory(width, height, depth, format);
                memory.SharedHandle = sharedHandle = new IntPtr(++s_NextHandle);
                s_Shared.Add(memory.SharedHandle, memory);
                return memory;
            }
        }

        public PixelMemory AddReference()
        {
            lock (s_Shared)
            {
                m_References++;
                return this;
            }
        }

        public void Release()
        {
            lock (s_Shared)
            {
                if (m_References == 0 || --m_References > 0)
                    return;
                s_Shared.Remove(SharedHandle);
                Marshal.FreeHGlobal(Data);
                Data = IntPtr.Zero;
            }
        }

        public static int BytesPerPixel(Format format)
        {
            switch (format)
            {
                case Format.L8:
                    return 1;
                case Format.L16:
                    return 2;
                case Format.A8R8G8B8:
                case Format.X8R8G8B8:
                case Format.A2R10G10B10:
                case Format.A2B10G10R10:
                    return 4;
                case Format.A16B16G16R16:
                case Format.A16B16G16R16F:
                    return 8;
                case Format.A32B32G32R32F:
                    return 16;
                default:
                    throw new SharpDXException(ResultCode.InvalidCall);
            }
        }
    }
}
