/*
 * Partial class whose constructor makes two calls, then sets its Guid property to the empty value.
 */
using System;
using System.Runtime.CompilerServices;

namespace MediaPlayerDotNet.Config
{
    public partial class CustomLinearScaler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLinearScaler()
        {
            g.bc.don();
            my(this);
            // Assigned last, so Guid is empty once construction finishes.
            Guid = Guid.Empty;
        }
        public Guid Guid { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
