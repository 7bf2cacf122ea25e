using Ixvanor.D3D9VideoRenderer.Ditherer;

namespace Ixvanor.Config.Ditherer
{
    /// <summary>
    /// The choice of no dithering. It has no options, so the class name is the whole setting.
    /// </summary>
    public class DitherNoneSettings : IDithererSettings
    {
        public IDitherer CreateDitherer()
        {
            return new DitherNone();
        }
    }
}
