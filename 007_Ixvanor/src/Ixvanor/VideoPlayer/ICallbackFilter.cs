namespace Ixvanor.VideoPlayer
{
    /// <summary>
    /// The callback filter's control interface. The filter object is also an IBaseFilter with one
    /// input and one output pin, and calls the callback for every frame passing through it.
    /// </summary>
    public interface ICallbackFilter
    {
        int SetCallback(ICallbackFilterCB callback);
    }
}
