/*
 * Selects a ComboBox entry by value. The lookup scans Items in order and sets SelectedIndex at the
 * first match, and the fallback overload tries the item, then the default, then index 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MediaPlayerDotNet.Utilities
{
    public static class ComboBoxHelpers
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SelectItem<T>(this ComboBox comboBox, T item, T defaultItem)
        {
            comboBox.SelectItem(item, defaultItem, EqualityComparer<T>.Default);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SelectItem<T>(this ComboBox comboBox, T item, T defaultItem, EqualityComparer<T> comparer)
        {
            if (comboBox.SelectItem(item, comparer)) return;
            if (comboBox.SelectItem(defaultItem, comparer)) return;
            // Reached only when neither value is present; the control rejects index 0 on an empty
            // list, so Items must be non-empty.
            comboBox.SelectedIndex = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SelectItem<T>(this ComboBox comboBox, T item)
        {
            return comboBox.SelectItem(item, EqualityComparer<T>.Default);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SelectItem<T>(this ComboBox comboBox, T item, EqualityComparer<T> comparer)
        {
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                // Every item must cast to T, or the cast throws; with duplicates, the lowest index
                // wins.
                var comboItem = ((T)(comboBox.Items[i]));
                if (!comparer.Equals(comboItem, item)) continue;
                comboBox.SelectedIndex = i;
                return true;
            }
            return false;
        }
    }
}
