/*
 * Options frame for the no-dithering choice: it has no settings to edit, and when asked it returns
 * a new settings object naming that ditherer.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using Ixvanor.Config.Ditherer;

#endregion

namespace MediaPlayerDotNet.Frames.Options.Ditherer
{
    public class DitherNoneFrame : NoSettingsFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DitherNoneFrame(EventHandler onSettingsChangedHandler) : base(onSettingsChangedHandler)
        {
            ap.gv.eit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IDithererSettings GetDithererSettings()
        {
            // Each call builds a new instance, so no two callers share one settings object.
            return new DitherNoneSettings();
        }
    }
}
