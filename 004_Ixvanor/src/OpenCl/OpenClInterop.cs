/*
 * Reads OpenCL device properties and creates OpenCL buffers from managed arrays by calling
 * straight into OpenCL.dll. OpenClDeviceInfo holds a device handle and exposes each property as a
 * getter. Each getter passes a fixed clGetDeviceInfo key to one of the typed readers in
 * OpenClInteropHelpers. Nothing is cached, so every property access makes fresh native calls.
 * Variable-length properties take two calls: GetPropertySize asks for the byte length with no
 * buffer, then ReadProperty fills a buffer of that length. Any status other than Success from the
 * device-info call is raised as an OpenClException that carries the code.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Text;
using SharpDX;

#endregion

namespace Ixvanor.OpenCl
{
    /// <summary>
    /// Wraps a device handle obtained elsewhere and never releases it. Assigning DeviceId sends all
    /// later reads to the new handle.
    /// </summary>
    public class OpenClDeviceInfo
    {
        public OpenClDeviceInfo(IntPtr deviceId)
        {
            DeviceId = deviceId;
        }

        public IntPtr DeviceId { get; set; }

        /// <summary>
        /// The value is read as 64 bits and cast straight to DeviceType, with no check that it
        /// names a defined member.
        /// </summary>
        public DeviceType DeviceType
        {
            get { return (DeviceType) OpenClInteropHelpers.ReadULong(DeviceId, 0x1000); }
        }

        public uint VendorId
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1001); }
        }

        public uint MaxComputeUnits
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1002); }
        }

        public uint MaxWorkItemDimensions
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1003); }
        }

        /// <summary>
        /// Returns one entry per dimension. The entry count comes from the byte size the driver
        /// reports divided by the pointer size, so 24 bytes in a 64-bit process give three entries.
        /// </summary>
        public IntPtr[] MaxWorkItemSizes
        {
            get { return OpenClInteropHelpers.ReadIntPtrArray(DeviceId, 0x1005); }
        }

        /// <summary>
        /// Read as a native-sized integer, 4 bytes in a 32-bit process and 8 in a 64-bit one, then
        /// widened to long. The other size-typed properties below follow the same path.
        /// </summary>
        public long MaxWorkGroupSize
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1004).ToInt64(); }
        }

        public uint PreferredVectorWidthChar
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1006); }
        }

        public uint PreferredVectorWidthShort
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1007); }
        }

        public uint PreferredVectorWidthInt
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1008); }
        }

        public uint PreferredVectorWidthLong
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1009); }
        }

        public uint PreferredVectorWidthFloat
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x100A); }
        }

        public uint PreferredVectorWidthDouble
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x100B); }
        }

        public uint PreferredVectorWidthHalf
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1034); }
        }

        public uint MaxClockFrequency
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x100C); }
        }

        public uint AddressBits
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x100D); }
        }

        public ulong MaxMemAllocSize
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x1010); }
        }

        /// <summary>
        /// True only when the driver reports exactly 1; see ReadBool.
        /// </summary>
        public bool ImageSupport
        {
            get { return OpenClInteropHelpers.ReadBool(DeviceId, 0x1016); }
        }

        public uint MaxReadImageArgs
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x100E); }
        }

        public uint MaxWriteImageArgs
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x100F); }
        }

        public long Image2DMaxWidth
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1011).ToInt64(); }
        }

        public long Image2DMaxHeight
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1012).ToInt64(); }
        }

        public long Image3DMaxWidth
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1013).ToInt64(); }
        }

        public long Image3DMaxHeight
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1014).ToInt64(); }
        }

        public long Image3DMaxDepth
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1015).ToInt64(); }
        }

        public uint MaxSamplers
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1018); }
        }

        public long MaxParameterSize
        {
            get { return OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1017).ToInt64(); }
        }

        public uint MemBaseAddrAlign
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1019); }
        }

        public uint MinDataTypeAlignSize
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x101A); }
        }

        public FpConfig SingleFpConfig
        {
            // Read as 64 bits and cast to FpConfig without checking for bits the enum does not
            // define.
            get { return (FpConfig) OpenClInteropHelpers.ReadULong(DeviceId, 0x101B); }
        }

        public DeviceMemCacheType GlobalMemCacheType
        {
            get { return (DeviceMemCacheType) OpenClInteropHelpers.ReadUInt(DeviceId, 0x101C); }
        }

        public uint GlobalMemCacheLineSize
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x101D); }
        }

        public ulong GlobalMemCacheSize
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x101E); }
        }
        
        public ulong GlobalMemSize
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x101F); }
        }

        public ulong MaxConstantBufferSize
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x1020); }
        }

        public uint MaxConstantArgs
        {
            get { return OpenClInteropHelpers.ReadUInt(DeviceId, 0x1021); }
        }

        public DeviceLocalMemType LocalMemType
        {
            get { return (DeviceLocalMemType) OpenClInteropHelpers.ReadUInt(DeviceId, 0x1022); }
        }

        public ulong LocalMemSize
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x1023); }
        }

        public bool ErrorCorrectionSupport
        {
            get { return OpenClInteropHelpers.ReadBool(DeviceId, 0x1024); }
        }

        public bool HostUnifiedMemory
        {
            get { return OpenClInteropHelpers.ReadBool(DeviceId, 0x1035); }
        }

        public ulong ProfilingTimerResolution
        {
            // Read as a native-sized integer like the size properties, then converted to ulong
            // through long.
            get { return (ulong) OpenClInteropHelpers.ReadIntPtr(DeviceId, 0x1025).ToInt64(); }
        }

        public bool EndianLittle
        {
            get { return OpenClInteropHelpers.ReadBool(DeviceId, 0x1026); }
        }

        public bool Available
        {
            get { return OpenClInteropHelpers.ReadBool(DeviceId, 0x1027); }
        }

        public bool CompilerAvailable
        {
            get { return OpenClInteropHelpers.ReadBool(DeviceId, 0x1028); }
        }

        public ulong ExecutionCapabilities
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x1029); }
        }

        public ulong QueueProperties
        {
            get { return OpenClInteropHelpers.ReadULong(DeviceId, 0x102A); }
        }

        /// <summary>
        /// Decoded as UTF-8 and cut at the first NUL; see ReadString. Every string property below
        /// is read the same way.
        /// </summary>
        public string Name
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x102B); }
        }

        public string Vendor
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x102C); }
        }

        public string DriverVersion
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x102D); }
        }

        public string Profile
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x102E); }
        }

        public string Version
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x102F); }
        }

        public string OpenClCVersion
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x103D); }
        }

        public string Extensions
        {
            get { return OpenClInteropHelpers.ReadString(DeviceId, 0x1030); }
        }
    }

    /// <summary>
    /// Static wrappers over the OpenCL entry points. The device readers all go through
    /// GetDeviceInfo and throw on failure, while CreateBuffer reports failure only through its out
    /// error code.
    /// </summary>
    public class OpenClInteropHelpers
    {
        /// <summary>
        /// The size parameters are IntPtr so they match the native size_t width in both 32-bit and
        /// 64-bit processes.
        /// </summary>
        [DllImport("OpenCL.dll")]
        private static extern unsafe int clGetDeviceInfo(
            IntPtr device,
            uint paramName,
            IntPtr paramValueSize,
            void* paramValue,
            out IntPtr paramValueSizeRet);

        [DllImport("OpenCL.dll")]
        private static extern unsafe IntPtr clCreateBuffer(
            IntPtr context,
            MemFlags flags,
            IntPtr size,
            void* hostPtr,
            out ErrorCode errorCode);

        [DllImport("OpenCL.dll")]
        private static extern unsafe int clEnqueueWriteBuffer(
            IntPtr cmdQueue,
            IntPtr buffer,
            uint blocking,
            IntPtr offset,
            IntPtr cb,
            void* ptr,
            uint eventCount,
            IntPtr* events,
            IntPtr* outEvent);

        [DllImport("OpenCL.dll")]
        private static extern ErrorCode clReleaseMemObject(IntPtr memobj);

        /// <summary>
        /// Each CreateBuffer overload pins the array only for the native call. It passes the pinned
        /// address as the host pointer and the byte length as element count times element size.
        /// Here sizeof(bool) is the 1-byte managed size of the pinned elements, whereas
        /// Marshal.SizeOf(typeof(bool)) reports 4. A null array throws NullReferenceException at
        /// data.Length. An empty array passes a null pointer with size zero.
        /// </summary>
        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, bool[] data,
            out ErrorCode errorCode)
        {
            fixed (bool* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*sizeof (bool)),
                    p, out errorCode);
                return result;
            }
        }

        /// <summary>
        /// sizeof(char) is 2, the UTF-16 element size of the pinned array, so 10 chars give a
        /// 20-byte buffer.
        /// </summary>
        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, char[] data,
            out ErrorCode errorCode)
        {
            fixed (char* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*sizeof (char)),
                    p, out errorCode);
                return result;
            }
        }

        /// <summary>
        /// One byte per element, so the buffer size equals data.Length.
        /// </summary>
        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, byte[] data,
            out ErrorCode errorCode)
        {
            fixed (byte* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (byte))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, sbyte[] data,
            out ErrorCode errorCode)
        {
            fixed (sbyte* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (sbyte))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, ushort[] data,
            out ErrorCode errorCode)
        {
            fixed (ushort* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (ushort))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, short[] data,
            out ErrorCode errorCode)
        {
            fixed (short* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (short))),
                    p, out errorCode);
                return result;
            }
        }

        /// <summary>
        /// Marshal.SizeOf matches the in-memory element size for these primitive types, so 100 ints
        /// give 400 bytes.
        /// </summary>
        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, int[] data,
            out ErrorCode errorCode)
        {
            fixed (int* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (int))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, uint[] data,
            out ErrorCode errorCode)
        {
            fixed (uint* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (uint))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, long[] data,
            out ErrorCode errorCode)
        {
            fixed (long* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (long))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, ulong[] data,
            out ErrorCode errorCode)
        {
            fixed (ulong* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (ulong))),
                    p, out errorCode);
                return result;
            }
        }

        /// <summary>
        /// Half comes from SharpDX, and its marshalled size sets the byte count per element.
        /// </summary>
        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, Half[] data,
            out ErrorCode errorCode)
        {
            fixed (Half* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (Half))),
                    p, out errorCode);
                return result;
            }
        }

        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, float[] data,
            out ErrorCode errorCode)
        {
            fixed (float* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (float))),
                    p, out errorCode);
                return result;
            }
        }

        /// <summary>
        /// For example, 16 doubles give a 128-byte buffer.
        /// </summary>
        public static unsafe IntPtr CreateBuffer(IntPtr context, MemFlags flags, double[] data,
            out ErrorCode errorCode)
        {
            fixed (double* p = data)
            {
                var result = clCreateBuffer(context, flags,
                    new IntPtr(data.Length*Marshal.SizeOf(typeof (double))),
                    p, out errorCode);
                return result;
            }
        }

        /// <summary>
        /// Reads the value as a 32-bit unsigned integer. Only 1 maps to true, so 0 and any other
        /// value give false.
        /// </summary>
        public static bool ReadBool(IntPtr deviceId, uint key)
        {
            return ReadUInt(deviceId, key) == 1;
        }

        /// <summary>
        /// Makes two native calls: GetPropertySize learns the byte length, then ReadProperty fills
        /// an array of exactly that length while it is pinned. A zero-length property gives an
        /// empty array.
        /// </summary>
        public static unsafe byte[] ReadBytes(IntPtr deviceId, uint key)
        {
            var size = GetPropertySize(deviceId, key);
            var value = new byte[size.ToInt64()];
            fixed (byte* p = value)
            {
                ReadProperty(deviceId, key, size, p);
            }
            return value;
        }

        /// <summary>
        /// Uses the same two-call read as ReadBytes, then decodes the bytes as UTF-8. The bytes may
        /// end in a NUL, so the text is cut at the first one: the bytes for "GPU\0" give "GPU".
        /// With no NUL, the whole decoded text is returned.
        /// </summary>
        public static unsafe string ReadString(IntPtr deviceId, uint key)
        {
            var size = GetPropertySize(deviceId, key);
            var value = new byte[size.ToInt64()];
            fixed (byte* p = value)
            {
                ReadProperty(deviceId, key, size, p);
            }
            var str = Encoding.UTF8.GetString(value);
            var end = str.IndexOf('\0');
            if (end < 0)
                return str;
            return str.Substring(0, end);
        }

        /// <summary>
        /// The fixed-size readers pass the address of a local and its exact size, so the driver
        /// writes straight into the value that is returned.
        /// </summary>
        public static unsafe int ReadInt(IntPtr deviceId, uint key)
        {
            var value = new int();
            ReadProperty(deviceId, key, new IntPtr(sizeof (int)), &value);
            return value;
        }

        public static unsafe uint ReadUInt(IntPtr deviceId, uint key)
        {
            var value = new uint();
            ReadProperty(deviceId, key, new IntPtr(sizeof (uint)), &value);
            return value;
        }

        public static unsafe long ReadLong(IntPtr deviceId, uint key)
        {
            var value = new long();
            ReadProperty(deviceId, key, new IntPtr(sizeof (long)), &value);
            return value;
        }

        public static unsafe ulong ReadULong(IntPtr deviceId, uint key)
        {
            var value = new ulong();
            ReadProperty(deviceId, key, new IntPtr(sizeof (ulong)), &value);
            return value;
        }

        /// <summary>
        /// The size passed is sizeof(IntPtr), which follows the process's pointer width and so
        /// matches native size_t properties.
        /// </summary>
        public static unsafe IntPtr ReadIntPtr(IntPtr deviceId, uint key)
        {
            var value = new IntPtr();
            ReadProperty(deviceId, key, new IntPtr(sizeof (IntPtr)), &value);
            return value;
        }

        /// <summary>
        /// Calls GetPropertySize to get the count, and ReadBytes then queries the size again and
        /// reads the raw bytes. Those bytes are reinterpreted as an array of pointers. For example,
        /// 12 bytes in a 32-bit process give count 3 and three entries. Bytes beyond a whole
        /// multiple of the pointer size are dropped by the integer division.
        /// </summary>
        public static unsafe IntPtr[] ReadIntPtrArray(IntPtr deviceId, uint key)
        {
            var size = GetPropertySize(deviceId, key);
            var count = size.ToInt64()/sizeof (IntPtr);
            var result = new IntPtr[count];
            var data = ReadBytes(deviceId, key);
            fixed (byte* b = data)
            {
                var ptr = (void**) b;
                for (var i = 0; i < count; i++)
                {
                    result[i] = new IntPtr(ptr[i]);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Casts the raw int status to ErrorCode so callers can compare it with ErrorCode.Success.
        /// </summary>
        private static unsafe ErrorCode GetDeviceInfo(IntPtr device, uint paramName, IntPtr paramValueSize,
            void* paramValue, out IntPtr paramValueSizeRet)
        {
            return (ErrorCode) clGetDeviceInfo(device, paramName, paramValueSize, paramValue, out paramValueSizeRet);
        }

        /// <summary>
        /// Passes size zero and a null buffer, so the native call only reports the required byte
        /// count through size.
        /// </summary>
        private static unsafe IntPtr GetPropertySize(IntPtr deviceId, uint key)
        {
            IntPtr size;
            var result = GetDeviceInfo(deviceId, key, IntPtr.Zero, null, out size);
            if (result != ErrorCode.Success)
            {
                throw new OpenClException("Unable to get device info for device " + deviceId, result);
            }
            return size;
        }

        /// <summary>
        /// keyLength is the byte size of pBuffer. The caller must supply a buffer at least that
        /// large that stays pinned or on the stack for the call. The size reported back is
        /// discarded.
        /// </summary>
        private static unsafe void ReadProperty(IntPtr deviceId, uint key, IntPtr keyLength, void* pBuffer)
        {
            IntPtr size;
            var result = GetDeviceInfo(deviceId, key, keyLength, pBuffer, out size);
            if (result != ErrorCode.Success)
            {
                throw new OpenClException("Unable to get device info for device " + deviceId, result);
            }
        }
    }
}
