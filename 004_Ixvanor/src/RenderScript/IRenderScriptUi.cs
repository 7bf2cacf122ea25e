namespace Ixvanor.RenderScript
{
    /// <summary>
    /// The extension that describes a render script and creates it.
    /// </summary>
    public interface IRenderScriptUi : IScriptUi<IRenderScript>
    {
    }
}
