/*
 * Holds a compiled Direct3D 11 shader's bytecode and binds constant buffers, structured buffers
 * and textures to its registers on the device's immediate context. The bytecode is either given by
 * the caller or loaded from an embedded resource on first use. Reflection over that bytecode is
 * built lazily and checks that a named or numbered register of the expected kind exists before
 * anything is bound. Each bind picks the pixel or compute stage from the object's runtime type and
 * throws for any other subclass. Samplers, the input layout and per-register constant buffers are
 * created on demand and released in Dispose.
 */
using System;
using System.IO;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class Shader11 : IShader11
    {
        /// <summary>
        /// One cached buffer per register, indexed by register number. A register of 14 or more
        /// makes the private SetConstantBuffer throw IndexOutOfRangeException.
        /// </summary>
        private readonly Buffer[] m_ConstantBuffers;
        /// <summary>
        /// Resource name that Load reads when the object is built from a file; null when bytecode
        /// is passed in.
        /// </summary>
        private readonly string m_File;
        private ShaderReflection m_ShaderReflection;
        private InputLayout m_InputLayout;
        private ShaderBytecode m_Bytecode;
        private SamplerState m_LinearPointSampler;
        private SamplerState m_LinearLinearSampler;

        public Device Device { get; private set; }

        public ShaderBytecode Bytecode
        {
            get
            {
                // Loading waits until first access, so a bad resource name shows up here rather
                // than in the constructor.
                if (m_Bytecode == null)
                    Load(m_File);
                return m_Bytecode;
            }
        }

        private SamplerState LinearPointSampler
        {
            get
            {
                // Point filtering for minification, magnification and mips with clamped
                // addressing; chosen when hardware filtering is off.
                return m_LinearPointSampler ??
                       (m_LinearPointSampler = new SamplerState(Device, new SamplerStateDescription()
                       {
                           Filter = Filter.MinMagMipPoint,
                           AddressU = TextureAddressMode.Clamp,
                           AddressV = TextureAddressMode.Clamp,
                           AddressW = TextureAddressMode.Clamp,
                           BorderColor = (Color4) Color.Black,
                           ComparisonFunction = Comparison.Never,
                           MaximumAnisotropy = 0,
                           MipLodBias = 0,
                           MinimumLod = 0,
                           MaximumLod = 0,
                       }));
            }
        }

        private SamplerState LinearLinearSampler
        {
            get
            {
                // Like the point sampler but linear throughout; chosen when hardware filtering is
                // requested. Both samplers are shared by every register this shader binds.
                return m_LinearLinearSampler ??
                       (m_LinearLinearSampler = new SamplerState(Device, new SamplerStateDescription()
                       {
                           Filter = Filter.MinMagMipLinear,
                           AddressU = TextureAddressMode.Clamp,
                           AddressV = TextureAddressMode.Clamp,
                           AddressW = TextureAddressMode.Clamp,
                           BorderColor = (Color4) Color.Black,
                           ComparisonFunction = Comparison.Never,
                           MaximumAnisotropy = 0,
                           MipLodBias = 0,
                           MinimumLod = 0,
                           MaximumLod = 0,
                       }));
            }
        }

        private ShaderReflection ShaderReflection
        {
            // Built on first use from Bytecode, so the first validation call may also load the
            // shader.
            get { return m_ShaderReflection ?? (m_ShaderReflection = new ShaderReflection(Bytecode)); }
        }

        public Shader11(Device device, ShaderBytecode bytecode)
        {
            m_ConstantBuffers = new Buffer[14];
            if (bytecode == null)
                throw new ArgumentNullException("bytecode");
            Device = device;
            m_Bytecode = bytecode;
        }

        public Shader11(Device device, string shaderFile)
        {
            m_ConstantBuffers = new Buffer[14];
            Device = device;
            // The file name is not checked here; Bytecode loads it later.
            m_File = shaderFile;
        }

        ~Shader11()
        {
            Dispose(false);
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Bytecode);
            SafeDispose.Dispose(ref m_InputLayout);
            SafeDispose.Dispose(ref m_ShaderReflection);
            SafeDispose.Dispose(ref m_LinearPointSampler);
            SafeDispose.Dispose(ref m_LinearLinearSampler);
            // Releases every buffer that SetConstantBuffer<T> created. Buffers bound through the
            // IDisposable overloads are never stored here, so their callers still own them.
            SafeDispose.Dispose(m_ConstantBuffers);
        }

        public InputLayout GetInputLayout(Device device, InputElement[] inputElements)
        {
            // The layout is built once from the first call's device and elements. Later calls
            // return the cached layout whatever arguments they pass.
            return m_InputLayout ?? (m_InputLayout = new InputLayout(device, Bytecode, inputElements));
        }

        public void SetConstantBuffer<T>(string identifier, T value, bool throwOnError = true) where T : struct
        {
            // A negative index means the name was not found and throwOnError was false, so the
            // call does nothing.
            var registerIndex = ValidateShaderInput(identifier, ShaderInputType.ConstantBuffer, throwOnError);
            if (registerIndex < 0)
                return;
            SetConstantBuffer(registerIndex, value);
        }

        public void SetConstantBuffer<T>(int registerIndex, T value, bool throwOnError = true) where T : struct
        {
            // The register must hold a constant buffer in the reflected shader; otherwise the call
            // throws or returns, depending on throwOnError.
            if (!ValidateShaderInput(registerIndex, ShaderInputType.ConstantBuffer, throwOnError))
                return;
            SetConstantBuffer(registerIndex, value);
        }

        /// <summary>
        /// Binds a buffer the script made with IRenderer.CreateConstantBuffer, found by name.
        /// </summary>
        public void SetConstantBuffer(string identifier, IDisposable buffer, bool throwOnError = true)
        {
            var registerIndex = ValidateShaderInput(identifier, ShaderInputType.ConstantBuffer, throwOnError);
            if (registerIndex < 0)
                return;
            // The cast expects a Direct3D 11 buffer; any other IDisposable throws
            // InvalidCastException.
            BindConstantBuffer(registerIndex, (Buffer) buffer);
        }

        public void SetConstantBuffer(int registerIndex, IDisposable buffer, bool throwOnError = true)
        {
            if (!ValidateShaderInput(registerIndex, ShaderInputType.ConstantBuffer, throwOnError))
                return;
            BindConstantBuffer(registerIndex, (Buffer) buffer);
        }

        /// <summary>
        /// Binds a buffer the script made with IRenderer.CreateStructuredBuffer, found by name.
        /// </summary>
        public void SetStructuredBuffer(string identifier, IDisposable buffer, bool throwOnError = true)
        {
            var registerIndex = ValidateShaderInput(identifier, ShaderInputType.Structured, throwOnError);
            if (registerIndex < 0)
                return;
            // The buffer must have been created with a structure stride, because
            // BindStructuredBuffer divides by it.
            BindStructuredBuffer(registerIndex, (Buffer) buffer);
        }

        public void SetStructuredBuffer(int registerIndex, IDisposable buffer, bool throwOnError = true)
        {
            if (!ValidateShaderInput(registerIndex, ShaderInputType.Structured, throwOnError))
                return;
            BindStructuredBuffer(registerIndex, (Buffer) buffer);
        }

        public void SetTextureConstant(
            string identifier, ITexture2D texture, bool enableHwFiltering, bool throwOnError = true)
        {
            // The texture setters validate the register as a Texture input. The private overloads
            // chosen by the texture's static type then do the binding.
            var registerIndex = ValidateShaderInput(identifier, ShaderInputType.Texture, throwOnError);
            if (registerIndex < 0)
                return;
            SetTextureConstant(registerIndex, texture, enableHwFiltering);
        }

        public void SetTextureConstant(
            int registerIndex, ITexture2D texture, bool enableHwFiltering, bool throwOnError = true)
        {
            if (!ValidateShaderInput(registerIndex, ShaderInputType.Texture, throwOnError))
                return;
            SetTextureConstant(registerIndex, texture, enableHwFiltering);
        }

        public void SetTextureConstant(
            string identifier, ITexture3D texture, bool enableHwFiltering, bool throwOnError = true)
        {
            var registerIndex = ValidateShaderInput(identifier, ShaderInputType.Texture, throwOnError);
            if (registerIndex < 0)
                return;
            SetTextureConstant(registerIndex, texture, enableHwFiltering);
        }

        public void SetTextureConstant(
            int registerIndex, ITexture3D texture, bool enableHwFiltering, bool throwOnError = true)
        {
            if (!ValidateShaderInput(registerIndex, ShaderInputType.Texture, throwOnError))
                return;
            SetTextureConstant(registerIndex, texture, enableHwFiltering);
        }

        private int ValidateShaderInput(string name, ShaderInputType type, bool throwOnError)
        {
            // Linear scan over the bound resources. Both kind and name must match, so a texture
            // and a buffer that share a name are told apart. The result is the register; for
            // example, a texture declared at t2 gives 2.
            for (var i = 0; i < ShaderReflection.Description.BoundResources; i++)
            {
                var resourceBindingDescription = ShaderReflection.GetResourceBindingDescription(i);
                if (resourceBindingDescription.Type == type && resourceBindingDescription.Name == name)
                    return resourceBindingDescription.BindPoint;
            }
            // Not found: either throw or return -1 for the caller to test, depending on
            // throwOnError.
            if (throwOnError)
                throw new ArgumentException(string.Format("Shader constant '{0}' not found", name), "name");
            return -1;
        }

        private bool ValidateShaderInput(int registerIndex, ShaderInputType type, bool throwOnError)
        {
            // Confirms that the given register holds a resource of the given kind. For example,
            // register 0 passed as Texture fails if slot 0 holds only a constant buffer.
            for (var i = 0; i < ShaderReflection.Description.BoundResources; i++)
            {
                var resourceBindingDescription = ShaderReflection.GetResourceBindingDescription(i);
                if (resourceBindingDescription.Type == type && resourceBindingDescription.BindPoint == registerIndex)
                    return true;
            }
            if (throwOnError)
                throw new ArgumentException(string.Format("Shader constant '{0}' not found", registerIndex),
                    "registerIndex");
            return false;
        }

        private void SetTextureConstant(int registerIndex, ITexture2D texture, bool enableHwFiltering)
        {
            // The stage comes from the runtime type: pixel-shader objects bind to the pixel stage
            // and compute-shader objects to the compute stage.
            var pixelShader11 = this as PixelShader11;
            if (pixelShader11 != null)
            {
                // The sampler goes into the same register number as the texture, so shader code
                // must pair its sampler and texture indices.
                Device.ImmediateContext.PixelShader.SetSampler(registerIndex,
                    enableHwFiltering ? LinearLinearSampler : LinearPointSampler);
                Device.ImmediateContext.PixelShader.SetShaderResource(registerIndex, GetShaderResourceView(texture));
            }
            else
            {
                var computeShader11 = this as ComputeShader11;
                if (computeShader11 != null)
                {
                    Device.ImmediateContext.ComputeShader.SetSampler(registerIndex,
                        enableHwFiltering ? LinearLinearSampler : LinearPointSampler);
                    Device.ImmediateContext.ComputeShader.SetShaderResource(registerIndex,
                        GetShaderResourceView(texture));
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            // Runs only after both binds succeed, so subclasses see assignments that took effect.
            OnTextureAssigned(registerIndex, texture);
        }

        private void SetTextureConstant(int registerIndex, ITexture3D texture, bool enableHwFiltering)
        {
            var pixelShader11 = this as PixelShader11;
            if (pixelShader11 != null)
            {
                Device.ImmediateContext.PixelShader.SetSampler(registerIndex,
                    enableHwFiltering ? LinearLinearSampler : LinearPointSampler);
                Device.ImmediateContext.PixelShader.SetShaderResource(registerIndex, GetShaderResourceView(texture));
            }
            else
            {
                var computeShader11 = this as ComputeShader11;
                if (computeShader11 != null)
                {
                    Device.ImmediateContext.ComputeShader.SetSampler(registerIndex,
                        enableHwFiltering ? LinearLinearSampler : LinearPointSampler);
                    Device.ImmediateContext.ComputeShader.SetShaderResource(registerIndex,
                        GetShaderResourceView(texture));
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            // As with 2D textures, the hook runs after the sampler and view are bound.
            OnTextureAssigned(registerIndex, texture);
        }

        private static ShaderResourceView GetShaderResourceView(ITexture2D texture)
        {
            // ITextureEx is tested first, so a Direct3D 9 render target hands over the view of its
            // cached Direct3D 11 texture. A plain Direct3D 11 texture gives its own view, and
            // anything else throws.
            if (texture is ITextureEx)
                return ((ITextureEx) texture).Texture11.ShaderResourceView;
            if (texture is ITexture11)
                return ((ITexture11) texture).ShaderResourceView;
            throw new ArgumentException("Unsupported texture type");
        }

        private static ShaderResourceView GetShaderResourceView(ITexture3D texture)
        {
            if (texture is ITexture3DEx)
                return ((ITexture3DEx) texture).Texture3D11.ShaderResourceView;
            if (texture is ITexture3D11)
                return ((ITexture3D11) texture).ShaderResourceView;
            throw new ArgumentException("Unsupported texture type");
        }

        /// <summary>
        /// Hook called after a 2D texture is bound; it does nothing here.
        /// </summary>
        protected virtual void OnTextureAssigned(int registerIndex, ITexture2D texture)
        {
        }

        protected virtual void OnTextureAssigned(int registerIndex, ITexture3D texture)
        {
        }

        private void SetConstantBuffer<T>(int registerIndex, T value) where T : struct
        {
            // Size of T in bytes. For example, four floats give 16 and pass; five floats give 20
            // and throw.
            var bufferSize = SharpDX.Utilities.SizeOf<T>();
            if (bufferSize%16 != 0)
                throw new ArgumentException("Constant buffer sizes must be a multiple of 16", "value");
            // The cached buffer for this register is replaced only when T's size changes, so
            // repeated calls with the same struct reuse one buffer.
            if (m_ConstantBuffers[registerIndex] != null && m_ConstantBuffers[registerIndex].Description.SizeInBytes != bufferSize)
                SafeDispose.Dispose(ref m_ConstantBuffers[registerIndex]);
            if (m_ConstantBuffers[registerIndex] == null)
            {
                // Default usage with no CPU access, so the buffer can only be written through
                // UpdateSubresource below.
                m_ConstantBuffers[registerIndex] = new Buffer(Device, bufferSize, ResourceUsage.Default,
                                                              BindFlags.ConstantBuffer, CpuAccessFlags.None,
                                                              ResourceOptionFlags.None, 0);
            }
            // Copies value into the GPU buffer before it is bound, so the bound data is always the
            // latest value passed.
            Device.ImmediateContext.UpdateSubresource(ref value, m_ConstantBuffers[registerIndex]);
            var pixelShader11 = this as PixelShader11;
            if (pixelShader11 != null)
            {
                Device.ImmediateContext.PixelShader.SetConstantBuffer(registerIndex, m_ConstantBuffers[registerIndex]);
                return;
            }
            var computeShader11 = this as ComputeShader11;
            if (computeShader11 != null)
            {
                Device.ImmediateContext.ComputeShader.SetConstantBuffer(registerIndex, m_ConstantBuffers[registerIndex]);
                return;
            }
            // Reached only by a subclass that is neither a pixel nor a compute shader, after the
            // buffer has already been written.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Binds a caller-owned buffer as is, without copying or caching it.
        /// </summary>
        private void BindConstantBuffer(int registerIndex, Buffer buffer)
        {
            var pixelShader11 = this as PixelShader11;
            if (pixelShader11 != null)
            {
                Device.ImmediateContext.PixelShader.SetConstantBuffer(registerIndex, buffer);
                return;
            }
            var computeShader11 = this as ComputeShader11;
            if (computeShader11 != null)
            {
                Device.ImmediateContext.ComputeShader.SetConstantBuffer(registerIndex, buffer);
                return;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The buffer is read through a view over all its structures; the view is released once
        /// bound, as the context holds the bound view.
        /// </summary>
        private void BindStructuredBuffer(int registerIndex, Buffer buffer)
        {
            // Reads the buffer's own size and stride so the view covers every structure in it.
            var description = buffer.Description;
            var viewDescription = new ShaderResourceViewDescription
            {
                Format = SharpDX.DXGI.Format.Unknown,
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Buffer,
            };
            // Element count is total size divided by stride; for example, 1024 bytes with a
            // 16-byte stride gives 64 elements. A stride of zero throws DivideByZeroException.
            viewDescription.Buffer.ElementCount = description.SizeInBytes/description.StructureByteStride;
            using (var view = new ShaderResourceView(Device, buffer, viewDescription))
            {
                var pixelShader11 = this as PixelShader11;
                if (pixelShader11 != null)
                {
                    Device.ImmediateContext.PixelShader.SetShaderResource(registerIndex, view);
                    return;
                }
                var computeShader11 = this as ComputeShader11;
                if (computeShader11 != null)
                {
                    Device.ImmediateContext.ComputeShader.SetShaderResource(registerIndex, view);
                    return;
                }
                throw new InvalidOperationException();
            }
        }

        protected virtual void Load(string shaderFile)
        {
            // The resource is looked up relative to the Direct3DResourcesType type, and the stream
            // is closed once the bytecode has been read.
            using (var stream = ManifestResource.GetStream(GetResourcesType(), shaderFile))
            {
                Load(stream);
            }
        }

        protected virtual void Load(Stream shaderBytecodeStream)
        {
            // A null result becomes a FileLoadException, so Bytecode does not return null after a
            // load.
            m_Bytecode = ShaderBytecode.FromStream(shaderBytecodeStream);
            if (m_Bytecode == null)
                throw new FileLoadException("Shader failed to load from stream");
        }

        private static Type GetResourcesType()
        {
            return typeof(Direct3DResourcesType);
        }

        public byte[] ObjectByteCode
        {
            // Triggers loading if needed, then returns the raw compiled bytes.
            get { return Bytecode.Data; }
        }
    }
}
