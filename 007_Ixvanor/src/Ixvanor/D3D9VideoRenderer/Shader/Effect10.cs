/*
 * Wraps a compiled Direct3D 10 effect that is built lazily on first use. Bytecode loads from an
 * embedded resource named by the constructor's shaderFile, DxEffect creates the Effect from it,
 * and Technique and Pass pick technique 0 and its pass 0. GetInputLayout ties a vertex layout to
 * that pass's input signature, and the SetConstant overloads write effect variables looked up by
 * name. Dispose and the finalizer release the cached layout, pass, technique and effect.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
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
        private readonly string filepath;
        /// <summary>
        /// Stays null until Load runs. The Bytecode getter calls Load(filepath) whenever it is
        /// still null, so a Load that leaves it null is retried on the next access.
        /// </summary>
        private byte[] bytecode;
        private Effect dxEffect;
        private EffectTechnique technique;
        private EffectPass pass;
        private InputLayout layout;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Effect10(Device device, string shaderFile)
        {
            Device = device;
            filepath = shaderFile;
        }

        public byte[] Bytecode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The constructor only stores the name, so the resource is first read here, on
                // first access.
                if (bytecode == null)
                    Load(filepath);
                return bytecode;
            }
        }

        public Effect DxEffect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Creating the effect pulls Bytecode, which triggers Load on first use; later
                // calls reuse the cached Effect.
                return dxEffect ?? (dxEffect = new Effect(Device, Bytecode, EffectFlags.None, null));
            }
        }

        public EffectTechnique Technique
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return technique ?? (technique = DxEffect.GetTechniqueByIndex(0));
            }
        }

        public EffectPass Pass
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return pass ?? (pass = Technique.GetPassByIndex(0));
            }
        }

        public Device Device { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Effect10()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // Dependent objects go first and the effect last. The disposing flag is not consulted,
            // so the finalizer path releases the same four fields.
            SafeDispose.Dispose(ref layout);
            SafeDispose.Dispose(ref pass);
            SafeDispose.Dispose(ref technique);
            SafeDispose.Dispose(ref dxEffect);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InputLayout GetInputLayout(InputElement[] inputElements)
        {
            // Created once from pass 0's input signature. Later calls return the cached layout and
            // ignore their inputElements argument.
            return layout ?? (layout = new InputLayout(Device, Pass.Description.Signature, inputElements));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, Matrix value)
        {
            SetVariable(identifier).AsMatrix().SetMatrix(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, Vector2 value)
        {
            SetVariable(identifier).AsVector().Set(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, Vector3 value)
        {
            SetVariable(identifier).AsVector().Set(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, Vector4 value)
        {
            SetVariable(identifier).AsVector().Set(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, bool value)
        {
            SetVariable(identifier).AsScalar().Set(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, int value)
        {
            SetVariable(identifier).AsScalar().Set(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, float value)
        {
            SetVariable(identifier).AsScalar().Set(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private EffectVariable SetVariable(string name)
        {
            // The variable is looked up by name on every SetConstant call, and each overload then
            // reinterprets it as a matrix, vector or scalar.
            return DxEffect.GetVariableByName(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(Stream shaderBytecodeStream)
        {
            // Replaces any earlier bytecode, but an Effect already created from the old bytes
            // stays cached in dxEffect.
            bytecode = (byte[]) ShaderBytecode.FromStream(shaderBytecodeStream);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(string shaderFile)
        {
            // shaderFile is handed to ManifestResource.GetStream with this type and is not opened
            // from disk. The stream is closed once Load(Stream) returns.
            using (var stream = ManifestResource.GetStream(typeof (Effect10), shaderFile))
                Load(stream);
        }
    }
}
