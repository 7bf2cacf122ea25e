/*
 * Wraps a Direct3D 10 effect loaded from an embedded resource, creating each object lazily on
 * first use. Bytecode loads the resource, DxEffect is created from that bytecode, Technique and
 * Pass take index 0 of the level above, and GetInputLayout builds against that pass's signature.
 * The SetConstant overloads look variables up by name on the effect and set them as a matrix,
 * vector or scalar. Dispose releases the cached objects in the reverse order of creation.
 */
using System;
using System.IO;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D10;
using EffectFlags = SharpDX.D3DCompiler.EffectFlags;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class Effect10 : IEffect
    {
        /// <summary>
        /// This resource path is first read by the Bytecode getter, so loading waits until
        /// Bytecode, or anything built on it, is first used.
        /// </summary>
        private readonly string m_ShaderFile;
        private byte[] m_Bytecode;
        private Effect m_DxEffect;
        private EffectTechnique m_Technique;
        private EffectPass m_Pass;
        private InputLayout m_InputLayout;

        public Effect10(Device device, string shaderFile)
        {
            Device = device;
            m_ShaderFile = shaderFile;
        }

        public byte[] Bytecode
        {
            get
            {
                if (m_Bytecode == null)
                {
                    Load(m_ShaderFile);
                }
                return m_Bytecode;
            }
        }
        public Effect DxEffect
        {
            get { return m_DxEffect ?? (m_DxEffect = new Effect(Device, Bytecode, EffectFlags.None)); }
        }

        public EffectTechnique Technique
        {
            get { return m_Technique ?? (m_Technique = DxEffect.GetTechniqueByIndex(0)); }
        }

        public EffectPass Pass
        {
            get { return m_Pass ?? (m_Pass = Technique.GetPassByIndex(0)); }
        }

        public Device Device { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Effect10()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the layout first and the effect last. The finalizer runs the same path with
        /// disposing set to false, and the bytecode array is left to the garbage collector.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_InputLayout);
            SafeDispose.Dispose(ref m_Pass);
            SafeDispose.Dispose(ref m_Technique);
            SafeDispose.Dispose(ref m_DxEffect);
        }

        /// <summary>
        /// The layout is cached on the first call, so later calls return it unchanged whatever
        /// elements they pass.
        /// </summary>
        public InputLayout GetInputLayout(InputElement[] inputElements)
        {
            return m_InputLayout ?? (m_InputLayout = new InputLayout(Device, Pass.Description.Signature, inputElements));
        }

        public void SetConstant(string identifier, Matrix value)
        {
            Constant(identifier).AsMatrix().SetMatrix(value);
        }

        public void SetConstant(string identifier, Vector2 value)
        {
            Constant(identifier).AsVector().Set(value);
        }

        public void SetConstant(string identifier, Vector3 value)
        {
            Constant(identifier).AsVector().Set(value);
        }

        public void SetConstant(string identifier, Vector4 value)
        {
            Constant(identifier).AsVector().Set(value);
        }

        public void SetConstant(string identifier, bool value)
        {
            Constant(identifier).AsScalar().Set(value);
        }

        public void SetConstant(string identifier, int value)
        {
            Constant(identifier).AsScalar().Set(value);
        }

        public void SetConstant(string identifier, float value)
        {
            Constant(identifier).AsScalar().Set(value);
        }

        /// <summary>
        /// Looks the variable up by name on every call rather than caching it.
        /// </summary>
        private EffectVariable Constant(string identifier)
        {
            return DxEffect.GetVariableByName(identifier);
        }

        /// <summary>
        /// Replaces only the bytecode; an effect already created from earlier bytecode stays cached
        /// and is not rebuilt.
        /// </summary>
        public virtual void Load(Stream shaderBytecodeStream)
        {
            m_Bytecode = ShaderBytecode.FromStream(shaderBytecodeStream);
        }

        /// <summary>
        /// The resource name is the VideoRenderer type's namespace, then ".", then shaderFile.
        /// </summary>
        public virtual void Load(string shaderFile)
        {
            using (var stream = ManifestResource.GetStream(GetAssemblyType(), shaderFile))
            {
                Load(stream);
            }
        }

        private static Type GetAssemblyType()
        {
            return typeof (VideoRenderer);
        }
    }
}
