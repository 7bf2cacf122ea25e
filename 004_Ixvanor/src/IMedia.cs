/*
 * Disposable media handle that exposes only its file name; IPlayerControl.LoadMedia returns it.
 */
namespace Ixvanor
{
    using System;

    public interface IMedia : IDisposable
    {
        string Filename { get; }
    }
}
