/*
 * Disposable shader that extends IShaderBase with setters for value constants, limited to struct
 * types, and for 2D or 3D texture constants. Each texture setter takes a hardware-filtering flag.
 */
namespace Ixvanor
{
    using System;

    public interface IShader : IShaderBase, IDisposable
    {
        /// <summary>
        /// Every setter addresses its target either by name or by register index. throwOnError
        /// defaults to true, so passing false is the explicit opt-out.
        /// </summary>
        void SetConstant<T>(string identifier, T value, bool throwOnError = true) where T : struct;
        void SetTextureConstant(string identifier, ITexture2D value, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(string identifier, ITexture3D value, bool enableHwFiltering, bool throwOnError = true);
        void SetConstant<T>(int registerIndex, T value, bool throwOnError = true) where T : struct;
        void SetTextureConstant(int registerIndex, ITexture2D value, bool enableHwFiltering, bool throwOnError = true);
        void SetTextureConstant(int registerIndex, ITexture3D value, bool enableHwFiltering, bool throwOnError = true);
    }
}
