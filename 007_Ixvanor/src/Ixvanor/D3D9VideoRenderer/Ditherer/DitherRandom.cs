/*
 * Sets up random dithering by writing its settings as shader constants and, on each SetSeed call,
 * a seed built from the output resolution. Set pushes the coloured flag, the strength and the
 * scale. SetSeed is called again for each frame, because only the seed changes while
 * PerFrameDithering is on. Equality and hashing cover the three public settings.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public class DitherRandom : IDitherer
    {
        /// <summary>
        /// The fixed seed makes the sequence of per-frame offsets repeat in the same order each
        /// time an instance is created.
        /// </summary>
        private readonly Random m_Random = new Random(123456789);
        private bool m_PerFrameDithering;
        private bool m_DitherColoured;
        private float m_DitherStrength;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DitherRandom()
        {
            PerFrameDithering = true;
            DitherColoured = true;
            DitherStrength = 2.0f;
        }

        public bool PerFrameDithering
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_PerFrameDithering; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_PerFrameDithering = value; }
        }

        public bool DitherColoured
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_DitherColoured; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_DitherColoured = value; }
        }

        public float DitherStrength
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_DitherStrength; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_DitherStrength = value; }
        }

        #region IDitherer Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(IShader shader, int ditherTargetBits)
        {
            // The shader receives the bool as 1 or 0.
            shader.SetConstant(ShaderConst.DitherColoured, DitherColoured ? 1 : 0, true);
            shader.SetConstant(ShaderConst.Strength, DitherStrength, true);

            // This is the same scale as ordered dithering, e.g. 10 target bits gives 1023.
            float scale = (1 << ditherTargetBits) - 1;
            shader.SetConstant(ShaderConst.DithScale, scale, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSeed(IShader shader, Size resolution)
        {
            // With per-frame dithering on, each call draws a new offset between 0.3 and 0.7. With
            // it off, the offset is 0 and the seed stays the same every frame.
            float rnd = PerFrameDithering ? (float)m_Random.NextDouble(0.3f, 0.7f) : 0.0f;
            // The same offset is added to both axes, e.g. 1920x1080 with an offset of 0.5 gives
            // (1920.5, 1080.5).
            shader.SetConstant(ShaderConst.Seed2, new Vector2(resolution.Width + rnd, resolution.Height + rnd), true);
        }

        public DitherType DitherType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return DitherType.Random; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool Equals(DitherRandom other)
        {
            // Two instances are equal when all three settings match; the Random field is not
            // compared.
            return PerFrameDithering.Equals(other.PerFrameDithering) && DitherColoured.Equals(other.DitherColoured) && DitherStrength.Equals(other.DitherStrength);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // The multiply-and-xor steps may overflow, and unchecked lets them wrap instead of
            // throwing.
            unchecked
            {
                int hashCode = PerFrameDithering.GetHashCode();
                hashCode = (hashCode * 397) ^ DitherColoured.GetHashCode();
                hashCode = (hashCode * 397) ^ DitherStrength.GetHashCode();
                return hashCode;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((DitherRandom)obj);
        }

        #endregion
    }
}
