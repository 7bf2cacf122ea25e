using SharpDX.Direct3D11;
using SharpDX.Direct3D9;
using IDisposable = System.IDisposable;

namespace Ixvanor
{
    // A texture that can be rendered to
    public interface ITexture11 : ITargetTexture
    {
        /// <summary>
        /// Hides the base member with the concrete Direct3D 11 texture type.
        /// </summary>
        new Texture2D Texture2D { get; }
        RenderTargetView RenderTargetView { get; }
        ShaderResourceView ShaderResourceView { get; }
    }

    public interface ITexture2D : IBaseTexture
    {
        int Width { get; }
        int Height { get; }
    }

    public interface ITexture3D : IBaseTexture
    {
        int Width { get; }
        int Height { get; }
        int Depth { get; }
    }

    public interface ITexture3D11 : ITexture3D
    {
        Texture3D Texture3D { get; }
        ShaderResourceView ShaderResourceView { get; }
    }

    // A texture that can both be used as a source and a target
    public interface ITexture3DEx : ITargetTexture3D, ISourceTexture3D
    {
        /// <summary>
        /// Native handle that lets another device open the same volume texture.
        /// </summary>
        nint SharedHandle { get; }
        VolumeTexture Texture { get; }
        Volume Volume { get; }
        ITexture3D11 Texture3D11 { get; }
    }

    // A texture that can be passed around between devices
    public interface ITextureEx : ITargetTexture, ISourceTexture
    {
        /// <summary>
        /// Shared handle plus per-API views (Direct3D 9, Direct3D 11, OpenCL) of one texture, so
        /// each device uses it without copying.
        /// </summary>
        nint SharedHandle { get; }
        Texture Texture { get; }
        Surface Surface { get; }
        ITexture11 Texture11 { get; }
        IDisposable ClSurface { get; }
    }

    // A texture that can be rendered to
    public interface ITargetTexture : ITexture2D
    {
    }

    // A texture that can be read from
    public interface ISourceTexture : ITexture2D
    {
    }

    public interface ITargetTexture3D : ITexture3D
    {
    }

    public interface ISourceTexture3D : ITexture3D
    {
    }
}
