/*
 * Defines the bicubic scalers. GetKernel turns Sharpness into Mitchell–Netravali B and C
 * parameters and evaluates the inherited MitchellNetravali curve over a fixed four-tap footprint.
 * The chroma and luma subclasses share this kernel and the four-tap scaling pass. They differ only
 * in which final-pass helper receives AntiRingingEnabled. Equality and hashing cover Sharpness and
 * AntiRingingEnabled, and equality also requires an identical runtime type.
 */
using System;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Direct3D9 = SharpDX.Direct3D9;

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

        public override int KernelTaps
        {
            get { return 4; }
        }

        public override float GetKernel(float x)
        {
            // Sharpness is inverted into B, so Sharpness 0 gives B = 1 and Sharpness 1 gives B =
            // 0.
            return CalculateBicubicKernelWeight(x, 1.0f - Sharpness);
        }

        public float Sharpness { get; set; }
        public bool AntiRingingEnabled { get; set; }

        protected bool Equals(Bicubic other)
        {
            if (Sharpness.Equals(other.Sharpness))
                return AntiRingingEnabled.Equals(other.AntiRingingEnabled);

            return false;
        }

        public override int GetHashCode()
        {
            // Both properties are settable, so changing one after the object is stored in a
            // hash-based collection changes this value and breaks lookups.
            return (Sharpness.GetHashCode()*397) ^ AntiRingingEnabled.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // An exact type match means a BicubicChroma never equals a BicubicLuma that has the
            // same settings.
            if (obj.GetType() != GetType())
                return false;

            return Equals((Bicubic)obj);
        }

        private static float CalculateBicubicKernelWeight(float a, float b)
        {
            float paramB = b;
            // C = (1 - B) / 2 keeps B + 2C = 1. For example, Sharpness 0.5 gives B = 0.5 and C =
            // 0.25.
            float paramC = 0.5f*(1 - paramB);
            return MitchellNetravali(a, paramB, paramC);
        }
    }

    public class BicubicChroma : Bicubic
    {
        public BicubicChroma(float sharpness, bool antiRingingEnabled)
            : base(sharpness, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Direct3D9.Texture texture)
        {
            // The fixed four taps match the value KernelTaps reports.
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, ScalerTaps.Four);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassChromaShaderSettings(shader, settings, AntiRingingEnabled, ScalerTaps.Four);
        }
    }

    public class BicubicLuma : Bicubic
    {
        public BicubicLuma(float sharpness, bool antiRingingEnabled)
            : base(sharpness, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Direct3D9.Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, ScalerTaps.Four);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, settings, AntiRingingEnabled, ScalerTaps.Four);
        }
    }
}
