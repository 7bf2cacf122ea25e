/*
 * A pixel shader that remembers which 2D texture was last bound to each register. It hooks the
 * base class's post-bind callback, so every successful 2D texture assignment through the shader's
 * setters is recorded in a dictionary keyed by register number. Callers can read that dictionary
 * back through Textures.
 */
using System.Collections.Generic;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    public class ScriptPixelShader11 : Shader.PixelShader11
    {
        private readonly IDictionary<int, ITexture2D> m_Textures;

        public IDictionary<int, ITexture2D> Textures
        {
            get { return m_Textures; }
        }

        public ScriptPixelShader11(Device device, ShaderBytecode bytecode)
            : base(device, bytecode)
        {
            m_Textures = new Dictionary<int, ITexture2D>();
        }

        public ScriptPixelShader11(Device device, string shaderFile)
            : base(device, shaderFile)
        {
            m_Textures = new Dictionary<int, ITexture2D>();
        }

        protected override void OnTextureAssigned(int registerIndex, ITexture2D texture)
        {
            base.OnTextureAssigned(registerIndex, texture);
            // Reassigning a register replaces its entry, so the map holds one texture per
            // register, the latest one.
            if (m_Textures.ContainsKey(registerIndex))
                m_Textures[registerIndex] = texture;
            else
                m_Textures.Add(new KeyValuePair<int, ITexture2D>(registerIndex, texture));
        }
    }
}
