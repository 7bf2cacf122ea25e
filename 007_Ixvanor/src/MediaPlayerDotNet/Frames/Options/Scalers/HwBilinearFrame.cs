/*
 * Derives from NoSettingsFrame and returns HwBilinearSettings from GetScalerSettings; each
 * constructor, with or without a change handler, calls Startup.Loader.Initialize.
 */
using System;
using System.Runtime.CompilerServices;
using Ixvanor.Config.Scaler;

namespace MediaPlayerDotNet.Frames.Options.Scalers
{
    public class HwBilinearFrame : NoSettingsFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HwBilinearFrame()
        {
            Startup.Loader.Initialize();
        }

        /// <summary>
        /// The handler goes to the NoSettingsFrame base constructor, which runs before
        /// Startup.Loader.Initialize in this body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HwBilinearFrame(EventHandler onSettingsChangedHandler)
            : base(onSettingsChangedHandler)
        {
            Startup.Loader.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IScalerSettings GetScalerSettings()
        {
            return new HwBilinearSettings();
        }
    }
}
