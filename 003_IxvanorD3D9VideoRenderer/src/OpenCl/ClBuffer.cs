/*
 * Wraps a native OpenCL buffer handle; its release is inherited from ClMemObject.
 */
using SharpDX;
using Ixvanor.OpenCl;

namespace Ixvanor.D3D9VideoRenderer.OpenCl
{
    public class ClBuffer
        : ClMemObject
    {   
        #region Constructors

        public ClBuffer(OpenClDevice device, System.IntPtr buffer)
            : base(device, buffer)
        {
        }

        #endregion
    }
}
