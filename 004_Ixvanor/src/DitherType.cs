/*
 * Dithering kinds numbered from 0, with None first by declaration order.
 */
namespace Ixvanor
{
    public enum DitherType
    {
        None = 0,
        Ordered,
        Random
    };
}
