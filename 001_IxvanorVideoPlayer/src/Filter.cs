/*
 * Holds the identity of a DirectShow filter (CLSID, optional name and device path) and, when built
 * from a live graph, its IBaseFilter and owning IFilterGraph2. Equality uses the device path when
 * both sides have one and otherwise the CLSID. Instances that carry only identity can therefore be
 * matched against filters taken from a graph. Dispose releases the COM filter once, and later
 * calls do nothing.
 */
using System;
using DirectShowLib;
using Ixvanor.Utilities;

namespace Ixvanor.DirectShow
{
    public class Filter : IDisposable
    {
        /// <summary>
        /// Set only by the graph constructor; every other constructor leaves it null, and Dispose
        /// releases it.
        /// </summary>
        public readonly IBaseFilter Base;
        public readonly IFilterGraph2 Graph;
        public readonly Guid ClsId;
        public readonly string Name;
        public readonly string DevicePath;

        /// <summary>
        /// Becomes true after the first Dispose so that the COM object is released at most once.
        /// </summary>
        private bool m_Disposed;

        /// <summary>
        /// The first four constructors record identity only; Base and Graph stay null.
        /// </summary>
        public Filter(Guid clsId)
        {
            ClsId = clsId;
        }

        public Filter(Guid clsId, string devicePath)
        {
            ClsId = clsId;
            DevicePath = devicePath;
        }

        public Filter(string name, Guid clsId)
        {
            ClsId = clsId;
            Name = name;
        }

        public Filter(string name, Guid clsId, string devicePath)
        {
            ClsId = clsId;
            Name = name;
            DevicePath = devicePath;
        }

        public Filter(IBaseFilter baseFilter, IFilterGraph2 graph, string name, Guid clsId)
        {
            Base = baseFilter;
            Graph = graph;
            ClsId = clsId;
            Name = name;
        }

        /// <summary>
        /// Filters with device paths compare by path, and all others by CLSID.
        /// </summary>
        protected bool Equals(Filter other)
        {
            // Both paths must be non-empty, so a filter with a path compared with one that has no
            // path falls back to the CLSID comparison.
            if (!string.IsNullOrEmpty(DevicePath) && !string.IsNullOrEmpty(other.DevicePath))
            {
                return string.Equals(DevicePath, other.DevicePath);
            }
            return ClsId.Equals(other.ClsId);
        }

        /// <summary>
        /// Uses ClsId alone.
        /// </summary>
        public override int GetHashCode()
        {
            return ClsId.GetHashCode();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases only Base. Graph is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            SafeDispose.ReleaseComObject(Base);

            m_Disposed = true;
        }

        public override string ToString()
        {
            // Null for filters built without a name.
            return Name;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so a subclass instance never equals a plain
            // Filter even when both have the same CLSID.
            if (obj.GetType() != GetType()) return false;
            return Equals((Filter) obj);
        }
    }
}
