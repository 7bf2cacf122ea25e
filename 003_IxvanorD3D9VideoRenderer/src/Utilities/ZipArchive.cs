/*
 * Extracts one entry from a zip file, using the given password, into a MemoryStream that stays
 * readable after the archive is closed.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Ixvanor.D3D9VideoRenderer.Utilities
{
    public class ZipArchive
    {
        public static Stream GetStream(string zipFile, string filename, string password)
        {
            using (var zip = new ZipFile(zipFile))
            {
                zip.Password = password;
                var item = zip.GetEntry(filename);
                if (item == null)
                {
                    // A missing entry yields null rather than an exception.
                    return null;
                }
                using (var instream = zip.GetInputStream(item))
                {
                    var buffer = new byte[item.Size];
                    int offset = 0, read;
                    // Read may return fewer bytes than requested, so this loops until the buffer
                    // is full or the stream ends. If the stream ends early, the rest of the buffer
                    // stays zero.
                    while (offset < buffer.Length && (read = instream.Read(buffer, offset, buffer.Length - offset)) > 0)
                        offset += read;
                    return new MemoryStream(buffer);
                }
            }
        }
    }
}
