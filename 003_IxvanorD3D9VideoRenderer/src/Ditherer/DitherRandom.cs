/*
 * Implements random dithering. Set passes the coloured flag as 1 or 0, the strength, and the
 * largest value at the target depth. SetSeed passes the frame size plus an offset as the seed.
 * With PerFrameDithering on, each SetSeed call draws a fresh offset, so the noise pattern moves
 * every frame; with it off, the seed is just the resolution and stays fixed. Equality and hashing
 * cover only the three settings and ignore the generator's state.
 */
using System;
using System.Drawing;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public class DitherRandom : IDitherer
    {
        /// <summary>
        /// Bounds for the random per-frame offset added to both seed components.
        /// </summary>
        private const float MinSeedOffset = 0.3f;
        private const float MaxSeedOffset = 0.7f;

        /// <summary>
        /// Fixed seed, so each instance produces the same offset sequence on every run.
        /// </summary>
        private readonly Random m_Rng = new Random(123456789);

        /// <summary>
        /// Defaults: the pattern changes per frame, uses coloured noise, and has strength 2.
        /// </summary>
        public DitherRandom()
        {
            PerFrameDithering = true;
            DitherColoured = true;
            DitherStrength = 2.0f;
        }

        public bool PerFrameDithering { get; set; }

        public bool DitherColoured { get; set; }

        public float DitherStrength { get; set; }

        public DitherType DitherType
        {
            get { return DitherType.Random; }
        }

        public void Set(IShader shader, int ditherTargetBits)
        {
            shader.SetConstant("DitherColoured", DitherColoured ? 1 : 0);
            shader.SetConstant("DitherStrength", DitherStrength);

            // For example, a 10-bit target gives (1 << 10) - 1 = 1023.
            float scaleCoeff = (1 << ditherTargetBits) - 1;
            shader.SetConstant("DitherMaxVal", scaleCoeff);
        }

        public void SetSeed(IShader shader, Size resolution)
        {
            // The offset falls between 0.3 and 0.7 when per-frame dithering is on, otherwise it is
            // zero.
            var perFrameOffset = PerFrameDithering
                ? (float)m_Rng.NextDouble(MinSeedOffset, MaxSeedOffset)
                : 0.0f;

            // The same offset is added to both axes; for example, 1920x1080 with an offset of 0.45
            // sends (1920.45, 1080.45).
            shader.SetConstant(
                "DitherSeed",
                new Vector2(resolution.Width + perFrameOffset, resolution.Height + perFrameOffset));
        }

        /// <summary>
        /// Two instances are equal when all three settings match.
        /// </summary>
        protected bool Equals(DitherRandom other)
        {
            return PerFrameDithering.Equals(other.PerFrameDithering)
                && DitherColoured.Equals(other.DitherColoured)
                && DitherStrength.Equals(other.DitherStrength);
        }

        public override int GetHashCode()
        {
            // The 397 multiplier mixes the three field hashes; unchecked lets the multiplication
            // wrap instead of throwing in a checked build.
            unchecked
            {
                var hashCode = PerFrameDithering.GetHashCode();
                hashCode = (hashCode*397) ^ DitherColoured.GetHashCode();
                hashCode = (hashCode*397) ^ DitherStrength.GetHashCode();
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((DitherRandom) obj);
        }
    }
}
