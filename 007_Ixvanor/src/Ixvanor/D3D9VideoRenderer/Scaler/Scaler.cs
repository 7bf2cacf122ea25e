/*
 * Base for image scalers that push per-pass constants and textures into a shader. A derived scaler
 * calls one of the ApplyCommon helpers from its pass-specific override. Each helper casts the
 * settings to ShaderSettings and binds the source texture or textures, texel size, offset and a
 * normalisation factor. It then either takes the downscaling path (computed tap count plus one
 * weight texture) or binds one to four weight textures chosen by the tap count. Every low-level
 * setter is virtual and writes one named constant, so a subclass can change a single binding.
 * Equality goes by runtime type.
 */
using System;
using System.Runtime.CompilerServices;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Scaler : IScaler
    {
        /// <summary>
        /// Identifies the scaler kind; the protected Equals(Scaler) and GetHashCode both read it.
        /// </summary>
        public abstract ImageScaler ScalerType { get; }

        public abstract void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings);

        /// <summary>
        /// Zero unless overridden; GetTapCount multiplies this value, so a scaler keeping the
        /// default always reports a tap count of 0, since (0 + 1) / 2 is 0 in integer math.
        /// </summary>
        public virtual int KernelTaps
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0; }
        }

        /// <summary>
        /// Default kernel weight is 0 for every x.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetKernel(float x)
        {
            return 0.0f;
        }

        /// <summary>
        /// Does nothing by default, so a scaler without a separate scaling pass can leave it alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            Texture texture)
        {
        }

        /// <summary>
        /// Binds the input texture with hardware filtering, its texel size, the offset and the
        /// first-pass normalisation. The cast throws InvalidCastException if settings is not a
        /// ShaderSettings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ApplyCommonScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            Texture texture, ScalerTaps tapCount)
        {
            var s = (ShaderSettings) settings;

            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture, true);
            SetOffset(shader, s.Offset);
            SetNormFirstPass(shader, settings);

            // Downscaling ignores tapCount: it sets the tap count derived from HalfCount, binds
            // only the first weight texture and returns.
            if (s.Downscaling)
            {
                SetTapCount(shader, s);
                SetWeightTexture1(shader, s);
                return;
            }

            // When upscaling, weight textures follow the tap count: Four reads TexWeights[0], and
            // Six and Eight read [0] and [1]. Twelve reads [0] through [2]. Any value outside the
            // five cases throws.
            switch (tapCount)
            {
                case ScalerTaps.Four:
                    SetWeightTexture1(shader, s);
                    break;
                case ScalerTaps.Six:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    break;
                // Eight taps bind the same two weight textures as six taps (four weights per texture).
                case ScalerTaps.Eight:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    break;
                case ScalerTaps.Twelve:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    SetWeightTexture3(shader, s);
                    break;
                // The Sixteen case binds all four weight textures, so TexWeights needs at least
                // four entries.
                case ScalerTaps.Sixteen:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    SetWeightTexture3(shader, s);
                    SetWeightTexture4(shader, s);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The final luma pass reads the already scaled luma (ScaledTexY, filtered) and takes its
        /// texel size from it. Weight binding follows the same downscale and tap rules as the
        /// scaling pass, under luma_ constant names.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ApplyCommonFinalPassLumaShaderSettings(IShaderEx shader, IShaderSettings settings,
            bool antiRingingEnabled, ScalerTaps tapCount)
        {
            var s = (ShaderSettings) settings;
            SetScaledLumaTexelSize(shader, GetTexelSize(s.ScaledTexY));
            SetScaledLumaTexture(shader, s, true);
            SetOffset(shader, s.Offset);
            SetLumaNormFinalPass(shader, s);

            if (s.Downscaling)
            {
                SetLumaTapCount(shader, s);
                SetLumaWeightTexture1(shader, s);
                return;
            }

            // Anti-ringing also binds the unscaled luma TexY, unfiltered, with its own texel size;
            // downscaling has already returned, so this runs only when upscaling.
            if (antiRingingEnabled)
            {
                SetLumaTexelSize(shader, GetTexelSize(s.TexY));
                SetLumaTexture(shader, s, false);
            }

            switch (tapCount)
            {
                case ScalerTaps.Four:
                    SetLumaWeightTexture1(shader, s);
                    break;
                case ScalerTaps.Six:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    break;
                case ScalerTaps.Eight:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    break;
                case ScalerTaps.Twelve:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    SetLumaWeightTexture3(shader, s);
                    break;
                case ScalerTaps.Sixteen:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    SetLumaWeightTexture3(shader, s);
                    SetLumaWeightTexture4(shader, s);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Chroma counterpart of the luma final pass: U and V are bound together, and one texel
        /// size taken from ScaledTexU serves both planes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ApplyCommonFinalPassChromaShaderSettings(IShaderEx shader, IShaderSettings settings,
            bool antiRingingEnabled, ScalerTaps tapCount)
        {
            var s = (ShaderSettings) settings;
            SetScaledChromaTexelSize(shader, GetTexelSize(s.ScaledTexU));
            SetScaledChromaTextures(shader, s, true);
            SetOffset(shader, s.Offset);
            SetChromaNormFinalPass(shader, s);

            if (s.Downscaling)
            {
                SetChromaTapCount(shader, s);
                SetChromaWeightTexture1(shader, s);
                return;
            }

            // With anti-ringing, the unscaled U and V planes are bound unfiltered, with the texel
            // size taken from TexU.
            if (antiRingingEnabled)
            {
                SetChromaTexelSize(shader, GetTexelSize(s.TexU));
                SetChromaTextures(shader, s, false);
            }

            switch (tapCount)
            {
                case ScalerTaps.Four:
                    SetChromaWeightTexture1(shader, s);
                    break;
                case ScalerTaps.Six:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    break;
                case ScalerTaps.Eight:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    break;
                case ScalerTaps.Twelve:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    SetChromaWeightTexture3(shader, s);
                    break;
                case ScalerTaps.Sixteen:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    SetChromaWeightTexture3(shader, s);
                    SetChromaWeightTexture4(shader, s);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// This path binds no texel size or weights. When SinglePass is set, the original TexY goes
        /// to s_PrimaryY. Otherwise the scaled luma is bound under that same sampler name, so one
        /// name serves both cases.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ApplyCommonSinglePassLumaShaderSettings(IShaderEx shader, IShaderSettings settings,
            bool enableHwFiltering)
        {
            var s = (ShaderSettings) settings;
            if (s.SinglePass)
            {
                SetLumaTexture(shader, s, enableHwFiltering);
            }
            else
            {
                SetSinglePassScaledLumaTexture(shader, s, enableHwFiltering);
            }
            SetOffset(shader, s.Offset);
            SetLumaNormFinalPass(shader, s);
        }

        /// <summary>
        /// Same choice for chroma: the original TexU and TexV when SinglePass is set, otherwise the
        /// scaled U and V under the s_PrimaryU and s_PrimaryV names.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ApplyCommonSinglePassChromaShaderSettings(IShaderEx shader, IShaderSettings settings,
            bool enableHwFiltering)
        {
            var s = (ShaderSettings) settings;
            if (s.SinglePass)
            {
                SetChromaTextures(shader, s, enableHwFiltering);
            }
            else
            {
                SetSinglePassScaledChromaTextures(shader, s, enableHwFiltering);
            }
            SetOffset(shader, s.Offset);
            SetChromaNormFinalPass(shader, s);
        }

        /// <summary>
        /// Reciprocal of mip level 0's size. Example: a 1920x1080 texture gives (1/1920, 1/1080),
        /// about (0.000521, 0.000926).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected Vector2 GetTexelSize(Texture texture)
        {
            var d = texture.GetLevelDescription(0);
            return new Vector2(1.0f / d.Width, 1.0f / d.Height);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetTexelSize(IShaderEx shader, Vector2 value)
        {
            shader.SetConstant("g_texelSize", value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaTexelSize(IShaderEx shader, Vector2 value)
        {
            shader.SetConstant("g_luma_texelSize", value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaTexelSize(IShaderEx shader, Vector2 value)
        {
            shader.SetConstant("g_chroma_texelSize", value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetScaledLumaTexelSize(IShaderEx shader, Vector2 value)
        {
            shader.SetConstant("g_scaledluma_texelSize", value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetScaledChromaTexelSize(IShaderEx shader, Vector2 value)
        {
            shader.SetConstant("g_scaledchroma_texelSize", value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetOffset(IShaderEx shader, Vector2 value)
        {
            shader.SetConstant("g_offset", value);
        }

        /// <summary>
        /// The luma final-pass factor is 0.25 only when both FirstPassNorm and UnormTexture are
        /// set, and 0 otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaNormFinalPass(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetConstant("g_luma_norm_finalpass", settings.FirstPassNorm && settings.UnormTexture ? 0.25f : 0.0f);
        }

        /// <summary>
        /// Same rule as the luma final-pass factor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaNormFinalPass(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetConstant("g_chroma_norm_finalpass",
                settings.FirstPassNorm && settings.UnormTexture ? 0.25f : 0.0f);
        }

        /// <summary>
        /// The first-pass factor depends only on UnormTexture: 0.25 if it is set, else 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetNormFirstPass(IShaderEx shader, IShaderSettings settings)
        {
            shader.SetConstant("g_norm_firstpass", settings.UnormTexture ? 0.25f : 0.0f);
        }

        /// <summary>
        /// The three tap-count setters compute the same value from HalfCount and differ only in the
        /// constant name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetTapCount(IShaderEx shader, IShaderSettings settings)
        {
            shader.SetConstant("g_tapCount", GetTapCount(settings.HalfCount));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaTapCount(IShaderEx shader, IShaderSettings settings)
        {
            shader.SetConstant("g_luma_tapCount", GetTapCount(settings.HalfCount));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaTapCount(IShaderEx shader, IShaderSettings settings)
        {
            shader.SetConstant("g_chroma_tapCount", GetTapCount(settings.HalfCount));
        }

        /// <summary>
        /// Weight setters 1 to 4 read TexWeights[0] through [3], always with hardware filtering, so
        /// each needs that index to exist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetWeightTexture1(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("texWeights1", settings.TexWeights[0], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetWeightTexture2(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("texWeights2", settings.TexWeights[1], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetWeightTexture3(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("texWeights3", settings.TexWeights[2], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetWeightTexture4(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("texWeights4", settings.TexWeights[3], true);
        }

        /// <summary>
        /// Luma and chroma weight setters read the same TexWeights entries as the plain ones; only
        /// the constant names differ.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaWeightTexture1(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("luma_texWeights1", settings.TexWeights[0], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaWeightTexture2(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("luma_texWeights2", settings.TexWeights[1], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaWeightTexture3(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("luma_texWeights3", settings.TexWeights[2], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaWeightTexture4(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("luma_texWeights4", settings.TexWeights[3], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaWeightTexture1(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("chroma_texWeights1", settings.TexWeights[0], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaWeightTexture2(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("chroma_texWeights2", settings.TexWeights[1], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaWeightTexture3(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("chroma_texWeights3", settings.TexWeights[2], true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaWeightTexture4(IShaderEx shader, ShaderSettings settings)
        {
            shader.SetTextureConstant("chroma_texWeights4", settings.TexWeights[3], true);
        }

        /// <summary>
        /// Scaling-pass input goes to s_Texture; ApplyCommonScalingPassShaderSettings passes true
        /// for filtering.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetTexture(IShaderEx shader, Texture texture, bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_Texture", texture, enableHwFiltering);
        }

        /// <summary>
        /// Original luma plane; the filtering flag comes from the caller, who passes false for
        /// anti-ringing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetLumaTexture(IShaderEx shader, ShaderSettings settings, bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_PrimaryY", settings.TexY, enableHwFiltering);
        }

        /// <summary>
        /// U and V always share the same filtering flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetChromaTextures(IShaderEx shader, ShaderSettings settings, bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_PrimaryU", settings.TexU, enableHwFiltering);
            shader.SetTextureConstant("s_PrimaryV", settings.TexV, enableHwFiltering);
        }

        /// <summary>
        /// Scaled luma goes under s_ScaledY; the final passes bind it with filtering on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetScaledLumaTexture(IShaderEx shader, ShaderSettings settings, bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_ScaledY", settings.ScaledTexY, enableHwFiltering);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetScaledChromaTextures(IShaderEx shader, ShaderSettings settings, bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_ScaledU", settings.ScaledTexU, enableHwFiltering);
            shader.SetTextureConstant("s_ScaledV", settings.ScaledTexV, enableHwFiltering);
        }

        /// <summary>
        /// Binds the scaled luma under the primary sampler name, for the branch of
        /// ApplyCommonSinglePassLumaShaderSettings where SinglePass is not set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetSinglePassScaledLumaTexture(IShaderEx shader, ShaderSettings settings,
            bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_PrimaryY", settings.ScaledTexY, enableHwFiltering);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void SetSinglePassScaledChromaTextures(IShaderEx shader, ShaderSettings settings,
            bool enableHwFiltering)
        {
            shader.SetTextureConstant("s_PrimaryU", settings.ScaledTexU, enableHwFiltering);
            shader.SetTextureConstant("s_PrimaryV", settings.ScaledTexV, enableHwFiltering);
        }

        /// <summary>
        /// Half the tap count, rounded up. KernelTaps times (HalfCount + 1), never below
        /// KernelTaps, is truncated to int, then 1 is added and the sum halved. Example with
        /// KernelTaps=4: HalfCount 0.5 gives max(4, 6)=6, then (6+1)/2=3. HalfCount 0.3 gives 5.2,
        /// truncated to 5, then 3. HalfCount -0.5 gives max(4, 2)=4, then 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetTapCount(double value)
        {
            return ((int) Math.Max(KernelTaps, (value + 1d)*KernelTaps) + 1)/2;
        }

        /// <summary>
        /// Equal when the runtime types match, whatever the instance state; ScalerType is not
        /// consulted here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == GetType();
        }

        /// <summary>
        /// Compares by ScalerType instead of runtime type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool Equals(Scaler other)
        {
            return ScalerType == other.ScalerType;
        }

        /// <summary>
        /// The hash comes from ScalerType, so two objects equal by type hash alike as long as that
        /// type always returns the same ScalerType.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            return ScalerType.GetHashCode();
        }
    }
}
