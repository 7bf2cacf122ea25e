/*
 * Holds one display mode (width, height, refresh rate, format, scanline ordering) as a managed
 * class and converts it to and from a sequentially laid out native struct whose first field
 * carries the struct's own byte size. CreateInternal yields a struct with Size already filled from
 * Utilities.SizeOf. InternalToPublic and PublicToInternal copy every field in each direction, and
 * the size travels through Padding so a round trip keeps it. Aspect derives width over height on
 * demand.
 */
namespace Ixvanor.RenderScript
{
    using System.Runtime.CompilerServices;

    namespace Display
    {
        using System.Diagnostics.CodeAnalysis;
        using System.Drawing;
        using System.Runtime.InteropServices;
        using SharpDX;
        using SharpDX.Direct3D9;

        internal class DisplayModeInfo
        {
            public int Width;
            public int Height;
            public int Refresh;
            public Format Format;
            public ScanlineOrdering ScanlineOrdering;
            /// <summary>
            /// Holds the native struct's size, not layout padding; the constructor seeds it so
            /// PublicToInternal writes a usable Size even when no native entry was read first.
            /// </summary>
            internal int Padding;

            /// <summary>
            /// Sequential layout keeps the fields in declaration order so Size stays first; Pack =
            /// 0 selects the platform's default packing.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 0)]
            internal struct NativeDisplayMode
            {
                public int Size;
                public int Width;
                public int Height;
                public int Refresh;
                public Format Format;
                public ScanlineOrdering ScanlineOrdering;
                [MethodImpl(MethodImplOptions.NoInlining)]
                internal void Free()
                {
                }
            }
            
            public float Aspect
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return (float)Width/Height; }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void FreeInternal(ref NativeDisplayMode internalEntry)
            {
                internalEntry.Free();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void InternalToPublic(ref NativeDisplayMode internalEntry)
            {
                // Takes the size the native side reported, so a later PublicToInternal writes that
                // same value back.
                Padding = internalEntry.Size;
                Width = internalEntry.Width;
                Height = internalEntry.Height;
                Refresh = internalEntry.Refresh;
                Format = internalEntry.Format;
                ScanlineOrdering = internalEntry.ScanlineOrdering;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void PublicToInternal(ref NativeDisplayMode publicEntry)
            {
                publicEntry.Size = Padding;
                publicEntry.Width = Width;
                publicEntry.Height = Height;
                publicEntry.Refresh = Refresh;
                publicEntry.Format = Format;
                publicEntry.ScanlineOrdering = ScanlineOrdering;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static NativeDisplayMode CreateInternal()
            {
                return new NativeDisplayMode
                {
                    Size = Utilities.SizeOf<NativeDisplayMode>()
                };
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object,System.Object)")]
            public override string ToString()
            {
                return string.Format("{0}x{1} {2} {3}Hz", Width, Height, Refresh, Format);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public DisplayModeInfo()
            {
                // Gives a freshly built instance the struct's size, matching what CreateInternal
                // puts in Size.
                Padding = Utilities.SizeOf<NativeDisplayMode>();
            }
        }
    }
}
