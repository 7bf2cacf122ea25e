/*
 * Marks an object that holds a readable and replaceable scaler settings slot.
 */
using MediaPlayerDotNet.Config.Scaler;

namespace MediaPlayerDotNet.Config
{
    public interface IScalerSettingsContainer
    {
        IScalerSettings Scaler { get; set; }
    }
}
