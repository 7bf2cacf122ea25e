/*
 * Draws a translucent statistics overlay for the video player through the renderer's frame
 * composer. The constructor creates a background quad and a fixed-pitch font. When ShowStats is
 * set, PaintPlayerStats rebuilds the text lines from player and renderer state at most once per
 * 250000 HighResTimer ticks and caches them in statsMessages. It then measures the lines, draws a
 * background sized to the widest one, and draws the text over it. Refresh clears the refresh
 * timestamp so the next paint rebuilds the lines, and Dispose releases the quad and font once.
 */
namespace Ixvanor.VideoPlayer
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Runtime.CompilerServices;

    using DirectShowLib;

    using SharpDX;

    using Rectangle = SharpDX.Rectangle;

    using Ixvanor.D3D9VideoRenderer.FrameComposer;
    using Ixvanor.Utilities;
    using Ixvanor.Utilities.Timer.HighResolution;
    using Ixvanor.VideoFrameServices;

    public class StatsPresenter : IDisposable
    {
        #region Private variables & constants

        /// <summary>
        /// Black at 40% alpha, so the video shows through behind the overlay.
        /// </summary>
        private readonly Color4 BackgroundColor;

        private readonly VideoPlayer videoPlayer;

        private IQuad backgroundQuad;
        private bool disposed;
        private IFont font;
        /// <summary>
        /// HighResTimer tick of the last rebuild of statsMessages. It stays zero until the first
        /// rebuild and returns to zero after Refresh.
        /// </summary>
        private long lastRefreshTick;
        /// <summary>
        /// Cached overlay lines, redrawn unchanged between rebuilds so the full stats query does
        /// not run on every paint.
        /// </summary>
        private string[] statsMessages;

        #endregion

        #region Constructors & Destructors

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StatsPresenter(VideoPlayer videoPlayer)
        {
            this.BackgroundColor = new Color4(0f, 0f, 0f, 0.4f);

            this.videoPlayer = videoPlayer;

            // Creates the quad and font immediately, so videoPlayer.Renderer.FrameComposer must be
            // usable when the presenter is constructed.
            InitializeComposition();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~StatsPresenter()
        {
            Dispose(false);
        }

        #endregion

        #region Private interface

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Dispose(bool disposing)
        {
            // The explicit and finalizer paths release the quad and font the same way; the
            // disposing argument is not consulted.
            InternalDispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InternalDispose()
        {
            // Once resources have been released, further Dispose calls do nothing.
            if (disposed)
            {
                return;
            }

            SafeDispose.Dispose(backgroundQuad);
            SafeDispose.Dispose(font);

            disposed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComposition()
        {
            var frameComposer = videoPlayer.Renderer.FrameComposer;

            backgroundQuad = frameComposer.CreateQuad();

            // Glyphs are 15 pixels tall and the paint methods place rows 16 pixels apart, leaving
            // one pixel between lines.
            font = frameComposer.CreateFont(new FontDescription
            {
                Height = 15,
                Width = 6,
                CharacterSet = FontCharacterSet.Default,
                FaceName = "Courier New",
                Italic = false,
                MipLevels = 0,
                OutputPrecision = FontPrecision.TrueType,
                PitchAndFamily = FontPitchAndFamily.Default,
                Quality = FontQuality.ClearTypeNatural,
                Weight = FontWeight.Normal,
            });

            // Requests character codes 32 through 127 from the font ahead of the first draw.
            font.PreloadCharacters(32, 127);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PaintPlayerStats(PlayerStats playerStats, int clipRectHeight, long aggressiveDropFrame,
            int decoderQueueLength, bool isPlaying, double playbackRate)
        {
            // With stats hidden, nothing is drawn and the cache is not refreshed. The next visible
            // paint rebuilds only if the interval has passed.
            if (!videoPlayer.ShowStats)
            {
                return;
            }

            // Throttles the costly GetStatsMessage rebuild by comparing tick counts; between
            // rebuilds the previous lines are reused.
            long now = HighResTimer.TickCount;
            if (now - lastRefreshTick > 250000)
            {
                statsMessages = GetStatsMessage(playerStats, aggressiveDropFrame, decoderQueueLength,
                    isPlaying, playbackRate);
                lastRefreshTick = now;
            }

            string[] stats = statsMessages;
            int available = clipRectHeight;

            // Measuring must come first because the background quad's size depends on the widest
            // line. The quad must be drawn before the text so the text lands on top.
            int maxWidth = PaintStats(stats, available);

            PaintBackground(stats, maxWidth);

            PaintStatsShadow(stats, maxWidth, available);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PaintStatsShadow(string[] stats, int maxWidth, int available)
        {
            for (int i = 0; i < stats.Length; i++)
            {
                font.DrawText(stats[i], new Rectangle(41, 41 + (i*16), maxWidth, available),
                    FontDrawFlags.Left, SharpDX.Color.LightGray);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PaintBackground(string[] stats, int maxWidth)
        {
            // Spans from 25,25 to 16 pixels past the text block on each side. With 20 lines and
            // maxWidth 300, it ends at 357,377.
            backgroundQuad.Draw(new Vector2(25, 25), new Vector2(25 + maxWidth + 32, 25 + (stats.Length*16) + 32),
                BackgroundColor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PaintStats(string[] stats, int available)
        {
            // Only measures each line in a zero-width rectangle and returns the widest result;
            // nothing is drawn here.
            int maxWidth = 0;
            for (int i = 0; i < stats.Length; i++)
            {
                var rectangle = new Rectangle(8, 8 + (i*16), 0, available);
                Rectangle textSize = font.MeasureText(stats[i], rectangle, FontDrawFlags.Left);
                maxWidth = Math.Max(maxWidth, textSize.Width);
            }
            return maxWidth;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string[] GetStatsMessage(PlayerStats playerStats, long aggressiveDropFrame, int decoderQueueLength,
            bool isPlaying, double playbackRate)
        {
            string adapterInfo = videoPlayer.Renderer.AdapterInfo.Details.Description;
            int queuedFrames = videoPlayer.Video.QueuedFrames;
            int renderQueueCount = videoPlayer.Renderer.RenderQueueCount;
            double mfDetectedRefreshRate = videoPlayer.Renderer.CompositionRateHz;
            double mfRefreshIntervalUsec =
                HighResTimer.QpcToUsec(videoPlayer.Renderer.VSyncIntervalQpc);
            // Falls back to the composition rate when no vsync interval is known. For example, 60
            // Hz gives 1000000/60 = 16666.67 microseconds.
            mfRefreshIntervalUsec =
                mfRefreshIntervalUsec < 0.01 ? 1000000.0/mfDetectedRefreshRate : mfRefreshIntervalUsec;
            double mfRefreshIntervalVariance = videoPlayer.Renderer.VSyncVariance;

            double moPixelClockDeviation = playerStats.RefClockDeviation;

            bool moPresentedIntervalGuessed;
            bool moSourceIntervalGuessed;
            double moReportedPresentedIntervalUsec = GetModifiedSourceVideoIntervalUsec(playerStats,
                out moPresentedIntervalGuessed, out moSourceIntervalGuessed);

            double presentedFrameTimeIntervalUsec = playerStats.ActualPresentedVideoIntervalUsec;
            // A missing measurement or aggressive dropping forces double.MaxValue, so the
            // Normalized FPS line shows 1e6/MaxValue, which prints as 0.000.
            presentedFrameTimeIntervalUsec = (presentedFrameTimeIntervalUsec < 0.01) || (aggressiveDropFrame > 0)
                ? double.MaxValue
                : presentedFrameTimeIntervalUsec;

            // Despite the name, this holds a rate: 1000000/16666.67 = 60.
            double renderingRefreshIntervalUsec = 1000000.0/mfRefreshIntervalUsec;
            
            var inputFormat = videoPlayer.CurrentInputFormat;
            // P210, P216 and NV12 input are labelled Native in the Color line instead of showing
            // the renderer's YUV colorimetric description.
            bool isDirectPixelFormat = inputFormat == FrameBufferInputFormat.P210 ||
                                       inputFormat == FrameBufferInputFormat.P216 ||
                                       inputFormat == FrameBufferInputFormat.Nv12;
            string inputTypeDescription = inputFormat.ToDescription();

            BitmapInfoHeader bitmapHeader = videoPlayer.Video.VideoInfo.BmiHeader;

            System.Drawing.Rectangle outputRect = videoPlayer.Renderer.TargetRectangle;

            string droppedFrameCountAdditional = aggressiveDropFrame > 0 ? " (Aggressive Drop Mode)" : "";
            // The source frame rate scaled by clock deviation and playback rate. A 41708
            // microsecond interval, deviation 0.001 and rate 1 give 23.976 × 1.001, about 24.000.
            double predictedPresentedFrameTimeIntervalUsec = 1e6*
                                                             (1 + moPixelClockDeviation)*
                                                             playbackRate/
                                                             moReportedPresentedIntervalUsec;
            bool isFrameDeviationGood = !double.IsInfinity(moPixelClockDeviation);
            // True when the predicted rate is within 1.5 of the display rate: 24.000 against a 24
            // Hz refresh qualifies, while against 60 Hz the gap of 36 leaves it false. It gates
            // the Sync Hint and Frame Repeat lines.
            bool isFrameFlickering = Math.Abs(
                    predictedPresentedFrameTimeIntervalUsec - renderingRefreshIntervalUsec) <
                                     1.5;
            int queueCount = videoPlayer.Renderer.ActiveRenderQueueSize;
            IFrameComposer frameComposer = videoPlayer.Renderer.FrameComposer;
            bool frcActive = videoPlayer.FrcActive;
            string outputDepthDescription = frameComposer.CurrentOutputBitDepth.ToDescription();
            string colorimetricString = videoPlayer.Renderer.YuvColorimetric.ToDescription();
            bool renderDirectly = videoPlayer.Renderer.EnableFullScreen;
            bool limitedRange = videoPlayer.Renderer.OutputLimitedRange;
            int adapterId = videoPlayer.Renderer.AdapterId;
            bool fseModeAvailable = videoPlayer.Renderer.CanEnableFseMode;

            bool renderScriptError = videoPlayer.Renderer.RenderScriptError;
            bool renderScriptFallbackOccured = videoPlayer.Renderer.RenderScriptFallbackOccurred;
            // Playback rate within 0.1 of 1, so 0.95 counts and 1.25 does not. It selects the
            // labels on the Normalized FPS line and the Avg and Max headers.
            bool normalizedToNormalSpeed = Math.Abs(playbackRate - 1) < 0.1;

            bool isDwmCompositionEnabled;
            WinApi.DwmIsCompositionEnabled(out isDwmCompositionEnabled);

            // Lines appear in the order they are added. Optional lines are inserted at fixed
            // positions depending on deviation, FRC, playback and DWM state.
            var result = new List<string>(50)
                {
                    string.Format("MF: {0:F3} FPS {1:F2}% Variance", 1000000.0/mfRefreshIntervalUsec,
                                  mfRefreshIntervalVariance*100.0),
                    string.Format(" Adapter:        {0}", adapterInfo),
                    string.Format(" FSE:            {0} ({1})", adapterId,
                                  fseModeAvailable
                                      ? "Fullscreen exclusive mode available"
                                      : "No fullscreen exclusive mode"),
                    string.Format(" Refresh Rate:   {0:F4}Hz", mfDetectedRefreshRate),
                };

            if (isFrameDeviationGood)
                result.Add(string.Format(" Refresh Dev.:   {0}",
                                         string.Format("{0:F3}% off from clock refresh", moPixelClockDeviation*100.0)));

            // The FPS label reads guess when the interval fell back to the reported average,
            // source when it was halved from that average, and through when no average was
            // reported.
            result.AddRange(new[]
                {
                    String.Format("RP: ------------------------------------------------"),
                    string.Format(" FPS:            {0:F3}/{1}", 1e6/moReportedPresentedIntervalUsec,
                                  moPresentedIntervalGuessed ? "guess" : moSourceIntervalGuessed ? "source" : "through"),
                    string.Format(" Normalized FPS: {0:F3}/{1}", 1e6/presentedFrameTimeIntervalUsec,
                                  normalizedToNormalSpeed ? "guess" : "coded"),
                });

            if (isFrameDeviationGood)
                result.Add(string.Format(" Clock Match:    {0}",
                                         string.Format("{0:F3} FPS", predictedPresentedFrameTimeIntervalUsec)));

            // FRC status is shown only when the clock deviation is also finite.
            if (frcActive)
            {
                if (isFrameDeviationGood)
                    result.Add(" FRC:            Enabled");
            }

            // A sync hint needs playback in progress, a near match between the predicted and
            // display rates, and a finite deviation.
            if (isPlaying)
            {
                if (isFrameFlickering)
                {
                    if (isFrameDeviationGood)
                        AppendSuggestedVsyncReFix(result, predictedPresentedFrameTimeIntervalUsec,
                                                  renderingRefreshIntervalUsec);
                }
            }

            // Frame Queue shows the smaller of RenderQueueCount and ActiveRenderQueueSize,
            // followed by the latter in parentheses.
            result.AddRange(new[] {
                    string.Format("AR: {0}x{1} ({2:F3} FPS)", bitmapHeader.Width, bitmapHeader.Height, videoPlayer.Video.VideoInfo.AvgTimePerFrame/1000.0),
                    string.Format("Output: {0} {1}", frameComposer.FrameComposerType.ToDescription(), renderDirectly ? "(Low latency)" : "(External composition)"),
                    string.Format("Area: {0},{1} - {2}x{3}", outputRect.Left, outputRect.Top, outputRect.Right, outputRect.Bottom),
                    string.Format("Format: {0} (Processed as {1})", inputTypeDescription, outputDepthDescription), 
                    string.Format("Color: {0} ({1})", isDirectPixelFormat ? "Native" : colorimetricString, limitedRange ? "16-235 output" : "0-255 output"),
                    string.Format("Queued: {0} (VP:{1})", queuedFrames, decoderQueueLength),
                    string.Format("Frame Queue: {0} (VMR queue {1})", Math.Min(renderQueueCount, queueCount), queueCount),
                    string.Format("Frame Drop: {0}(0){1}", playerStats.DroppedFrameCount, droppedFrameCountAdditional)
                });

            result.Add(string.Format("Frame Wait: {0}", playerStats.DelayedFrameCount));

            if (isFrameFlickering)
            {
                result.Add(string.Format("Frame Repeat: {0}", playerStats.RepeatedFrameCount));
            }

            // DWM drop counts are listed only for external composition while desktop composition
            // is on.
            if (renderDirectly == false)
            {
                if (isDwmCompositionEnabled)
                {
                    result.Add(string.Format("DWM Drops: {0}", playerStats.DwmDroppedFrameCount));
                }
            }

            result.AddRange(new[]
                {
                    string.Format("Stalls: {0}(1)", playerStats.PresentGlitchCount),
                    string.Format("Avg{0}:", normalizedToNormalSpeed ? " (normal speed)" : string.Empty),
                    string.Format(" Render:  {0:F3}MS", playerStats.RenderDurationUsec/1000.0),
                    string.Format(" Present: {0:F3}MS", playerStats.PresentDurationUsec/1000.0),
                    string.Format("Max{0}:", normalizedToNormalSpeed ? " (normal speed)" : string.Empty),
                    string.Format(" Render:  {0:F3}MS", playerStats.RenderDurationMaxUsec/1000.0),
                    string.Format(" Present: {0:F3}MS", playerStats.PresentDurationMaxUsec/1000.0)
                });

            // Both RenderScript notes may be appended together, with the fallback note first.
            if (renderScriptFallbackOccured)
                result.Add(" *Invalid RenderScript - Used last known valid state");
            if (renderScriptError)
                result.Add(" *Invalid RenderScript - Use RES Console for details");

            return result.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private double GetModifiedSourceVideoIntervalUsec(PlayerStats playerStats,
            out bool presentedIntervalGuessed, out bool sourceIntervalGuessed)
        {
            // Replaces the measured source interval with the reported AvgTimePerFrame whenever a
            // reported value is present. A measurement between 45% and 55% of the reported value
            // is treated as double rate: reported 40000 and measured 20100 give 20000, with
            // presentedIntervalGuessed false. Any other measurement, including none, yields the
            // reported value with presentedIntervalGuessed true.
            var result = playerStats.ActualSourceVideoIntervalUsec;

            presentedIntervalGuessed = false;
            sourceIntervalGuessed = false;

            double reportedFrameInterval = videoPlayer.Video.VideoInfo.AvgTimePerFrame;
            // With no reported interval, the raw measurement is returned and both flags stay
            // false. On every path past this return, sourceIntervalGuessed is true.
            if (reportedFrameInterval < 0.01) return result;

            sourceIntervalGuessed = true;
            var avgFrameInterval = reportedFrameInterval;

            if (result > 0.01)
            {
                if (result < avgFrameInterval*0.55 && result > avgFrameInterval*0.45)
                {
                    result = avgFrameInterval/2.0;
                }
                else
                {
                    result = avgFrameInterval;
                    presentedIntervalGuessed = true;
                }
            }
            else
            {
                result = avgFrameInterval;
                presentedIntervalGuessed = true;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AppendSuggestedVsyncReFix(ICollection<string> result, double presentedFrameTimeIntervalUsec,
                                                      double renderingRefreshIntervalUsec)
        {
            // Both arguments are rates, so the reciprocal of their gap is the seconds it takes to
            // drift by one frame. For example, 24.000 against 23.976 gives 1/0.024, about 41.7
            // seconds.
            double predictedCorrectionTime = 1/Math.Abs(
                presentedFrameTimeIntervalUsec - renderingRefreshIntervalUsec);
            double secondsForVsyncEffectCorrection = predictedCorrectionTime;
            string timeUnit = "second";

            // Scales the value into the largest unit it exceeds; a gap of 0.001 gives 1000
            // seconds, shown as 16.7 minute. A zero gap gives infinity, which takes the first
            // branch and prints 1.0 half-decade.
            if (secondsForVsyncEffectCorrection > 1000*365.25*86400)
            {
                secondsForVsyncEffectCorrection = 1;
                timeUnit = "half-decade";
            }
            else if (secondsForVsyncEffectCorrection > 365.25*86400)
            {
                secondsForVsyncEffectCorrection /= 365.25*86400;
                timeUnit = "year";
            }
            else if (secondsForVsyncEffectCorrection > 24*3600)
            {
                secondsForVsyncEffectCorrection /= 86400.0;
                timeUnit = "day";
            }
            else if (secondsForVsyncEffectCorrection > 3600)
            {
                secondsForVsyncEffectCorrection /= 3600.0;
                timeUnit = "hour";
            }
            else if (secondsForVsyncEffectCorrection > 60)
            {
                secondsForVsyncEffectCorrection /= 60.0;
                timeUnit = "minute";
            }

            // The hint says speed up when the predicted content rate exceeds the display rate, and
            // slow down otherwise, including when they are equal.
            var speedUp = presentedFrameTimeIntervalUsec > renderingRefreshIntervalUsec;
            result.Add(
                String.Format(" Sync Hint:      {0} a frame per {1:F1} {2}", speedUp ? "speed up" : "slow down",
                              secondsForVsyncEffectCorrection, timeUnit));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            // Zeroing the timestamp makes the next PaintPlayerStats call rebuild the lines,
            // provided the current tick count exceeds 250000.
            lastRefreshTick = 0;
        }

        #endregion
    }
}
