using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Ixvanor.D3D9VideoRenderer.Utilities
{
    public class ZipArchive
    {
        /// <summary>
        /// Returns null when the archive has no entry with that name. Otherwise the entry is
        /// decompressed into memory.
        /// </summary>
        public static Stream GetStream(string zipFile, string filename, string password)
        {
            var zip = new ZipFile(zipFile);
            // The password is set before the entry stream is opened, so encrypted entries can be
            // decrypted.
            zip.Password = password;
            var item = zip.GetEntry(filename);
            if (item == null)
            {
                return null;
            }
            using (var instream = zip.GetInputStream(item))
            {
                var buffer = new byte[item.Size];
                instream.Read(buffer, 0, buffer.Length);
                return new MemoryStream(buffer);
            }
        }
    }
}
