/*
 * Value-and-Next linked node used by the lock-free queue and stack.
 */
using System.Runtime.CompilerServices;

namespace Ixvanor.Collection.LockFree
{
    internal class LockFreeNode<T>
    {
        public T Value;

        public LockFreeNode<T> Next;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LockFreeNode()
        {
        }
    }
}
