/*
 * Adds to the Direct3D 9 vertex shader wrapper a dictionary from index to texture, exposed through
 * Textures. Unlike the script pixel shader it does not override OnTextureAssigned, so this class
 * itself puts nothing in the dictionary; each constructor just creates it empty, for either a file
 * name or ready bytecode.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.RenderScript;
using SharpDX.Direct3D9;
using Rectangle = System.Drawing.Rectangle;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    public class ScriptVertexShader : Ixvanor.D3D9VideoRenderer.Shader.VertexShader
    {
        private readonly IDictionary<int, BaseTexture> textures;

        public IDictionary<int, BaseTexture> Textures
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return textures; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScriptVertexShader(Device device, string shaderFile, bool loadFromResource = false)
            : base(device, shaderFile, loadFromResource)
        {
            textures = new Dictionary<int, BaseTexture>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScriptVertexShader(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
            textures = new Dictionary<int, BaseTexture>();
        }
    }
}
