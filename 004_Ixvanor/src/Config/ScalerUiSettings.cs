/*
 * One IScalerSettings slot per scaler kind; the class has no constructor, so all six slots stay
 * null until assigned.
 */
using Ixvanor.Config.Scaler;

namespace Ixvanor.Config
{
    public class ScalerUiSettings
    {
        public IScalerSettings Bicubic { get; set; }

        public IScalerSettings Softcubic { get; set; }

        public IScalerSettings Lanczos { get; set; }

        public IScalerSettings Spline { get; set; }

        public IScalerSettings Jinc { get; set; }

        public IScalerSettings Custom { get; set; }
    }
}
