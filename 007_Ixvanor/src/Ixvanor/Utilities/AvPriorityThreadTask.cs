namespace Ixvanor.Utilities
{
    /// <summary>
    /// The multimedia class scheduler tasks a thread can register as (AvPriorityThread).
    /// </summary>
    public enum AvPriorityThreadTask
    {
        Audio,
        Capture,
        Distrution,
        Games,
        LowLatency,
        Playback,
        ProAudio,
        WindowManager
    }
}
