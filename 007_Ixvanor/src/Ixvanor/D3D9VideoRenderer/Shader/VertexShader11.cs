/*
 * Adds a lazily created Direct3D 11 vertex shader object on top of Shader11, built from the
 * inherited Device and Bytecode, with an implicit conversion to the SharpDX type.
 */
using System.Runtime.CompilerServices;
using Ixvanor.Utilities;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class VertexShader11 : Shader11
    {
        private SharpDX.Direct3D11.VertexShader shader;

        public SharpDX.Direct3D11.VertexShader Shader
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return shader ?? (shader = new SharpDX.Direct3D11.VertexShader(Device, Bytecode)); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VertexShader11(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VertexShader11(Device device, string shaderFile)
            : base(device, shaderFile)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator SharpDX.Direct3D11.VertexShader(VertexShader11 shader)
        {
            // A null wrapper converts to null; otherwise the conversion may create the shader on
            // the spot.
            return null != shader ? shader.Shader : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // The shader object is released before the base class cleans up its own state.
            SafeDispose.Dispose(ref shader);
            base.Dispose(disposing);
        }
    }
}
