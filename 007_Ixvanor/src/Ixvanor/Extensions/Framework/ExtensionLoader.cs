using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixvanor.AudioScript;
using Ixvanor.RenderScript;

namespace Ixvanor.Extensions.Framework
{
    /// <summary>
    /// Loads the extension assemblies (*.dll) of one folder and creates their player extensions,
    /// render scripts and audio scripts. An assembly or an extension that fails is handed to the
    /// error callback with its file and skipped; the others still load.
    /// </summary>
    public static class ExtensionLoader
    {
        public static void Load(string folder, IList<Assembly> assemblies, IList<IPlayerExtension> playerExtensions,
            IList<IRenderScriptUi> renderScripts, IList<IAudioScriptUi> audioScripts, Action<string, Exception> onError)
        {
            // No folder means no extensions.
            if (!Directory.Exists(folder))
                return;

            foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                Assembly assembly;
                Type[] types;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                    types = assembly.GetTypes();
                }
                catch (Exception ex)
                {
                    onError(file, ex);
                    continue;
                }
                assemblies.Add(assembly);

                foreach (var type in types.Where(IsExtension))
                {
                    try
                    {
                        // One instance per type, initialised once, even when it is more than one
                        // kind of extension.
                        var extension = (IExtensionUi) Activator.CreateInstance(type);
                        extension.Initialize();
                        Add(extension, playerExtensions);
                        Add(extension, renderScripts);
                        Add(extension, audioScripts);
                    }
                    catch (Exception ex)
                    {
                        onError(file, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys each extension once; one that throws is reported and the rest are still
        /// destroyed.
        /// </summary>
        public static void Destroy(IEnumerable<IExtensionUi> extensions, Action<string, Exception> onError)
        {
            foreach (var extension in extensions.Distinct())
            {
                try
                {
                    extension.Destroy();
                }
                catch (Exception ex)
                {
                    onError(extension.GetType().Assembly.Location, ex);
                }
            }
        }

        private static bool IsExtension(Type type)
        {
            return type.IsClass && !type.IsAbstract &&
                   (typeof (IPlayerExtension).IsAssignableFrom(type) || typeof (IRenderScriptUi).IsAssignableFrom(type) ||
                    typeof (IAudioScriptUi).IsAssignableFrom(type));
        }

        private static void Add<T>(IExtensionUi extension, IList<T> list) where T : class, IExtensionUi
        {
            var item = extension as T;
            if (item != null)
                list.Add(item);
        }
    }
}
