/*
 * Ditherer settings that can build the IDitherer they describe.
 */
using Ixvanor.D3D9VideoRenderer.Ditherer;

namespace MediaPlayerDotNet.Config.Ditherer
{
    public interface IDithererSettings
    {
        IDitherer CreateDitherer();
    }
}
