/*
 * Declares an exception type that adds nothing to Exception; its three constructors pass any
 * message and inner exception to the base.
 */
using System;

namespace Ixvanor.VideoPlayer
{
    public class DsGraphException : Exception
    {
        public DsGraphException()
        {
        }

        public DsGraphException(string message)
            : base(message)
        {
        }

        public DsGraphException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
