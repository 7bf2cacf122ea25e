using System;
using System.Runtime.CompilerServices;
using Ixvanor.VideoFrameServices;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    /// <summary>
    /// Row copies from a tightly packed four-channel buffer into a locked surface. The source
    /// pointer is passed by reference and left after the last row, so 3D textures copy slice
    /// after slice; the destination advances by the surface pitch, which is in bytes.
    /// </summary>
    public partial class Renderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromByteBuffer(ref byte* src, byte* dest, int height, int width, int pitch)
        {
            var lineLength = width*4;
            for (var y = 0; y < height; y++)
            {
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof(byte)));
                src += lineLength;
                dest += pitch/sizeof(byte);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromUshortBuffer(ref ushort* src, ushort* dest, int height, int width, int pitch)
        {
            var lineLength = width*4;
            for (var y = 0; y < height; y++)
            {
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof(ushort)));
                src += lineLength;
                dest += pitch/sizeof(ushort);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromFloatBuffer(ref float* src, float* dest, int height, int width, int pitch)
        {
            var lineLength = width*4;
            for (var y = 0; y < height; y++)
            {
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof(float)));
                src += lineLength;
                dest += pitch/sizeof(float);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static unsafe void SetTextureFromHalfBuffer(ref Half* src, Half* dest, int height, int width, int pitch)
        {
            var lineLength = width*4;
            for (var y = 0; y < height; y++)
            {
                Native.CopyMemorySSE2(new IntPtr(dest), new IntPtr(src), (uint) (lineLength*sizeof(Half)));
                src += lineLength;
                dest += pitch/sizeof(Half);
            }
        }
    }
}
