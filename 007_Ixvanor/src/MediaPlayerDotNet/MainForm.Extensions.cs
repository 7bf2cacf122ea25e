using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Ixvanor;
using Ixvanor.AudioScript;
using Ixvanor.Controls;
using Ixvanor.Extensions.Framework;
using Ixvanor.RenderScript;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private readonly List<Assembly> m_ExtensionAssemblies = new List<Assembly>();
        private readonly List<IPlayerExtension> m_PlayerExtensions = new List<IPlayerExtension>();
        private readonly List<IRenderScriptUi> m_RenderScripts = new List<IRenderScriptUi>();
        private readonly List<IAudioScriptUi> m_AudioScripts = new List<IAudioScriptUi>();

        // The scripts the settings name by Guid (null when they name none that is loaded). The
        // player hands m_ActiveRenderScript to its renderer (VideoRenderer.RenderScript).
        private IRenderScript m_ActiveRenderScript;
        private IAudioScript m_ActiveAudioScript;

        /// <summary>
        /// The folder the extension assemblies are loaded from: "Extensions" next to the program,
        /// which is one build kind (AnyCPU, 32 or 64 bit) like the assemblies it loads.
        /// </summary>
        private static string ExtensionsFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof (MainForm).Assembly.Location), "Extensions"); }
        }

        /// <summary>
        /// Loads and initialises the extensions, puts the player extensions' verbs into both menus
        /// and creates the active scripts.
        /// </summary>
        private void LoadExtensions()
        {
            ExtensionLoader.Load(ExtensionsFolder, m_ExtensionAssemblies, m_PlayerExtensions, m_RenderScripts, m_AudioScripts,
                ReportExtensionError);

            foreach (var extension in m_PlayerExtensions)
            {
                foreach (var verb in extension.Verbs)
                {
                    AddVerb(verb);
                }
            }

            ActivateScripts();
        }

        private void DestroyExtensions()
        {
            m_ActiveRenderScript = null;
            m_ActiveAudioScript = null;
            ExtensionLoader.Destroy(m_PlayerExtensions.Cast<IExtensionUi>().Concat(m_RenderScripts).Concat(m_AudioScripts),
                ReportExtensionError);
            m_PlayerExtensions.Clear();
            m_RenderScripts.Clear();
            m_AudioScripts.Clear();
        }

        /// <summary>
        /// (Re)creates the active render and audio scripts from the script extensions whose Guid
        /// the settings name. Guid.Empty, the default, names none.
        /// </summary>
        private void ActivateScripts()
        {
            m_ActiveRenderScript = CreateScript(m_RenderScripts, m_Config.VideoRendererSettings.RenderScript.Guid);
            m_ActiveAudioScript = CreateScript(m_AudioScripts, m_Config.GeneralSettings.AudioScript.Guid);
        }

        private TScript CreateScript<TScript>(IEnumerable<IScriptUi<TScript>> scripts, Guid guid) where TScript : class, IScript
        {
            if (guid == Guid.Empty)
                return null;

            var scriptUi = scripts.FirstOrDefault(s => s.Descriptor.Guid == guid);
            if (scriptUi == null)
                return null;

            try
            {
                return scriptUi.CreateScript();
            }
            catch (Exception ex)
            {
                ReportExtensionError(scriptUi.GetType().Assembly.Location, ex);
                return null;
            }
        }

        /// <summary>
        /// Puts one verb into the menu-bar menu and the context menu its Category names (into a
        /// submenu named by its SubCategory, if it has one). Both items mirror one PlayerMenuItem,
        /// the verb's own or a new one, and a click on either runs its action.
        /// </summary>
        private void AddVerb(Verb verb)
        {
            ToolStripMenuItem menuBarParent, contextParent;
            GetCategoryMenus(verb.Category, out menuBarParent, out contextParent);
            if (!string.IsNullOrEmpty(verb.SubCategory))
            {
                menuBarParent = GetSubMenu(menuBarParent, verb.SubCategory);
                contextParent = GetSubMenu(contextParent, verb.SubCategory);
            }

            var item = verb.MenuItem ?? new PlayerMenuItem(verb.MenuItemType);
            var menuBarItem = CreateVerbMenuItem(verb, item);
            var contextItem = CreateVerbMenuItem(verb, item);
            menuBarParent.DropDownItems.Add(menuBarItem);
            contextParent.DropDownItems.Add(contextItem);
            // The context menu's Play and Help entries start hidden and empty: they hold extension verbs.
            contextParent.Visible = true;

            if (verb.Action != null)
                item.Action = verb.Action;
            item.SetMenuItems(menuBarItem, contextItem);
            if (item.InitiallyHidden)
                item.Visible = false;
            if (item.InitiallyDisabled)
                item.Enabled = false;
        }

        private static ToolStripMenuItem CreateVerbMenuItem(Verb verb, PlayerMenuItem item)
        {
            var menuItem = verb.MenuItemType == PlayerMenuItemType.Radio || item.MenuItemType == PlayerMenuItemType.Radio
                ? new ToolStripRadioButtonMenuItem(verb.Caption)
                : new ToolStripMenuItem(verb.Caption);
            menuItem.ToolTipText = verb.Hint;
            menuItem.ShortcutKeyDisplayString = verb.ShortcutDisplayStr;
            // Through DoAction, so an Action the extension sets later on its item is the one that runs.
            menuItem.Click += (sender, args) => item.DoAction();
            return menuItem;
        }

        private void GetCategoryMenus(Category category, out ToolStripMenuItem menuBarMenu, out ToolStripMenuItem contextMenu)
        {
            switch (category)
            {
                case Category.File:
                    menuBarMenu = menuFile;
                    contextMenu = m_ContextMenu_File;
                    break;
                case Category.View:
                    menuBarMenu = menuView;
                    contextMenu = m_ContextMenu_Config;
                    break;
                case Category.Play:
                    menuBarMenu = menuPlay;
                    contextMenu = m_ContextMenu_Play;
                    break;
                case Category.Window:
                    // The window sizes, full screen and options menu ("Tools").
                    menuBarMenu = menuPlayback;
                    contextMenu = m_ContextMenu_Playback;
                    break;
                case Category.Help:
                    menuBarMenu = menuHelp;
                    contextMenu = m_ContextMenu_Help;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("category");
            }
        }

        /// <summary>
        /// The submenu of parent with this caption; it is made when it does not exist yet.
        /// </summary>
        private static ToolStripMenuItem GetSubMenu(ToolStripMenuItem parent, string caption)
        {
            var subMenu = parent.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == caption);
            if (subMenu != null)
                return subMenu;

            subMenu = new ToolStripMenuItem(caption);
            parent.DropDownItems.Add(subMenu);
            return subMenu;
        }

        private void ReportExtensionError(string file, Exception exception)
        {
            HandleException(new Exception(string.Format("The extension {0} failed.", Path.GetFileName(file)), exception));
        }
    }
}
