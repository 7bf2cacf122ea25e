/*
 * Extension UI that creates scripts; the covariant out parameter lets an IScriptUi of a derived
 * script serve as one of IScript.
 */
namespace Ixvanor
{
    public interface IScriptUi<out TScript> : IExtensionUi
        where TScript : IScript
    {
        TScript CreateScript();
    }
}
