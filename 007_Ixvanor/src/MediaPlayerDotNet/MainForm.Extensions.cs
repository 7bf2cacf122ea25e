using System.Collections.Generic;
using System.Reflection;
using Ixvanor;
using Ixvanor.AudioScript;
using Ixvanor.RenderScript;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private readonly List<Assembly> m_ExtensionAssemblies = new List<Assembly>();
        private readonly List<IPlayerExtension> m_PlayerExtensions = new List<IPlayerExtension>();
        private readonly List<IRenderScriptUi> m_RenderScripts = new List<IRenderScriptUi>();
        private readonly List<IAudioScriptUi> m_AudioScripts = new List<IAudioScriptUi>();
    }
}
