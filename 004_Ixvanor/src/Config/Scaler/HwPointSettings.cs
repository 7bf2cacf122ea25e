using System.Collections.Generic;
using Ixvanor.D3D9VideoRenderer.Scaler;

namespace Ixvanor.Config.Scaler
{
    /// <summary>
    /// Chooses the nearest neighbour scaler (HwPointLuma/HwPointChroma).
    /// It has no options, so the class alone is the setting; the custom scalers are not used.
    /// </summary>
    public class HwPointSettings : IScalerSettings
    {
        public IScaler CreateLumaScaler(IList<ICustomLinearScaler> customScalers)
        {
            return new HwPointLuma();
        }

        public IScaler CreateChromaScaler(IList<ICustomLinearScaler> customScalers)
        {
            return new HwPointChroma();
        }
    }
}
