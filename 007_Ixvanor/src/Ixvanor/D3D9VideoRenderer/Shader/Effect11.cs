/*
 * Holds a Direct3D 11 effect whose pieces are created on demand. The Bytecode getter loads an
 * embedded resource named by shaderFile, DxEffect builds an Effect from those bytes, and Technique
 * and Pass take index 0 of each. GetInputLayout binds a vertex layout to that pass's signature,
 * while SetConstant and SetTextureConstant look up effect variables by name on each call. Dispose
 * and the finalizer both release layout, pass, technique and effect.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using EffectFlags = SharpDX.D3DCompiler.EffectFlags;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class Effect11 : IEffect
    {
        private readonly string filepath;
        /// <summary>
        /// Null until a Load overload fills it; the Bytecode getter retries Load(filepath) while it
        /// is null.
        /// </summary>
        private byte[] bytecode;
        private Effect dxEffect;
        private EffectTechnique technique;
        private EffectPass pass;
        private InputLayout layout;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Effect11(Device device, string shaderFile)
        {
            Device = device;
            filepath = shaderFile;
        }

        public byte[] Bytecode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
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
                // First access chains through Bytecode, so the resource load happens here if
                // nothing loaded it earlier.
                return dxEffect ?? (dxEffect = new Effect(Device, Bytecode, EffectFlags.None));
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
                // Reading Pass builds the whole chain: bytecode, effect and technique 0.
                return pass ?? (pass = Technique.GetPassByIndex(0));
            }
        }

        public Device Device { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Effect11()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // Layout, pass and technique are released before the effect they came from. The
            // disposing flag is ignored, so Dispose() and the finalizer do the same work.
            SafeDispose.Dispose(ref layout);
            SafeDispose.Dispose(ref pass);
            SafeDispose.Dispose(ref technique);
            SafeDispose.Dispose(ref dxEffect);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InputLayout GetInputLayout(InputElement[] inputElements)
        {
            // Only the first call's inputElements are used; after that the layout is cached and
            // returned as-is.
            return layout ?? (layout = new InputLayout(Device, Pass.Description.Signature, inputElements));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant(string identifier, Matrix value)
        {
            SetVariable(identifier).AsMatrix().SetMatrix(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant<T>(string identifier, T texture)
        {
            // texture is cast through object to Texture2D, so any other T value throws
            // InvalidCastException. A new ShaderResourceView over it is created on each call.
            using (var srv = new ShaderResourceView(Device, (Texture2D) (object) texture))
                SetVariable(identifier).AsShaderResource().SetResource(srv);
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
            // Does a name lookup per call, and each SetConstant overload then views the result as
            // a matrix, vector, scalar or shader resource.
            return DxEffect.GetVariableByName(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(Stream shaderBytecodeStream)
        {
            // Overwrites any bytecode held before, while a dxEffect already built from the old
            // bytes is kept.
            bytecode = (byte[]) ShaderBytecode.FromStream(shaderBytecodeStream);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(string shaderFile)
        {
            // The name resolves through ManifestResource.GetStream relative to Effect11, not the
            // file system, and the stream is closed after Load(Stream).
            using (var stream = ManifestResource.GetStream(typeof (Effect11), shaderFile))
                Load(stream);
        }
    }
}
