/*
 * Two small interfaces for objects that hold a replaceable scaler or ditherer settings object,
 * readable and writable.
 */
using Ixvanor.Config.Ditherer;
using Ixvanor.Config.Scaler;

namespace Ixvanor.Config
{
    public interface IScalerSettingsContainer
    {
        IScalerSettings Scaler { get; set; }
    }

    public interface IDitheringSettingsContainer
    {
        IDithererSettings Ditherer { get; set; }
    }
}
