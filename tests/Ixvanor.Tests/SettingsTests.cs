/*
 * Checks that settings outlive a session: changes made in one main form come back in the next,
 * quick save writes the file, recent files keep their order, and the serializer round-trips values
 * and falls back to defaults. TestSettingsFolder points AppPath.RootPath at a temporary folder for
 * the whole run. OwnSettingsFolder then gives each SettingsTests test a fresh folder of its own
 * and restores the earlier one afterwards. ConfigFile is recomputed from the current RootPath, so
 * every test reads and writes only its own file. Two Ui.Run calls in one test share that file like
 * two launches of the player.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Ixvanor.Config;
using Ixvanor.Config.Ditherer;
using Ixvanor.Config.Scaler;
using MediaPlayerDotNet;
using Xunit;

namespace Ixvanor.Tests
{
    /// <summary>
    /// Every main form created by the tests reads and writes its settings file: before any test
    /// runs, the settings folder moves to a temporary one, removed when the run ends.
    /// </summary>
    internal static class TestSettingsFolder
    {
        /// <summary>
        /// Runs once, when the module loads, before any test touches AppPath.
        /// </summary>
        [ModuleInitializer]
        internal static void Redirect()
        {
            // A Guid in "N" form gives a folder name that is new on every run.
            var path = Path.Combine(Path.GetTempPath(), "IxvanorTests." + Guid.NewGuid().ToString("N"));
            AppPath.RootPath = path;
            // The folder is removed when the process exits, only if something created it, along
            // with everything in it.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            };
        }
    }

    /// <summary>
    /// For test classes whose tests each keep their settings file in a folder of their own
    /// (AppPath.RootPath), removed after the test.
    /// </summary>
    public abstract class OwnSettingsFolder : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the folder that was
        /// active before this test.
        /// </summary>
        private readonly string m_OldRootPath = AppPath.RootPath;
        /// <summary>
        /// xUnit makes a new test-class instance for each test, so each test gets a new folder.
        /// </summary>
        protected readonly string RootPath = Path.Combine(Path.GetTempPath(), "IxvanorTests." + Guid.NewGuid().ToString("N"));

        protected OwnSettingsFolder()
        {
            AppPath.RootPath = RootPath;
        }

        /// <summary>
        /// xUnit calls this after each test: the earlier root comes back first, then the test's
        /// folder is deleted.
        /// </summary>
        public void Dispose()
        {
            AppPath.RootPath = m_OldRootPath;
            if (Directory.Exists(RootPath))
                Directory.Delete(RootPath, true);
        }
    }

    /// <summary>
    /// Each test keeps its settings file in a folder of its own (AppPath.RootPath).
    /// </summary>
    public class SettingsTests : OwnSettingsFolder
    {
        private static string ConfigFile
        {
            // Read anew each time, so it follows whichever RootPath is current.
            get { return AppPath.GetUserAppConfigFilePath(); }
        }

        [Fact]
        public void SettingsChangedInTheWindowAreKeptAcrossRestarts()
        {
            var bounds = new Rectangle(40, 30, 500, 400);
            Ui.Run(form =>
            {
                // The context-menu click also clears the main-menu item, so the two menus stay in
                // step.
                Ui.Click(form, "m_ContextMenu_Config_ShowTitleBarOnLoad");
                Assert.False(Ui.Field<ToolStripMenuItem>(form, "menuViewShowTitleBarOnLoad").Checked);
                // What the options dialog would choose.
                var config = Ui.Field<Configuration>(form, "m_Config");
                config.GeneralSettings.RememberWindowSizePos = true;
                config.VideoRendererSettings.LumaUpscaler.Scaler = new TestScalerSettings {Taps = 4};
                config.VideoRendererSettings.Ditherer.Ditherer = new TestDithererSettings {Levels = 6};
                // Kept across the restart only because RememberWindowSizePos was set above.
                form.Bounds = bounds;
            });
            // The first session has written the file by the time it ends.
            Assert.True(File.Exists(ConfigFile));

            Ui.Run(form =>
            {
                Assert.False(Ui.Field<ToolStripMenuItem>(form, "menuViewShowTitleBarOnLoad").Checked);
                Assert.False(Ui.Field<ToolStripMenuItem>(form, "m_ContextMenu_Config_ShowTitleBarOnLoad").Checked);
                // With the title bar off at load, the form opens with no border.
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(bounds, form.Bounds);
                var renderer = Ui.Field<Configuration>(form, "m_Config").VideoRendererSettings;
                Assert.Equal(4, Assert.IsType<TestScalerSettings>(renderer.LumaUpscaler.Scaler).Taps);
                // Never set, so it loads back as null.
                Assert.Null(renderer.LumaDownscaler.Scaler);
                Assert.Equal(6, Assert.IsType<TestDithererSettings>(renderer.Ditherer.Ditherer).Levels);
            });
        }

        [Fact]
        public void QuickSaveCommitsTheSettingsToTheFile()
        {
            var events = new List<string>();
            // Each handler records whether the file exists at that moment, which shows the file is
            // written between the two events.
            EventHandler committing = (sender, e) => events.Add("committing, saved: " + File.Exists(ConfigFile));
            EventHandler committed = (sender, e) => events.Add("committed, saved: " + File.Exists(ConfigFile));
            // The events are static, so the finally block removes the handlers even if the form
            // fails.
            PlayerControl.SettingsCommitting += committing;
            PlayerControl.SettingsCommitted += committed;
            try
            {
                Ui.Run(form =>
                {
                    var quickSave = Ui.Field<ToolStripItem>(form, "menuFileRuntimeConfigSave");
                    // Quick save stays disabled until a setting changes.
                    Assert.False(quickSave.Enabled);
                    Ui.Click(form, "menuViewShowSidebarOnLoad");
                    Assert.True(quickSave.Enabled);
                    Assert.True(Ui.Field<ToolStripItem>(form, "m_ContextMenu_File_RuntimeConfig").Enabled);

                    Ui.Click(form, "m_ContextMenu_File_RuntimeConfig");
                    // The click on the sidebar item made ShowSidebar true, and the saved file
                    // already has it.
                    Assert.True(ConfigurationSerializer.Load(ConfigFile).GeneralSettings.ShowSidebar);
                    // Saving disables quick save again.
                    Assert.False(quickSave.Enabled);
                });
            }
            finally
            {
                PlayerControl.SettingsCommitting -= committing;
                PlayerControl.SettingsCommitted -= committed;
            }
            Assert.Equal(new[] {"committing, saved: False", "committed, saved: True"}, events);
        }

        [Fact]
        public void RecentFilesAreNewestFirstWithoutDuplicatesUpToTheLimitAndClearListEmptiesThem()
        {
            Ui.Run(form =>
            {
                var add = typeof (MainForm).GetMethod("AddToRecentFiles", BindingFlags.Instance | BindingFlags.NonPublic);
                // Adds 0 to 11, then adds 5 a second time.
                for (var i = 0; i < 12; i++)
                    add.Invoke(form, new object[] {"/media/" + i + ".mkv"});
                add.Invoke(form, new object[] {"/media/5.mkv"});
            });

            // The re-added 5 moves to the top rather than appearing twice; 11 down to 2 follow,
            // and 0 and 1 fall off the 10-entry list.
            var expected = new[] {5, 11, 10, 9, 8, 7, 6, 4, 3, 2}.Select(i => "/media/" + i + ".mkv").ToArray();
            // A second session reads the list from the file, and both menus show it.
            Ui.Run(form =>
            {
                Assert.Equal(expected, RecentFileItems(form, "menuFileRecentFiles"));
                Assert.Equal(expected, RecentFileItems(form, "m_ContextMenu_File_RecentFiles"));

                Ui.Click(form, "m_ContextMenu_File_RecentFilesClear");
                Assert.Empty(RecentFileItems(form, "menuFileRecentFiles"));
                Assert.Empty(RecentFileItems(form, "m_ContextMenu_File_RecentFiles"));
            });
            // The cleared list reaches the file once the session ends.
            Assert.Empty(ConfigurationSerializer.Load(ConfigFile).GeneralSettings.RecentMediaFiles);
        }

        [Fact]
        public void SerializerRoundTripsEveryKindOfValue()
        {
            // Covers an int, a struct, an enum, an array of objects, Guids, a list, a PointF and
            // interface-typed settings objects.
            var config = new Configuration();
            var general = config.GeneralSettings;
            general.Volume = 35;
            general.WindowBounds = new Rectangle(10, 20, 640, 480);
            general.WindowState = FormWindowState.Maximized;
            general.RecentPlaybackPositions = new[] {new FilePosition("/a.mkv", 42)};
            general.LumaUpscalerUiSettings.Lanczos = new TestScalerSettings {Taps = 8};
            config.DirectShowSettings.AudioRenderer = Guid.NewGuid();
            config.DirectShowSettings.ExtraVideoFilters.Add(Guid.NewGuid());
            var renderer = config.VideoRendererSettings;
            renderer.ChromaOffset420 = new PointF(0.5f, -0.25f);
            renderer.CustomFillRectangle = new Rectangle(1, 2, 3, 4);
            renderer.FluidMotionSettings.Active = false;
            renderer.ChromaDownscaler.Scaler = new TestScalerSettings {Taps = 2};

            ConfigurationSerializer.Save(config, ConfigFile);
            var loaded = ConfigurationSerializer.Load(ConfigFile);

            Assert.Equal(35, loaded.GeneralSettings.Volume);
            Assert.Equal(general.WindowBounds, loaded.GeneralSettings.WindowBounds);
            Assert.Equal(FormWindowState.Maximized, loaded.GeneralSettings.WindowState);
            Assert.Equal(42, loaded.GeneralSettings.RecentPlaybackPositions.Single().Position);
            Assert.Equal(8, Assert.IsType<TestScalerSettings>(loaded.GeneralSettings.LumaUpscalerUiSettings.Lanczos).Taps);
            // A slot never set stays null after loading.
            Assert.Null(loaded.GeneralSettings.LumaUpscalerUiSettings.Bicubic);
            Assert.Equal(config.DirectShowSettings.AudioRenderer, loaded.DirectShowSettings.AudioRenderer);
            Assert.Equal(config.DirectShowSettings.ExtraVideoFilters, loaded.DirectShowSettings.ExtraVideoFilters);
            Assert.Equal(renderer.ChromaOffset420, loaded.VideoRendererSettings.ChromaOffset420);
            Assert.Equal(renderer.CustomFillRectangle, loaded.VideoRendererSettings.CustomFillRectangle);
            Assert.False(loaded.VideoRendererSettings.FluidMotionSettings.Active);
            Assert.Equal(2, Assert.IsType<TestScalerSettings>(loaded.VideoRendererSettings.ChromaDownscaler.Scaler).Taps);
            // The downscaler's own settings class is restored, not only the scaler inside it.
            Assert.IsType<ChromaDownscalerSettings>(loaded.VideoRendererSettings.ChromaDownscaler);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not a settings file")]
        [InlineData("<Configuration><GeneralSettings><Volume>35</Volume>")]
        [InlineData("<Configuration><GeneralSettings><Volume>loud</Volume></GeneralSettings></Configuration>")]
        [InlineData("<Settings><GeneralSettings><Volume>35</Volume></GeneralSettings></Settings>")]
        public void MissingOrUnreadableFileGivesTheDefaults(string content)
        {
            if (content != null)
            {
                // The test's folder does not exist until something creates it.
                Directory.CreateDirectory(RootPath);
                File.WriteAllText(ConfigFile, content);
            }

            var config = ConfigurationSerializer.Load(ConfigFile);

            Assert.Equal(100, config.GeneralSettings.Volume);
            Assert.IsType<LumaUpscalerSettings>(config.VideoRendererSettings.LumaUpscaler);
            Assert.IsType<DitheringSettings>(config.VideoRendererSettings.Ditherer);
        }

        [Fact]
        public void ValuesOfUnknownNamesOrMissingClassesAreSkipped()
        {
            Directory.CreateDirectory(RootPath);
            // Gone is a name the settings do not have, and the Type attribute names an assembly
            // that does not load; neither stops Volume from being read.
            File.WriteAllText(ConfigFile,
                "<Configuration><GeneralSettings><Volume>35</Volume><Gone>1</Gone><LumaUpscalerUiSettings>" +
                "<Lanczos Type=\"Gone.ScalerSettings, Gone\" /></LumaUpscalerUiSettings></GeneralSettings></Configuration>");

            var config = ConfigurationSerializer.Load(ConfigFile);

            Assert.Equal(35, config.GeneralSettings.Volume);
            Assert.Null(config.GeneralSettings.LumaUpscalerUiSettings.Lanczos);
        }

        private static string[] RecentFileItems(Form form, string menuName)
        {
            // Only the entries before the first separator are counted as recent files.
            return Ui.Field<ToolStripMenuItem>(form, menuName).DropDownItems.Cast<ToolStripItem>()
                .TakeWhile(item => !(item is ToolStripSeparator))
                .Select(item => item.Text)
                .ToArray();
        }

        /// <summary>
        /// Only Taps is persisted. The tests only save and load this class, so building a scaler
        /// throws.
        /// </summary>
        public class TestScalerSettings : IScalerSettings
        {
            public int Taps { get; set; }

            public IScaler CreateLumaScaler(IList<ICustomLinearScaler> customScalers)
            {
                throw new NotSupportedException();
            }

            public IScaler CreateChromaScaler(IList<ICustomLinearScaler> customScalers)
            {
                throw new NotSupportedException();
            }
        }

        public class TestDithererSettings : IDithererSettings
        {
            /// <summary>
            /// Only Levels is persisted; this class is never used to build a ditherer.
            /// </summary>
            public int Levels { get; set; }

            public IDitherer CreateDitherer()
            {
                throw new NotSupportedException();
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The attribute the C# compiler looks for; .NET Framework 4.8 does not have it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
