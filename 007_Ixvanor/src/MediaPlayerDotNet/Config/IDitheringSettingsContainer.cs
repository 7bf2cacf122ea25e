/*
 * Marks an object that holds a readable and replaceable ditherer settings slot.
 */
using MediaPlayerDotNet.Config.Ditherer;

namespace MediaPlayerDotNet.Config
{
    public interface IDitheringSettingsContainer
    {
        IDithererSettings Ditherer { get; set; }
    }
}
