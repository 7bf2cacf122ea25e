/*
 * Loads embedded resources from the assembly that defines a given type, looking them up under that
 * type's namespace plus ".Shaders.". GetStream returns the raw stream for the caller to dispose.
 * GetBytes reads the whole resource into an array and throws when it is missing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.Utilities
{
    public static class ManifestResource
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream GetStream(Type type, string manifestFilePath)
        {
            Assembly assembly = Assembly.GetAssembly(type);

            // The full name is namespace + ".Shaders." + manifestFilePath, e.g. "A.B" and "x" give
            // "A.B.Shaders.x".
            var resource = type.Namespace + ".Shaders.";

            // GetManifestResourceStream returns null when no resource has that name.
            return assembly.GetManifestResourceStream(resource + manifestFilePath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetBytes(Type type, string manifestFilePath)
        {
            Assembly assembly = Assembly.GetAssembly(type);

            var resource = type.Namespace + ".Shaders.";

            using (Stream stream = assembly.GetManifestResourceStream(resource + manifestFilePath))
            {
                if (stream == null)
                {
                    throw new ApplicationException("Failed to load shader");
                }

                using (var binaryReader = new BinaryReader(stream))
                {
                    return binaryReader.ToBytes();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] ToBytes(this BinaryReader binaryReader)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Copies in 64 KiB chunks until Read returns 0, so resources of any length work.
                var readBuffer = new byte[64*1024];
                int bytesRead;
                while ((bytesRead = binaryReader.Read(readBuffer, 0, readBuffer.Length)) != 0)
                {
                    memoryStream.Write(readBuffer, 0, bytesRead);
                }

                return memoryStream.ToArray();
            }
        }
    }
}
