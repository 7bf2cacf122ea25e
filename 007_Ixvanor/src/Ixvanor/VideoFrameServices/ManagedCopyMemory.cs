/*
 * Copies raw pixel bytes between native memory and locked GDI+ bitmaps, and fills byte ranges.
 * CopyBitmap locks its source read-only and passes the source pointer and byte size to
 * CopyToBitmap. CopyToBitmap locks the sink write-only and hands both pointers to
 * Native.CopyMemorySSE2. Bytes are copied as they are, with no pixel format conversion.
 */
namespace Ixvanor.VideoFrameServices
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.CompilerServices;

	internal static class ManagedCopyMemory
	{
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CopyToBitmap(IntPtr source, Bitmap sink, int byteCount)
		{
			BitmapData sinkData = sink.LockBits(new Rectangle(0, 0, sink.Width, sink.Height), ImageLockMode.WriteOnly, sink.PixelFormat);
			try
			{
				IntPtr sinkScan0 = sinkData.Scan0;

				// Stride is negative for bottom-up bitmaps, so its absolute value gives a positive
				// byte size. The count passed to the copy is clamped to this size, so it never
				// exceeds the locked sink buffer.
				int sinkSizeBytes = Math.Abs(sinkData.Stride) * sinkData.Height;

				Native.CopyMemorySSE2(sinkScan0, source, (uint)Math.Min(byteCount, sinkSizeBytes));
			}
			finally
			{
				sink.UnlockBits(sinkData);
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CopyBitmap(Bitmap source, Bitmap sink)
		{
			BitmapData sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
			try
			{
				IntPtr sourceScan0 = sourceData.Scan0;

				int sourceSizeBytes = Math.Abs(sourceData.Stride) * sourceData.Height;

				CopyToBitmap(sourceScan0, sink, sourceSizeBytes);
			}
			finally
			{
				source.UnlockBits(sourceData);
			}
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Fill(byte[] array, int startIndex, int length, byte value)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (length > array.Length - startIndex)
                throw new ArgumentOutOfRangeException("length");

            // Writes the first 32 bytes one at a time, then doubles. Each BlockCopy duplicates the
            // already filled prefix, which is always bufferSize bytes long. For length 100: 32
            // bytes are set, copying 32 reaches 64, then copying min(64, 36) = 36 reaches 100.
            int bufferSize = 32;

            int lastIndex = startIndex;
            int toIndex = Math.Min(bufferSize, length) + startIndex;
            while (lastIndex < toIndex)
                array[lastIndex++] = value;

            toIndex = length + startIndex;
            while (lastIndex < toIndex)
            {
                Buffer.BlockCopy(array, startIndex, array, lastIndex, Math.Min(bufferSize, toIndex - lastIndex));
                lastIndex += bufferSize;
                bufferSize *= 2;
            }
        }
	}
}
