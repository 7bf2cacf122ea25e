/*
 * Compiles HLSL with the D3DCompiler used by Direct3D 10 and 11 and returns SharpDX.D3DCompiler
 * bytecode, with the same overload set as Compiler. The byte[] overloads call
 * ShaderBytecode.Compile with OptimizationLevel3 | AvoidFlowControl, no effect flags and an
 * IncludeShader11 rooted at a folder. The file overloads read the bytes, take the folder from
 * PathEx.GetDirectoryName(shaderFile) and forward. The replacePairs overloads rewrite the source
 * first and pass no macros along.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public static class Compiler11
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(
            byte[] shaderSource, string rootFolder, string entryPoint, string profile, params ShaderMacro[] defines)
        {
            // A failed compile throws SharpDXException with the compiler's message. A successful
            // one returns only the bytecode, so any message text is not kept.
            var result = ShaderBytecode.Compile(
                shaderSource, entryPoint, profile,
                ShaderFlags.OptimizationLevel3 | ShaderFlags.AvoidFlowControl, EffectFlags.None,
                defines, new IncludeShader11(rootFolder), "");

            if (result.HasErrors)
                throw new SharpDXException(result.Message);

            return result.Bytecode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(
            string shaderFile, string entryPoint, string profile, params KeyValuePair<string, string>[] replacePairs)
        {
            var shader = File.ReadAllBytes(shaderFile);
            // Pairs run in array order, each replacement applied to the bytes the previous one
            // produced. Keys and values are ASCII-encoded, so characters outside ASCII are written
            // as '?'.
            shader = replacePairs.Aggregate(shader, (a, pair) =>
                Bytes.Replace(a, Encoding.ASCII.GetBytes(pair.Key), Encoding.ASCII.GetBytes(pair.Value)));
            return Compile(shader, PathEx.GetDirectoryName(shaderFile), entryPoint, profile);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(string shaderFile, string entryPoint, string profile, params ShaderMacro[] defines)
        {
            // Macros go straight through, and unlike the replacePairs overloads, the source text
            // itself is not altered.
            return Compile(File.ReadAllBytes(shaderFile), PathEx.GetDirectoryName(shaderFile), entryPoint, profile, defines);
        }

        /// <summary>
        /// Profile-only overload, used for effects; relative #include paths resolve against
        /// rootFolder through IncludeShader11.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(byte[] shaderSource, string rootFolder, string profile, params ShaderMacro[] defines)
        {
            var result = ShaderBytecode.Compile(
                shaderSource, profile,
                ShaderFlags.OptimizationLevel3 | ShaderFlags.AvoidFlowControl, EffectFlags.None,
                defines, new IncludeShader11(rootFolder), "");

            if (result.HasErrors)
                throw new SharpDXException(result.Message);

            return result.Bytecode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(string shaderFile, string profile, params KeyValuePair<string, string>[] replacePairs)
        {
            var shader = File.ReadAllBytes(shaderFile);
            shader = replacePairs.Aggregate(shader, (a, pair) =>
                Bytes.Replace(a, Encoding.ASCII.GetBytes(pair.Key), Encoding.ASCII.GetBytes(pair.Value)));
            // Includes resolve against the directory of the shader file.
            return Compile(shader, PathEx.GetDirectoryName(shaderFile), profile);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(string shaderFile, string profile)
        {
            // No macros and no rewriting: the file bytes are compiled as read.
            return Compile(File.ReadAllBytes(shaderFile), PathEx.GetDirectoryName(shaderFile), profile);
        }
    }
} 
