/*
 * Extends the Direct3D 9 pixel shader wrapper with a map from sampler index to the texture last
 * assigned there. The map is filled from the OnTextureAssigned hook, which the base SetupSampler
 * calls after binding the texture and setting its sampler states. Both constructors create the
 * empty map, whether the bytecode is given directly or loaded later by file name.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixvanor.D3D9VideoRenderer.Shader;
using SharpDX.Direct3D9;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    public class ScriptPixelShader : Ixvanor.D3D9VideoRenderer.Shader.PixelShader
    {
        private readonly IDictionary<int, BaseTexture> textures;

        public IDictionary<int, BaseTexture> Textures
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return textures; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScriptPixelShader(Device device, string shaderFile, bool loadFromResource = false)
            : base(device, shaderFile, loadFromResource)
        {
            textures = new Dictionary<int, BaseTexture>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScriptPixelShader(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
            textures = new Dictionary<int, BaseTexture>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnTextureAssigned(int samplerId, BaseTexture texture)
        {
            base.OnTextureAssigned(samplerId, texture);
            // Assigning a sampler again overwrites its entry rather than letting Add throw.
            if (textures.ContainsKey(samplerId))
            {
                textures[samplerId] = texture;
                return;
            }
            textures.Add(samplerId, texture);
        }
    }
}
