/*
 * Scaler settings that build separate luma and chroma scalers from the supplied custom linear
 * scalers.
 */
using System.Collections.Generic;
using Ixvanor;

namespace MediaPlayerDotNet.Config.Scaler
{
    public interface IScalerSettings
    {
        IScaler CreateLumaScaler(IList<ICustomLinearScaler> customScalers);

        IScaler CreateChromaScaler(IList<ICustomLinearScaler> customScalers);
    }
}
