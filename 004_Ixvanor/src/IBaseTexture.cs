/*
 * Disposable texture base that exposes only its TextureFormat.
 */
using System;

namespace Ixvanor
{
    public interface IBaseTexture : IDisposable
    {
        TextureFormat Format { get; }
    }
}
