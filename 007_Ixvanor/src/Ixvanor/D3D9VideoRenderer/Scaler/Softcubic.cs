/*
 * Defines a four-tap cubic scaler whose weights come from the inherited MitchellNetravali helper,
 * called with the adjustable Softness as its second argument and 0 as its third. The chroma and
 * luma subclasses set up the scaling pass the same way, with four taps. They differ only in which
 * common final-pass helper they call, and both turn anti-ringing off. Equality and hashing depend
 * only on Softness and the exact runtime type.
 */
using System;
using SharpDX.Direct3D9;
using Texture = SharpDX.Direct3D9.Texture;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Softcubic : CubicScaler
    {
        protected Softcubic(float softness)
        {
            Softness = softness;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Softcubic; }
        }

        /// <summary>
        /// Fixed at four whatever Softness is, matching the ScalerTaps.Four that both subclasses
        /// pass to the shader helpers.
        /// </summary>
        public override int KernelTaps
        {
            get { return 4; }
        }

        public override float GetKernel(float x)
        {
            return GetKernel(x, Softness);
        }

        /// <summary>
        /// Settable after construction, so a scaler's equality and hash code change whenever
        /// Softness changes.
        /// </summary>
        public float Softness { get; set; }

        public override int GetHashCode()
        {
            return Softness.GetHashCode();
        }

        protected bool Equals(Softcubic other)
        {
            return Softness.Equals(other.Softness);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so a SoftcubicLuma and a SoftcubicChroma with equal
            // Softness compare unequal even though their hash codes match.
            if (obj.GetType() != GetType()) return false;
            return Equals((Softcubic) obj);
        }

        private static float GetKernel(float a, float b)
        {
            // The third Mitchell–Netravali argument is pinned at 0, leaving Softness as the only
            // tunable parameter.
            const float c = 0f;
            return MitchellNetravali(a, b, c);
        }
    }

    public class SoftcubicChroma : Softcubic
    {
        public SoftcubicChroma(float softness)
            : base(softness)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, ScalerTaps.Four);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            // Passes false, so anti-ringing is never enabled for this scaler, unlike Spline, which
            // forwards its own flag.
            ApplyCommonFinalPassChromaShaderSettings(shader, settings, false, ScalerTaps.Four);
        }
    }

    public class SoftcubicLuma : Softcubic
    {
        public SoftcubicLuma(float softness)
            : base(softness)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, ScalerTaps.Four);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, settings, false, ScalerTaps.Four);
        }
    }
}
