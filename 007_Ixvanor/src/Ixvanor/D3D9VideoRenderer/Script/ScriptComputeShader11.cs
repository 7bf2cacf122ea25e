/*
 * Records, per register index, the last texture handed to a Direct3D 11 compute shader, so script
 * code can read back which textures it bound through the Textures dictionary. Each assignment
 * first runs the base handling, then stores the texture.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.RenderScript;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using Rectangle = System.Drawing.Rectangle;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    public class ScriptComputeShader11 : ComputeShader11
    {
        private readonly IDictionary<int, ITexture2D> textures;

        public IDictionary<int, ITexture2D> Textures
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return textures; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScriptComputeShader11(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
            textures = new Dictionary<int, ITexture2D>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnTextureAssigned(int registerIndex, ITexture2D texture)
        {
            base.OnTextureAssigned(registerIndex, texture);
            // A repeated register index replaces the earlier texture; calling Add alone would
            // throw on the duplicate key.
            if (textures.ContainsKey(registerIndex))
            {
                textures[registerIndex] = texture;
                return;
            }
            textures.Add(registerIndex, texture);
        }
    }
}
