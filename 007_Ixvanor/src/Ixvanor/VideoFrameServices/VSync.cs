/*
 * Exposes vertical-sync timing that D3D9NativeServices.dll tracks for one display adapter. The
 * constructor initializes the native tracker for the given adapter id and throws if that fails.
 * After that, each property reads its value straight from the native side on every access, with
 * nothing cached, so two reads can differ. The native functions take no handle, so every instance
 * reports the same shared native state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixvanor.VideoFrameServices
{
    public class VSync
    {
        /// <summary>
        /// With default bool marshalling this is a 4-byte Win32 BOOL, so any nonzero native return
        /// reads as true.
        /// </summary>
        [DllImport("D3D9NativeServices.dll", EntryPoint = "InitVSync", SetLastError = true)]
        static extern bool InitVSync(int adapterId);

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetVSyncIntervalQpc")]
        static extern double GetVSyncIntervalQpc();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetQpcPerLine")]
        static extern double GetQpcPerLine();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetVBlankQpc")]
        static extern double GetVBlankQpc();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetConfidence")]
        static extern double GetConfidence();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetRefreshRate")]
        static extern double GetRefreshRate();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetLastModeChangeQpc")]
        static extern long GetLastModeChangeQpc();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetScanLineCount")]
        static extern int GetScanLineCount();

        [DllImport("D3D9NativeServices.dll", EntryPoint = "GetCurrentScanLine")]
        static extern int GetCurrentScanLine();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VSync(int adapterId)
        {
            ZlExceptionManager.Init();
            // SetLastError on InitVSync lets the parameterless Win32Exception take the error code
            // the failed native call left behind.
            if (!InitVSync(adapterId))
                throw new Win32Exception();
        }

        public double IntervalQpc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetVSyncIntervalQpc(); }
        }

        public double QpcPerLine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetQpcPerLine(); }
        }

        public double VBlankQpc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetVBlankQpc(); }
        }

        public double Confidence
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetConfidence(); }
        }

        /// <summary>
        /// Backed by the native GetRefreshRate export despite the different property name.
        /// </summary>
        public double CompositionRateHz
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetRefreshRate(); }
        }

        public long LastModeChangeQpc
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetLastModeChangeQpc(); }
        }

        public int ScanLineCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetScanLineCount(); }
        }

        public int ScanLine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return GetCurrentScanLine(); }
        }
    }
}
