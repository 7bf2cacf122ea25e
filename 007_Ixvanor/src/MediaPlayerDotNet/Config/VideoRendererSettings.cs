/*
 * Gathers the video renderer's options: adapter and frame composer choice, output levels and bit
 * depth, fullscreen and presentation switches, aspect ratio and letterboxing, queue and back
 * buffer sizes, and nested settings objects for luma and chroma scaling, dithering, fluid motion
 * and the render script. The constructor first tests f.au.dkt(8) and returns at once when it is
 * false; otherwise it calls CheckRuntime and InitializeSettings and then assigns every default.
 * Setters of the nested objects ignore null, so once filled those references stay non-null.
 */
using Ixvanor.D3D9VideoRenderer;

namespace MediaPlayerDotNet.Config
{
    public partial class VideoRendererSettings
    {
        private IScalerSettingsContainer lumaUpscaler;
        private IScalerSettingsContainer lumaDownscaler;
        private IScalerSettingsContainer chromaUpscaler;
        private IScalerSettingsContainer chromaDownscaler;
        private IDitheringSettingsContainer ditherer;
        private FluidMotionSettings fluidMotionSettings;
        private RenderScript renderScript;

        /// <summary>
        /// Value-typed fields like these take any value through their setters; only the seven
        /// reference-typed settings below reject null.
        /// </summary>
        private int adapterId;
        private FrameComposerType frameComposerType;

        private Ixvanor.YuvColorimetric outputLevels;
        private bool outputLimitedRange;
        private bool useFullScreenExclusiveMode;
        private bool useFlipEx;
        private bool debugDx11;

        private Ixvanor.BitDepth outputBitDepth;

        private bool useCustomAspectRatio;
        private int aspectRatioX;
        private int aspectRatioY;
        private FillMode letterBoxing;

        private int decoderQueueSize;
        private int renderQueueSize;
        private int windowedBackBufferSize;

        private int exclusiveBackBufferSize;
        private int fseReenterDelay;

        public VideoRendererSettings()
        {
            // When this check fails, the object keeps language defaults: null for every nested
            // settings object, zero for the sizes and aspect numbers, false for the switches and
            // the zero value of each enum, and neither CheckRuntime nor InitializeSettings runs.
            if (!f.au.dkt(8))
            {
                return;
            }
            CheckRuntime();
            // Runs before the assignments below, so each default set here replaces what
            // InitializeSettings may have given the same property.
            InitializeSettings(this);
            AdapterId = 0;
            FrameComposerType = FrameComposerType.Dx9;
            OutputLevels = Ixvanor.YuvColorimetric.Auto;
            OutputLimitedRange = false;
            UseFullScreenExclusiveMode = true;
            UseFlipEx = false;
            DebugDx11 = false;
            OutputBitDepth = Ixvanor.BitDepth.Bit8;
            UseCustomAspectRatio = false;
            // Together these give a 4:3 ratio, while UseCustomAspectRatio starts false.
            AspectRatioX = 4;
            AspectRatioY = 3;
            LetterBoxing = FillMode.Center;
            // Defaults are 16 for the decoder queue and 12 each for the render queue and both back
            // buffers; the properties do no range checks, so zero or negative values are stored as
            // given.
            DecoderQueueSize = 16;
            RenderQueueSize = 12;
            WindowedBackBufferSize = 12;
            ExclusiveBackBufferSize = 12;
            FseReenterDelay = 500;
            // Concrete scaler and dithering objects are stored through their interfaces, so a
            // caller may later swap in any other implementation, though not null.
            LumaUpscaler = new LumaUpscalerSettings();
            LumaDownscaler = new LumaDownscalerSettings();
            ChromaUpscaler = new ChromaUpscalerSettings();
            ChromaDownscaler = new ChromaDownscalerSettings();
            Ditherer = new DitheringSettings();
            // The FluidMotionSettings and RenderScript constructors each run their own
            // CheckRuntime and InitializeSettings, so building this object calls those a second
            // and third time.
            this.FluidMotionSettings = new FluidMotionSettings();
            this.RenderScript = new RenderScript();
        }

