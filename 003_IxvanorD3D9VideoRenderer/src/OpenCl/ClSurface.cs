/*
 * Wraps a native OpenCL surface handle; ClKernel casts a texture's ClSurface to this type when
 * setting image arguments.
 */
using SharpDX;
using Ixvanor.OpenCl;
using System;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClSurface
        : ClMemObject
    {
        #region Constructors

        public ClSurface(OpenClDevice device, IntPtr surface)
            : base(device, surface)
        {
        }

        #endregion
    }
}
