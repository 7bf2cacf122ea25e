/*
 * Edits the video renderer's scaler and ditherer choices held in a Configuration. Each page pairs
 * a method combo box with one frame per method and a store delegate that assigns the chosen
 * frame's settings back to its settings container. Pages are swapped into one host panel as tree
 * nodes are selected. Every frame edit and method change goes to Page_SettingsChanged, which only
 * raises a flag. OK then makes every page store, edited or not, and saves the selected node's
 * FullPath for the next opening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ixvanor.Config;
using MediaPlayerDotNet.Frames.Options;
using MediaPlayerDotNet.Frames.Options.Ditherer;
using MediaPlayerDotNet.Frames.Options.Scalers;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// Tools > Options: a tree of pages, one per scaling job and one for dithering. Each page offers
    /// the methods that have an options frame and hosts the chosen method's frame. OK stores every
    /// page's choice in the settings and remembers the page shown; Cancel stores nothing. A page
    /// whose current setting has no frame here (none chosen yet, the renderer's default) starts
    /// with nothing selected and leaves that setting as it is.
    /// </summary>
    public class OptionsForm : Form
    {
        private readonly Configuration m_Config;
        private readonly TreeView m_Tree;
        private readonly Panel m_PageHost;
        private readonly Button m_OkButton;
        private readonly Button m_CancelButton;
        /// <summary>
        /// Pages in tree order; m_Pages[0], the luma upscaler page, is the fallback selection.
        /// </summary>
        private readonly List<OptionsPage> m_Pages = new List<OptionsPage>();
        /// <summary>
        /// Raised by any frame edit or method change and never lowered; it only decides whether OK
        /// writes the pages.
        /// </summary>
        private bool m_SettingsChanged;

        public OptionsForm(Configuration config)
        {
            m_Config = config;
            var renderer = config.VideoRendererSettings;

            m_Tree = new TreeView
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                HideSelection = false,
                Location = new Point(12, 12),
                Size = new Size(180, 300)
            };
            m_PageHost = new Panel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(204, 12),
                Size = new Size(384, 300)
            };
            m_OkButton = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(432, 324),
                Text = "OK"
            };
            m_CancelButton = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel,
                Location = new Point(513, 324),
                Text = "Cancel"
            };
            m_OkButton.Click += OkButton_Click;
            // Tree_AfterSelect is the only place a page enters m_PageHost.
            m_Tree.AfterSelect += Tree_AfterSelect;

            // This group node gets no page, so its Tag stays null and selecting it forwards to its
            // first child.
            var scaling = m_Tree.Nodes.Add("Scaling");
            AddScalerPage(scaling, "Luma upscaler", renderer.LumaUpscaler);
            AddScalerPage(scaling, "Luma downscaler", renderer.LumaDownscaler);
            AddScalerPage(scaling, "Chroma upscaler", renderer.ChromaUpscaler);
            AddScalerPage(scaling, "Chroma downscaler", renderer.ChromaDownscaler);
            // Added at the top level, so its FullPath is just Dithering, while scaler pages have
            // paths such as Scaling\Luma upscaler with the default separator.
            AddDithererPage(m_Tree.Nodes, "Dithering", renderer.Ditherer);
            m_Tree.ExpandAll();

            AcceptButton = m_OkButton;
            CancelButton = m_CancelButton;
            ClientSize = new Size(600, 358);
            Controls.AddRange(new Control[] {m_Tree, m_PageHost, m_OkButton, m_CancelButton});
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Options";

            // The page shown last time, or the first one.
            m_Tree.SelectedNode = FindNode(m_Tree.Nodes, config.GeneralSettings.OptionsDialogSelectedNodePath) ??
                                  m_Pages[0].Node;
        }

        /// <summary>
        /// True after OK when a page's choice was changed.
        /// </summary>
        public bool SettingsChanged
        {
            get { return m_SettingsChanged; }
        }

        /// <summary>
        /// Each call builds its own frames, so the four scaler pages keep separate option state.
        /// The store lambda captures this call's container, so OK writes each page back to its own
        /// scaler slot.
        /// </summary>
        private void AddScalerPage(TreeNode parent, string title, IScalerSettingsContainer container)
        {
            var frames = new BaseFrame[]
            {
                new NearestNeighbourFrame(Page_SettingsChanged),
                new BilinearFrame(Page_SettingsChanged),
                new HwBilinearFrame(Page_SettingsChanged)
            };
            // The names must stay in the same order as the frames, because the combo box index
            // selects the frame both when shown and when stored.
            AddPage(parent.Nodes, title, new[] {"Nearest neighbour", "Bilinear", "Bilinear (hardware)"}, frames,
                container.Scaler, frame => frame.GetScalerSettings(),
                frame => container.Scaler = frame.GetScalerSettings());
        }

        private void AddDithererPage(TreeNodeCollection nodes, string title, IDitheringSettingsContainer container)
        {
            var frames = new BaseFrame[]
            {
                new DitherNoneFrame(Page_SettingsChanged),
                new DitherOrderedFrame(Page_SettingsChanged)
            };
            AddPage(nodes, title, new[] {"None", "Ordered"}, frames,
                container.Ditherer, frame => frame.GetDithererSettings(),
                frame => container.Ditherer = frame.GetDithererSettings());
        }

        /// <summary>
        /// The starting method is matched by settings class only: every frame's settings are built
        /// and their GetType is compared with the current value's, so a current bilinear setting
        /// selects index 1. A null current value, or a class that no frame here produces, gives -1,
        /// an empty combo box and a page whose Store writes nothing.
        /// </summary>
        private void AddPage(TreeNodeCollection nodes, string title, string[] methods, BaseFrame[] frames,
            object current, Func<BaseFrame, object> getSettings, Action<BaseFrame> store)
        {
            // The method whose settings are of the current setting's class.
            var selected = current == null
                ? -1
                : Array.FindIndex(frames, frame => getSettings(frame).GetType() == current.GetType());
            var page = new OptionsPage(title, methods, frames, selected, store);
            page.MethodChanged += Page_SettingsChanged;
            page.Node = nodes.Add(title);
            // Tree_AfterSelect tells pages from group nodes by this Tag.
            page.Node.Tag = page;
            m_Pages.Add(page);
        }

        /// <summary>
        /// Depth-first search in display order for the node whose FullPath equals the saved path. A
        /// null or no longer matching path gives null, which sends the constructor to the first
        /// page.
        /// </summary>
        private static TreeNode FindNode(TreeNodeCollection nodes, string path)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.FullPath == path)
                    return node;

                var child = FindNode(node.Nodes, path);
                if (child != null)
                    return child;
            }
            return null;
        }

        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var page = e.Node.Tag as OptionsPage;
            if (page == null)
            {
                // A group shows its first page.
                m_Tree.SelectedNode = e.Node.Nodes[0];
                return;
            }
            // Clear detaches the previous page without disposing it, so its frames keep their
            // edits until OK stores them; Dispose below frees the detached ones.
            m_PageHost.Controls.Clear();
            m_PageHost.Controls.Add(page);
        }

        private void Page_SettingsChanged(object sender, EventArgs e)
        {
            m_SettingsChanged = true;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // With no change nothing is assigned. With any change, every page with a chosen method
            // assigns its frame's current settings, even pages the user never opened.
            if (m_SettingsChanged)
            {
                foreach (var page in m_Pages)
                {
                    page.Store();
                }
            }
            // Saved on every OK, changed or not, so reopening shows the same page; Cancel never
            // reaches this line.
            m_Config.GeneralSettings.OptionsDialogSelectedNodePath = m_Tree.SelectedNode.FullPath;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            // The shown page sits in m_PageHost and is disposed with it by base.Dispose, which is
            // why the loop skips pages that have a Parent.
            if (disposing)
            {
                // The pages that are not shown are not among the dialog's controls.
                foreach (var page in m_Pages.Where(p => p.Parent == null))
                {
                    page.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One page: the methods to choose from and the chosen method's frame below them.
        /// </summary>
        private sealed class OptionsPage : Panel
        {
            /// <summary>
            /// Its item indexes match m_Frames; -1 means no method is chosen.
            /// </summary>
            private readonly ComboBox m_Method;
            private readonly BaseFrame[] m_Frames;
            private readonly Action<BaseFrame> m_Store;

            /// <summary>
            /// All frames sit hidden at the same spot, and ShowFrame reveals the one matching
            /// SelectedIndex. The change handler is attached only after the starting index is set,
            /// so that index is not reported as a method change.
            /// </summary>
            public OptionsPage(string title, string[] methods, BaseFrame[] frames, int selected, Action<BaseFrame> store)
            {
                m_Frames = frames;
                m_Store = store;
                Dock = DockStyle.Fill;

                var titleLabel = new Label
                {
                    AutoSize = true,
                    Font = new Font(Font, FontStyle.Bold),
                    Location = new Point(0, 0),
                    Text = title
                };
                var methodLabel = new Label
                {
                    AutoSize = true,
                    Location = new Point(0, 32),
                    Text = "Method:"
                };
                m_Method = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(80, 28),
                    Size = new Size(200, 21)
                };
                m_Method.Items.AddRange(methods);
                Controls.AddRange(new Control[] {titleLabel, methodLabel, m_Method});
                foreach (var frame in frames)
                {
                    frame.Location = new Point(0, 64);
                    frame.Size = new Size(384, 200);
                    frame.Visible = false;
                    Controls.Add(frame);
                }

                m_Method.SelectedIndex = selected;
                ShowFrame();
                m_Method.SelectedIndexChanged += Method_SelectedIndexChanged;
            }

            /// <summary>
            /// Invoked directly by Method_SelectedIndexChanged, so it needs a subscriber; AddPage
            /// attaches one right after construction, before any user change.
            /// </summary>
            public event EventHandler MethodChanged;

            public TreeNode Node { get; set; }

            /// <summary>
            /// Stores the chosen method's settings; nothing when no method is chosen.
            /// </summary>
            public void Store()
            {
                if (m_Method.SelectedIndex >= 0)
                {
                    m_Store(m_Frames[m_Method.SelectedIndex]);
                }
            }

            private void ShowFrame()
            {
                for (var i = 0; i < m_Frames.Length; i++)
                {
                    // An index of -1 matches no frame, leaving every frame hidden.
                    m_Frames[i].Visible = i == m_Method.SelectedIndex;
                }
            }

            private void Method_SelectedIndexChanged(object sender, EventArgs e)
            {
                ShowFrame();
                MethodChanged(this, EventArgs.Empty);
            }
        }
    }
}
