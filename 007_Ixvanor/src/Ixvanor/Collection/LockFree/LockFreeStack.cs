/*
 * Multi-threaded LIFO stack kept as a linked list under a fixed sentinel node. The top item is
 * m_head.Next, and Push and Pop replace that one link with compare-and-swap retry loops, so no
 * locks are taken.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ixvanor.Collection.LockFree
{
    public class LockFreeStack<T>
    {
        private readonly LockFreeNode<T> m_head;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LockFreeStack()
        {
            this.m_head = new LockFreeNode<T>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Push(T item)
        {
            LockFreeNode<T> comparand = new LockFreeNode<T>
            {
                Value = item
            };
            do
            {
                // Link the new node above the current top; if the swap below finds a different
                // top, this runs again with the newer one.
                comparand.Next = this.m_head.Next;
            }
            while (Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_head.Next, comparand, comparand.Next) != comparand.Next);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Pop(out T item)
        {
            LockFreeNode<T> next;
            do
            {
                next = this.m_head.Next;
                // A sentinel with no Next means the stack is empty, so Pop reports false with
                // default(T).
                if (next == null)
                {
                    item = default(T);
                    return false;
                }
            }
            while (Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_head.Next, next.Next, next) != next);
            item = next.Value;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T Pop()
        {
            T local;
            // Pop() and Peek() give default(T) when empty, which cannot be told apart from a
            // stored default.
            this.Pop(out local);
            return local;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Peek(out T item)
        {
            LockFreeNode<T> next = this.m_head.Next;
            if (next == null)
            {
                item = default(T);
                return false;
            }

            item = next.Value;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T Peek()
        {
            T local;
            this.Peek(out local);
            return local;
        }
    }
}
