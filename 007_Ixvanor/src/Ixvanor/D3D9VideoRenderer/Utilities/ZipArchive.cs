/*
 * Extracts one named entry from a password-protected zip file into a MemoryStream, returning null
 * when the entry does not exist.
 */
using System.IO;
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;

namespace Ixvanor.D3D9VideoRenderer.Utilities
{
    public class ZipArchive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream GetStream(string zipFile, string filename, string password)
        {
            using (var zipStream = new ZipFile(zipFile) {Password = password})
            {
                var zipEntryShader = zipStream.GetEntry(filename);

                if (zipEntryShader == null) return null;

                using (var inputStream = zipStream.GetInputStream(zipEntryShader))
                {
                    // The whole entry is copied into memory so the returned stream stays readable
                    // after the ZipFile is disposed. If the data ends early, the remaining bytes
                    // stay zero.
                    byte[] data = new byte[zipEntryShader.Size];
                    int offset = 0, read;
                    while (offset < data.Length && (read = inputStream.Read(data, offset, data.Length - offset)) > 0)
                        offset += read;
                    return new MemoryStream(data);
                }
            }
        }
    }
}
