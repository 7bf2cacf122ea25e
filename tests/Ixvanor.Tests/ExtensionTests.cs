/*
 * Tests how the player loads extension assemblies. Small extensions are compiled from C# source at
 * run time against the program's assembly and put in a folder, which is either the program's
 * Extensions folder read by the main form or one handed to ExtensionLoader.Load. The form's
 * private lists, menus, settings and ActivateScripts are reached by reflection to check that each
 * extension kind lands in its own list, that a verb appears in both Help menus, that scripts are
 * chosen by the settings' Guid, and that every extension is destroyed.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Ixvanor.AudioScript;
using Ixvanor.Config;
using Ixvanor.Extensions.Framework;
using Ixvanor.RenderScript;
using MediaPlayerDotNet;
using Microsoft.CSharp;
using Xunit;

namespace Ixvanor.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Both Guids are written into GoodSource in place of RENDER and AUDIO, so the settings can
        /// name each script. They differ only in the last digit.
        /// </summary>
        private static readonly Guid RenderScriptGuid = new Guid("6f1a1e1c-0b7e-4d43-9b1e-6a8f3d2c5e01");
        private static readonly Guid AudioScriptGuid = new Guid("6f1a1e1c-0b7e-4d43-9b1e-6a8f3d2c5e02");

        // An extension assembly as a user would drop it in the folder: a player extension with a
        // Help verb that renames the main window, a render script and an audio script.
        private const string GoodSource = @"
using System; using System.Collections.Generic; using System.Windows.Forms;
using Ixvanor; using Ixvanor.RenderScript; using Ixvanor.AudioScript;
namespace TestExtension {
  public abstract class Ui : IExtensionUi {
    public static int Initialized, Destroyed;
    public int Version { get { return 1; } }
    public abstract ExtensionUiDescriptor Descriptor { get; }
    public void Initialize() { Initialized++; }
    public void Destroy() { Destroyed++; }
    public bool HasConfigDialog() { return false; }
    public bool ShowConfigDialog(IWin32Window owner) { return false; }
  }
  public class Hello : Ui, IPlayerExtension {
    public override ExtensionUiDescriptor Descriptor { get { return new ExtensionUiDescriptor { Name = ""Hello"" }; } }
    public IList<Verb> Verbs { get { return new[] { new Verb(Category.Help, """", ""Say Hello"", () => { Application.OpenForms[0].Text = ""Hello from TestExtension""; }) }; } }
  }
  public class Gray : Ui, IRenderScriptUi, IRenderScript {
    public override ExtensionUiDescriptor Descriptor { get { return new ExtensionUiDescriptor { Guid = new Guid(""RENDER"") }; } }
    public IRenderScript CreateScript() { return this; }
    ScriptInterfaceDescriptor IRenderScript.Descriptor { get { return null; } }
    public void Update() { }
    public bool Execute() { return true; }
  }
  public class Quiet : Ui, IAudioScriptUi, IAudioScript {
    public override ExtensionUiDescriptor Descriptor { get { return new ExtensionUiDescriptor { Guid = new Guid(""AUDIO"") }; } }
    public IAudioScript CreateScript() { return this; }
    public void Update(IAudio audio) { }
    public bool Execute() { return true; }
  }
}";

        /// <summary>
        /// Compiles and loads, but Initialize throws, so the loader is expected to report the file
        /// and keep none of its extensions.
        /// </summary>
        private const string ThrowingSource = @"
using System; using System.Collections.Generic; using System.Windows.Forms; using Ixvanor;
public class Throwing : IPlayerExtension {
  public int Version { get { return 1; } }
  public ExtensionUiDescriptor Descriptor { get { return new ExtensionUiDescriptor(); } }
  public void Initialize() { throw new InvalidOperationException(""broken""); }
  public void Destroy() { }
  public bool HasConfigDialog() { return false; }
  public bool ShowConfigDialog(IWin32Window owner) { return false; }
  public IList<Verb> Verbs { get { return new Verb[0]; } }
}";

        /// <summary>
        /// Lazy compiles the good extension once per test run, and every test copies that same
        /// file. The Replace calls turn the placeholders into Guid strings that new Guid in the
        /// source can parse.
        /// </summary>
        private static readonly Lazy<string> GoodAssembly = new Lazy<string>(() => Compile("TestExtension",
            GoodSource.Replace("RENDER", RenderScriptGuid.ToString()).Replace("AUDIO", AudioScriptGuid.ToString())));

        [Fact]
        public void ExtensionVerbIsInBothMenusAndScriptsAreChosenByGuid()
        {
            // The program's own folder (the test's output folder holds the program); it is
            // removed again at the end.
            var folder = Path.Combine(Path.GetDirectoryName(typeof (MainForm).Assembly.Location), "Extensions");
            Directory.CreateDirectory(folder);
            try
            {
                File.Copy(GoodAssembly.Value, Path.Combine(folder, "TestExtension.dll"));
                Type ui = null;
                var destroyed = 0;

                Ui.Run(form =>
                {
                    Assert.Single(Ui.Field<List<Assembly>>(form, "m_ExtensionAssemblies"));
                    Assert.Single(Ui.Field<List<IPlayerExtension>>(form, "m_PlayerExtensions"));
                    Assert.Single(Ui.Field<List<IRenderScriptUi>>(form, "m_RenderScripts"));
                    Assert.Single(Ui.Field<List<IAudioScriptUi>>(form, "m_AudioScripts"));
                    // Hello, Gray and Quiet share the abstract base Ui, which holds the static
                    // counters; BaseType reaches it without naming the compiled types.
                    ui = Ui.Field<List<IPlayerExtension>>(form, "m_PlayerExtensions")[0].GetType().BaseType;
                    // Three live extensions (the counters are shared with the other tests).
                    destroyed = (int) ui.GetField("Destroyed").GetValue(null);
                    // Three extensions initialized and not yet destroyed make the difference 3,
                    // whatever earlier tests left in the counters.
                    Assert.Equal(3, (int) ui.GetField("Initialized").GetValue(null) - destroyed);

                    var menuBarItem = Verb(form, "menuHelp");
                    var contextItem = Verb(form, "m_ContextMenu_Help");
                    Assert.True(Ui.Field<ToolStripMenuItem>(form, "m_ContextMenu_Help").Available);
                    // The context-menu item is clicked, the title is cleared, and then the
                    // menu-bar item is clicked; this shows that each copy of the verb runs the
                    // action.
                    contextItem.PerformClick();
                    Assert.Equal("Hello from TestExtension", form.Text);
                    form.Text = "";
                    menuBarItem.PerformClick();
                    Assert.Equal("Hello from TestExtension", form.Text);

                    // The settings name no script by default; naming one makes it the active one.
                    Assert.Null(Ui.Field<IRenderScript>(form, "m_ActiveRenderScript"));
                    Assert.Null(Ui.Field<IAudioScript>(form, "m_ActiveAudioScript"));
                    var config = Ui.Field<Configuration>(form, "m_Config");
                    // The form's own Configuration object is changed in place, and ActivateScripts
                    // is then called so that it chooses again from it.
                    config.VideoRendererSettings.RenderScript.Guid = RenderScriptGuid;
                    config.GeneralSettings.AudioScript.Guid = AudioScriptGuid;
                    Activate(form);
                    // Gray and Quiet return themselves from CreateScript, so the active script is
                    // the very object in the list and Assert.Same holds.
                    Assert.Same(Ui.Field<List<IRenderScriptUi>>(form, "m_RenderScripts")[0], Ui.Field<IRenderScript>(form, "m_ActiveRenderScript"));
                    Assert.Same(Ui.Field<List<IAudioScriptUi>>(form, "m_AudioScripts")[0], Ui.Field<IAudioScript>(form, "m_ActiveAudioScript"));

                    // A Guid of no loaded script leaves none active.
                    config.VideoRendererSettings.RenderScript.Guid = AudioScriptGuid;
                    Activate(form);
                    Assert.Null(Ui.Field<IRenderScript>(form, "m_ActiveRenderScript"));
                });

                // By the time Ui.Run returns, all three extensions are expected to have been
                // destroyed once each.
                Assert.Equal(destroyed + 3, ui.GetField("Destroyed").GetValue(null));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void BrokenExtensionsAreReportedAndSkipped()
        {
            var folder = NewFolder();
            // The a-, b- and c- prefixes give the files the order in which the error list is
            // compared below.
            File.WriteAllText(Path.Combine(folder, "a-not-an-assembly.dll"), "not an assembly");
            File.Copy(Compile("ThrowingExtension", ThrowingSource), Path.Combine(folder, "b-throwing.dll"));
            File.Copy(GoodAssembly.Value, Path.Combine(folder, "c-good.dll"));
            var errors = new List<string>();
            var assemblies = new List<Assembly>();
            var playerExtensions = new List<IPlayerExtension>();
            var renderScripts = new List<IRenderScriptUi>();
            var audioScripts = new List<IAudioScriptUi>();

            ExtensionLoader.Load(folder, assemblies, playerExtensions, renderScripts, audioScripts,
                (file, ex) => errors.Add(Path.GetFileName(file)));

            Assert.Equal(new[] { "a-not-an-assembly.dll", "b-throwing.dll" }, errors);
            // The count is two, not one: the throwing assembly still loads and counts, and only
            // its extension is skipped, while the text file never becomes an assembly.
            Assert.Equal(2, assemblies.Count);
            Assert.Equal("Hello", playerExtensions.Single().Descriptor.Name);
            Assert.Single(renderScripts);
            Assert.Single(audioScripts);
            // Destroy gets the three good extensions; the error count staying at 2 shows that none
            // of them reported an error.
            ExtensionLoader.Destroy(playerExtensions.Cast<IExtensionUi>().Concat(renderScripts).Concat(audioScripts), (file, ex) => errors.Add(file));
            Assert.Equal(2, errors.Count);
        }

        /// <summary>
        /// A radio verb's item: a click checks it and unchecks the checked one beside it; a click
        /// on the checked one leaves it checked.
        /// </summary>
        [Fact]
        public void ARadioItemIsCheckedByAClickAndUnchecksItsSibling()
        {
            var menu = new ToolStripMenuItem("Radio");
            var first = new Controls.ToolStripRadioButtonMenuItem("first") {Checked = true};
            var second = new Controls.ToolStripRadioButtonMenuItem("second");
            // Both items sit in one drop-down, which makes them siblings.
            menu.DropDownItems.AddRange(new ToolStripItem[] {first, second});
            second.PerformClick();
            Assert.True(second.Checked);
            Assert.False(first.Checked);
            second.PerformClick();
            Assert.True(second.Checked);
        }

        private static ToolStripMenuItem Verb(MainForm form, string menu)
        {
            // Single fails if the verb is missing from this menu or appears in it more than once.
            return Ui.Field<ToolStripMenuItem>(form, menu).DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Say Hello");
        }

        private static void Activate(MainForm form)
        {
            typeof (MainForm).GetMethod("ActivateScripts", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        }

        private static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call makes a new, empty
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "ixvanor-ext-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string Compile(string name, string source)
        {
            var output = Path.Combine(NewFolder(), name + ".dll");
            // Besides System and Windows Forms, the program's own assembly is referenced, so the
            // extension's Ixvanor types resolve against the build under test.
            var parameters = new CompilerParameters(new[]
            {
                "System.dll", "System.Windows.Forms.dll", typeof (MainForm).Assembly.Location
            }, output);
            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromSource(parameters, source);
                // The compiler errors are joined into the failure message, so a broken source
                // shows why it failed.
                Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            }
            return output;
        }
    }
}
