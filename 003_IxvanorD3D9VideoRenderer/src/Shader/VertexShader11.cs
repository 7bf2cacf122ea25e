/*
 * Plays the same role for Direct3D 11. The native shader is created lazily from the Shader11
 * base's Device and Bytecode, cached, and released on dispose.
 */
using Ixvanor.Utilities;
using SharpDX.Direct3D11;
using Device = SharpDX.Direct3D11.Device;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class VertexShader11 : Shader11
    {
        private SharpDX.Direct3D11.VertexShader m_Shader;

        public SharpDX.Direct3D11.VertexShader Shader
        {
            get { return m_Shader ?? (m_Shader = new SharpDX.Direct3D11.VertexShader(Device, Bytecode)); }
        }

        public VertexShader11(Device device, SharpDX.D3DCompiler.ShaderBytecode bytecode)
            : base(device, bytecode)
        {
        }

        public VertexShader11(Device device, string shaderFile)
            : base(device, shaderFile)
        {
        }

        /// <summary>
        /// Converts the wrapper to the native type. A null wrapper stays null, and reading Shader
        /// creates the native shader on first use.
        /// </summary>
        public static implicit operator SharpDX.Direct3D11.VertexShader(VertexShader11 shader)
        {
            return shader != null ? shader.Shader : null;
        }

        /// <summary>
        /// Releases the cached native shader, then lets Shader11 release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Shader);
            base.Dispose(disposing);
        }
    }
}
