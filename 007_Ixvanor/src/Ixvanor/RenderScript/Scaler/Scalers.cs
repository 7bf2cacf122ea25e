using System;
using Ixvanor.D3D9VideoRenderer;
using VideoScaler = Ixvanor.D3D9VideoRenderer.Scaler;

namespace Ixvanor.RenderScript.Scaler
{
    // The script renderer's scalers: the renderer's scalers with the settings the script renderer
    // copies into them (Script.Renderer.ConvertScaler). Their passes read the script settings; the
    // final pass is left to the issue "Render scripts: the script renderer serves all of IRenderer".

    public class HwPoint : VideoScaler.HwPoint
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class HwBilinear : VideoScaler.HwBilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Bilinear : VideoScaler.Bilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Softcubic : VideoScaler.Softcubic
    {
        public Softcubic(float softness) : base(softness)
        {
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Bicubic : VideoScaler.Bicubic
    {
        public Bicubic(float sharpness, bool antiRingingEnabled) : base(sharpness, antiRingingEnabled)
        {
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Lanczos : VideoScaler.Lanczos
    {
        public Lanczos(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Spline : VideoScaler.Spline
    {
        public Spline(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Jinc : VideoScaler.Jinc
    {
        public Jinc(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }

    public class Custom : VideoScaler.Custom
    {
        public Custom(ICustomLinearScaler customScaler, ScalerTaps tapCount, bool antiRingingEnabled)
            : base(customScaler, tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            throw new NotImplementedException();
        }
    }
}
