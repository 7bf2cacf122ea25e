/*
 * Top-level settings object that groups the version and the general, DirectShow and video renderer
 * sections. The constructor creates each section, so none is null after construction, and the
 * internal setters let only this assembly replace them.
 */
namespace Ixvanor.Config
{
    public class Configuration
    {
        public Version ConfigVersion { get; internal set; }
        public GeneralSettings GeneralSettings { get; internal set; }
        public DirectShowSettings DirectShowSettings { get; internal set; }
        public VideoRendererSettings VideoRendererSettings { get; internal set; }

        public Configuration()
        {
            ConfigVersion = new Version();
            GeneralSettings = new GeneralSettings();
            DirectShowSettings = new DirectShowSettings();
            VideoRendererSettings = new VideoRendererSettings();
        }
    }
}
