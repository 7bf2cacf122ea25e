/*
 * Frame composer back ends. Values are pinned explicitly from 0 to 3, so reordering the members
 * would not renumber them.
 */
namespace Ixvanor
{
    using System.ComponentModel;

    public enum FrameComposerType
    {
        [Description("Direct3D 9Ex")]
        Direct3D9Ex = 0,
        [Description("Direct3D 10.1")]
        Direct3D10 = 1,
        [Description("Direct3D 11")]
        Direct3D11 = 2,
        [Description("Software")]
        Software = 3
    }
}
