/*
 * Options frame for ordered dithering: with nothing to edit, asking it for settings just returns a
 * new ordered-dithering settings object.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using Ixvanor.Config.Ditherer;

#endregion

namespace MediaPlayerDotNet.Frames.Options.Ditherer
{
    public class DitherOrderedFrame : NoSettingsFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DitherOrderedFrame(EventHandler onSettingsChangedHandler) : base(onSettingsChangedHandler)
        {
            ap.gv.eit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IDithererSettings GetDithererSettings()
        {
            // A fresh object is made on every call, and the frame keeps no state to copy into it.
            return new DitherOrderedSettings();
        }
    }
}
