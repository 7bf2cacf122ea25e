/*
 * Adds a Direct3D 11 pixel shader object on top of the shared bytecode handling. The device shader
 * is created from Bytecode on first access, which may itself trigger loading from a resource file.
 * The object then converts implicitly wherever a SharpDX pixel shader is expected. Dispose
 * releases the device shader before the base class releases the bytecode.
 */
using Ixvanor.Utilities;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class PixelShader11 : Shader11
    {
        private SharpDX.Direct3D11.PixelShader m_PixelShader;

        public PixelShader11(Device device, ShaderBytecode bytecode)
            : base(device, bytecode) {}

        public PixelShader11(Device device, string shaderFile)
            : base(device, shaderFile) {}

        public SharpDX.Direct3D11.PixelShader Shader
        {
            get
            {
                // Created once and cached; later reads return the same device shader.
                return m_PixelShader ?? (m_PixelShader = new SharpDX.Direct3D11.PixelShader(Device, Bytecode, null));
            }
        }

        public static implicit operator SharpDX.Direct3D11.PixelShader(PixelShader11 shader)
        {
            // A null wrapper converts to a null shader, so passing null still unbinds.
            return shader != null ? shader.Shader : null;
        }

        protected override void Dispose(bool disposing)
        {
            // Released before base.Dispose so the device shader goes before the bytecode it was
            // built from.
            SafeDispose.Dispose(ref m_PixelShader);
            base.Dispose(disposing);
        }
    }
}
