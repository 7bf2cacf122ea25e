/*
 * Defines a four-tap cubic scaler whose kernel is MitchellNetravali with b set to Softness and c
 * fixed at 0. Softness therefore both shapes the kernel and is reported as BlurStrength. Equality
 * and hashing depend on Softness and on the exact runtime type.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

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

        public override float BlurStrength
        {
            get { return Softness; }
        }

        public override int KernelTaps
        {
            get { return 4; }
        }

        public override float GetKernel(float x)
        {
            return SoftcubicKernel(x, Softness);
        }

        public float Softness { get; set; }

        /// <summary>
        /// The hash follows Softness alone, so setting Softness after construction changes it.
        /// </summary>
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
            // Requires an exact type match, so a luma and a chroma instance with equal Softness
            // are not equal.
            if (obj.GetType() != GetType()) return false;
            return Equals((Softcubic) obj);
        }

        private static float SoftcubicKernel(float x, float softness)
        {
            var b = softness;
            var c = 0.0f;

            return MitchellNetravali(x, b, c);
        }
    }
}
