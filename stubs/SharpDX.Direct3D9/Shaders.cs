// Stand-in for SharpDX.Direct3D9 (not served): shader bytecode, its constant table, and the shader
// objects. Bytecode is kept as bytes and its constant table is read from the CTAB comment block of
// the Direct3D 9 token stream. HLSL compilation needs the Windows compiler, so Compile reports an
// error result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SharpDX.Direct3D9
{
    public struct Macro
    {
        public string Name;
        public string Definition;

        public Macro(string name, string definition)
        {
            Name = name;
            Definition = definition;
        }
    }

    public interface Include : ICallbackable
    {
        Stream Open(IncludeType type, string fileName, Stream parentStream);
        void Close(Stream stream);
    }

    public class CompilationResult : CompilationResultBase<ShaderBytecode>
    {
        public CompilationResult(ShaderBytecode bytecode, Result resultCode, string message)
            : base(bytecode, resultCode, message)
        {
        }
    }

    public struct ShaderSemantic
    {
        public DeclarationUsage Usage;
        public int UsageIndex;
    }

    public class ShaderBytecode : DisposeBase
    {
        private readonly byte[] m_Data;
        private GCHandle m_Pin;
        private ConstantTable m_ConstantTable;

        public ShaderBytecode(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            m_Data = data;
            m_Pin = GCHandle.Alloc(m_Data, GCHandleType.Pinned);
        }

        public static ShaderBytecode FromStream(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new ShaderBytecode(memory.ToArray());
            }
        }

        public static CompilationResult Compile(byte[] shaderSource, string entryPoint, string profile,
            ShaderFlags flags, Macro[] defines, Include include)
        {
            return NoCompiler(profile);
        }

        public static CompilationResult Compile(byte[] shaderSource, string profile, ShaderFlags flags,
            Macro[] defines, Include include)
        {
            return NoCompiler(profile);
        }

        private static CompilationResult NoCompiler(string profile)
        {
            return new CompilationResult(null, Result.Fail,
                string.Format("No Direct3D 9 HLSL compiler on this machine; cannot compile for profile {0}", profile));
        }

        public byte[] Data
        {
            get { return m_Data; }
        }

        public int BufferSize
        {
            get { return m_Data.Length; }
        }

        public IntPtr BufferPointer
        {
            get { return m_Pin.AddrOfPinnedObject(); }
        }

        /// <summary>
        /// The version token: 0xFFFF for pixel shaders, 0xFFFE for vertex shaders in the high word.
        /// </summary>
        public bool IsPixelShader
        {
            get { return m_Data.Length >= 4 && BitConverter.ToUInt16(m_Data, 2) == 0xFFFF; }
        }

        public ConstantTable ConstantTable
        {
            get { return m_ConstantTable ?? (m_ConstantTable = new ConstantTable(m_Data)); }
        }

        /// <summary>
        /// A pixel shader writes colour; a vertex shader writes a position.
        /// </summary>
        public ShaderSemantic[] GetOutputSemantics()
        {
            // Always one entry with UsageIndex 0, whatever the shader declares. D3DX reads the
            // outputs from the bytecode, so a vertex shader that also writes texture coordinates
            // gets more entries there.
            return new[] {new ShaderSemantic {Usage = IsPixelShader ? DeclarationUsage.Color : DeclarationUsage.Position}};
        }

        protected override void Dispose(bool disposing)
        {
            if (m_Pin.IsAllocated)
                m_Pin.Free();
        }
    }

    /// <summary>
    /// A handle is the constant's position in the table plus one; zero means "not found".
    /// </summary>
    public class EffectHandle : DisposeBase
    {
        private readonly IntPtr m_Value;

        internal EffectHandle(IntPtr value)
        {
            m_Value = value;
        }

        public static explicit operator IntPtr(EffectHandle handle)
        {
            return handle == null ? IntPtr.Zero : handle.m_Value;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public struct ConstantTableDescription
    {
        public string Creator;
        public int Version;
        public int Constants;
    }

    public struct ConstantDescription
    {
        public string Name;
        public RegisterSet RegisterSet;
        public int RegisterIndex;
        public int RegisterCount;
    }

    public class ConstantTable : DisposeBase
    {
        private readonly List<ConstantDescription> m_Constants = new List<ConstantDescription>();
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        /// <summary>
        /// Reads the CTAB comment: a D3DXSHADER_CONSTANTTABLE header, then one
        /// D3DXSHADER_CONSTANTINFO per constant, with names as offsets into the block.
        /// </summary>
        internal ConstantTable(byte[] bytecode)
        {
            for (var i = 4; i + 8 <= bytecode.Length; )
            {
                var token = BitConverter.ToUInt32(bytecode, i);
                if ((token & 0xFFFF) != 0xFFFE)
                    break;
                var length = (int) (token >> 16)*4;
                if (length >= 4 && Encoding.ASCII.GetString(bytecode, i + 4, 4) == "CTAB")
                {
                    Read(bytecode, i + 8, length - 4);
                    break;
                }
                i += 4 + length;
            }
        }

        private void Read(byte[] data, int start, int length)
        {
            if (length < 28)
                return;
            var creator = BitConverter.ToInt32(data, start + 4);
            Description = new ConstantTableDescription
            {
                Creator = ReadString(data, start, creator),
                Version = BitConverter.ToInt32(data, start + 8),
                Constants = BitConverter.ToInt32(data, start + 12),
            };
            var info = start + BitConverter.ToInt32(data, start + 16);
            for (var c = 0; c < Description.Constants; c++, info += 20)
            {
                m_Constants.Add(new ConstantDescription
                {
                    Name = ReadString(data, start, BitConverter.ToInt32(data, info)),
                    RegisterSet = (RegisterSet) BitConverter.ToUInt16(data, info + 4),
                    RegisterIndex = BitConverter.ToUInt16(data, info + 6),
                    RegisterCount = BitConverter.ToUInt16(data, info + 8),
                });
            }
        }

        private static string ReadString(byte[] data, int start, int offset)
        {
            var end = start + offset;
            while (end < data.Length && data[end] != 0)
                end++;
            return Encoding.ASCII.GetString(data, start + offset, end - start - offset);
        }

        public ConstantTableDescription Description { get; private set; }

        public EffectHandle GetConstantByName(EffectHandle parent, string name)
        {
            var index = m_Constants.FindIndex(c => c.Name == name);
            return new EffectHandle(new IntPtr(index + 1));
        }

        /// <summary>
        /// parent is ignored here and in GetConstantByName, so members of a structure constant
        /// cannot be reached, unlike D3DX, where a parent handle limits the lookup to that
        /// constant.
        /// </summary>
        public EffectHandle GetConstant(EffectHandle parent, int index)
        {
            return new EffectHandle(new IntPtr(index >= 0 && index < m_Constants.Count ? index + 1 : 0));
        }

        public ConstantDescription GetConstantDescription(EffectHandle handle)
        {
            return m_Constants[Index(handle)];
        }

        /// <summary>
        /// -1 when the constant is not a sampler.
        /// </summary>
        public int GetSamplerIndex(EffectHandle handle)
        {
            var constant = m_Constants[Index(handle)];
            return constant.RegisterSet == RegisterSet.Sampler ? constant.RegisterIndex : -1;
        }

        public void SetValue<T>(Device device, EffectHandle handle, T value) where T : struct
        {
            var constant = m_Constants[Index(handle)];
            m_Values[constant.RegisterIndex] = value;
            // Always sets pixel shader registers, even for a vertex shader's table, whereas D3DX
            // sets the registers of the shader type the table belongs to.
            device.SetPixelShaderConstantValue(constant.RegisterIndex, value);
        }

        private int Index(EffectHandle handle)
        {
            var index = (int) ((IntPtr) handle).ToInt64() - 1;
            if (index < 0 || index >= m_Constants.Count)
                throw new SharpDXException(ResultCode.InvalidCall);
            return index;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class PixelShader : Resource
    {
        public PixelShader(Device device, ShaderBytecode function) : base(device)
        {
            if (function == null || !function.IsPixelShader)
                throw new SharpDXException(ResultCode.InvalidCall);
            Function = function;
        }

        public ShaderBytecode Function { get; private set; }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class VertexShader : Resource
    {
        public VertexShader(Device device, ShaderBytecode function) : base(device)
        {
            if (function == null || function.IsPixelShader)
                throw new SharpDXException(ResultCode.InvalidCall);
            Function = function;
        }

        public ShaderBytecode Function { get; private set; }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
