namespace Ixvanor.RenderScript
{
    /// <summary>
    /// The renderer that render scripts draw through; the video renderer publishes it once it is
    /// initialised.
    /// </summary>
    public static class Renderer
    {
        public static IRenderer Instance { get; private set; }

        public static void SetRenderer(IRenderer renderer)
        {
            Instance = renderer;
        }
    }
}
