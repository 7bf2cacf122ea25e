#region

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace Ixvanor
{
    /// <summary>
    ///     Provides a GetActualPath method, which resolves a path to its full long form
    ///     as reported by the file system, with an upper case first character.
    /// </summary>
    public static class PathEx
    {
        private const int MAX_PATH = 260;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint GetLongPathName(string shortPath, StringBuilder sb, int buffer);

        [DllImport("kernel32.dll")]
        public static extern uint GetShortPathName(string longpath, StringBuilder sb, int buffer);

        /// <summary>
        /// A round trip through the short name and back gives the long-name form the file system
        /// reports for each path component. Only the first character is upper-cased, for example a
        /// lower-case drive letter becomes upper case.
        /// </summary>
        public static string GetActualPath(string path)
        {
            // Get full path
            path = Path.GetFullPath(path);

            var buffer = new StringBuilder(MAX_PATH);

            // Convert to short then long path
            GetShortPathName(path, buffer, buffer.Capacity);
            var shortpath = buffer.ToString();
            var size = GetLongPathName(shortpath, buffer, buffer.Capacity);

            // On success GetLongPathName returns the length without the terminating null. A return
            // value at least as large as the capacity is the required size including the null,
            // which the branch below uses to grow the buffer.
            if (size > 0 && size < buffer.Capacity)
            {
                // Actual path fits in buffer
                buffer[0] = char.ToUpper(buffer[0]);
                return buffer.ToString(0, (int) size);
            }
            if (size > 0)
            {
                // Actual path was too long: resize buffer
                buffer = new StringBuilder((int) size);
                // The size from this second call is not checked. If it comes back 0, the string is
                // cut to an empty result, and an empty buffer makes the indexer throw first.
                size = GetLongPathName(shortpath, buffer, buffer.Capacity);
                buffer[0] = char.ToUpper(buffer[0]);
                return buffer.ToString(0, (int) size);
            }

            // Problem
            return path;
        }

        /// <summary>
        /// Points the native library search path at the program's folder, where the player's native
        /// DLLs are installed.
        /// </summary>
        public static void SetDllDirectory()
        {
            Utilities.WinApi.SetDllDirectory(GetDirectoryName(typeof(PathEx).Assembly.Location));
        }

        public static string GetDirectoryName(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            // Path.GetDirectoryName returns null for a root such as "C:\", and in that case the
            // root itself is returned.
            return Path.GetDirectoryName(path) ?? Path.GetPathRoot(path);
        }
    }
}
