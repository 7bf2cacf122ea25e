/*
 * Reads and writes 64-bit long and double fields as single atomic operations, so a reader never
 * sees a value that is only half written, even in a 32-bit process.
 */
using System.Threading;

namespace Ixvanor.Threading
{
    public class Atomic
    {
        /// <summary>
        /// Compare-exchange of 0 with 0 returns the current value, and writes 0 only where the
        /// value already is 0, so the field never changes.
        /// </summary>
        public static double Read64(ref double target)
        {
            return Interlocked.CompareExchange(ref target, 0.0, 0.0);
        }

        public static long Read64(ref long target)
        {
            return Interlocked.CompareExchange(ref target, 0, 0);
        }

        public static void Write64(ref double target, double value)
        {
            Interlocked.Exchange(ref target, value);
        }

        public static void Write64(ref long target, long value)
        {
            Interlocked.Exchange(ref target, value);
        }
    }
}
