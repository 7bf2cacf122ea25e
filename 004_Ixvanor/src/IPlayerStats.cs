/*
 * Read-only playback statistics. Intervals and durations are doubles named in Usec, with maximums
 * for present and render durations and a reference clock deviation. Long counters cover dropped,
 * delayed, repeated, present-glitch and DWM-dropped frames.
 */
namespace Ixvanor
{
    public interface IPlayerStats
    {
        double ActualPresentedVideoIntervalUsec { get; }
        double ActualSourceVideoIntervalUsec { get; }
        double PresentDurationUsec { get; }
        double PresentDurationMaxUsec { get; }
        double RenderDurationUsec { get; }
        double RenderDurationMaxUsec { get; }
        double RefClockDeviation { get; }
        double DisplayRefreshIntervalUsec { get; }
        long DroppedFrameCount { get; }
        long DelayedFrameCount { get; }
        long RepeatedFrameCount { get; }
        long PresentGlitchCount { get; }
        long DwmDroppedFrameCount { get; }
    }
}
