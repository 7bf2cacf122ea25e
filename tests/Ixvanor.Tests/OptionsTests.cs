/*
 * Drives the options dialog from the main window's menu, picks scaler and dithering methods on its
 * tree pages, and checks what the main window's configuration holds after OK or Cancel. It also
 * checks what a fresh window shows of the stored choices. WithOptions posts its callback with
 * BeginInvoke before clicking the menu item, so the callback runs inside the dialog's modal loop.
 * It keeps any failure, closes the dialog and rethrows once the click returns. Select and Choose
 * find a node by its full path and set the method combo box of the page held in the node's Tag.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ixvanor.Config;
using Ixvanor.Config.Ditherer;
using Ixvanor.Config.Scaler;
using Ixvanor.D3D9VideoRenderer.Ditherer;
using Ixvanor.D3D9VideoRenderer.Scaler;
using MediaPlayerDotNet;
using Xunit;

namespace Ixvanor.Tests
{
    /// <summary>
    /// Tools > Options. Each test keeps its settings file in a folder of its own.
    /// </summary>
    public class OptionsTests : OwnSettingsFolder
    {
        [Fact]
        public void OkStoresTheChosenScalerAndDithererAndTheyAndThePageAreKeptAcrossRestarts()
        {
            Ui.Run(form =>
            {
                WithOptions(form, dialog =>
                {
                    // Only the luma upscaler and chroma downscaler are set among the scalers, so
                    // the luma downscaler keeps its default and is asserted null below.
                    Choose(dialog, @"Scaling\Luma upscaler", "Bilinear");
                    Choose(dialog, @"Scaling\Chroma downscaler", "Bilinear (hardware)");
                    Choose(dialog, "Dithering", "Ordered");
                    Ui.Field<Button>(dialog, "m_OkButton").PerformClick();
                });
                // Read after WithOptions returns, when OK has already closed the dialog and handed
                // the choices to the window's configuration.
                var renderer = Ui.Field<Configuration>(form, "m_Config").VideoRendererSettings;
                Assert.IsType<BilinearSettings>(renderer.LumaUpscaler.Scaler);
                Assert.Null(renderer.LumaDownscaler.Scaler);
                Assert.IsType<HwBilinearSettings>(renderer.ChromaDownscaler.Scaler);
                Assert.IsType<DitherOrderedSettings>(renderer.Ditherer.Ditherer);
                // A change to the settings enables the save item of the File menu.
                Assert.True(Ui.Field<ToolStripMenuItem>(form, "menuFileRuntimeConfigSave").Enabled);
            });

            // A second Ui.Run makes a new window, so what the dialog shows here comes from the
            // stored settings, not the first window's objects.
            Ui.Run(form => WithOptions(form, dialog =>
            {
                // The dialog reopens on the page that was shown when OK was pressed, not on the
                // first page.
                Assert.Equal("Dithering", Tree(dialog).SelectedNode.FullPath);
                Assert.Equal("Ordered", Method(dialog).Text);
                Select(dialog, @"Scaling\Luma upscaler");
                Assert.Equal("Bilinear", Method(dialog).Text);
                Select(dialog, @"Scaling\Luma downscaler");
                // A page whose scaler is null has no method selected, so the index is -1.
                Assert.Equal(-1, Method(dialog).SelectedIndex);
            }));
        }

        [Fact]
        public void CancelStoresNothing()
        {
            Ui.Run(form =>
            {
                WithOptions(form, dialog =>
                {
                    // It opens on the first page.
                    Assert.Equal(@"Scaling\Luma upscaler", Tree(dialog).SelectedNode.FullPath);
                    // Both pages are changed and then cancelled; the asserts below show neither
                    // choice nor the shown page reached the configuration.
                    Choose(dialog, @"Scaling\Chroma upscaler", "Nearest neighbour");
                    Choose(dialog, "Dithering", "None");
                    ((Button) dialog.CancelButton).PerformClick();
                });
                var config = Ui.Field<Configuration>(form, "m_Config");
                Assert.Null(config.VideoRendererSettings.ChromaUpscaler.Scaler);
                Assert.Null(config.VideoRendererSettings.Ditherer.Ditherer);
                Assert.Equal(string.Empty, config.GeneralSettings.OptionsDialogSelectedNodePath);
                Assert.False(Ui.Field<ToolStripMenuItem>(form, "menuFileRuntimeConfigSave").Enabled);
            });
        }

        [Theory]
        [InlineData(typeof(HwPointSettings), typeof(HwPointLuma), typeof(HwPointChroma))]
        [InlineData(typeof(BilinearSettings), typeof(BilinearLuma), typeof(BilinearChroma))]
        [InlineData(typeof(HwBilinearSettings), typeof(HwBilinearLuma), typeof(HwBilinearChroma))]
        public void ScalerSettingsCreateTheirLumaAndChromaScalers(Type settingsType, Type luma, Type chroma)
        {
            // Activator.CreateInstance needs a public parameterless constructor on each settings
            // type.
            var settings = (IScalerSettings) Activator.CreateInstance(settingsType);
            // An empty array of custom linear scalers is passed.
            Assert.IsType(luma, settings.CreateLumaScaler(new ICustomLinearScaler[0]));
            Assert.IsType(chroma, settings.CreateChromaScaler(new ICustomLinearScaler[0]));
        }

        [Theory]
        [InlineData(typeof(DitherNoneSettings), typeof(DitherNone))]
        [InlineData(typeof(DitherOrderedSettings), typeof(DitherOrdered))]
        public void DithererSettingsCreateTheirDitherer(Type settingsType, Type ditherer)
        {
            Assert.IsType(ditherer, ((IDithererSettings) Activator.CreateInstance(settingsType)).CreateDitherer());
        }

        /// <summary>
        /// Opens the dialog from the menu and runs body while it is shown.
        /// </summary>
        private static void WithOptions(MainForm form, Action<OptionsForm> body)
        {
            // Set by the posted callback and read after the menu click returns, because an
            // exception thrown inside the modal loop would not reach this test.
            Exception failure = null;
            var ran = false;
            // BeginInvoke queues the callback, and the modal dialog's message loop runs it once
            // the menu click has shown the dialog.
            form.BeginInvoke((MethodInvoker) delegate
            {
                ran = true;
                // SingleOrDefault throws if two options dialogs are open and gives null if none,
                // which the assert then reports.
                var dialog = Application.OpenForms.OfType<OptionsForm>().SingleOrDefault();
                try
                {
                    Assert.NotNull(dialog);
                    body(dialog);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    // The body may already have closed the dialog with OK or Cancel; otherwise
                    // closing it here ends the modal loop so the click can return.
                    if (dialog != null && dialog.Visible)
                        dialog.Close();
                }
            });
            Ui.Click(form, "menuPlaybackOptions");
            // If the click returned without running the callback, no modal loop pumped the queue
            // while the dialog was meant to be shown.
            Assert.True(ran, "Tools > Options opened no modal window");
            if (failure != null)
                throw new Exception("OptionsForm failed", failure);
        }

        private static TreeView Tree(OptionsForm dialog)
        {
            return Ui.Field<TreeView>(dialog, "m_Tree");
        }

        private static ComboBox Method(OptionsForm dialog)
        {
            // The selected node's Tag holds the page object, whose private m_Method combo box
            // lists that page's methods.
            return Ui.Field<ComboBox>(Tree(dialog).SelectedNode.Tag, "m_Method");
        }

        private static void Select(OptionsForm dialog, string path)
        {
            var tree = Tree(dialog);
            // Searches top-level nodes and their direct children only, matching FullPath such as
            // "Scaling\Luma upscaler"; Single throws when no node or several nodes match.
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>()
                .SelectMany(node => new[] {node}.Concat(node.Nodes.Cast<TreeNode>()))
                .Single(node => node.FullPath == path);
        }

        private static void Choose(OptionsForm dialog, string path, string method)
        {
            Select(dialog, path);
            Method(dialog).SelectedItem = method;
        }
    }
}
