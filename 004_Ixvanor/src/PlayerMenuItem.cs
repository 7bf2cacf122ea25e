/*
 * Keeps a menu entry's menu-bar item and context-menu item in step, so every caption, state and
 * child change lands in both. The host supplies the two ToolStrip items through SetMenuItems,
 * which also fires the optional added callback. Before that, the child operations throw
 * InvalidOperationException and the state properties fail on a null item. Children are built from
 * Verb objects. Each child gets its own pair of ToolStrip items, and clicking either one runs that
 * child's Action.
 */
#region

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ixvanor.Controls;

#endregion

namespace Ixvanor
{
    public class PlayerMenuItem
    {
        public delegate void OnAddedToPlayer(PlayerMenuItem item);

        private readonly List<PlayerMenuItem> m_Children = new List<PlayerMenuItem>();
        private readonly OnAddedToPlayer m_OnAddedToPlayer;
        private ToolStripMenuItem m_MenuBarItem;
        private ToolStripMenuItem m_ContextMenuItem;

        /// <summary>
        /// An argument passed as null falls back to its type's default: false for the two flags and
        /// the zero value of PlayerMenuItemType.
        /// </summary>
        public PlayerMenuItem(
            PlayerMenuItemType? menuItemType = PlayerMenuItemType.Standard,
            bool? initiallyHidden = false,
            bool? initiallyDisabled = false,
            OnAddedToPlayer onAddedToPlayer = null)
        {
            m_OnAddedToPlayer = onAddedToPlayer;
            MenuItemType = menuItemType.GetValueOrDefault();
            InitiallyHidden = initiallyHidden.GetValueOrDefault();
            InitiallyDisabled = initiallyDisabled.GetValueOrDefault();
        }

        public PlayerMenuItemType MenuItemType { get; private set; }
        public bool InitiallyHidden { get; private set; }
        public bool InitiallyDisabled { get; private set; }

        /// <summary>
        /// Returns the live list. Its indices line up with both drop-down collections only while
        /// changes go through AddChild, InsertChild, RemoveChild and ClearChildren.
        /// </summary>
        public List<PlayerMenuItem> Children
        {
            get { return m_Children; }
        }

        /// <summary>
        /// The getter reads only the menu-bar item, while the setter writes both items. Every
        /// paired property below works the same way.
        /// </summary>
        public bool Enabled
        {
            get { return m_MenuBarItem.Enabled; }
            set
            {
                m_MenuBarItem.Enabled = value;
                m_ContextMenuItem.Enabled = value;
            }
        }

        public bool Visible
        {
            get { return m_MenuBarItem.Visible; }
            set
            {
                m_MenuBarItem.Visible = value;
                m_ContextMenuItem.Visible = value;
            }
        }

        public bool Checked
        {
            get { return m_MenuBarItem.Checked; }
            set
            {
                m_MenuBarItem.Checked = value;
                m_ContextMenuItem.Checked = value;
            }
        }

        public string Caption
        {
            get { return m_MenuBarItem.Text; }
            set
            {
                m_MenuBarItem.Text = value;
                m_ContextMenuItem.Text = value;
            }
        }

        public string Hint
        {
            get { return m_MenuBarItem.ToolTipText; }
            set
            {
                m_MenuBarItem.ToolTipText = value;
                m_ContextMenuItem.ToolTipText = value;
            }
        }

        public string ShortcutDisplayStr
        {
            get { return m_MenuBarItem.ShortcutKeyDisplayString; }
            set
            {
                m_MenuBarItem.ShortcutKeyDisplayString = value;
                m_ContextMenuItem.ShortcutKeyDisplayString = value;
            }
        }

        public Action Action { get; set; }

        /// <summary>
        /// A null Action makes this a no-op, so a verb built without an action gives a clickable
        /// item that does nothing.
        /// </summary>
        public void DoAction()
        {
            if (Action == null)
                return;

            Action();
        }

