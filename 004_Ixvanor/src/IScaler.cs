/*
 * Scaler contract: a scaler type, a tap count and the kernel value at x. It also has setters for
 * scaling-pass shader settings, which take a Direct3D 9 Texture, and for final-pass settings.
 */
namespace Ixvanor
{
    using SharpDX.Direct3D9;

    public interface IScaler
    {
        ImageScaler ScalerType { get; }
        int KernelTaps { get; }
        float GetKernel(float x);
        void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture);
        void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings);
    }
}
