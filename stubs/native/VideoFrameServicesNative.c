/* Stand-in for the project's own VideoFrameServicesNative.dll (not in the first commit): the CPU
 * feature query. On x86 it is the processor's own CPUID; elsewhere (64-bit Arm, whose Advanced
 * SIMD every such processor has) it reports the baseline SIMD bit the caller asks about (EDX bit 26).
 * Built as libVideoFrameServicesNative.so. */
typedef struct { int eax, ebx, ecx, edx; } CpuId;

#if defined(__i386__) || defined(__x86_64__)
#include <cpuid.h>

CpuId GetCpuId(int leaf)
{
    CpuId id = {0, 0, 0, 0};
    __get_cpuid((unsigned) leaf, (unsigned *) &id.eax, (unsigned *) &id.ebx, (unsigned *) &id.ecx,
        (unsigned *) &id.edx);
    return id;
}
#else
CpuId GetCpuId(int leaf)
{
    CpuId id = {0, 0, 0, leaf == 1 ? 1 << 26 : 0};
    return id;
}
#endif
