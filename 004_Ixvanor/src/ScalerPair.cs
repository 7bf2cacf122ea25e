/*
 * Holds two IScaler values, X and Y, set once by the constructor with no null check; the private
 * setters stop outside code from changing them.
 */
namespace Ixvanor
{
    public class ScalerPair
    {
        public IScaler X { get; private set; }
        public IScaler Y { get; private set; }

        public ScalerPair(IScaler x, IScaler y)
        {
            X = x;
            Y = y;
        }
    }
}
