/*
 * Selects a ListBox entry by value, scanning Items in order and setting SelectedIndex at the first
 * item the comparer equates with the target; false leaves the selection unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MediaPlayerDotNet.Utilities
{
    public static class ListBoxHelpers
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SelectItem<T>(this ListBox listBox, T item)
        {
            return listBox.SelectItem(item, EqualityComparer<T>.Default);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SelectItem<T>(this ListBox listBox, T item, EqualityComparer<T> comparer)
        {
            for (int i = 0; i < listBox.Items.Count; i++)
            {
                // The cast throws unless every item is a T; with duplicates, the lowest index
                // wins.
                var listItem = ((T)(listBox.Items[i]));
                if(!comparer.Equals(listItem, item)) continue;
                listBox.SelectedIndex = i;
                return true;
            }
            return false;
        }
    }
}
