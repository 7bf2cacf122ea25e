using System.Collections.Generic;
using Ixvanor.D3D9VideoRenderer.Scaler;

namespace Ixvanor.Config.Scaler
{
    /// <summary>
    /// Chooses the bilinear scaler (BilinearLuma/BilinearChroma).
    /// It has no options, so the class alone is the setting; the custom scalers are not used.
    /// </summary>
    public class BilinearSettings : IScalerSettings
    {
        public IScaler CreateLumaScaler(IList<ICustomLinearScaler> customScalers)
        {
            return new BilinearLuma();
        }

        public IScaler CreateChromaScaler(IList<ICustomLinearScaler> customScalers)
        {
            return new BilinearChroma();
        }
    }
}
