/*
 * Shader interfaces share IShaderBase, which is disposable and exposes compiled object byte code.
 * IShader11 binds constant buffers, structured buffers and 2D or 3D textures either by identifier
 * name or by register index. IShaderEx extends IShader with texture overloads that take SharpDX
 * Direct3D 9 types. Every setter takes throwOnError, which defaults to true, and each texture
 * setter also takes an enableHwFiltering switch for that binding.
 */
using SharpDX.Direct3D9;

namespace Ixvanor
{
    public interface IShader11 : IShaderBase
    {
        /// <summary>
        /// Buffers are typed only as System.IDisposable, so these signatures do not restrict which
        /// buffer class a caller passes.
        /// </summary>
        void SetConstantBuffer(string identifier, System.IDisposable buffer, bool throwOnError = true);
        void SetConstantBuffer(int registerIndex, System.IDisposable buffer, bool throwOnError = true);

        void SetStructuredBuffer(string identifier, System.IDisposable buffer, bool throwOnError = true);
        void SetStructuredBuffer(int registerIndex, System.IDisposable buffer, bool throwOnError = true);

        void SetTextureConstant(string identifier, ITexture2D texture, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(int registerIndex, ITexture2D texture, bool enableHwFiltering, bool throwOnError = true);

        void SetTextureConstant(string identifier, ITexture3D texture, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(int registerIndex, ITexture3D texture, bool enableHwFiltering, bool throwOnError = true);
    }

    public interface IShaderBase : System.IDisposable
    {
        byte[] ObjectByteCode { get; }
    }

    public interface IShaderEx : IShader
    {
        void SetTextureConstant(string identifier, Texture value, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(string identifier, VolumeTexture value, bool enableHwFiltering, bool throwOnError = true);
        /// <summary>
        /// Texture and VolumeTexture both derive from BaseTexture, so C# overload resolution picks
        /// the more specific overloads above when the static type allows and falls back to this one
        /// otherwise.
        /// </summary>
        void SetTextureConstant(string identifier, BaseTexture value, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(int registerIndex, Texture value, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(int registerIndex, VolumeTexture value, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(int registerIndex, BaseTexture value, bool enableHwFiltering, bool throwOnError = true);
    }
}
