// Stand-in for SharpDX.Direct3D9 (not served): the enumerations and result codes the renderer uses.
// Values are the Direct3D 9 API constants.
using System;

namespace SharpDX.Direct3D9
{
    public enum Format
    {
        Unknown = 0,
        /// <summary>
        /// Only these formats exist in this stub; SharpDX's Format also holds the rest of
        /// D3DFORMAT, such as D16 or Dxt1.
        /// </summary>
        A8R8G8B8 = 21,
        X8R8G8B8 = 22,
        A2B10G10R10 = 31,
        A2R10G10B10 = 35,
        A16B16G16R16 = 36,
        L8 = 50,
        L16 = 81,
        A16B16G16R16F = 113,
        A32B32G32R32F = 116,
    }

    [Flags]
    public enum Usage
    {
        None = 0,
        RenderTarget = 0x1,
        WriteOnly = 0x8,
        Dynamic = 0x200,
    }

    public enum Pool
    {
        Default = 0,
    }

    [Flags]
    public enum LockFlags
    {
        None = 0,
        Discard = 0x2000,
    }

    [Flags]
    public enum VertexFormat
    {
        None = 0,
    }

    [Flags]
    public enum CreateFlags
    {
        None = 0,
        FpuPreserve = 0x2,
        Multithreaded = 0x4,
        HardwareVertexProcessing = 0x40,
        NoWindowChanges = 0x800,
    }

    public enum DeviceType
    {
        Hardware = 1,
    }

    [Flags]
    public enum ClearFlags
    {
        None = 0,
        Target = 0x1,
    }

    public enum RenderState
    {
        ZEnable = 7,
        Lighting = 137,
        CullMode = 22,
        DitherEnable = 26,
        AlphaBlendEnable = 27,
        SourceBlend = 19,
        DestinationBlend = 20,
        MultisampleAntialias = 161,
        BlendOperation = 171,
        ColorWriteEnable = 168,
    }

    [Flags]
    public enum ColorWriteEnable
    {
        Red = 0x1,
        Green = 0x2,
        Blue = 0x4,
        Alpha = 0x8,
        All = Red | Green | Blue | Alpha,
    }

    public enum Cull
    {
        None = 1,
    }

    public enum ZBufferType
    {
        DontUseZBuffer = 0,
    }

    public enum BlendOperation
    {
        Add = 1,
    }

    public enum Blend
    {
        One = 2,
        SourceAlpha = 5,
        InverseSourceAlpha = 6,
    }

    public enum SamplerState
    {
        AddressU = 1,
        AddressV = 2,
        AddressW = 3,
        MagFilter = 5,
        MinFilter = 6,
        MipFilter = 7,
    }

    public enum TextureAddress
    {
        Clamp = 3,
    }

    public enum TextureFilter
    {
        None = 0,
        Point = 1,
        Linear = 2,
    }

    public enum PrimitiveType
    {
        TriangleStrip = 5,
        TriangleFan = 6,
    }

    public enum SwapEffect
    {
        Discard = 1,
        FlipEx = 5,
    }

    [Flags]
    public enum PresentInterval
    {
        Default = 0,
        One = 1,
        Immediate = unchecked((int) 0x80000000),
    }

    [Flags]
    public enum Present
    {
        None = 0,
        DoNotWait = 1,
    }

    public enum QueryType
    {
        Event = 8,
    }

    [Flags]
    public enum Issue
    {
        End = 1,
    }

    public enum DeclarationType : byte
    {
        Float2 = 1,
        Float3 = 2,
        Color = 4,
        Unused = 17,
    }

    public enum DeclarationMethod : byte
    {
        Default = 0,
    }

    public enum DeclarationUsage : byte
    {
        Position = 0,
        TextureCoordinate = 5,
        Color = 10,
        Depth = 12,
    }

    [Flags]
    public enum ShaderFlags
    {
        None = 0,
        AvoidFlowControl = 1 << 9,
        OptimizationLevel3 = 1 << 15,
    }

    public enum IncludeType
    {
        Local = 0,
        System = 1,
    }

    public enum RegisterSet
    {
        Bool = 0,
        Int4 = 1,
        Float4 = 2,
        Sampler = 3,
    }

    [Flags]
    public enum VertexProcessingCaps
    {
        None = 0,
        TextureGen = 0x1,
        MaterialSource7 = 0x2,
        DirectionalLights = 0x8,
        PositionalLights = 0x10,
        LocalViewer = 0x20,
    }

    public enum ScanlineOrdering
    {
        Unknown = 0,
    }

    public enum FontWeight
    {
        DoNotCare = 0,
        Normal = 400,
        Bold = 700,
    }

    public enum FontCharacterSet : byte
    {
        Default = 1,
    }

    public enum FontPrecision : byte
    {
        Default = 0,
    }

    public enum FontQuality : byte
    {
        Default = 0,
    }

    [Flags]
    public enum FontPitchAndFamily : byte
    {
        Default = 0,
    }

    [Flags]
    public enum FontDrawFlags
    {
        Left = 0,
        NoClip = 0x100,
    }

    /// <summary>
    /// The HRESULTs the renderer compares presents and device states against.
    /// </summary>
    public static class ResultCode
    {
        public static readonly ResultDescriptor WasStillDrawing =
            new ResultDescriptor(unchecked((int) 0x8876021C), "SharpDX.Direct3D9", "D3DERR_WASSTILLDRAWING", "WasStillDrawing");
        public static readonly ResultDescriptor DeviceLost =
            new ResultDescriptor(unchecked((int) 0x88760868), "SharpDX.Direct3D9", "D3DERR_DEVICELOST", "DeviceLost");
        public static readonly ResultDescriptor DeviceNotReset =
            new ResultDescriptor(unchecked((int) 0x88760869), "SharpDX.Direct3D9", "D3DERR_DEVICENOTRESET", "DeviceNotReset");
        public static readonly ResultDescriptor InvalidCall =
            new ResultDescriptor(unchecked((int) 0x8876086C), "SharpDX.Direct3D9", "D3DERR_INVALIDCALL", "InvalidCall");
    }
}
