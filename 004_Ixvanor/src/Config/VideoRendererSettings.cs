/*
 * Holds the video renderer's settings: adapter and composer choice, output range and bit depth,
 * aspect ratio and letterboxing, queue and back buffer sizes, chroma handling, and the scaler,
 * dithering, fluid motion and render script sections. The constructor sets each default and
 * creates each section. The setters of all seven sections ignore null, so those sections stay
 * non-null for the object's whole life. Small classes for fluid motion options, the render script
 * and a custom linear scaler follow in the same file.
 */
using System;
using System.Drawing;

namespace Ixvanor.Config
{
    public class VideoRendererSettings
    {
        /// <summary>
        /// Defaults: adapter 0, the Direct3D9Ex composer, 8-bit output, and a 4:3 custom ratio with
        /// UseCustomAspectRatio off. The decoder queue is 16, the render queue and both back
        /// buffers are 12, and FseReenterDelay is 500.
        /// </summary>
        public VideoRendererSettings()
        {
            AdapterId = 0;
            FrameComposerType = FrameComposerType.Direct3D9Ex;
            OutputLevels = YuvColorimetric.Auto;
            OutputLimitedRange = false;
            UseFullScreenExclusiveMode = true;
            UseFlipEx = true;
            NoWindowedVSync = false;
            DebugDx11 = false;
            ForceAltOclInterop = true;
            OutputBitDepth = BitDepth.EightBits;
            UseCustomAspectRatio = false;
            AspectRatioX = 4;
            AspectRatioY = 3;
            LetterBoxing = FillMode.ApplyLetterBoxing;
            // These sizes are plain ints with no range check here; any value assigned is stored as
            // is.
            DecoderQueueSize = 16;
            RenderQueueSize = 12;
            WindowedBackBufferSize = 12;
            ExclusiveBackBufferSize = 12;
            FseReenterDelay = 500;
            RenderQuality = RenderQuality.Quality;
            ImproveChromaReconstruction = true;
            ChromaOffset420 = new PointF(-0.25f, 0);
            ChromaOffset422 = new PointF(-0.25f, 0);
            LumaUpscaler = new LumaUpscalerSettings();
            LumaDownscaler = new LumaDownscalerSettings();
            ChromaUpscaler = new ChromaUpscalerSettings();
            ChromaDownscaler = new ChromaDownscalerSettings();
            Ditherer = new DitheringSettings();
            FluidMotionSettings = new FluidMotionSettings();
            RenderScript = new RenderScript();
        }

        public int AdapterId { get; set; }
        public FrameComposerType FrameComposerType { get; set; }
        public YuvColorimetric OutputLevels { get; set; }
        public bool OutputLimitedRange { get; set; }
        public bool UseFullScreenExclusiveMode { get; set; }
        public bool UseFlipEx { get; set; }
        public bool DebugDx11 { get; set; }
        public BitDepth OutputBitDepth { get; set; }
        public bool UseCustomAspectRatio { get; set; }
        public int AspectRatioX { get; set; }
        public int AspectRatioY { get; set; }
        public FillMode LetterBoxing { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null until a rectangle is assigned.
        /// </summary>
        public Rectangle? CustomFillRectangle { get; set; }
        public int DecoderQueueSize { get; set; }
        public int RenderQueueSize { get; set; }
        public int WindowedBackBufferSize { get; set; }
        public int ExclusiveBackBufferSize { get; set; }
        public int FseReenterDelay { get; set; }
        public RenderQuality RenderQuality { get; set; }
        public bool ImproveChromaReconstruction { get; set; }
        public PointF ChromaOffset420 { get; set; }
        public PointF ChromaOffset422 { get; set; }
        public bool NoWindowedVSync { get; set; }
        public bool ForceAltOclInterop { get; set; }

        /// <summary>
        /// The constructor assigns a default container. Null assignments are ignored, so it can
        /// never be cleared.
        /// </summary>
        private IScalerSettingsContainer m_LumaUpscaler;

        public IScalerSettingsContainer LumaUpscaler
        {
            get { return m_LumaUpscaler; }
            set
            {
                if (value == null)
                    return;

                m_LumaUpscaler = value;
            }
        }

        /// <summary>
        /// Has the same null-ignoring setter as LumaUpscaler; the constructor fills it with a
        /// LumaDownscalerSettings.
        /// </summary>
        private IScalerSettingsContainer m_LumaDownscaler;

        public IScalerSettingsContainer LumaDownscaler
        {
            get { return m_LumaDownscaler; }
            set
            {
                if (value == null)
                    return;

                m_LumaDownscaler = value;
            }
        }

        /// <summary>
        /// Starts as a ChromaUpscalerSettings; assigning null leaves the current one in place.
        /// </summary>
        private IScalerSettingsContainer m_ChromaUpscaler;

        public IScalerSettingsContainer ChromaUpscaler
        {
            get { return m_ChromaUpscaler; }
            set
            {
                if (value == null)
                    return;

                m_ChromaUpscaler = value;
            }
        }

        /// <summary>
        /// Starts as a ChromaDownscalerSettings and, like the other scaler slots, cannot be cleared
        /// with null.
        /// </summary>
        private IScalerSettingsContainer m_ChromaDownscaler;

        public IScalerSettingsContainer ChromaDownscaler
        {
            get { return m_ChromaDownscaler; }
            set
            {
                if (value == null)
                    return;

                m_ChromaDownscaler = value;
            }
        }

        /// <summary>
        /// The same null-ignoring rule applies here, and the constructor assigns a default too.
        /// </summary>
        private IDitheringSettingsContainer m_Ditherer;

        public IDitheringSettingsContainer Ditherer
        {
            get { return m_Ditherer; }
            set
            {
                if (value == null)
                    return;

                m_Ditherer = value;
            }
        }

        /// <summary>
        /// Ignores null like the scaler slots; it starts as a FluidMotionSettings with Active on
        /// and both limiting flags off.
        /// </summary>
        private FluidMotionSettings m_FluidMotionSettings;

        public FluidMotionSettings FluidMotionSettings
        {
            get { return m_FluidMotionSettings; }
            set
            {
                if (value == null)
                    return;

                m_FluidMotionSettings = value;
            }
        }

        /// <summary>
        /// Ignores null and starts as a RenderScript with an empty Guid; to reset it, assign a new
        /// RenderScript rather than null.
        /// </summary>
        private RenderScript m_RenderScript;

        public RenderScript RenderScript
        {
            get { return m_RenderScript; }
            set
            {
                if (value == null)
                    return;

                m_RenderScript = value;
            }
        }
    }

    /// <summary>
    /// Fluid motion options: on by default, with both restricting flags off.
    /// </summary>
    public class FluidMotionSettings
    {
        public FluidMotionSettings()
        {
            Active = true;
            OnlyWhenRateLessThanHalfDisplay = false;
            ExceptMultiples = false;
        }

        public bool Active { get; set; }
        public bool OnlyWhenRateLessThanHalfDisplay { get; set; }
        public bool ExceptMultiples { get; set; }
    }

    /// <summary>
    /// Stores the render script choice as a Guid, empty by default, plus a public SettingsChanged
    /// field that starts false.
    /// </summary>
    public class RenderScript
    {
        public RenderScript()
        {
            Guid = Guid.Empty;
        }

        public bool SettingsChanged;

        public Guid Guid { get; set; }
    }

    /// <summary>
    /// Holds only a Guid, which the constructor sets to Guid.Empty.
    /// </summary>
    public class CustomLinearScaler
    {
        public CustomLinearScaler()
        {
            Guid = Guid.Empty;
        }

        public Guid Guid { get; set; }
    }
}
