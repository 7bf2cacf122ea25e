// Stand-in for SharpDX.Direct3D9 (not served here): a plain device whose objects keep their sizes,
// formats and data in memory; nothing is drawn or presented. This file: textures,
// surfaces, volumes and adapter information (the other files beside it: the device, shaders, fonts).
using System;

namespace SharpDX.Direct3D9
{
    public abstract class Resource : DisposeBase
    {
        protected Resource(Device device)
        {
            Device = device;
        }

        public Device Device { get; private set; }

        /// <summary>
        /// These objects live in managed memory and have no native interface.
        /// </summary>
        public IntPtr NativePointer
        {
            // Always zero here, whereas a SharpDX resource's NativePointer is the address of its
            // COM interface.
            get { return IntPtr.Zero; }
        }
    }

    public abstract class BaseTexture : Resource
    {
        protected BaseTexture(Device device, int levelCount) : base(device)
        {
            LevelCount = levelCount;
        }

        public int LevelCount { get; private set; }
    }

    public class Texture : BaseTexture
    {
        private readonly PixelMemory[] m_Levels;

        /// <summary>
        /// A levelCount of zero gives one level here, whereas Direct3D then builds the whole chain
        /// down to 1x1 (nine levels for 256x64). The pool is ignored.
        /// </summary>
        public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool,
            ref IntPtr sharedHandle)
            : base(device, Math.Max(levelCount, 1))
        {
            Usage = usage;
            m_Levels = new PixelMemory[LevelCount];
            m_Levels[0] = PixelMemory.Open(width, height, 1, format, ref sharedHandle);
            for (var i = 1; i < LevelCount; i++)
            {
                var none = IntPtr.Zero;
                m_Levels[i] = PixelMemory.Open(Math.Max(1, width >> i), Math.Max(1, height >> i), 1, format, ref none);
            }
        }

        public Usage Usage { get; private set; }

        public Surface GetSurfaceLevel(int level)
        {
            return new Surface(Device, m_Levels[level].AddReference());
        }

        public SurfaceDescription GetLevelDescription(int level)
        {
            var memory = m_Levels[level];
            return new SurfaceDescription
            {
                Format = memory.Format,
                Width = memory.Width,
                Height = memory.Height,
                Usage = Usage,
            };
        }

        protected override void Dispose(bool disposing)
        {
            foreach (var level in m_Levels)
                level.Release();
        }
    }

    public class VolumeTexture : BaseTexture
    {
        private readonly PixelMemory m_Memory;

        /// <summary>
        /// levelCount is ignored and one level is always made, unlike Direct3D, which builds the
        /// requested mip levels.
        /// </summary>
        public VolumeTexture(Device device, int width, int height, int depth, int levelCount, Usage usage,
            Format format, Pool pool, ref IntPtr sharedHandle)
            : base(device, 1)
        {
            m_Memory = PixelMemory.Open(width, height, depth, format, ref sharedHandle);
        }

        public Volume GetVolumeLevel(int level)
        {
            if (level != 0)
                throw new ArgumentOutOfRangeException("level");
            return new Volume(Device, m_Memory.AddReference());
        }

        public VolumeDescription GetLevelDescription(int level)
        {
            if (level != 0)
                throw new ArgumentOutOfRangeException("level");
            return new VolumeDescription
            {
                Format = m_Memory.Format,
                Width = m_Memory.Width,
                Height = m_Memory.Height,
                Depth = m_Memory.Depth,
            };
        }

        protected override void Dispose(bool disposing)
        {
            m_Memory.Release();
        }
    }

    public class Surface : Resource
    {
        private readonly PixelMemory m_Memory;

        internal Surface(Device device, PixelMemory memory) : base(device)
        {
            m_Memory = memory;
        }

        internal PixelMemory Memory
        {
            get { return m_Memory; }
        }

        public SurfaceDescription Description
        {
            get
            {
                return new SurfaceDescription {Format = m_Memory.Format, Width = m_Memory.Width, Height = m_Memory.Height};
            }
        }

        /// <summary>
        /// Flags such as Discard are ignored: the rectangle always points at the same stored
        /// pixels, and UnlockRectangle does nothing.
        /// </summary>
        public DataRectangle LockRectangle(LockFlags flags)
        {
            return new DataRectangle(m_Memory.Data, m_Memory.RowPitch);
        }

        public void UnlockRectangle()
        {
        }

        protected override void Dispose(bool disposing)
        {
            m_Memory.Release();
        }
    }

    public class Volume : Resource
    {
        private readonly PixelMemory m_Memory;

        internal Volume(Device device, PixelMemory memory) : base(device)
        {
            m_Memory = memory;
        }

        public DataBox LockBox(LockFlags flags)
        {
            return new DataBox(m_Memory.Data, m_Memory.RowPitch, m_Memory.SlicePitch);
        }

        public void UnlockBox()
        {
        }

        protected override void Dispose(bool disposing)
        {
            m_Memory.Release();
        }
    }

    public class AdapterInformationEx
    {
        internal AdapterInformationEx(int adapter, AdapterDetails details)
        {
            Adapter = adapter;
            Details = details;
        }

        public int Adapter { get; private set; }
        public AdapterDetails Details { get; private set; }
    }
}
