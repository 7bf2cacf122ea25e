// Stand-in for the Windows kernel32/ntdll/avrt functions the player calls, for Mono off Windows:
// thread priorities are left to the runtime, waits and waitable timers run on managed wait handles,
// and no native library can be loaded.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs.Windows
{
    public static class Kernel32
    {
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 0x102;
        private const uint INFINITE = uint.MaxValue;
        // The managed timers' resolution, in 100 ns units (1 ms).
        private const uint TIMER_RESOLUTION = 10000;

        private static readonly ConcurrentDictionary<IntPtr, WaitableTimer> s_Timers = new ConcurrentDictionary<IntPtr, WaitableTimer>();

        private class WaitableTimer
        {
            public EventWaitHandle Event;
            public Timer Timer;
        }

        public static IntPtr GetCurrentThread()
        {
            // The pseudo handle Windows gives for "the calling thread".
            return new IntPtr(-2);
        }

        public static bool SetThreadPriority(IntPtr thread, int priority)
        {
            // Thread priorities are the runtime's on this system.
            return true;
        }

        public static uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds)
        {
            using (var waitHandle = new BorrowedWaitHandle(handle))
            {
                return waitHandle.WaitOne(milliseconds == INFINITE ? Timeout.Infinite : (int) milliseconds)
                    ? WAIT_OBJECT_0
                    : WAIT_TIMEOUT;
            }
        }

        /// <summary>
        /// The caller owns the new handle and closes it when done (its SafeWaitHandle, at the latest
        /// when the thread that slept on it has ended), which on Windows cancels the timer: the
        /// event here only borrows the handle. A handle value given out again was closed by its
        /// owner, so the timer that had it goes.
        /// </summary>
        public static IntPtr CreateWaitableTimer(bool manualReset)
        {
            var timer = new WaitableTimer
            {
                Event = new EventWaitHandle(false, manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset)
            };
            var handle = timer.Event.SafeWaitHandle.DangerousGetHandle();
            timer.Event.SafeWaitHandle.SetHandleAsInvalid();
            timer.Event.SafeWaitHandle = new SafeWaitHandle(handle, false);
            timer.Timer = new Timer(state => Fire(handle, (WaitableTimer) state), timer, Timeout.Infinite, Timeout.Infinite);
            WaitableTimer old;
            if (s_Timers.TryGetValue(handle, out old))
                old.Timer.Dispose();
            s_Timers[handle] = timer;
            return handle;
        }

        /// <summary>
        /// A handle its owner has closed cannot be signalled: its timer goes.
        /// </summary>
        private static void Fire(IntPtr handle, WaitableTimer timer)
        {
            try
            {
                timer.Event.Set();
            }
            catch (IOException)
            {
                timer.Timer.Dispose();
                ((ICollection<KeyValuePair<IntPtr, WaitableTimer>>) s_Timers).Remove(
                    new KeyValuePair<IntPtr, WaitableTimer>(handle, timer));
            }
        }

        /// <summary>
        /// A negative due time is relative to now, a positive one absolute (file time), both in
        /// 100 ns units; the period is in milliseconds.
        /// </summary>
        public static bool SetWaitableTimer(SafeWaitHandle handle, long dueTime, int period)
        {
            WaitableTimer timer;
            if (!s_Timers.TryGetValue(handle.DangerousGetHandle(), out timer))
                return false;
            var due = dueTime < 0 ? -dueTime : Math.Max(0, dueTime - DateTime.UtcNow.ToFileTimeUtc());
            timer.Event.Reset();
            timer.Timer.Change(TimeSpan.FromTicks(due), period > 0 ? TimeSpan.FromMilliseconds(period) : Timeout.InfiniteTimeSpan);
            return true;
        }

        public static void QueryTimerResolution(out uint maximumResolution, out uint minimumResolution, out uint currentResolution)
        {
            maximumResolution = minimumResolution = currentResolution = TIMER_RESOLUTION;
        }

        public static IntPtr AvSetMmThreadCharacteristics(string taskName, ref int taskIndex)
        {
            // There is no multimedia class scheduler: the registration is a handle that means nothing.
            taskIndex = 0;
            return new IntPtr(1);
        }

        public static bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle)
        {
            return avrtHandle != IntPtr.Zero;
        }

        public static IntPtr LoadLibrary(string fileName)
        {
            // The player's native Windows libraries cannot be loaded here: "not found".
            return IntPtr.Zero;
        }

        public static bool FreeLibrary(IntPtr module)
        {
            return false;
        }

        public static bool SetDllDirectory(string pathName)
        {
            return true;
        }

        private sealed class BorrowedWaitHandle : WaitHandle
        {
            public BorrowedWaitHandle(SafeWaitHandle handle)
            {
                SafeWaitHandle = new SafeWaitHandle(handle.DangerousGetHandle(), false);
            }
        }
    }
}
