/*
 * Reads and writes 64-bit doubles and longs through Interlocked, so the value is moved as a whole
 * even in a 32-bit process.
 */
namespace Ixvanor.Threading
{
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class Atomic
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double Read64(ref double target)
        {
            // Comparand and replacement are both zero: if the target holds 0 it is swapped for 0,
            // otherwise it is left alone, so the stored value never changes and the current value
            // is returned.
            return Interlocked.CompareExchange(ref target, 0.0, 0.0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static long Read64(ref long target)
        {
            return Interlocked.CompareExchange(ref target, 0, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Write64(ref double target, double value)
        {
            // The previous value returned by Exchange is discarded.
            Interlocked.Exchange(ref target, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Write64(ref long target, long value)
        {
            Interlocked.Exchange(ref target, value);
        }
    }
}
