/*
 * Registers the calling thread with the Windows multimedia class scheduler under a named task
 * while the object is alive, and reverts that on Dispose. The constructor maps the enum to the
 * task name string and throws if registration fails; Dispose reverts once and ignores later calls.
 */
using System;
using System.ComponentModel;

namespace Ixvanor.Utilities
{
    public class AvPriorityThread : IDisposable
    {
        private IntPtr m_HandleAvThread;

        public AvPriorityThread(AvPriorityThreadTask task = AvPriorityThreadTask.ProAudio)
        {
            m_HandleAvThread = IntPtr.Zero;

            int var = 0;
            // var receives the task index written by AvSetMmThreadCharacteristics; only the
            // returned handle is kept, because the revert needs it.
            m_HandleAvThread = WinApi.AvSetMmThreadCharacteristics(GetTaskNameString(task), ref var);
            // A zero handle means registration failed; the parameterless Win32Exception reads the
            // last Win32 error code.
            if (m_HandleAvThread == IntPtr.Zero) 
                throw new Win32Exception();
        }

        public void Dispose()
        {
            if (m_HandleAvThread == IntPtr.Zero)
                return;
            WinApi.AvRevertMmThreadCharacteristics(m_HandleAvThread);
            // Clearing the handle turns a second Dispose into a no-op.
            m_HandleAvThread = IntPtr.Zero;
        }

        private static string GetTaskNameString(AvPriorityThreadTask task)
        {
            switch (task)
            {
                case AvPriorityThreadTask.Audio:
                    return "Audio";
                case AvPriorityThreadTask.Capture:
                    return "Capture";
                case AvPriorityThreadTask.Distrution:
                    return "Distribution";
                case AvPriorityThreadTask.Games:
                    return "Games";
                case AvPriorityThreadTask.LowLatency:
                    return "Low Latency";
                case AvPriorityThreadTask.Playback:
                    return "Playback";
                case AvPriorityThreadTask.ProAudio:
                    return "Pro Audio";
                case AvPriorityThreadTask.WindowManager:
                    return "Window Manager";
            }
            // Any value not listed above, such as an integer cast to the enum, throws here.
            throw new ArgumentOutOfRangeException("task");
        }
    }
}
