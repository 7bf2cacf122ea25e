/*
 * Single-method contract: Execute runs the script and returns a bool.
 */
namespace Ixvanor
{
    public interface IScript
    {
        bool Execute();
    }
}
