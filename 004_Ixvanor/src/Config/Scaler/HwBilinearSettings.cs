using System.Collections.Generic;
using Ixvanor.D3D9VideoRenderer.Scaler;

namespace Ixvanor.Config.Scaler
{
    /// <summary>
    /// Chooses the hardware bilinear scaler (HwBilinearLuma/HwBilinearChroma).
    /// It has no options, so the class alone is the setting; the custom scalers are not used.
    /// </summary>
    public class HwBilinearSettings : IScalerSettings
    {
        public IScaler CreateLumaScaler(IList<ICustomLinearScaler> customScalers)
        {
            return new HwBilinearLuma();
        }

        public IScaler CreateChromaScaler(IList<ICustomLinearScaler> customScalers)
        {
            return new HwBilinearChroma();
        }
    }
}
