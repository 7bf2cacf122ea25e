/*
 * Extension methods copy a DisplayModeEx's five fields (width, height, refresh rate, format,
 * scan-line ordering) to and from its native interop struct, so the mode can be handed to native
 * code by pointer. MarshalFree only forwards to the native struct's own release.
 */
using System.Runtime.CompilerServices;
using SharpDX.Direct3D9;

namespace Ixvanor.PlayerDX9
{
    internal static class DisplayModeExMarshalEx
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void MarshalFree(this DisplayModeEx mode, ref DisplayModeExInterop.Native native)
        {
            native.MarshalFree();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void MarshalFrom(this DisplayModeEx mode, DisplayModeExInterop.Native native)
        {
            mode.Width = native.Width;
            mode.Height = native.Height;
            mode.RefreshRate = native.RefreshRate;
            mode.Format = native.Format;
            mode.ScanLineOrdering = native.ScanLineOrdering;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void MarshalTo(this DisplayModeEx mode, ref DisplayModeExInterop.Native native)
        {
            // Mirror of MarshalFrom with the same five fields; Presenter.ResetEx uses it to fill a
            // freshly created native struct before passing that struct's address.
            native.Width = mode.Width;
            native.Height = mode.Height;
            native.RefreshRate = mode.RefreshRate;
            native.Format = mode.Format;
            native.ScanLineOrdering = mode.ScanLineOrdering;
        }
    }
}
