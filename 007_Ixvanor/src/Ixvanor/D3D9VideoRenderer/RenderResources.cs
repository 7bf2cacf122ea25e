namespace Ixvanor.D3D9VideoRenderer
{
    // Names of the compiled shaders the renderer loads. Embedded shaders are looked up as
    // "Ixvanor.D3D9VideoRenderer.Shaders.<name>" (ManifestResource with the anchor types below);
    // the others as entries of shaders.zip beside the program. No compiled shader is part of the
    // project, so these names only fix where each one is expected.

    /// <summary>
    /// The video renderer's own passes: the output ditherers (ordered for 10-bit, random for
    /// 16-bit targets), the plain resize pass and the vertex shader every pass uses.
    /// </summary>
    public static class RenderResources
    {
        public const string OutputScaler = "Objects.dither_ordered.cso";
        public const string InputScaler = "Objects.dither_random.cso";
        public const string InputScalerByte = "Objects.resize.cso";
        public const string BasicVertexShader = "vs.cso";
    }

    /// <summary>
    /// The script renderer's colour conversion and pass-through shaders.
    /// </summary>
    public static class Resources
    {
        public const string YuvToRgb = "Objects.yuv_to_rgb.cso";
        public const string YuvLimitedChromaToRgb = "Objects.yuv_limited_chroma_to_rgb.cso";
        public const string RgbToYuv = "Objects.rgb_to_yuv.cso";
        public const string PassThrough = "Objects.pass_through.cso";
        public const string PassThroughOpaque = "Objects.pass_through_opaque.cso";
        public const string PassThroughOpaqueNormX = "Objects.pass_through_opaque_norm_x.cso";
        public const string PassThroughOpaqueNormY = "Objects.pass_through_opaque_norm_y.cso";
        public const string PassThroughPS = "Objects.pass_through_ps.cso11";
        public const string PassThroughVS = "Objects.pass_through_vs.cso11";
    }

    /// <summary>
    /// Anchor for the Direct3D 9 shader resources (Shader.GetResourceType).
    /// </summary>
    internal sealed class Dummy
    {
    }

    /// <summary>
    /// Anchor for the Direct3D 11 shader resources (Shader11).
    /// </summary>
    internal sealed class Direct3DResourcesType
    {
    }
}
