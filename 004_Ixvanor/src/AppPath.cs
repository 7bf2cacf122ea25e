/*
 * Builds per-user storage paths under one root folder in the local application data folder. Each
 * file or folder name is tagged with the build's processor target, so builds with different
 * targets keep separate files. RootPath is computed once when the type initializes, and every path
 * method builds on it.
 */
using System;
using System.IO;
using System.Reflection;

namespace Ixvanor
{
    public static class AppPath
    {
        private const string ROOT_NS = "MediaPlayerDotNet";

        public static string GetUserAppConfigFilePath()
        {
            return Path.Combine(RootPath, string.Format("Application.{0}.config", Extension));
        }

        public static string GetUserDataFilePath(string filename, string folderName)
        {
            return Path.Combine(GetUserDataDir(folderName), filename);
        }

        public static string GetUserDataDir(string folderName)
        {
            return Path.Combine(RootPath, string.Format("{0}.{1}", folderName, Extension));
        }

        /// <summary>
        /// Gives "AnyCPU" for an architecture-neutral entry assembly and otherwise "64" or "32"
        /// from the running process. For example, GetUserDataDir("Scripts") in a 64-bit
        /// platform-specific build yields RootPath\Scripts.64.
        /// </summary>
        private static string Extension
        {
            get
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                var architecture = entryAssembly.GetName().ProcessorArchitecture;

                string ext = architecture == ProcessorArchitecture.MSIL
                    ? "AnyCPU"
                    : Environment.Is64BitProcess
                        ? "64"
                        : "32";
                return ext;
            }
        }

        private static string LocalAppDataPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        /// <summary>
        /// This is a public writable field, so assigning it changes every path built after the
        /// assignment.
        /// </summary>
        public static string RootPath = Path.Combine(LocalAppDataPath, "MediaPlayerDotNet");
    }
}
