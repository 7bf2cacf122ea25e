/*
 * Derives from NoSettingsFrame; GetScalerSettings returns HwPointSettings, and both constructors
 * call Startup.Loader.Initialize once any base construction has finished.
 */
using System;
using System.Runtime.CompilerServices;
using Ixvanor.Config.Scaler;

namespace MediaPlayerDotNet.Frames.Options.Scalers
{
    public class NearestNeighbourFrame : NoSettingsFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NearestNeighbourFrame()
        {
            Startup.Loader.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NearestNeighbourFrame(EventHandler onSettingsChangedHandler)
            : base(onSettingsChangedHandler)
        {
            Startup.Loader.Initialize();
        }

        /// <summary>
        /// Each call creates a new HwPointSettings instance, so changes to one returned object
        /// never reach objects from later calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IScalerSettings GetScalerSettings()
        {
            return new HwPointSettings();
        }
    }
}
