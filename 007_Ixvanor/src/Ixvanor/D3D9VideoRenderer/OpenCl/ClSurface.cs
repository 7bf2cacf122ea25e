/*
 * Represents a native OpenCL surface handle as a device-owned memory object, adding nothing to
 * ClMemObject.
 */
using System;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClSurface : ClMemObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ClSurface(OpenClDevice device, IntPtr surface)
            : base(device, surface)
        {
        }
    }
}
