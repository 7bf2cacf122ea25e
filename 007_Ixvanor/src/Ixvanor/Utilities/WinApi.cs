/*
 * Collects the Win32 calls the player makes behind static wrappers. On every call, each wrapper
 * picks either the P/Invoke declaration in the private NativeMethods class or the managed member
 * in Stubs.Windows, depending on IsWindows. The Stubs.Windows members often take fewer arguments,
 * so off Windows some arguments are dropped. A few wrappers return E_NOTIMPL, null or zero there
 * instead of calling anything. The file also holds the interop structs, whose sequential layouts
 * fix the field offsets the native calls read, and the constants and enums passed to those calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32.SafeHandles;
using Stubs.Windows;

namespace Ixvanor.Utilities
{
    /// <summary>
    /// The Win32 functions, structures and constants the player uses. Off Windows (Mono on Linux)
    /// the members on the program's paths hand over to the managed stand-ins in Stubs.Windows.
    /// </summary>
    public static class WinApi
    {
        /// <summary>
        /// Computed once, when the class is first used; every platform other than Win32NT takes the
        /// Stubs.Windows path in every wrapper below.
        /// </summary>
        public static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public const int UISF_HIDEFOCUS = 1;

        /// <summary>
        /// The values match the Win32 thread priority levels; the upper-case names are aliases with
        /// the same values, so either spelling converts to the same int.
        /// </summary>
        public enum ThreadPriority
        {
            Lowest = -2,
            Normal = 0,
            Highest = 2,
            TimeCritical = 15,
            THREAD_PRIORITY_LOWEST = Lowest,
            THREAD_PRIORITY_NORMAL = Normal,
            THREAD_PRIORITY_HIGHEST = Highest,
            THREAD_PRIORITY_TIME_CRITICAL = TimeCritical
        }

        public enum WindowsMessages
        {
            WM_PAINT = 0x000F,
            PAINT = WM_PAINT,
            WM_UPDATEUISTATE = 0x0128
        }

        /// <summary>
        /// The only raster operation used with BitBlt here; the Stubs.Windows BitBlt is not given
        /// one.
        /// </summary>
        public enum TernaryRasterOperations : uint
        {
            SRCCOPY = 0x00CC0020
        }

        /// <summary>
        /// Sequential layout of four ints in this order; Right and Bottom are edge coordinates, not
        /// sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }

            public int Width
            {
                get { return Right - Left; }
                // Setting Width keeps Left and moves Right; for example, Left 10 with Width = 50
                // gives Right 60, and Height works the same way with Top and Bottom.
                set { Right = Left + value; }
            }

            public int Height
            {
                get { return Bottom - Top; }
                set { Bottom = Top + value; }
            }

            public Size Size
            {
                get { return new Size(Width, Height); }
            }

            /// <summary>
            /// FromLTRB derives the size from the edges, so RECT(10, 20, 60, 80) becomes a
            /// Rectangle at (10, 20) of size 50 x 60.
            /// </summary>
            public static implicit operator Rectangle(RECT rect)
            {
                return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx;
            public int cy;

            public SIZE(int cx, int cy)
            {
                this.cx = cx;
                this.cy = cy;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UNSIGNED_RATIO
        {
            public uint uiNumerator;
            public uint uiDenominator;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            /// <summary>
            /// On Windows the caller must set this to the struct's byte size before GetMonitorInfo;
            /// the path off Windows never reads it.
            /// </summary>
            public int Size;
            public RECT Monitor;
            public RECT WorkArea;
            public uint Flags;
        }

        /// <summary>
        /// Pack = 1 places each field directly after the previous one with no padding, so a uint
        /// followed by a ulong takes 12 bytes instead of 16; field order and types alone decide
        /// every offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DwmTimingInfo
        {
            public uint cbSize;
            public ulong rateRefresh;
            public ulong qpcRefreshPeriod;
            public ulong rateCompose;
            public ulong qpcVBlank;
            public ulong cRefresh;
            public uint cDXRefresh;
            public ulong qpcCompose;
            public ulong cFrame;
            public uint cDXPresent;
            public ulong cRefreshFrame;
            public ulong cFrameSubmitted;
            public uint cDXPresentSubmitted;
            public ulong cFrameConfirmed;
            public uint cDXPresentConfirmed;
            public ulong cRefreshConfirmed;
            public uint cDXRefreshConfirmed;
            public ulong cFramesLate;
            public uint cFramesOutstanding;
            public ulong cFrameDisplayed;
            public ulong qpcFrameDisplayed;
            public ulong cRefreshFrameDisplayed;
            public ulong cFrameComplete;
            public ulong qpcFrameComplete;
            public ulong cFramePending;
            public ulong qpcFramePending;
            public ulong cFramesDisplayed;
            public ulong cFramesComplete;
            public ulong cFramesPending;
            public ulong cFramesAvailable;
            public ulong cFramesDropped;
            public ulong cFramesMissed;
            public ulong cRefreshNextDisplayed;
            public ulong cRefreshNextPresented;
            public ulong cRefreshesDisplayed;
            public ulong cRefreshesPresented;
            public ulong cRefreshStarted;
            public ulong cPixelsReceived;
            public ulong cPixelsDrawn;
            public ulong cBuffersEmpty;
        }

        /// <summary>
        /// The delegate is handed to native code, so the caller must keep it referenced while the
        /// timer can fire, or the garbage collector may collect it.
        /// </summary>
        public delegate void TimerCompletionDelegate(IntPtr completionArg, uint timerLowValue, uint timerHighValue);

        #region Threads and waits (kernel32, avrt, ntdll)

        public static IntPtr GetCurrentThread()
        {
            return IsWindows ? NativeMethods.GetCurrentThread() : Kernel32.GetCurrentThread();
        }

        public static bool SetThreadPriority(IntPtr thread, ThreadPriority priority)
        {
            return IsWindows ? NativeMethods.SetThreadPriority(thread, priority) : Kernel32.SetThreadPriority(thread, (int) priority);
        }

        public static uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds)
        {
            return IsWindows ? NativeMethods.WaitForSingleObject(handle, milliseconds) : Kernel32.WaitForSingleObject(handle, milliseconds);
        }

        public static IntPtr CreateWaitableTimer(IntPtr timerAttributes, bool manualReset, string timerName = null)
        {
            // Off Windows the attributes and name are dropped, and only manualReset is passed on.
            return IsWindows
                ? NativeMethods.CreateWaitableTimer(timerAttributes, manualReset, timerName)
                : Kernel32.CreateWaitableTimer(manualReset);
        }

        public static bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
            TimerCompletionDelegate completionRoutine, IntPtr completionArg, bool resume)
        {
            // On Windows a negative dueTime is relative, in 100 ns units (-10000 is 1 ms). Off
            // Windows, dueTime is passed by value and neither the completion routine nor resume is
            // passed on, so the routine is never called there.
            return IsWindows
                ? NativeMethods.SetWaitableTimer(timer, ref dueTime, period, completionRoutine, completionArg, resume)
                : Kernel32.SetWaitableTimer(timer, dueTime, period);
        }

        /// <summary>
        /// On Windows the three values are in 100 ns units, so 10000 means 1 ms.
        /// </summary>
        public static void NtQueryTimerResolution(out uint maximumResolution, out uint minimumResolution, out uint currentResolution)
        {
            if (IsWindows)
            {
                NativeMethods.NtQueryTimerResolution(out maximumResolution, out minimumResolution, out currentResolution);
                return;
            }
            Kernel32.QueryTimerResolution(out maximumResolution, out minimumResolution, out currentResolution);
        }

        public static void NtSetTimerResolution(uint desiredResolution, bool setResolution, out uint currentResolution)
        {
            if (IsWindows)
            {
                NativeMethods.NtSetTimerResolution(desiredResolution, setResolution, out currentResolution);
                return;
            }
            // Nothing is set off Windows: the requested resolution is ignored, and
            // currentResolution reports whatever is already in effect, so the returned value, not
            // the request, tells the caller what applies.
            uint maximum, minimum;
            Kernel32.QueryTimerResolution(out maximum, out minimum, out currentResolution);
        }

        /// <summary>
        /// On Windows, taskIndex must start at 0 and receives the task's index; the returned handle
        /// is what AvRevertMmThreadCharacteristics takes, and IntPtr.Zero means failure.
        /// </summary>
        public static IntPtr AvSetMmThreadCharacteristics(string taskName, ref int taskIndex)
        {
            return IsWindows ? NativeMethods.AvSetMmThreadCharacteristics(taskName, ref taskIndex) : Kernel32.AvSetMmThreadCharacteristics(taskName, ref taskIndex);
        }

        public static bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle)
        {
            return IsWindows ? NativeMethods.AvRevertMmThreadCharacteristics(avrtHandle) : Kernel32.AvRevertMmThreadCharacteristics(avrtHandle);
        }

        public static IntPtr LoadLibrary(string fileName)
        {
            return IsWindows ? NativeMethods.LoadLibrary(fileName) : Kernel32.LoadLibrary(fileName);
        }

        public static IntPtr GetProcAddress(IntPtr module, string procName)
        {
            // There is no lookup off Windows: the result is always IntPtr.Zero, even after
            // LoadLibrary succeeds, so a zero result must be treated as an unavailable entry
            // point.
            return IsWindows ? NativeMethods.GetProcAddress(module, procName) : IntPtr.Zero;
        }

        public static bool FreeLibrary(IntPtr module)
        {
            return IsWindows ? NativeMethods.FreeLibrary(module) : Kernel32.FreeLibrary(module);
        }

        public static bool SetDllDirectory(string pathName)
        {
            return IsWindows ? NativeMethods.SetDllDirectory(pathName) : Kernel32.SetDllDirectory(pathName);
        }

        /// <summary>
        /// memset from the C runtime; Mono maps msvcrt to the C library, so this one works on both.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        public static extern IntPtr MemSet(IntPtr dest, byte value, uint count);

        #endregion

        #region Windows (user32, dwmapi)

        public static bool IsWindow(IntPtr hWnd)
        {
            return IsWindows ? NativeMethods.IsWindow(hWnd) : User32.IsWindow(hWnd);
        }

        public static bool IsProcessDPIAware()
        {
            return IsWindows ? NativeMethods.IsProcessDPIAware() : User32.IsProcessDPIAware();
        }

        public static bool PostMessage(IntPtr hWnd, WindowsMessages msg, int wParam, int lParam)
        {
            // Off Windows, wParam and lParam are dropped and only the window and message are
            // passed on; SendMessage below does the same.
            return IsWindows ? NativeMethods.PostMessage(hWnd, msg, wParam, lParam) : User32.PostMessage(hWnd, (int) msg);
        }

        public static IntPtr SendMessage(IntPtr hWnd, WindowsMessages msg, int wParam, int lParam)
        {
            return IsWindows ? NativeMethods.SendMessage(hWnd, msg, wParam, lParam) : User32.SendMessage(hWnd, (int) msg);
        }

        public static bool ValidateRect(IntPtr hWnd, IntPtr rect)
        {
            // On Windows, IntPtr.Zero validates the whole client area; off Windows the rect
            // argument is not passed at all.
            return IsWindows ? NativeMethods.ValidateRect(hWnd, rect) : User32.ValidateRect(hWnd);
        }

        public static bool GetClientRect(IntPtr hWnd, out RECT rect)
        {
            if (IsWindows)
                return NativeMethods.GetClientRect(hWnd, out rect);
            Rectangle client;
            // The Stubs.Windows call reports a Rectangle, which is copied back into a RECT edge by
            // edge, so callers see the same shape on both paths.
            var result = User32.GetClientRect(hWnd, out client);
            rect = new RECT(client.Left, client.Top, client.Right, client.Bottom);
            return result;
        }

        public static bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO monitorInfo)
        {
            if (IsWindows)
                return NativeMethods.GetMonitorInfo(hMonitor, ref monitorInfo);
            Rectangle bounds, workArea;
            bool primary;
            // The Stubs.Windows call's own result is not used, so this path always returns true;
            // Size is left as the caller set it.
            User32.GetMonitorInfo(hMonitor, out bounds, out workArea, out primary);
            monitorInfo.Monitor = new RECT(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            monitorInfo.WorkArea = new RECT(workArea.Left, workArea.Top, workArea.Right, workArea.Bottom);
            // 1 is the Win32 flag for the primary monitor; every other monitor gets 0.
            monitorInfo.Flags = primary ? 1u : 0u;
            return true;
        }

        public static bool IsUserAnAdmin()
        {
            return IsWindows ? NativeMethods.IsUserAnAdmin() : User32.IsUserAnAdmin();
        }

        public static int DwmIsCompositionEnabled(out bool enabled)
        {
            if (IsWindows)
                return NativeMethods.DwmIsCompositionEnabled(out enabled);
            // Off Windows, composition is reported as off together with E_NOTIMPL, so a caller
            // must check the HRESULT as well as enabled.
            enabled = false;
            return User32.E_NOTIMPL;
        }

        public static int DwmGetCompositionTimingInfo(IntPtr hWnd, ref DwmTimingInfo timingInfo)
        {
            // Off Windows, timingInfo is left exactly as passed in.
            return IsWindows ? NativeMethods.DwmGetCompositionTimingInfo(hWnd, ref timingInfo) : User32.E_NOTIMPL;
        }

        #endregion

        #region GDI (gdi32)

        public static IntPtr CreateCompatibleDC(IntPtr hdc)
        {
            return IsWindows ? NativeMethods.CreateCompatibleDC(hdc) : Gdi32.CreateCompatibleDC(hdc);
        }

        public static IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height)
        {
            return IsWindows ? NativeMethods.CreateCompatibleBitmap(hdc, width, height) : Gdi32.CreateCompatibleBitmap(hdc, width, height);
        }

        public static IntPtr SelectObject(IntPtr hdc, IntPtr gdiObject)
        {
            return IsWindows ? NativeMethods.SelectObject(hdc, gdiObject) : Gdi32.SelectObject(hdc, gdiObject);
        }

        public static bool DeleteObject(IntPtr gdiObject)
        {
            return IsWindows ? NativeMethods.DeleteObject(gdiObject) : Gdi32.DeleteObject(gdiObject);
        }

        public static bool DeleteDC(IntPtr hdc)
        {
            return IsWindows ? NativeMethods.DeleteDC(hdc) : Gdi32.DeleteDC(hdc);
        }

        public static bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc,
            int xSrc, int ySrc, TernaryRasterOperations rop)
        {
            // The raster operation is not passed on off Windows.
            return IsWindows
                ? NativeMethods.BitBlt(hdcDest, xDest, yDest, width, height, hdcSrc, xSrc, ySrc, rop)
                : Gdi32.BitBlt(hdcDest, xDest, yDest, width, height, hdcSrc, xSrc, ySrc);
        }

        #endregion

        #region COM (ole32, oleaut32)

        public static int CreateBindCtx(uint reserved, out IBindCtx bindCtx)
        {
            if (IsWindows)
                return NativeMethods.CreateBindCtx(reserved, out bindCtx);
            // Off Windows the out value is null and the result is E_NOTIMPL; MkParseDisplayName
            // below does the same with moniker, so check the HRESULT before using either.
            bindCtx = null;
            return User32.E_NOTIMPL;
        }

        public static int MkParseDisplayName(IBindCtx bindCtx, string userName, ref int eaten, out IMoniker moniker)
        {
            if (IsWindows)
                return NativeMethods.MkParseDisplayName(bindCtx, userName, ref eaten, out moniker);
            moniker = null;
            return User32.E_NOTIMPL;
        }

        /// <summary>
        /// A new object of the COM class; COMException REGDB_E_CLASSNOTREG (0x80040154) when the
        /// class is not registered. Off Windows the registered classes are the managed stand-ins.
        /// </summary>
        public static object CoCreateInstance(Guid clsid)
        {
            // GetTypeFromCLSID returns a type even for an unregistered CLSID; the COMException
            // comes from Activator.CreateInstance, when it tries to create the object.
            return IsWindows ? Activator.CreateInstance(Type.GetTypeFromCLSID(clsid)) : Ole32.CoCreateInstance(clsid);
        }

        public static int OleCreatePropertyFrame(IntPtr hwndOwner, int x, int y, string caption, int objects,
            object[] unknownObjects, int pages, IntPtr pageClsIds, int lcid, int reserved, IntPtr reserved2)
        {
            // No property frame can be shown off Windows; the call returns E_NOTIMPL.
            return IsWindows
                ? NativeMethods.OleCreatePropertyFrame(hwndOwner, x, y, caption, objects, unknownObjects, pages, pageClsIds, lcid, reserved, reserved2)
                : User32.E_NOTIMPL;
        }

        #endregion

        /// <summary>
        /// Raw P/Invoke declarations; being private, they are reached only through the wrappers
        /// above, and those call them only when IsWindows is true.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern IntPtr GetCurrentThread();

            /// <summary>
            /// ThreadPriority marshals as its underlying int, so the enum values go to the native
            /// call unchanged.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern bool SetThreadPriority(IntPtr thread, ThreadPriority priority);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);

            /// <summary>
            /// CharSet.Unicode makes the marshaler bind the wide-character export and pass the name
            /// as UTF-16.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr CreateWaitableTimer(IntPtr timerAttributes, bool manualReset, string timerName);

            [DllImport("kernel32.dll")]
            public static extern bool SetWaitableTimer(SafeWaitHandle timer, [In] ref long dueTime, int period,
                TimerCompletionDelegate completionRoutine, IntPtr completionArg, bool resume);

            [DllImport("ntdll.dll")]
            public static extern void NtQueryTimerResolution(out uint maximumResolution, out uint minimumResolution, out uint currentResolution);

            [DllImport("ntdll.dll")]
            public static extern void NtSetTimerResolution(uint desiredResolution, bool setResolution, out uint currentResolution);

            [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr AvSetMmThreadCharacteristics(string taskName, ref int taskIndex);

            [DllImport("avrt.dll", SetLastError = true)]
            public static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string fileName);

            /// <summary>
            /// CharSet.Ansi because GetProcAddress takes the export name as a narrow string.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
            public static extern IntPtr GetProcAddress(IntPtr module, string procName);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool FreeLibrary(IntPtr module);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool SetDllDirectory(string pathName);

            /// <summary>
            /// A bool return marshals as a 4-byte Win32 BOOL by default, which matches these user32
            /// functions.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool IsWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool IsProcessDPIAware();

            [DllImport("user32.dll")]
            public static extern bool PostMessage(IntPtr hWnd, WindowsMessages msg, int wParam, int lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, WindowsMessages msg, int wParam, int lParam);

            [DllImport("user32.dll")]
            public static extern bool ValidateRect(IntPtr hWnd, IntPtr rect);

            [DllImport("user32.dll")]
            public static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

            [DllImport("user32.dll")]
            public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO monitorInfo);

            /// <summary>
            /// IsUserAnAdmin is exported by shell32, not user32, even though the wrapper sits with
            /// the window functions.
            /// </summary>
            [DllImport("shell32.dll")]
            public static extern bool IsUserAnAdmin();

            [DllImport("dwmapi.dll")]
            public static extern int DwmIsCompositionEnabled(out bool enabled);

            [DllImport("dwmapi.dll")]
            public static extern int DwmGetCompositionTimingInfo(IntPtr hWnd, ref DwmTimingInfo timingInfo);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);

            [DllImport("gdi32.dll")]
            public static extern IntPtr SelectObject(IntPtr hdc, IntPtr gdiObject);

            [DllImport("gdi32.dll")]
            public static extern bool DeleteObject(IntPtr gdiObject);

            [DllImport("gdi32.dll")]
            public static extern bool DeleteDC(IntPtr hdc);

            [DllImport("gdi32.dll")]
            public static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc,
                int xSrc, int ySrc, TernaryRasterOperations rop);

            [DllImport("ole32.dll")]
            public static extern int CreateBindCtx(uint reserved, out IBindCtx bindCtx);

            [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
            public static extern int MkParseDisplayName(IBindCtx bindCtx, string userName, ref int eaten, out IMoniker moniker);

            /// <summary>
            /// unknownObjects is marshaled as an array of IUnknown pointers, and objects gives its
            /// length; pageClsIds is a raw pointer to pages CLSIDs.
            /// </summary>
            [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
            public static extern int OleCreatePropertyFrame(IntPtr hwndOwner, int x, int y, string caption, int objects,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] object[] unknownObjects,
                int pages, IntPtr pageClsIds, int lcid, int reserved, IntPtr reserved2);
        }
    }
}
