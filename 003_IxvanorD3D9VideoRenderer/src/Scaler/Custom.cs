/*
 * Custom is the base for scalers whose kernel comes from a supplied ICustomLinearScaler. It maps
 * the ScalerTaps setting to a tap count and asks that scaler for each weight, passing the count
 * along. The plane subclasses, such as CustomChroma placed beside the Lanczos classes, set the
 * shader parameters. Equality and hashing compare the scaler by reference, together with the tap
 * count and anti-ringing flag.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Custom : Scaler
    {
        private readonly ICustomLinearScaler m_Scaler;

        /// <summary>
        /// The scaler is stored as given, without a check; a null one fails with
        /// NullReferenceException in GetKernel or GetHashCode.
        /// </summary>
        protected Custom(ICustomLinearScaler scaler, ScalerTaps tapCount, bool antiRingingEnabled)
        {
            m_Scaler = scaler;
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Custom; }
        }

        /// <summary>
        /// Only the five listed ScalerTaps values are accepted; any other value throws
        /// ArgumentOutOfRangeException, here and through GetKernel.
        /// </summary>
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
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public override float GetKernel(float x)
        {
            return m_Scaler.GetWeight(x, KernelTaps);
        }

        public ScalerTaps TapCount { get; set; }
        public bool AntiRingingEnabled { get; set; }

        public ICustomLinearScaler CustomScaler
        {
            get { return m_Scaler; }
        }

        /// <summary>
        /// Two instances holding different scaler objects are unequal even if those objects compute
        /// the same weights.
        /// </summary>
        protected bool Equals(Custom other)
        {
            return TapCount == other.TapCount && AntiRingingEnabled.Equals(other.AntiRingingEnabled) &&
                   ReferenceEquals(m_Scaler, other.m_Scaler);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (int) TapCount;
                hashCode = (hashCode*397) ^ AntiRingingEnabled.GetHashCode();
                hashCode = hashCode ^ m_Scaler.GetHashCode();
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Custom) obj);
        }
    }
}
