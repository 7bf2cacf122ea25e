using System;

namespace Ixvanor.DxvaHd
{
    /// <summary>
    /// Represents a managed wrapper to the DXVA-HD services.
    /// </summary>
    public interface IDxvaHd : IDisposable
    {
        /// <summary>
        /// Render a source texture to a target texture.
        /// </summary>
        /// <param name="source">The source texture</param>
        /// <param name="target">The target texture</param>
        void Render(ITexture2D source, ITargetTexture target);
    }

    /// <summary>
    /// The DXVA-HD algorithm to use for resizing and colour conversion.
    /// </summary>
    public enum DxvaHdQuality
    {
        /// <summary>
        /// Algorithm choices given to DXVA-HD; Normal is 0 and so the default.
        /// </summary>
        Normal,

        Speed,

        Quality
    }
}
