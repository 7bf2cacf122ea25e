/*
 * Disposable effect contract. It loads shader bytecode from a stream and sets constants by string
 * identifier. Value constants can be a matrix, a 2-, 3- or 4-component vector, a bool, an int or a
 * float, and textures are set separately.
 */
namespace Ixvanor
{
    using System;
    using System.IO;
    using SharpDX;

    public interface IEffect : IDisposable
    {
        void SetConstant(string identifier, Matrix value);
        void SetConstant(string identifier, Vector2 value);
        void SetConstant(string identifier, Vector3 value);
        void SetConstant(string identifier, Vector4 value);
        void SetConstant(string identifier, bool value);
        void SetConstant(string identifier, int value);
        void SetConstant(string identifier, float value);
        /// <summary>
        /// T has no constraint here, unlike the struct-only SetConstant on IShader.
        /// </summary>
        void SetTextureConstant<T>(string identifier, T texture);
        void Load(Stream shaderBytecodeStream);
    }
}
