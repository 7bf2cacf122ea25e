using System;
using System.Runtime.CompilerServices;

namespace Ixvanor.VideoFrameServices
{
    /// <summary>
    /// Memory copies and pixel-format splitters for decoded frames. The source frame is packed
    /// tightly: each row is width samples of the format, rows follow each other, and the planes of
    /// planar formats follow the luma plane. Each converter writes three planes (Y, U, V) into
    /// the locked plane textures, one row per pitch; 8-bit formats give one byte per sample and
    /// 10/16-bit formats one little-endian ushort per sample, with 10-bit values kept in the top
    /// bits as P010 stores them.
    /// </summary>
    public static unsafe class Native
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyMemorySSE2(IntPtr dst, IntPtr src, uint bytes)
        {
            Buffer.MemoryCopy(src.ToPointer(), dst.ToPointer(), bytes, bytes);
        }

        /// <summary>
        /// NV12: the Y plane, then one plane of interleaved U, V pairs at half width and half
        /// height.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyNv12ToYuv420(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            CopyPlane(s, width, height, (byte*) dstY.ToPointer(), pitchY);
            s += width*height;
            SplitPairs(s, width/2, height/2, (byte*) dstU.ToPointer(), pitchU, (byte*) dstV.ToPointer(), pitchV);
        }

        /// <summary>
        /// YV12: the Y plane, then the V plane, then the U plane, both at half width and half
        /// height.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyYv12ToYuv420(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            var chromaWidth = width/2;
            var chromaHeight = height/2;
            CopyPlane(s, width, height, (byte*) dstY.ToPointer(), pitchY);
            s += width*height;
            CopyPlane(s, chromaWidth, chromaHeight, (byte*) dstV.ToPointer(), pitchV);
            s += chromaWidth*chromaHeight;
            CopyPlane(s, chromaWidth, chromaHeight, (byte*) dstU.ToPointer(), pitchU);
        }

        /// <summary>
        /// P010/P016: NV12 with 16-bit samples.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyP016ToYuv420(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            CopyPlane(s, width*2, height, (byte*) dstY.ToPointer(), pitchY);
            s += width*2*height;
            SplitPairs16((ushort*) s, width/2, height/2, (byte*) dstU.ToPointer(), pitchU, (byte*) dstV.ToPointer(), pitchV);
        }

        /// <summary>
        /// YUY2: Y0 U Y1 V for every two pixels.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyYuy2ToYuv422(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            SplitPacked422((byte*) src.ToPointer(), width, height, 0, 1, 3, dstY, pitchY, dstU, pitchU, dstV, pitchV);
        }

        /// <summary>
        /// UYVY: U Y0 V Y1 for every two pixels.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyUyvyToYuv422(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            SplitPacked422((byte*) src.ToPointer(), width, height, 1, 0, 2, dstY, pitchY, dstU, pitchU, dstV, pitchV);
        }

        /// <summary>
        /// P210/P216: the 16-bit Y plane, then interleaved 16-bit U, V pairs at half width and full
        /// height.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyP216ToYuv422(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            CopyPlane(s, width*2, height, (byte*) dstY.ToPointer(), pitchY);
            s += width*2*height;
            SplitPairs16((ushort*) s, width/2, height, (byte*) dstU.ToPointer(), pitchU, (byte*) dstV.ToPointer(), pitchV);
        }

        /// <summary>
        /// YV24: the Y plane, then the V plane, then the U plane, all at full size.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyYv24ToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            CopyPlane(s, width, height, (byte*) dstY.ToPointer(), pitchY);
            s += width*height;
            CopyPlane(s, width, height, (byte*) dstV.ToPointer(), pitchV);
            s += width*height;
            CopyPlane(s, width, height, (byte*) dstU.ToPointer(), pitchU);
        }

        /// <summary>
        /// AYUV: four bytes per pixel in the order V, U, Y, A; alpha is dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyAyuvToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            for (uint row = 0; row < height; row++)
            {
                var y = (byte*) dstY.ToPointer() + row*pitchY;
                var u = (byte*) dstU.ToPointer() + row*pitchU;
                var v = (byte*) dstV.ToPointer() + row*pitchV;
                for (uint x = 0; x < width; x++, s += 4)
                {
                    v[x] = s[0];
                    u[x] = s[1];
                    y[x] = s[2];
                }
            }
        }

        /// <summary>
        /// Y410: one 32-bit word per pixel, U in bits 0-9, Y in 10-19, V in 20-29, A in 30-31.
        /// Each 10-bit value is moved to the top of its ushort, as P010 stores it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyY410ToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (uint*) src.ToPointer();
            for (uint row = 0; row < height; row++)
            {
                var y = (ushort*) ((byte*) dstY.ToPointer() + row*pitchY);
                var u = (ushort*) ((byte*) dstU.ToPointer() + row*pitchU);
                var v = (ushort*) ((byte*) dstV.ToPointer() + row*pitchV);
                for (uint x = 0; x < width; x++, s++)
                {
                    var word = *s;
                    u[x] = (ushort) ((word & 0x3FF) << 6);
                    y[x] = (ushort) (((word >> 10) & 0x3FF) << 6);
                    v[x] = (ushort) (((word >> 20) & 0x3FF) << 6);
                }
            }
        }

        /// <summary>
        /// Y416: four ushorts per pixel in the order U, Y, V, A; alpha is dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyY416ToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (ushort*) src.ToPointer();
            for (uint row = 0; row < height; row++)
            {
                var y = (ushort*) ((byte*) dstY.ToPointer() + row*pitchY);
                var u = (ushort*) ((byte*) dstU.ToPointer() + row*pitchU);
                var v = (ushort*) ((byte*) dstV.ToPointer() + row*pitchV);
                for (uint x = 0; x < width; x++, s += 4)
                {
                    u[x] = s[0];
                    y[x] = s[1];
                    v[x] = s[2];
                }
            }
        }

        /// <summary>
        /// RGB24: B, G, R bytes per pixel. RGB input is handed to the renderer as full-range
        /// BT.2020 YUV (VideoPlayer sets that colorimetric for RGB formats), so it is converted
        /// with those weights here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyRgb24ToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            CopyBgrToYuv444(src, 3, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
        }

        /// <summary>
        /// RGB32: B, G, R, X bytes per pixel; converted as RGB24.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyRgb32ToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            CopyBgrToYuv444(src, 4, width, height, dstY, pitchY, dstU, pitchU, dstV, pitchV);
        }

        private static void CopyBgrToYuv444(IntPtr src, uint bytesPerPixel, uint width, uint height, IntPtr dstY,
            uint pitchY, IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (byte*) src.ToPointer();
            for (uint row = 0; row < height; row++)
            {
                var y = (byte*) dstY.ToPointer() + row*pitchY;
                var u = (byte*) dstU.ToPointer() + row*pitchU;
                var v = (byte*) dstV.ToPointer() + row*pitchV;
                for (uint x = 0; x < width; x++, s += bytesPerPixel)
                    RgbToYuv(s[2], s[1], s[0], 0xFF, out y[x], out u[x], out v[x]);
            }
        }

        /// <summary>
        /// RGB48: R, G, B ushorts per pixel; converted as RGB24 at 16 bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyRgb48ToYuv444(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            var s = (ushort*) src.ToPointer();
            for (uint row = 0; row < height; row++)
            {
                var y = (ushort*) ((byte*) dstY.ToPointer() + row*pitchY);
                var u = (ushort*) ((byte*) dstU.ToPointer() + row*pitchU);
                var v = (ushort*) ((byte*) dstV.ToPointer() + row*pitchV);
                for (uint x = 0; x < width; x++, s += 3)
                    RgbToYuv(s[0], s[1], s[2], 0xFFFF, out y[x], out u[x], out v[x]);
            }
        }

        private static void CopyPlane(byte* src, uint rowBytes, uint rows, byte* dst, uint pitch)
        {
            for (uint row = 0; row < rows; row++)
            {
                Buffer.MemoryCopy(src, dst, rowBytes, rowBytes);
                src += rowBytes;
                dst += pitch;
            }
        }

        private static void SplitPairs(byte* src, uint pairs, uint rows, byte* dstU, uint pitchU, byte* dstV, uint pitchV)
        {
            for (uint row = 0; row < rows; row++)
            {
                for (uint x = 0; x < pairs; x++, src += 2)
                {
                    dstU[x] = src[0];
                    dstV[x] = src[1];
                }
                dstU += pitchU;
                dstV += pitchV;
            }
        }

        private static void SplitPairs16(ushort* src, uint pairs, uint rows, byte* dstU, uint pitchU, byte* dstV, uint pitchV)
        {
            for (uint row = 0; row < rows; row++)
            {
                var u = (ushort*) dstU;
                var v = (ushort*) dstV;
                for (uint x = 0; x < pairs; x++, src += 2)
                {
                    u[x] = src[0];
                    v[x] = src[1];
                }
                dstU += pitchU;
                dstV += pitchV;
            }
        }

        private static void SplitPacked422(byte* src, uint width, uint height, int y0, int u0, int v0,
            IntPtr dstY, uint pitchY, IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV)
        {
            // Every four bytes hold two pixels: two Y samples two bytes apart and one U, V pair.
            for (uint row = 0; row < height; row++)
            {
                var y = (byte*) dstY.ToPointer() + row*pitchY;
                var u = (byte*) dstU.ToPointer() + row*pitchU;
                var v = (byte*) dstV.ToPointer() + row*pitchV;
                for (uint x = 0; x < width/2; x++, src += 4)
                {
                    y[2*x] = src[y0];
                    y[2*x + 1] = src[y0 + 2];
                    u[x] = src[u0];
                    v[x] = src[v0];
                }
            }
        }

        private const double Bt2020Kr = 0.2627;
        private const double Bt2020Kb = 0.0593;

        private static void RgbToYuv(int r, int g, int b, int maxValue, out byte y, out byte u, out byte v)
        {
            ushort y16, u16, v16;
            RgbToYuv(r, g, b, maxValue, out y16, out u16, out v16);
            y = (byte) y16;
            u = (byte) u16;
            v = (byte) v16;
        }

        /// <summary>
        /// Full-range BT.2020: Y = Kr R + Kg G + Kb B, U = (B - Y) / (2 (1 - Kb)) + mid,
        /// V = (R - Y) / (2 (1 - Kr)) + mid, with mid = (maxValue + 1) / 2.
        /// </summary>
        private static void RgbToYuv(int r, int g, int b, int maxValue, out ushort y, out ushort u, out ushort v)
        {
            var mid = (maxValue + 1)/2.0;
            var luma = Bt2020Kr*r + (1.0 - Bt2020Kr - Bt2020Kb)*g + Bt2020Kb*b;
            y = Clamp(luma, maxValue);
            u = Clamp((b - luma)/(2.0*(1.0 - Bt2020Kb)) + mid, maxValue);
            v = Clamp((r - luma)/(2.0*(1.0 - Bt2020Kr)) + mid, maxValue);
        }

        private static ushort Clamp(double value, int maxValue)
        {
            var rounded = (int) Math.Round(value);
            return (ushort) (rounded < 0 ? 0 : rounded > maxValue ? maxValue : rounded);
        }
    }
}
