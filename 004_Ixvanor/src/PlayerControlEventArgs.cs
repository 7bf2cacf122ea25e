/*
 * InputArgs keeps the value passed in, while OutputArgs starts equal to it and handlers may
 * replace it; Handled starts false.
 */
using System;

namespace Ixvanor
{
    public class PlayerControlEventArgs<T> : EventArgs
    {
        public T InputArgs { get; private set; }
        public T OutputArgs { get; set; }
        public bool Handled { get; set; }

        public PlayerControlEventArgs(T args)
        {
            InputArgs = args;
            OutputArgs = args;
            Handled = false;
        }
    }
}