        public PlayerMenuItem AddChild(Verb verb)
        {
            EnsureStateValid();

            ToolStripMenuItem mmenuItem, menuItem;

            var child = CreateMenuItems(verb, out mmenuItem, out menuItem);

            m_MenuBarItem.DropDownItems.Add(mmenuItem);
            m_ContextMenuItem.DropDownItems.Add(menuItem);
            m_Children.Add(child);

            return child;
        }

        /// <summary>
        /// The same index is applied to both drop-downs and the child list. While the three stay
        /// aligned, an out-of-range index throws from the first insert, before the other
        /// collections are touched.
        /// </summary>
        public PlayerMenuItem InsertChild(int index, Verb verb)
        {
            EnsureStateValid();

            ToolStripMenuItem mmenuItem, menuItem;

            var child = CreateMenuItems(verb, out mmenuItem, out menuItem);

            m_MenuBarItem.DropDownItems.Insert(index, mmenuItem);
            m_ContextMenuItem.DropDownItems.Insert(index, menuItem);
            m_Children.Insert(index, child);

            return child;
        }

        public void ClearChildren()
        {
            EnsureStateValid();

            m_MenuBarItem.DropDownItems.Clear();
            m_ContextMenuItem.DropDownItems.Clear();
            m_Children.Clear();
        }

        public void RemoveChild(int index)
        {
            EnsureStateValid();
            m_MenuBarItem.DropDownItems.RemoveAt(index);
            m_ContextMenuItem.DropDownItems.RemoveAt(index);
            m_Children.RemoveAt(index);
        }

        /// <summary>
        /// Must run before any child operation. The callback fires after both fields are set, so it
        /// can already add children.
        /// </summary>
        public void SetMenuItems(ToolStripMenuItem menuBarItem, ToolStripMenuItem contextMenuItem)
        {
            m_MenuBarItem = menuBarItem;
            m_ContextMenuItem = contextMenuItem;
            if (m_OnAddedToPlayer != null)
                m_OnAddedToPlayer(this);
        }

        private void EnsureStateValid()
        {
            if (m_MenuBarItem == null || m_ContextMenuItem == null)
                throw new InvalidOperationException("Menu item has not been initialized by host yet");
        }

        /// <summary>
        /// Child wrappers get no added callback, so SetMenuItems here fires nothing. The wrapper's
        /// MenuItemType stays Standard even for a radio verb, and only the ToolStrip items reflect
        /// the verb's type. Both click handlers capture the wrapper, so a later change to its
        /// Action takes effect on click.
        /// </summary>
        private static PlayerMenuItem CreateMenuItems(
            Verb verb,
            out ToolStripMenuItem mmenuItem,
            out ToolStripMenuItem menuItem)
        {
            mmenuItem = CreateMenuItem(verb);
            menuItem = CreateMenuItem(verb);

            var result = new PlayerMenuItem(PlayerMenuItemType.Standard);

            result.SetMenuItems(mmenuItem, menuItem);
            result.Action = verb.Action;

            mmenuItem.Click += (sender, args) => result.DoAction();
            menuItem.Click += (sender, args) => result.DoAction();

            return result;
        }

        /// <summary>
        /// A Radio verb yields a ToolStripRadioButtonMenuItem and any other type a plain
        /// ToolStripMenuItem. Both copy the verb's caption, hint and shortcut text.
        /// </summary>
        private static ToolStripMenuItem CreateMenuItem(Verb verb)
        {
            var isRadioButton = verb.MenuItemType == PlayerMenuItemType.Radio;
            return isRadioButton
                ? new ToolStripRadioButtonMenuItem(verb.Caption)
                {
                    ToolTipText = verb.Hint,
                    ShortcutKeyDisplayString = verb.ShortcutDisplayStr
                }
                : new ToolStripMenuItem(verb.Caption) {ToolTipText = verb.Hint, ShortcutKeyDisplayString = verb.ShortcutDisplayStr};
        }
    }
}
