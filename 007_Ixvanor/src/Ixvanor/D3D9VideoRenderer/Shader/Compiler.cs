/*
 * Compiles Direct3D 9 shader source into bytecode through SharpDX, always with OptimizationLevel3
 * and AvoidFlowControl and an IncludeShader rooted at a folder. The two byte[] overloads do the
 * compiling. The file overloads read the file, take the folder from
 * PathEx.GetDirectoryName(shaderFile) and forward to them. Overloads taking replacePairs edit the
 * source bytes before compiling and forward no macros.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public static class Compiler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(
            byte[] shaderSource, string rootFolder, string entryPoint, string profile, params Macro[] defines)
        {
            // A failed compile surfaces only as a SharpDXException carrying result.Message. When
            // HasErrors is false, any message text is dropped and only the bytecode is returned.
            var result = ShaderBytecode.Compile(
                shaderSource, entryPoint, profile, ShaderFlags.OptimizationLevel3 | ShaderFlags.AvoidFlowControl,
                defines, new IncludeShader(rootFolder));

            if (result.HasErrors)
                throw new SharpDXException(result.Message);

            return result.Bytecode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(
            string shaderFile, string entryPoint, string profile, params KeyValuePair<string, string>[] replacePairs)
        {
            var shader = File.ReadAllBytes(shaderFile);
            // Pairs are applied in array order, and each Bytes.Replace call works on the output of
            // the previous one. With pairs (A,B) then (B,C), the second pair also sees bytes the
            // first produced. Keys and values are ASCII-encoded, so any non-ASCII character
            // becomes a '?' byte.
            shader = replacePairs.Aggregate(shader, (a, pair) =>
                Bytes.Replace(a, Encoding.ASCII.GetBytes(pair.Key), Encoding.ASCII.GetBytes(pair.Value)));
            return Compile(shader, PathEx.GetDirectoryName(shaderFile), entryPoint, profile);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(
            string shaderFile, string entryPoint, string profile, params Macro[] defines)
        {
            return Compile(File.ReadAllBytes(shaderFile), PathEx.GetDirectoryName(shaderFile), entryPoint, profile, defines);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(
            byte[] shaderSource, string rootFolder, string profile, params Macro[] defines)
        {
            // Same as the entry-point version, but no entry point is passed to
            // ShaderBytecode.Compile.
            var result = ShaderBytecode.Compile(
                shaderSource, profile, ShaderFlags.OptimizationLevel3 | ShaderFlags.AvoidFlowControl, defines,
                new IncludeShader(rootFolder));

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
            return Compile(shader, PathEx.GetDirectoryName(shaderFile), profile);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ShaderBytecode Compile(string shaderFile, string profile)
        {
            return Compile(File.ReadAllBytes(shaderFile), PathEx.GetDirectoryName(shaderFile), profile);
        }
    }
} 
