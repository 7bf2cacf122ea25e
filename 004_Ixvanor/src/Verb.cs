/*
 * Holds the data for one menu command: caption, shortcut display text, hint, item type and action,
 * plus an optional category, sub-category and existing PlayerMenuItem. The overloads chain to the
 * two full constructors. They fill an omitted shortcut text and hint with empty strings and an
 * omitted type with Standard. PlayerMenuItem reads the caption, hint, shortcut text and type from
 * a verb to build items, and the verb's action becomes the new child's Action.
 */
#region

using System;

#endregion

namespace Ixvanor
{
    public class Verb
    {
        /// <summary>
        /// Verbs made through this chain leave Category at its default and SubCategory and MenuItem
        /// null.
        /// </summary>
        public Verb(string caption, Action action)
            : this(caption, "", "", PlayerMenuItemType.Standard, action)
        {
        }

        public Verb(string caption, PlayerMenuItemType menuItemType, Action action)
            : this(caption, "", "", menuItemType, action)
        {
        }

        public Verb(string caption, string shortcutDisplayStr, string hint, Action action)
            : this(caption, shortcutDisplayStr, hint, PlayerMenuItemType.Standard, action)
        {
        }

        public Verb(string caption, string shortcutDisplayStr, string hint, PlayerMenuItemType menuItemType,
            Action action)
        {
            Hint = hint;
            MenuItemType = menuItemType;
            Action = action;
            Caption = caption;
            ShortcutDisplayStr = shortcutDisplayStr;
        }

        /// <summary>
        /// Passes a null action, so an item built from this verb does nothing when clicked until an
        /// Action is assigned.
        /// </summary>
        public Verb(Category category, string subCategory, string caption, PlayerMenuItem menuItem)
            : this(category, subCategory, caption, "", "", null, menuItem)
        {
        }

        public Verb(Category category, string subCategory, string caption, Action action, PlayerMenuItem menuItem = null)
            : this(category, subCategory, caption, "", "", action, menuItem)
        {
        }

        /// <summary>
        /// Chains to the full constructor with Standard and then assigns the same values again. The
        /// result matches calling that constructor directly.
        /// </summary>
        public Verb(Category category, string subCategory, string caption, string shortcutDisplayStr, string hint,
            Action action, PlayerMenuItem menuItem = null)
            : this(
                category, subCategory, caption, shortcutDisplayStr, hint, PlayerMenuItemType.Standard, action, menuItem)
        {
            MenuItemType = PlayerMenuItemType.Standard;
            Category = category;
            SubCategory = subCategory;
            Hint = hint;
            Action = action;
            MenuItem = menuItem;
            Caption = caption;
            ShortcutDisplayStr = shortcutDisplayStr;
        }

        public Verb(Category category, string subCategory, string caption, PlayerMenuItemType menuItemType,
            PlayerMenuItem menuItem)
            : this(category, subCategory, caption, "", "", menuItemType, null, menuItem)
        {
        }

        public Verb(Category category, string subCategory, string caption, PlayerMenuItemType menuItemType, Action action,
            PlayerMenuItem menuItem = null)
            : this(category, subCategory, caption, "", "", menuItemType, action, menuItem)
        {
        }

        public Verb(Category category, string subCategory, string caption, string shortcutDisplayStr, string hint,
            PlayerMenuItemType menuItemType, Action action, PlayerMenuItem menuItem = null)
        {
            MenuItemType = menuItemType;
            Category = category;
            SubCategory = subCategory;
            Hint = hint;
            Action = action;
            MenuItem = menuItem;
            Caption = caption;
            ShortcutDisplayStr = shortcutDisplayStr;
        }

        public Category Category { get; set; }
        public string SubCategory { get; set; }
        /// <summary>
        /// Caption, Hint and MenuItem are fixed after construction, while the other properties can
        /// change. A PlayerMenuItem built earlier keeps the text and Action it copied.
        /// </summary>
        public string Caption { get; private set; }
        public string ShortcutDisplayStr { get; set; }
        public string Hint { get; private set; }

        public PlayerMenuItemType MenuItemType { get; set; }
        public Action Action { get; set; }
        public PlayerMenuItem MenuItem { get; private set; }
    }
}
