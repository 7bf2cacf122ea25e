using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Ixvanor.Config.Ditherer;
using Ixvanor.Config.Scaler;

namespace MediaPlayerDotNet.Frames.Options
{
    /// <summary>
    /// A page of the options dialog. The dialog hosts it and, on OK, asks it for the settings it
    /// stands for: a scaler page overrides GetScalerSettings, a ditherer page GetDithererSettings.
    /// The other one returns null.
    /// </summary>
    public class BaseFrame : UserControl
    {
        /// <summary>
        /// The dialog's handler, for a page to raise when the user changes one of its values.
        /// </summary>
        protected readonly EventHandler m_OnSettingsChangedHandler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BaseFrame()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BaseFrame(EventHandler onSettingsChangedHandler)
        {
            m_OnSettingsChangedHandler = onSettingsChangedHandler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IScalerSettings GetScalerSettings()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IDithererSettings GetDithererSettings()
        {
            return null;
        }
    }
}
