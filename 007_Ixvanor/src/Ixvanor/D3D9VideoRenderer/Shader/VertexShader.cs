/*
 * Vertex shader counterpart of PixelShader: it holds a Direct3D 9 device and bytecode through the
 * base class and creates the native vertex shader lazily.
 */
using System.Runtime.CompilerServices;
using SharpDX.Direct3D9;
using Ixvanor;
using Ixvanor.Utilities;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class VertexShader : Shader
    {
        #region Interface

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VertexShader(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VertexShader(Device device, string shaderFile, bool loadFromResource = false)
            : base(device, shaderFile, loadFromResource)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator SharpDX.Direct3D9.VertexShader(VertexShader shader)
        {
            // Lets a null wrapper be passed where a native vertex shader is expected, giving null.
            return shader != null ? shader.Shader : null;
        }

        #endregion

        #region Shader body

        private SharpDX.Direct3D9.VertexShader shader;

        public SharpDX.Direct3D9.VertexShader Shader
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return shader ?? (shader = new SharpDX.Direct3D9.VertexShader(Device, Bytecode)); }
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref shader);

            base.Dispose(disposing);
        }
    }
}
