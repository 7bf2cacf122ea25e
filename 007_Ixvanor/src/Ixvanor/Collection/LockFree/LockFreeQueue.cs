/*
 * Multi-threaded FIFO queue kept as a linked list that starts with a sentinel node. m_head points
 * at the sentinel, the oldest item is m_head.Next, and m_tail points at the last node or lags one
 * node behind it. Enqueue and Dequeue change these pointers only through compare-and-swap retry
 * loops, and either one may move a lagging m_tail forward, so no locks are taken.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ixvanor.Collection.LockFree
{
    public class LockFreeQueue<T>
    {
        private LockFreeNode<T> m_head;
        private LockFreeNode<T> m_tail;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LockFreeQueue()
        {
            // Both pointers start at one empty sentinel, so an empty queue has head equal to tail
            // and a null Next.
            this.m_head = new LockFreeNode<T>();
            this.m_tail = this.m_head;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enqueue(T item)
        {
            LockFreeNode<T> node2 = null;
            LockFreeNode<T> comparand = new LockFreeNode<T>();
            comparand.Value = item;
            bool flag = false;
            while (!flag)
            {
                node2 = this.m_tail;
                LockFreeNode<T> next = node2.Next;
                // The recheck throws away a snapshot in which another thread moved m_tail between
                // reading it and reading its Next.
                if (this.m_tail == node2)
                {
                    if (next == null)
                    {
                        flag = Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_tail.Next, comparand, null) == null;
                    }
                    else
                    {
                        // The tail lags behind a node that another enqueuer linked, so move it
                        // forward and retry.
                        Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_tail, next, node2);
                    }
                }
            }
            // Swing m_tail to the new node; if this fails, another thread has already moved it
            // past.
            Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_tail, comparand, node2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Dequeue(out T item)
        {
            item = default(T);
            bool flag = false;
            while (!flag)
            {
                LockFreeNode<T> head = this.m_head;
                LockFreeNode<T> node3 = this.m_tail;
                LockFreeNode<T> next = head.Next;
                if (this.m_head == head)
                {
                    // Head equal to tail with a non-null Next means an enqueue has linked a node
                    // but not yet moved m_tail, so help it before retrying.
                    if (head == node3)
                    {
                        if (next == null)
                        {
                            return false;
                        }
                        Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_tail, next, node3);
                    }
                    else
                    {
                        // The value comes from the first real node, which becomes the new sentinel
                        // when the swap succeeds.
                        item = next.Value;
                        flag = Interlocked.CompareExchange<LockFreeNode<T>>(ref this.m_head, next, head) == head;
                    }
                }
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T Dequeue()
        {
            T local;
            // An empty queue yields default(T), which cannot be told apart from a stored default
            // value.
            this.Dequeue(out local);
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
