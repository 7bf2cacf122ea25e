/*
 * Runs one-time process setup in a fixed order. It first sets the DLL search directory, then
 * checks through CPUID leaf 1 that the processor reports SSE2, throwing NotSupportedException if
 * it does not. Last, it initializes MediaInfo by constructing a MediaFile on an empty path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MediaInfoDotNet;
using Ixvanor.Utilities;

namespace Ixvanor.VideoFrameServices
{
    public static class Initializer
    {
        [DllImport("VideoFrameServicesNative.dll", EntryPoint = "GetCpuId")]
        static extern CpuId GetCpuId(int leaf);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            PathEx.SetDllDirectory();
            AssertSseX2Supported();
            InitMediaInfo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void InitMediaInfo()
        {
            // The instance is discarded; only its construction matters here.
            var mediaFile = new MediaFile(string.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AssertSseX2Supported()
        {
            // Bit 26 of EDX from CPUID leaf 1 is the SSE2 feature flag.
            const int SseX2 = (1 << 26);
            var cpuId = GetCpuId(1);
            if ((cpuId.edx & SseX2) == 0)
                throw new NotSupportedException(@"SSE2 not supported!");
        }

        /// <summary>
        /// Field order must match the four registers the native GetCpuId returns: eax, ebx, ecx,
        /// edx.
        /// </summary>
        struct CpuId
        {
            public readonly int eax;
            public readonly int ebx;
            public readonly int ecx;
            public readonly int edx;
        }
    }
}
