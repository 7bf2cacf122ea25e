/*
 * Custom scalers wrap a caller-supplied ICustomLinearScaler. KernelTaps maps the TapCount enum to
 * 4, 6, 8, 12 or 16, and GetKernel passes the sample offset and that count to the wrapped scaler's
 * GetWeight. The chroma and luma subclasses forward TapCount to the shared scaling-pass helper and
 * pass AntiRingingEnabled to their own final-pass helper. Two instances are equal only when they
 * have the same runtime type, tap count and anti-ringing flag and wrap the very same scaler
 * object.
 */
using System;
using Direct3D9 = SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Custom : Scaler
    {
        /// <summary>
        /// This field is not null-checked. GetKernel and GetHashCode both dereference it, so a null
        /// scaler makes both throw NullReferenceException.
        /// </summary>
        private readonly ICustomLinearScaler customScaler;

        protected Custom(ICustomLinearScaler scaler, ScalerTaps tapCount, bool antiRingingEnabled)
        {
            customScaler = scaler;
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Custom; }
        }

        public override int KernelTaps
        {
            get
            {
                switch (TapCount)
                {
                    case ScalerTaps.Four:
                        return 4;
                    case ScalerTaps.Six:
                        return 6;
                    case ScalerTaps.Eight:
                        return 8;
                    case ScalerTaps.Twelve:
                        return 12;
                    case ScalerTaps.Sixteen:
                        return 16;
                    default:
                        // Any TapCount outside the five listed values throws here, and GetKernel
                        // throws with it because it reads KernelTaps.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public override float GetKernel(float x)
        {
            return customScaler.GetWeight(x, KernelTaps);
        }

        public ScalerTaps TapCount { get; set; }

        public bool AntiRingingEnabled { get; set; }

        public ICustomLinearScaler CustomScaler { get { return customScaler; } }

        protected bool Equals(Custom other)
        {
            // The scaler is compared by reference, so two distinct wrapper objects with identical
            // weights still compare unequal.
            return TapCount == other.TapCount
                   && AntiRingingEnabled.Equals(other.AntiRingingEnabled)
                   && ReferenceEquals(customScaler, other.customScaler);
        }

        public override int GetHashCode()
        {
            // TapCount and AntiRingingEnabled are settable, so mutating them after the object is
            // stored in a hash-based collection breaks lookups.
            return ((int) TapCount*397) ^ AntiRingingEnabled.GetHashCode() ^ customScaler.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((Custom) obj);
        }
    }

    public class CustomChroma : Custom
    {
        public CustomChroma(ICustomLinearScaler scaler, ScalerTaps tapCount, bool antiRingingEnabled)
            : base(scaler, tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Direct3D9.Texture texture)
        {
            // Unlike Bicubic, the tap count here follows TapCount, so it stays in step with
            // KernelTaps.
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassChromaShaderSettings(shader, settings, AntiRingingEnabled, TapCount);
        }
    }

    public class CustomLuma : Custom
    {
        public CustomLuma(ICustomLinearScaler scaler, ScalerTaps tapCount, bool antiRingingEnabled)
            : base(scaler, tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Direct3D9.Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, settings, AntiRingingEnabled, TapCount);
        }
    }
}
