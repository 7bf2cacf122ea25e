/*
 * Settings that build separate luma and chroma scalers, each call receiving a list of custom
 * linear scalers.
 */
using System.Collections.Generic;

namespace Ixvanor.Config.Scaler
{
    public interface IScalerSettings
    {
        IScaler CreateLumaScaler(IList<ICustomLinearScaler> customScalers);
        IScaler CreateChromaScaler(IList<ICustomLinearScaler> customScalers);
    }
}
