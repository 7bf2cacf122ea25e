// Stand-in for ole32's CoCreateInstance, for Mono off Windows (where a COM class cannot be created
// at all): the classes registered here are the managed stand-ins of the DirectShow filters the
// player creates by class id; any other class is not registered, as on a Windows machine without it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Stubs.DirectShow;
using Stubs.LAVFilters;

namespace Stubs.Windows
{
    public static class Ole32
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int) 0x80040154);

        private static readonly Dictionary<Guid, Func<object>> s_Classes = new Dictionary<Guid, Func<object>>
        {
            {LAVVideoDecoder.ClassId, () => new LAVVideoDecoder()},
            {LAVAudioDecoder.ClassId, () => new LAVAudioDecoder()},
            {DSoundRenderer.ClassId, () => new DSoundRenderer()}
        };

        /// <summary>
        /// A new object of the class; COMException REGDB_E_CLASSNOTREG for a class not registered.
        /// </summary>
        public static object CoCreateInstance(Guid clsid)
        {
            Func<object> create;
            if (!s_Classes.TryGetValue(clsid, out create))
                throw new COMException("Class not registered", REGDB_E_CLASSNOTREG);
            return create();
        }
    }
}
