/*
 * Wraps a Direct3D 9 pixel shader: the base class supplies the device and the bytecode, and Shader
 * turns that bytecode into the device object on first access and caches it. When the wrapper is
 * built from a file name, that first access also makes the base class load the bytecode from the
 * shaders archive or from an embedded resource.
 */
using System.Runtime.CompilerServices;
using SharpDX.Direct3D9;
using Ixvanor;
using Ixvanor.Utilities;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class PixelShader : Shader
    {
        #region Interface

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PixelShader(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PixelShader(Device device, string shaderFile, bool loadFromResource = false)
            : base(device, shaderFile, loadFromResource)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator SharpDX.Direct3D9.PixelShader(PixelShader shader)
        {
            return shader != null ? shader.Shader : null;
        }

        #endregion

        #region Shader body

        private SharpDX.Direct3D9.PixelShader shader;

        public SharpDX.Direct3D9.PixelShader Shader
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return shader ?? (shader = new SharpDX.Direct3D9.PixelShader(Device, Bytecode)); }
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // Releases the device shader before the base class disposes the bytecode it was made
            // from.
            SafeDispose.Dispose(ref shader);

            base.Dispose(disposing);
        }
    }
}
