/*
 * Enumerations of OpenCL device query keys and the values those queries return. Numbered members
 * follow the OpenCL constant values, so they can be passed to or compared with the native API as
 * plain integers.
 */
namespace Ixvanor.OpenCl
{
    /// <summary>
    /// Pinned to 0 and 1 so they line up with integer boolean values.
    /// </summary>
    public enum Bool
    {
        FALSE = 0,
        TRUE = 1
    }

    /// <summary>
    /// Members after TYPE rise by one in declaration order: VENDOR_ID is 0x1001, and
    /// MAX_MEM_ALLOC_SIZE, the seventeenth member, is 0x1010. Inserting or reordering a member
    /// shifts every later value.
    /// </summary>
    public enum DeviceInfo
    {
        TYPE = 0x1000,
        VENDOR_ID,
        MAX_COMPUTE_UNITS,
        MAX_WORK_ITEM_DIMENSIONS,
        MAX_WORK_GROUP_SIZE,
        MAX_WORK_ITEM_SIZES,
        PREFERRED_VECTOR_WIDTH_CHAR,
        PREFERRED_VECTOR_WIDTH_SHORT,
        PREFERRED_VECTOR_WIDTH_INT,
        PREFERRED_VECTOR_WIDTH_LONG,
        PREFERRED_VECTOR_WIDTH_FLOAT,
        PREFERRED_VECTOR_WIDTH_DOUBLE,
        MAX_CLOCK_FREQUENCY,
        ADDRESS_BITS,
        MAX_READ_IMAGE_ARGS,
        MAX_WRITE_IMAGE_ARGS,
        MAX_MEM_ALLOC_SIZE,
        IMAGE2D_MAX_WIDTH,
        IMAGE2D_MAX_HEIGHT,
        IMAGE3D_MAX_WIDTH,
        IMAGE3D_MAX_HEIGHT,
        IMAGE3D_MAX_DEPTH,
        IMAGE_SUPPORT,
        MAX_PARAMETER_SIZE,
        MAX_SAMPLERS,
        MEM_BASE_ADDR_ALIGN,
        MIN_DATA_TYPE_ALIGN_SIZE,
        SINGLE_FP_CONFIG,
        GLOBAL_MEM_CACHE_TYPE,
        GLOBAL_MEM_CACHELINE_SIZE,
        GLOBAL_MEM_CACHE_SIZE,
        GLOBAL_MEM_SIZE,
        MAX_CONSTANT_BUFFER_SIZE,
        MAX_CONSTANT_ARGS,
        LOCAL_MEM_TYPE,
        LOCAL_MEM_SIZE,
        ERROR_CORRECTION_SUPPORT,
        PROFILING_TIMER_RESOLUTION,
        ENDIAN_LITTLE,
        AVAILABLE,
        COMPILER_AVAILABLE,
        EXECUTION_CAPABILITIES,
        QUEUE_PROPERTIES,
        NAME,
        VENDOR,
        DRIVER_VERSION,
        PROFILE,
        VERSION,
        EXTENSIONS,
        PLATFORM,
        DOUBLE_FP_CONFIG,
        HALF_FP_CONFIG,
        PREFERRED_VECTOR_WIDTH_HALF,
        HOST_UNIFIED_MEMORY,
        NATIVE_VECTOR_WIDTH_CHAR,
        NATIVE_VECTOR_WIDTH_SHORT,
        NATIVE_VECTOR_WIDTH_INT,
        NATIVE_VECTOR_WIDTH_LONG,
        NATIVE_VECTOR_WIDTH_FLOAT,
        NATIVE_VECTOR_WIDTH_DOUBLE,
        NATIVE_VECTOR_WIDTH_HALF,
        OPENCL_C_VERSION,
        /// <summary>
        /// Vendor keys restart at 0x4000, so the seven NV members run from 0x4000 to 0x4006; the
        /// AMD key is given explicitly because it does not continue that run.
        /// </summary>
        COMPUTE_CAPABILITY_MAJOR_NV = 0x4000,
        COMPUTE_CAPABILITY_MINOR_NV,
        REGISTERS_PER_BLOCK_NV,
        WARP_SIZE_NV,
        GPU_OVERLAP_NV,
        KERNEL_EXEC_TIMEOUT_NV,
        INTEGRATED_MEMORY_NV,
        PROFILING_TIMER_OFFSET_AMD = 0x4036
    }

    public enum DeviceLocalMemType
    {
        LOCAL = 1,
        GLOBAL = 2
    }

    /// <summary>
    /// Implicit values 0, 1 and 2 in declaration order, unlike DeviceLocalMemType, whose values
    /// start at 1.
    /// </summary>
    public enum DeviceMemCacheType
    {
        NONE,
        READ_ONLY_CACHE,
        READ_WRITE_CACHE
    }

    /// <summary>
    /// Single bits plus ALL, which is 0xFFFFFFFF and so contains every other member's bit; CPU |
    /// GPU, for example, is 2 | 4 = 6.
    /// </summary>
    public enum DeviceType : ulong
    {
        DEFAULT = 1 << 0,
        CPU = 1 << 1,
        GPU = 1 << 2,
        ACCELERATOR = 1 << 3,
        ALL = 0xFFFFFFFFul
    }

    /// <summary>
    /// Each member is one bit, so a combined value is tested member by member with &amp;; DENORM |
    /// INF_NAN | ROUND_TO_NEAREST is 1 + 2 + 4 = 7.
    /// </summary>
    public enum FpConfig : ulong
    {
        DENORM = 1 << 0,
        INF_NAN = 1 << 1,
        ROUND_TO_NEAREST = 1 << 2,
        ROUND_TO_ZERO = 1 << 3,
        ROUND_TO_INF = 1 << 4,
        FMA = 1 << 5,
        SOFT_FLOAT = 1 << 6
    }
}
