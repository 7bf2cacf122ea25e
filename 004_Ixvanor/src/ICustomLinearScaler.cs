/*
 * Custom scaler contract: identity, a de-ring permission, a tap-count range and a weight function
 * of n and width.
 */
namespace Ixvanor
{
    using System;

    public interface ICustomLinearScaler
    {
        Guid Guid { get; }
        string Name { get; }
        bool AllowDeRing { get; }
        ScalerTaps MinTapCount { get; }
        ScalerTaps MaxTapCount { get; }
        float GetWeight(float n, int width);
    }
}
