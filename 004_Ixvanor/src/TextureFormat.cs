/*
 * Texture formats and channel selections. The RGBA names alias the first plain formats, so
 * Unorm8_RGBA equals Unorm8, and the one- and two-channel formats continue after Float32, starting
 * at 5.
 */
namespace Ixvanor
{
    public enum TextureFormat
    {
        Unorm10,
        Unorm8,
        Float16,
        Unorm16,
        Float32,
        Unorm8_RGBA = Unorm8,
        Float16_RGBA = Float16,
        Unorm16_RGBA = Unorm16,
        Float32_RGBA = Float32,

        Unorm8_R,
        Float16_R,
        Unorm16_R,
        Float32_R,

        Unorm8_RG,
        Float16_RG,
        Unorm16_RG,
        Float32_RG,
    }

    /// <summary>
    /// RedOnly and GreenBlueOnly alias LumaOnly and ChromaOnly (1 and 2), and RedGreenOnly follows
    /// the last alias, so it is 3.
    /// </summary>
    public enum TextureChannels
    {
        All,
        LumaOnly,
        ChromaOnly,
        RedOnly = LumaOnly,
        GreenBlueOnly = ChromaOnly,
        RedGreenOnly,
    }
}
