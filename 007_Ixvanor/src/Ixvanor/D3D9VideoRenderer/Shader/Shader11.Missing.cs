using System;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    /// <summary>
    /// The IShader11 buffer members Shader11 does not have yet (issue "Render scripts: the script
    /// renderer serves all of IRenderer"). They are declared so the renderer builds; each throws
    /// until it is written.
    /// </summary>
    public partial class Shader11
    {
        public void SetConstantBuffer(string identifier, IDisposable buffer, bool throwOnError = true)
        {
            throw new NotImplementedException();
        }

        public void SetConstantBuffer(int registerIndex, IDisposable buffer, bool throwOnError = true)
        {
            throw new NotImplementedException();
        }

        public void SetStructuredBuffer(string identifier, IDisposable buffer, bool throwOnError = true)
        {
            throw new NotImplementedException();
        }

        public void SetStructuredBuffer(int registerIndex, IDisposable buffer, bool throwOnError = true)
        {
            throw new NotImplementedException();
        }
    }
}
