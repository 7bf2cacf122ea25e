/*
 * Reads resources embedded in an assembly, naming each one as the namespace of a given type
 * followed by "." and a relative path. GetStream hands back the raw stream, while GetBytes copies
 * the whole resource into an array.
 */
using System;
using System.IO;
using System.Reflection;

namespace Ixvanor.D3D9VideoRenderer.Utilities
{
    public static class ManifestResource
    {
        public static Stream GetStream(Type type, string manifestFilePath)
        {
            var assembly = Assembly.GetAssembly(type);
            // For example, a type in namespace A.B with the path "x.fx" gives the name "A.B.x.fx".
            var assemblyPath = type.Namespace + ".";
            var resourceName = assemblyPath + manifestFilePath;
            // Returns null when no resource has this name; otherwise the caller owns the stream
            // and must dispose it.
            return assembly.GetManifestResourceStream(resourceName);
        }

        public static byte[] GetBytes(Type type, string manifestFilePath)
        {
            var assembly = Assembly.GetAssembly(type);
            var assemblyPath = type.Namespace + ".";
            var resourceName = assemblyPath + manifestFilePath;

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // Unlike GetStream, a missing resource raises an exception here.
                if (stream == null)
                {
                    throw new ApplicationException("Unable to get manifest resource");
                }

                using (var reader = new BinaryReader(stream))
                {
                    return ReadAllBytes(reader);
                }
            }
        }

        /// <summary>
        /// Copies in 64 KiB chunks until Read returns 0, so a resource of any length is read whole.
        /// </summary>
        private static byte[] ReadAllBytes(this BinaryReader reader)
        {
            const int bufferSize = 65536;
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[bufferSize];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                    ms.Write(buffer, 0, count);
                return ms.ToArray();
            }
        }
    }
}