        public int AdapterId
        {
            get { return adapterId; }
            set { adapterId = value; }
        }

        public FrameComposerType FrameComposerType
        {
            get { return frameComposerType; }
            set { frameComposerType = value; }
        }

        public Ixvanor.YuvColorimetric OutputLevels
        {
            get { return outputLevels; }
            set { outputLevels = value; }
        }
        public bool OutputLimitedRange
        {
            get { return outputLimitedRange; }
            set { outputLimitedRange = value; }
        }

        public bool UseFullScreenExclusiveMode
        {
            get { return useFullScreenExclusiveMode; }
            set { useFullScreenExclusiveMode = value; }
        }

        public bool UseFlipEx
        {
            get { return useFlipEx; }
            set { useFlipEx = value; }
        }

        public bool DebugDx11
        {
            get { return debugDx11; }
            set { debugDx11 = value; }
        }

        public Ixvanor.BitDepth OutputBitDepth
        {
            get { return outputBitDepth; }
            set { outputBitDepth = value; }
        }

        public bool UseCustomAspectRatio
        {
            get { return useCustomAspectRatio; }
            set { useCustomAspectRatio = value; }
        }

        public int AspectRatioX
        {
            get { return aspectRatioX; }
            set { aspectRatioX = value; }
        }

        public int AspectRatioY
        {
            get { return aspectRatioY; }
            set { aspectRatioY = value; }
        }

        public FillMode LetterBoxing
        {
            get { return letterBoxing; }
            set { letterBoxing = value; }
        }

        public int DecoderQueueSize
        {
            get { return decoderQueueSize; }
            set { decoderQueueSize = value; }
        }

        public int RenderQueueSize
        {
            get { return renderQueueSize; }
            set { renderQueueSize = value; }
        }

        public int WindowedBackBufferSize
        {
            get { return windowedBackBufferSize; }
            set { windowedBackBufferSize = value; }
        }

        public int ExclusiveBackBufferSize
        {
            get { return exclusiveBackBufferSize; }
            set { exclusiveBackBufferSize = value; }
        }

        public int FseReenterDelay
        {
            get { return this.fseReenterDelay; }
            set { this.fseReenterDelay = value; }
        }

        public IScalerSettingsContainer LumaUpscaler
        {
            get { return this.lumaUpscaler; }
            // Assigning null is ignored and keeps the previous object. The field can still read
            // null only when the constructor returned early, since the setter stores nothing but
            // non-null values.
            set { if (value == null){return;}
                  this.lumaUpscaler = value; }
        }

        public IScalerSettingsContainer LumaDownscaler
        {
            get { return lumaDownscaler; }
            set { if (value == null){return;}
                  this.lumaDownscaler = value; }
        }

        public IScalerSettingsContainer ChromaUpscaler
        {
            get { return chromaUpscaler; }
            set { if (value == null){return;}
                  this.chromaUpscaler = value; }
        }

        public IScalerSettingsContainer ChromaDownscaler
        {
            get { return chromaDownscaler; }
            set { if (value == null){return;}
                  this.chromaDownscaler = value; }
        }

        public IDitheringSettingsContainer Ditherer
        {
            get { return this.ditherer; }
            set { if (value == null){return;}
                  this.ditherer = value; }
        }

        public FluidMotionSettings FluidMotionSettings
        {
            get { return this.fluidMotionSettings; }
            set { if (value == null){return;}
                  this.fluidMotionSettings = value; }
        }

        public RenderScript RenderScript
        {
            get { return renderScript; }
            set { if (value == null){return;}
                  this.renderScript = value; }
        }

        internal static void CheckRuntime()
        {
            g.bc.don();
        }
    }
}
