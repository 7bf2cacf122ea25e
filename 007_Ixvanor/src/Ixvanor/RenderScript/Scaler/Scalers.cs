/*
 * Subclasses each of the renderer's scalers and overrides only how shader settings are applied, so
 * the same shaders run for the script renderer. Every final pass first goes through
 * ScriptSettings.AsLuma, which copies the script settings into a new ShaderSettings with the
 * script textures in the luma slots. Scaling passes hand the settings unchanged to the base
 * helper, together with a tap count. Constructors only forward their arguments, so the
 * anti-ringing flag and tap count come from the base classes.
 */
using Ixvanor.D3D9VideoRenderer;
using SharpDX.Direct3D9;
using VideoScaler = Ixvanor.D3D9VideoRenderer.Scaler;

namespace Ixvanor.RenderScript.Scaler
{
    // The script renderer's scalers: the renderer's scalers with the settings the script renderer
    // copies into them (Script.Renderer.ConvertScaler). The script renderer scales one texture at a
    // time, so their passes are the luma passes of the renderer's scalers, run on the script
    // settings: the source texture (Tex) and the result of the horizontal pass (ScaledTex) take the
    // places of the luma plane and of the prescaled luma.

    internal static class ScriptSettings
    {
        /// <summary>
        /// Expects the concrete ShaderSettings, so any other IShaderSettings fails the cast with
        /// InvalidCastException. The result is a new object, which leaves the caller's settings
        /// unchanged; any field not listed here keeps its default.
        /// </summary>
        public static ShaderSettings AsLuma(IShaderSettings settings)
        {
            var s = (ShaderSettings) settings;
            return new ShaderSettings
            {
                TexY = s.Tex,
                ScaledTexY = s.ScaledTex,
                TexWeights = s.TexWeights,
                Offset = s.Offset,
                UnormTexture = s.UnormTexture,
                HalfCount = s.HalfCount,
                Downscaling = s.Downscaling,
                SinglePass = s.SinglePass,
                FirstPassNorm = s.FirstPassNorm
            };
        }
    }

    /// <summary>
    /// Point and the two bilinear scalers have only a single final pass; they differ only in the
    /// flag they pass, false here and true for both bilinear classes.
    /// </summary>
    public class HwPoint : VideoScaler.HwPoint
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), false);
        }
    }

    public class HwBilinear : VideoScaler.HwBilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), true);
        }
    }

    public class Bilinear : VideoScaler.Bilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), true);
        }
    }

    public class Softcubic : VideoScaler.Softcubic
    {
        public Softcubic(float softness) : base(softness)
        {
        }

        /// <summary>
        /// Unlike the final pass, the scaling pass gets the script settings as given rather than
        /// the luma copy, and always uses four taps.
        /// </summary>
        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, ScalerTaps.Four);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            // Softcubic takes no anti-ringing option, so false is always passed, with four taps to
            // match the scaling pass.
            ApplyCommonFinalPassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), false, ScalerTaps.Four);
        }
    }

    public class Bicubic : VideoScaler.Bicubic
    {
        public Bicubic(float sharpness, bool antiRingingEnabled) : base(sharpness, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, ScalerTaps.Four);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            // Four taps again, matching the scaling pass, together with the anti-ringing flag
            // given at construction.
            ApplyCommonFinalPassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), AntiRingingEnabled,
                ScalerTaps.Four);
        }
    }

    public class Lanczos : VideoScaler.Lanczos
    {
        /// <summary>
        /// Lanczos, Spline, Jinc and Custom pass the TapCount given at construction to both passes,
        /// so both passes always use the same number of taps.
        /// </summary>
        public Lanczos(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), AntiRingingEnabled, TapCount);
        }
    }

    public class Spline : VideoScaler.Spline
    {
        public Spline(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), AntiRingingEnabled, TapCount);
        }
    }

    public class Jinc : VideoScaler.Jinc
    {
        public Jinc(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), AntiRingingEnabled, TapCount);
        }
    }

    /// <summary>
    /// The custom scaler object is only handed to the base class; the two overrides work the same
    /// way as in Lanczos.
    /// </summary>
    public class Custom : VideoScaler.Custom
    {
        public Custom(ICustomLinearScaler customScaler, ScalerTaps tapCount, bool antiRingingEnabled)
            : base(customScaler, tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, ScriptSettings.AsLuma(settings), AntiRingingEnabled, TapCount);
        }
    }
}
