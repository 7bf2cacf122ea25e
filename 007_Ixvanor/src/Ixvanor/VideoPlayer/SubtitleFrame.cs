using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Ixvanor.Utilities;

namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// One subtitle bitmap as the callback filter lays it out in native memory: the output and clip
    /// rectangles (left, top, right, bottom), where the bitmap goes and its size, and its ARGB
    /// pixels, 4 bytes each, Pitch bytes per row. Point and Size share the native POINT and SIZE
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SubtitleFrame
    {
        public WinApi.RECT OutputRect;
        public WinApi.RECT ClipRect;
        public ulong Id;
        public Point Position;
        public Size Size;
        public IntPtr Pixels;
        public int Pitch;
    }
}
