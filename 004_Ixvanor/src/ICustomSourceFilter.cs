/*
 * Disposable source filter contract. It exposes DirectShow output pins (one video pin, one audio
 * pin and an array for subtitles), extended seeking, and a separate stream-select interface for
 * each stream kind.
 */
namespace Ixvanor
{
    using System;
    using DirectShowLib;

    public interface ICustomSourceFilter : IDisposable
    {
        IPin VideoOutputPin { get; }
        IPin AudioOutputPin { get; }
        IPin[] SubtitleOutputPins { get; }

        IAMExtendedSeeking ExtendedSeeking { get; }
        IAMStreamSelect VideoStreamSelect { get; }
        IAMStreamSelect AudioStreamSelect { get; }
        IAMStreamSelect SubtitleStreamSelect { get; }
    }
}
