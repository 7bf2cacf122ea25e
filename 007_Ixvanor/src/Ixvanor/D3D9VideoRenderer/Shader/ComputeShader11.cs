/*
 * Wraps Direct3D 11 compute shader bytecode and builds the native compute shader object only on
 * the first use of Shader, reusing it afterwards.
 */
using System.Runtime.CompilerServices;
using Ixvanor;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class ComputeShader11 : Shader11
    {
        #region Interface

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ComputeShader11(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator SharpDX.Direct3D11.ComputeShader(ComputeShader11 shader)
        {
            // A null wrapper converts to a null native shader instead of throwing.
            return shader != null ? shader.Shader : null;
        }

        #endregion

        #region Shader body

        private ComputeShader shader;

        public ComputeShader Shader
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return shader ?? (shader = new ComputeShader(Device, (byte[]) Bytecode, null)); }
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // The native shader is released before the base class disposes its own state.
            SafeDispose.Dispose(ref shader);

            base.Dispose(disposing);
        }
    }
}
