/*
 * Configures the bicubic image scaler. The abstract Bicubic base turns Sharpness into a four-tap
 * cubic kernel. BicubicLuma and BicubicChroma pass their plane's textures, texel sizes, offset,
 * four-tap norm and first weight texture to a shader. Each plane class has a scaling pass over a
 * texture the caller supplies and a final pass over the scaled planes held in ShaderSettings. When
 * anti-ringing is on, the final pass also binds the unscaled plane.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Bicubic : CubicScaler
    {
        protected Bicubic(float sharpness, bool antiRingingEnabled)
        {
            Sharpness = sharpness;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Bicubic; }
        }

        /// <summary>
        /// BlurStrength and the kernel's softness are both 1 - Sharpness, so a Sharpness of 0.75
        /// gives 0.25 for each; Sharpness is never clamped.
        /// </summary>
        public override float BlurStrength
        {
            get { return 1 - Sharpness; }
        }

        public override int KernelTaps
        {
            get { return 4; }
        }

        public override float GetKernel(float x)
        {
            return BicubicKernel(x, 1 - Sharpness);
        }

        public float Sharpness { get; set; }
        public bool AntiRingingEnabled { get; set; }

        /// <summary>
        /// The exact-type check in Equals(object) keeps a luma and a chroma instance with equal
        /// settings unequal.
        /// </summary>
        protected bool Equals(Bicubic other)
        {
            return Sharpness.Equals(other.Sharpness) && AntiRingingEnabled.Equals(other.AntiRingingEnabled);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (Sharpness.GetHashCode()*397) ^ AntiRingingEnabled.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Bicubic) obj);
        }

        /// <summary>
        /// Chooses b so that a + 2b = 1: softness 0 gives (0, 0.5), softness 0.5 gives (0.5, 0.25),
        /// and softness 1 gives (1, 0).
        /// </summary>
        private static float BicubicKernel(float x, float softness)
        {
            var a = softness;
            var b = 0.5f*(1 - a);
            return MitchellNetravali(x, a, b);
        }
    }

    public class BicubicChroma : Bicubic
    {
        public BicubicChroma(float sharpness, bool antiRingingEnabled) : base(sharpness, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            SharpDX.Direct3D9.Texture texture)
        {
            // The cast throws InvalidCastException for any IShaderSettings that isn't a
            // ShaderSettings.
            var yuvSettings = (ShaderSettings) settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture, true);
            SetOffset(shader, yuvSettings.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetWeightTexture1(shader, yuvSettings);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            // With anti-ringing on, the unscaled chroma planes, sized from TexU, are bound with
            // the flag false next to the scaled ones, which are always bound with true.
            if (AntiRingingEnabled)
            {
                SetChromaTexelSize(shader, GetTexelSize(yuvSettings.TexU));
                SetChromaTextures(shader, yuvSettings, false);
            }
            SetScaledChromaTexelSize(shader, GetTexelSize(yuvSettings.ScaledTexU));
            SetScaledChromaTextures(shader, yuvSettings, true);
            SetOffset(shader, yuvSettings.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetChromaWeightTexture1(shader, yuvSettings);
        }
    }

    public class BicubicLuma : Bicubic
    {
        public BicubicLuma(float sharpness, bool antiRingingEnabled) : base(sharpness, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            SharpDX.Direct3D9.Texture texture)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture, true);
            SetOffset(shader, yuvSettings.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetWeightTexture1(shader, yuvSettings);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            // Mirrors the chroma final pass, using TexY, ScaledTexY and the luma weight setter.
            if (AntiRingingEnabled)
            {
                SetLumaTexelSize(shader, GetTexelSize(yuvSettings.TexY));
                SetLumaTexture(shader, yuvSettings, false);
            }
            SetScaledLumaTexelSize(shader, GetTexelSize(yuvSettings.ScaledTexY));
            SetScaledLumaTexture(shader, yuvSettings, true);
            SetOffset(shader, yuvSettings.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetLumaWeightTexture1(shader, yuvSettings);
        }
    }
}
