// Stand-in for DirectShowLib (not served here): the pin lookup and media type helpers the
// player calls.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class DsFindPin
    {
        /// <summary>
        /// The filter's pin with this name, or null.
        /// </summary>
        public static IPin ByName(IBaseFilter vSource, string vPinName)
        {
            return Find(vSource, pin =>
            {
                PinInfo info;
                return pin.QueryPinInfo(out info) == 0 && info.name == vPinName;
            }, 0);
        }

        /// <summary>
        /// The filter's iIndex-th pin (from 0) of this direction, or null.
        /// </summary>
        public static IPin ByDirection(IBaseFilter vSource, PinDirection vDir, int iIndex)
        {
            return Find(vSource, pin =>
            {
                PinDirection dir;
                return pin.QueryDirection(out dir) == 0 && dir == vDir;
            }, iIndex);
        }

        private static IPin Find(IBaseFilter filter, Func<IPin, bool> match, int index)
        {
            IEnumPins enumPins;
            if (filter == null || filter.EnumPins(out enumPins) != 0)
                return null;
            var pins = new IPin[1];
            while (enumPins.Next(1, pins, IntPtr.Zero) == 0)
            {
                if (match(pins[0]) && index-- == 0)
                    return pins[0];
            }
            return null;
        }
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees the format block and the object reference a media type holds; the type itself
        /// stays usable, with no format.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
                return;
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
            if (mediaType.unkPtr != IntPtr.Zero)
            {
                Marshal.Release(mediaType.unkPtr);
                mediaType.unkPtr = IntPtr.Zero;
            }
        }
    }
}
