/*
 * Common base for ditherer option frames, offering a parameterless constructor and one that passes
 * a settings-changed handler on to BaseFrame.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;

#endregion

namespace MediaPlayerDotNet.Frames.Options.Ditherer
{
    public class DithererBaseFrame : BaseFrame
    {
        /// <summary>
        /// This form passes no handler, so BaseFrame's own parameterless constructor runs instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DithererBaseFrame()
        {
            ap.gv.eit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DithererBaseFrame(EventHandler onSettingsChangedHandler) : base(onSettingsChangedHandler)
        {
            ap.gv.eit();
        }
    }
}
