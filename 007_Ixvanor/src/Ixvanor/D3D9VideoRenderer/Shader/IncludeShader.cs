/*
 * Resolves #include requests for the Direct3D 9 compiler by opening files from disk relative to a
 * fixed root folder, and closes them when the compiler is done.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public class IncludeShader : Include, ICallbackable
    {
        private readonly string rootFolder;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IncludeShader(string rootFolder)
            : base()
        {
            this.rootFolder = rootFolder;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }

        /// <summary>
        /// Kept only for the SharpDX callback machinery, which assigns it; this class never reads
        /// it.
        /// </summary>
        private IDisposable shadow;

        public IDisposable Shadow
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return shadow; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { shadow = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Stream Open(IncludeType type, string fileName, Stream parentStream)
        {
            // type and parentStream are not used, so nested includes also resolve against
            // rootFolder. With rootFolder "fx" and "common.h", this opens fx\common.h read-only
            // with read sharing.
            return new FileStream(Path.IsPathRooted(fileName)
                                      ? fileName
                                      : Path.Combine(rootFolder, fileName),
                                  FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close(Stream stream)
        {
            stream.Close();
        }
    }
}
