// Stand-in for ZlExceptionManager, the obfuscator runtime that VideoFrameServices (VSync,
// Presenter, DxgiPresenter) call before their native work: an empty call.
public static class ZlExceptionManager
{
    public static void Init()
    {
    }
}
