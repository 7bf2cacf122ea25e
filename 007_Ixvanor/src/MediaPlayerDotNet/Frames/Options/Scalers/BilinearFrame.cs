/*
 * Derives from NoSettingsFrame to supply bilinear scaler settings; both constructors call
 * Startup.Loader.Initialize, and GetScalerSettings hands back a new BilinearSettings object.
 */
using System;
using System.Runtime.CompilerServices;
using Ixvanor.Config.Scaler;

namespace MediaPlayerDotNet.Frames.Options.Scalers
{
    public class BilinearFrame : NoSettingsFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BilinearFrame()
        {
            Startup.Loader.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BilinearFrame(EventHandler onSettingsChangedHandler)
            : base(onSettingsChangedHandler)
        {
            Startup.Loader.Initialize();
        }

        /// <summary>
        /// Each call builds a new BilinearSettings, so no two callers share one instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IScalerSettings GetScalerSettings()
        {
            return new BilinearSettings();
        }
    }
}
