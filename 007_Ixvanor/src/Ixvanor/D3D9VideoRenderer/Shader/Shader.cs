using System;
using System.IO;
using System.Runtime.CompilerServices;
using SharpDX;
using SharpDX.Direct3D9;
using Rectangle = System.Drawing.Rectangle;
using Ixvanor.Utilities;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Ixvanor.RenderScript;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    /// <summary>
    /// Wraps Direct3D 9 shader bytecode that is either handed in ready-made or loaded lazily on the
    /// first read of Bytecode. Constants and samplers can be set by HLSL name or by register index,
    /// and each path checks the name or register against the constant table before touching the
    /// device.
    /// </summary>
    public class Shader : IShaderEx
    {
        #region IDisposable implementation

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Shader()
        {
            // The finalizer passes false so that only the bytecode field is released, since no
            // managed state is walked from the finalizer thread.
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
            Dispose(true);
            // Once the bytecode has been released explicitly, the finalizer has nothing left to
            // do, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The null check makes repeated Dispose calls harmless, and it also covers a
            // file-based shader that was never loaded. Note that reading Bytecode after Dispose
            // reloads it from shaderFile, and for a shader built from bytecode, where shaderFile
            // is null, that reload path is reached with a null name.
            if (bytecode != null)
            {
                bytecode.Dispose();
                bytecode = null;
            }
        }

        #endregion

        #region IShader implementation

        /// <summary>
        ///     Sets the specified parameter to be a scalar value.
        /// </summary>
        /// <param name="identifier">
        ///     The name of the variable to set, as defined in the HLSL shader code.
        /// </param>
        /// <param name="value">
        ///     The value to set.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant<T>(string identifier, T value, bool throwOnError = true) where T : struct
        {
            // A missing name returns null only when throwOnError is false. In that case the call
            // does nothing, so optional parameters can be set against shaders that do not declare
            // them.
            var handle = GetEffectHandle(identifier, throwOnError);
            if (handle == null)
                return;

            // The constant table maps the name onto whichever register set and index the compiler
            // chose, so the caller never needs to know the register.
            Bytecode.ConstantTable.SetValue(Device, handle, value);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="identifier">
        ///     The name of the variable to set, as defined in the HLSL shader code.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(string identifier, ITexture2D value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The interface value must also implement ITextureEx, because the cast throws
            // InvalidCastException for any other ITexture2D implementation.
            SetTextureConstant(identifier, ((ITextureEx) value).Texture, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="identifier">
        ///     The name of the variable to set, as defined in the HLSL shader code.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(string identifier, ITexture3D value, bool enableHwFiltering, bool throwOnError = true)
        {
            // As with the 2D overload, the value must also implement ITexture3DEx, or the cast
            // throws.
            SetTextureConstant(identifier, ((ITexture3DEx) value).Texture, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="identifier">
        ///     The name of the variable to set, as defined in the HLSL shader code.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(string identifier, Texture value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The upcast makes the call resolve to the BaseTexture overload. Without it, the call
            // would bind to this same method and recurse.
            SetTextureConstant(identifier, (BaseTexture) value, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="identifier">
        ///     The name of the variable to set, as defined in the HLSL shader code.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(string identifier, VolumeTexture value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The upcast routes the call to the BaseTexture overload rather than back into this
            // overload.
            SetTextureConstant(identifier, (BaseTexture) value, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="identifier">
        ///     The name of the variable to set, as defined in the HLSL shader code.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(string identifier, BaseTexture value, bool enableHwFiltering, bool throwOnError = true)
        {
            // When throwOnError is false, this returns null if the name is not declared.
            var handle = GetEffectHandle(identifier, throwOnError);
            if (handle == null)
                return;

            // The handle is disposed once the sampler index has been read, because a fresh handle
            // is fetched on every call.
            using (handle)
            {
                // Find the register index this sampler was compiled to
                var registerIndex = Bytecode.ConstantTable.GetSamplerIndex(handle);
                // A negative index means the name exists but is not a sampler, for example a float
                // constant. This throws even when throwOnError is false, because that flag only
                // covers names that are missing.
                if (registerIndex < 0)
                    throw new ArgumentException("Specified identifier is not declared as a sampler");

                // Binding goes through SetupSampler so that subclasses see the assignment through
                // OnTextureAssigned.
                SetupSampler(registerIndex, value, enableHwFiltering);
            }
        }

        /// <summary>
        ///     Sets the specified parameter to be a scalar value.
        /// </summary>
        /// <param name="registerIndex">
        ///     The index of the register to set.
        /// </param>
        /// <param name="value">
        ///     The value to set.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConstant<T>(int registerIndex, T value, bool throwOnError = true) where T : struct
        {
            // Only existence in a non-sampler register set is checked here, not whether the type
            // matches what the shader declared.
            if (!IsValidRegister(registerIndex, isSampler: false, throwOnError: throwOnError))
                return;

            // The value is boxed once so it can be unboxed to the concrete type picked by the
            // typeof checks below, since T cannot be cast directly.
            object data = value;
            // These are the only supported types. Anything else throws even when throwOnError is
            // false. Values always go to pixel shader constant registers, including on a
            // VertexShader.
            if (typeof (T) == typeof (Matrix))
            {
                Device.SetPixelShaderConstant(registerIndex, new[] {(Matrix) data});
            }
            else if (typeof (T) == typeof (Vector4))
            {
                Device.SetPixelShaderConstant(registerIndex, new[] {(Vector4) data});
            }
            else if (typeof (T) == typeof (bool))
            {
                Device.SetPixelShaderConstant(registerIndex, new[] {(bool) data});
            }
            else if (typeof (T) == typeof (float))
            {
                Device.SetPixelShaderConstant(registerIndex, new[] {(float) data});
            }
            else if (typeof (T) == typeof (int))
            {
                Device.SetPixelShaderConstant(registerIndex, new[] {(int) data});
            }
            else
            {
                // An unsupported T is reported against the value parameter, not the register.
                throw new ArgumentException("Invalid type", "value");
            }
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="registerIndex">
        ///     The index of the register to set.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(int registerIndex, ITexture2D value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The value must implement ITextureEx, or the cast throws InvalidCastException.
            SetTextureConstant(registerIndex, ((ITextureEx) value).Texture, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="registerIndex">
        ///     The index of the register to set.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(int registerIndex, ITexture3D value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The value must implement ITexture3DEx, or the cast throws InvalidCastException.
            SetTextureConstant(registerIndex, ((ITexture3DEx) value).Texture, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="registerIndex">
        ///     The index of the register to set.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(int registerIndex, Texture value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The upcast picks the BaseTexture overload. Without it, the call would bind to this
            // same method and recurse.
            SetTextureConstant(registerIndex, (BaseTexture) value, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="registerIndex">
        ///     The index of the register to set.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(int registerIndex, VolumeTexture value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The upcast picks the BaseTexture overload rather than recursing into this one.
            SetTextureConstant(registerIndex, (BaseTexture) value, enableHwFiltering, throwOnError);
        }

        /// <summary>
        ///     Sets the specified parameter to be a texture object.
        /// </summary>
        /// <param name="registerIndex">
        ///     The index of the register to set.
        /// </param>
        /// <param name="value">
        ///     The texture to set.
        /// </param>
        /// <param name="enableHwFiltering">
        ///     Indicates whether the underlying texture object sampler should activate
        ///     any hardware implemented filtering. This might be set to true if linear
        ///     interpolation should be enabled, or false if for instance point sampling
        ///     is required due to shader code limitations. It is normally left to true
        ///     unless required otherwise.
        /// </param>
        /// <param name="throwOnError">
        ///     Indicates whether an exception should be thrown when the specified
        ///     parameter cannot be set. This might happen when the parameter does
        ///     not exist, or it's not of the specified value type.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextureConstant(int registerIndex, BaseTexture value, bool enableHwFiltering, bool throwOnError = true)
        {
            // The index must match a constant that lives in the sampler register set. Otherwise
            // the call throws, or returns quietly when throwOnError is false.
            if (!IsValidRegister(registerIndex, isSampler: true, throwOnError: throwOnError))
                return;

            SetupSampler(registerIndex, value, enableHwFiltering);
        }

        #endregion

        #region Shader Body

        /// <summary>
        ///     Loads the shader code from the specified file stream.
        /// </summary>
        /// <param name="shaderBytecodeStream">
        ///     The <see cref="Stream" /> to load the shader bytecode from.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Load(Stream shaderBytecodeStream)
        {
            // This replaces the bytecode field without disposing any previous value, so it is
            // meant to be called only while the field is null.
            bytecode = ShaderBytecode.FromStream(shaderBytecodeStream);
            if (bytecode == null)
                throw new FileLoadException("Bytecode compilation failed");
        }

        /// <summary>
        ///     Loads the shader code from the specified file.
        /// </summary>
        /// <param name="shaderFile">
        ///     The path to a file to load the shader bytecode from.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Load(string shaderFile)
        {
            // loadFromResource, fixed at construction, decides whether shaderFile names an
            // embedded manifest resource or an entry under the "shaders" folder of shaders.zip
            // next to the assembly.
            if (loadFromResource)
            {
                using (var stream = ManifestResource.GetStream(GetResourceType(), shaderFile))
                {
                    Load(stream);
                }
            }
            else
            {
                using (var stream = ZipArchive.GetStream(GetZipArchivePath(), shaderFile, "shaders"))
                {
                    Load(stream);
                }
            }
        }
        #endregion

        /// <summary>
        ///     Called after texture has been successfully assigned to sampler.
        /// </summary>
        /// <param name="samplerId">Index of the sampler that has the texture</param>
        /// <param name="texture">The texture being assigned to a sampler</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnTextureAssigned(int samplerId, BaseTexture texture)
        {
        }

        /// <summary>
        ///     Sets up the sampler
        /// </summary>
        /// <param name="samplerId">Sampler index</param>
        /// <param name="texture">The texture to assign to this sampler</param>
        /// <param name="enableHwFiltering">Whether to enable hw filtering</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetupSampler(int samplerId, BaseTexture texture, bool enableHwFiltering)
        {
            // The texture is bound before the sampler state is set, and all states are rewritten
            // on every call, so nothing from an earlier binding of this sampler carries over.
            Device.SetTexture(samplerId, texture);
            // Clamp addressing on all three axes makes reads past an edge repeat the border texel
            // instead of wrapping to the opposite side.
            Device.SetSamplerState(samplerId, SamplerState.AddressU, TextureAddress.Clamp);
            Device.SetSamplerState(samplerId, SamplerState.AddressV, TextureAddress.Clamp);
            Device.SetSamplerState(samplerId, SamplerState.AddressW, TextureAddress.Clamp);
            // Mip filtering is turned off so that only the top level is sampled.
            Device.SetSamplerState(samplerId, SamplerState.MipFilter, TextureFilter.None);

            // When hardware filtering is off, point sampling returns exact texel values for
            // shaders that interpolate by themselves.
            var tf = enableHwFiltering ? TextureFilter.Linear : TextureFilter.Point;
            Device.SetSamplerState(samplerId, SamplerState.MagFilter, tf);
            Device.SetSamplerState(samplerId, SamplerState.MinFilter, tf);

            // The hook runs last, after the texture and every sampler state have been applied.
            OnTextureAssigned(samplerId, texture);
        }

        /// <summary>
        ///     Finds the effect handle for the specified string identifier.
        /// </summary>
        /// <param name="identifier">
        ///     The string identifier to get the handle for.
        /// </param>
        /// <param name="throwOnError">
        ///     When false, if the specified variable does not exists no exception will be thrown
        ///     and null will be returned.
        /// </param>
        /// <returns>
        ///     Returns an <see cref="EffectHandle" /> or null if the specified variable does not
        ///     exists and if <paramref name="throwOnError" /> is false.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual EffectHandle GetEffectHandle(string identifier, bool throwOnError)
        {
            // Reading Bytecode here can trigger the lazy load, so a bad shaderFile surfaces as an
            // exception from this call.
            var constantTable = Bytecode.ConstantTable;
            var handle = constantTable.GetConstantByName(null, identifier);
            // Lookup failure comes back as a zero native pointer rather than null, so the raw
            // pointer value is what gets tested.
            if (((IntPtr) handle).ToInt64() != 0)
                return handle;

            if (throwOnError)
                throw new ArgumentException(
                    string.Format("Effect handle for parameter [{0}] not found in the low-level shader", identifier),
                    "identifier");
            else
                return null;
        }

        /// <summary>
        /// This is a linear scan of every constant in the table for one whose register set and
        /// starting index match. A constant spanning several registers only matches its first
        /// index.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsValidRegister(int index, bool isSampler, bool throwOnError)
        {
            var constantTable = Bytecode.ConstantTable;
            var constantDesc = constantTable.Description;
            for (var i = 0; i < constantDesc.Constants; i++)
            {
                var variable = constantTable.GetConstant(null, i);
                var variableDesc = constantTable.GetConstantDescription(variable);
                if (isSampler)
                {
                    // Sampler lookups consider only the sampler register set.
                    if (variableDesc.RegisterSet == RegisterSet.Sampler && variableDesc.RegisterIndex == index)
                        return true;
                }
                else
                {
                    // Constant lookups accept any set other than samplers, so a float, int and
                    // bool constant that share an index number all match.
                    if (variableDesc.RegisterSet != RegisterSet.Sampler && variableDesc.RegisterIndex == index)
                        return true;
                }
            }

            if (throwOnError)
                throw new ArgumentException(
                    string.Format("Register [{0}] is not found in the low-level shader", index),
                    "registerIndex");
            else
                return false;
        }

        #region Internal Members

        /// <summary>
        /// This is null when the shader was built from bytecode, in which case Bytecode never needs
        /// it.
        /// </summary>
        private readonly string shaderFile;
        private readonly bool loadFromResource;
        /// <summary>
        /// The field is set by the bytecode constructor or by Load, and cleared by Dispose.
        /// </summary>
        private ShaderBytecode bytecode;

        #region Properties

        /// <summary>
        ///     Gets the <see cref="SharpDX.Direct3D9.ShaderBytecode" />
        ///     used by this shader.
        /// </summary>
        public ShaderBytecode Bytecode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The shader is loaded on the first access and cached afterwards. This property is
                // not synchronized.
                if (bytecode == null)
                {
                    Load(shaderFile);
                }
                return bytecode;
            }
        }

        /// <summary>
        ///     Gets the <see cref="SharpDX.Direct3D9.Device" /> assigned to this object.
        /// </summary>
        public Device Device
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get;
            [MethodImpl(MethodImplOptions.NoInlining)] private set;
        }

        public byte[] ObjectByteCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // This returns a fresh managed copy on each call, sized from BufferSize. Callers
                // may keep or change it without touching the native buffer.
                var code = new byte[(int) Bytecode.BufferSize];
                System.Runtime.InteropServices.Marshal.Copy(Bytecode.BufferPointer, code, 0, code.Length);
                return code;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="Shader" /> class.
        /// </summary>
        /// <param name="device">
        ///     The <see cref="SharpDX.Direct3D9.Device" /> the ID3DXEffect will be created for.
        /// </param>
        /// <param name="bytecode">
        ///     The shader bytecode.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     If <paramref name="bytecode" /> is null.
        /// </exception>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Shader(Device device, ShaderBytecode bytecode)
        {
            // The bytecode is required here, because with no shaderFile there would be no way to
            // reload it.
            if (bytecode == null)
                throw new ArgumentNullException("bytecode");

            Device = device;
            this.bytecode = bytecode;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Shader" /> class.
        /// </summary>
        /// <param name="device">
        ///     The <see cref="SharpDX.Direct3D9.Device" /> the ID3DXEffect will be created for.
        /// </param>
        /// <param name="shaderFile">
        ///     The name of the shader file. Depending on the value of
        ///     <paramref name="loadFromResource" /> this should either be a filename
        ///     on disk or a resource-name of a manifest embedded shader file.
        ///     The path is inside the zip with the format 'shaders/[shaderFile]'
        /// </param>
        /// <param name="loadFromResource">
        ///     Indicates whether the shader should be loaded from a file or a resource.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Shader(Device device, string shaderFile, bool loadFromResource)
        {
            // Nothing is read here, and a missing file or resource only shows up when Bytecode is
            // first accessed.
            Device = device;
            this.shaderFile = shaderFile;
            this.loadFromResource = loadFromResource;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetZipArchivePath()
        {
            // shaders.zip is looked up in the same directory as this assembly.
            var assemblyPath = typeof (Shader).Assembly.Location;
            var assemblyDir = PathEx.GetDirectoryName(assemblyPath);

            // Combine shader directory to it
            return Path.Combine(assemblyDir, "shaders.zip");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type GetResourceType()
        {
            // Embedded shader resources are resolved relative to this type's assembly and
            // namespace.
            return typeof (Dummy);
        }

        #endregion

        #endregion
    }
}
