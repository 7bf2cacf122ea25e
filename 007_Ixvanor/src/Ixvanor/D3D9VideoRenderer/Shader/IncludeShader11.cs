/*
 * Resolves include requests for the SharpDX D3D shader compiler by opening the named files as
 * read-only streams relative to a fixed root folder.
 */
using System.IO;

using SharpDX;
using SharpDX.D3DCompiler;

using Path = System.IO.Path;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class IncludeShader11 : Include
    {
        private readonly string mRootFolder;

        public IncludeShader11(string rootFolder) : base()
        {
            this.mRootFolder = rootFolder;
        }

        #region ICallbackable Members

        public void Dispose()
        {
        }

        public System.IDisposable Shadow { get; set; }

        #endregion

        #region Include Members

        public Stream Open(IncludeType type, string fileName, Stream parentStream)
        {
            // Rooted names are opened as given, and relative names resolve against the root folder
            // rather than the including file's folder, because type and parentStream are ignored.
            return new FileStream(Path.IsPathRooted(fileName) ? fileName : Path.Combine(mRootFolder, fileName),
                FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public void Close(Stream stream)
        {
            stream.Close();
        }

        #endregion
    }
}
