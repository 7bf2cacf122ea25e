namespace Ixvanor.AudioScript
{
    /// <summary>
    /// The extension that describes an audio script and creates it.
    /// </summary>
    public interface IAudioScriptUi : IScriptUi<IAudioScript>
    {
    }
}
