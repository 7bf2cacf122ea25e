/*
 * Tap counts, whose stored values follow declaration order (Two is 0).
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public enum Taps
    {
        Two,
        Four,
        Six,
        Eight,
        Twelve,
        Sixteen
    }
}
