// Stand-in for the Effects11 types of SharpDX.Direct3D11 (package SharpDX.Direct3D11.Effects, not
// served). An effect keeps its compiled bytes and the values set on its variables by name; it has
// one technique with one pass, whose signature is the effect bytecode itself. Applying a pass binds
// nothing, since no effect runtime exists here.
using System;
using System.Collections.Generic;
using SharpDX.D3DCompiler;

namespace SharpDX.Direct3D11
{
    public class Effect : DisposeBase
    {
        private readonly Dictionary<string, EffectVariable> m_Variables = new Dictionary<string, EffectVariable>();
        private readonly EffectTechnique m_Technique;

        public Effect(Device device, byte[] effectByteCode, EffectFlags fxFlags)
        {
            if (effectByteCode == null)
                throw new ArgumentNullException("effectByteCode");
            Device = device;
            ByteCode = effectByteCode;
            m_Technique = new EffectTechnique(this);
        }

        public Device Device { get; private set; }
        public byte[] ByteCode { get; private set; }

        public EffectTechnique GetTechniqueByIndex(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return m_Technique;
        }

        public EffectVariable GetVariableByName(string name)
        {
            EffectVariable variable;
            // An unknown name creates and keeps a new variable here, whereas Effects11 returns an
            // invalid variable for a name the effect does not declare.
            if (!m_Variables.TryGetValue(name, out variable))
                m_Variables.Add(name, variable = new EffectVariable(name));
            return variable;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class EffectTechnique
    {
        private readonly EffectPass m_Pass;

        internal EffectTechnique(Effect effect)
        {
            m_Pass = new EffectPass(effect);
        }

        public EffectPass GetPassByIndex(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");
            return m_Pass;
        }
    }

    public struct EffectPassDescription
    {
        public byte[] Signature;
    }

    public class EffectPass
    {
        private readonly Effect m_Effect;

        internal EffectPass(Effect effect)
        {
            m_Effect = effect;
        }

        public EffectPassDescription Description
        {
            // The signature is the whole effect bytecode in this stub, whereas Effects11 gives the
            // input signature of the pass's vertex shader.
            get { return new EffectPassDescription {Signature = m_Effect.ByteCode}; }
        }

        /// <summary>
        /// The context is ignored in this stub, whereas Effects11 sets the pass's shaders, states
        /// and variable values on it.
        /// </summary>
        public void Apply(DeviceContext context)
        {
        }
    }

    /// <summary>
    /// Holds the last value set through any of its typed views.
    /// </summary>
    public class EffectVariable
    {
        internal EffectVariable(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public object Value { get; internal set; }

        public EffectMatrixVariable AsMatrix()
        {
            return new EffectMatrixVariable(this);
        }

        public EffectVectorVariable AsVector()
        {
            return new EffectVectorVariable(this);
        }

        public EffectScalarVariable AsScalar()
        {
            return new EffectScalarVariable(this);
        }

        public EffectShaderResourceVariable AsShaderResource()
        {
            return new EffectShaderResourceVariable(this);
        }
    }

    public class EffectMatrixVariable
    {
        private readonly EffectVariable m_Variable;

        internal EffectMatrixVariable(EffectVariable variable)
        {
            m_Variable = variable;
        }

        public void SetMatrix(Matrix matrix)
        {
            m_Variable.Value = matrix;
        }
    }

    public class EffectVectorVariable
    {
        private readonly EffectVariable m_Variable;

        internal EffectVectorVariable(EffectVariable variable)
        {
            m_Variable = variable;
        }

        public void Set(Vector2 value)
        {
            m_Variable.Value = value;
        }

        public void Set(Vector3 value)
        {
            m_Variable.Value = value;
        }

        public void Set(Vector4 value)
        {
            m_Variable.Value = value;
        }
    }

    public class EffectScalarVariable
    {
        private readonly EffectVariable m_Variable;

        internal EffectScalarVariable(EffectVariable variable)
        {
            m_Variable = variable;
        }

        public void Set(bool value)
        {
            m_Variable.Value = value;
        }

        public void Set(int value)
        {
            m_Variable.Value = value;
        }

        public void Set(float value)
        {
            m_Variable.Value = value;
        }
    }

    public class EffectShaderResourceVariable
    {
        private readonly EffectVariable m_Variable;

        internal EffectShaderResourceVariable(EffectVariable variable)
        {
            m_Variable = variable;
        }

        public void SetResource(ShaderResourceView view)
        {
            m_Variable.Value = view;
        }
    }
}
