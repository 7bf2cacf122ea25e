using Ixvanor.D3D9VideoRenderer.Ditherer;

namespace Ixvanor.Config.Ditherer
{
    /// <summary>
    /// The choice of ordered dithering. It has no options, so the class name is the whole setting.
    /// </summary>
    public class DitherOrderedSettings : IDithererSettings
    {
        public IDitherer CreateDitherer()
        {
            return new DitherOrdered();
        }
    }
}
