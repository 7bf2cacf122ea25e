using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixvanor.Utilities
{
    /// <summary>
    /// Disposes or releases objects that may be null. The ref forms also clear the variable, so a
    /// second call does nothing.
    /// </summary>
    public static class SafeDispose
    {
        public static void Dispose(object obj)
        {
            var disposable = obj as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        public static void Dispose<T>(ref T obj) where T : class
        {
            Dispose(obj);
            obj = null;
        }

        /// <summary>
        /// Released element by element; null elements are skipped.
        /// </summary>
        public static void Dispose<T>(IEnumerable<T> objs)
        {
            if (objs == null)
                return;

            foreach (var obj in objs)
            {
                Dispose(obj);
            }
        }

        /// <summary>
        /// Only runtime-callable wrappers of COM objects are released; managed objects are left alone.
        /// </summary>
        public static void ReleaseComObject(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                Marshal.ReleaseComObject(obj);
            }
        }

        public static void ReleaseComObject<T>(ref T obj) where T : class
        {
            ReleaseComObject(obj);
            obj = null;
        }
    }
}
