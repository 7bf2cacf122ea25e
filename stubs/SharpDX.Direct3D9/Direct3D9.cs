// Stand-in for SharpDX.Direct3D9 (not served here): a plain device whose objects keep their sizes,
// formats and data in memory; nothing is drawn or presented.
using System;

namespace SharpDX.Direct3D9
{
    public class AdapterInformationEx
    {
    }

    public abstract class BaseTexture : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public class Texture : BaseTexture
    {
    }

    public class VolumeTexture : BaseTexture
    {
    }

    public class Surface : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public class Volume : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}
