using Ixvanor.Config.Ditherer;
using Ixvanor.Config.Scaler;

namespace Ixvanor.Config
{
    /// <summary>
    /// The containers VideoRendererSettings starts with: each holds the scaler settings chosen for
    /// one of the four scaling jobs. The scaler starts null until one is chosen.
    /// </summary>
    public class LumaUpscalerSettings : IScalerSettingsContainer
    {
        public IScalerSettings Scaler { get; set; }
    }

    public class LumaDownscalerSettings : IScalerSettingsContainer
    {
        public IScalerSettings Scaler { get; set; }
    }

    public class ChromaUpscalerSettings : IScalerSettingsContainer
    {
        public IScalerSettings Scaler { get; set; }
    }

    public class ChromaDownscalerSettings : IScalerSettingsContainer
    {
        public IScalerSettings Scaler { get; set; }
    }

    /// <summary>
    /// Holds the ditherer settings chosen for the output; null until one is chosen.
    /// </summary>
    public class DitheringSettings : IDitheringSettingsContainer
    {
        public IDithererSettings Ditherer { get; set; }
    }
}
