using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MediaPlayerDotNet.Frames.Options
{
    /// <summary>
    /// A page for a method that has nothing to set: it only says so, and the type of the settings
    /// object the derived page returns is the whole choice.
    /// </summary>
    public class NoSettingsFrame : BaseFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NoSettingsFrame()
        {
            AddLabel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NoSettingsFrame(EventHandler onSettingsChangedHandler) : base(onSettingsChangedHandler)
        {
            AddLabel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddLabel()
        {
            Controls.Add(new Label
            {
                AutoSize = true,
                Location = new Point(0, 0),
                Text = "This method has no settings."
            });
        }
    }
}
