/*
 * Feeds an NSComboBox from a fixed list of strings, completing and looking up typed text
 * case-insensitively.
 */
using System;
using System.Collections.Generic;

using AppKit;

using Foundation;

namespace RogerClient.Agent.Control
{
    public class CustomComboBoxDataSource : NSComboBoxDataSource
    {
        public CustomComboBoxDataSource(List<string> items)
        {
            // Keeps the caller's list by reference, so later changes to that list show up in
            // ItemCount and lookups.
            _items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public override string CompletedString(NSComboBox comboBox, string uncompletedString)
        {
            // Returns the first item that starts with the typed text, e.g. "pr" completes to
            // "Printer A"; with no match it returns an empty string.
            return _items.Find(n => n.StartsWith(uncompletedString, StringComparison.InvariantCultureIgnoreCase)) ?? string.Empty;
        }

        public override nint IndexOfItem(NSComboBox comboBox, string value)
        {
            // FindIndex yields -1 when no item equals the value.
            return _items.FindIndex(n => n.Equals(value, StringComparison.InvariantCultureIgnoreCase));
        }

        public override nint ItemCount(NSComboBox comboBox)
        {
            return _items.Count;
        }

        public override NSObject ObjectValueForItem(NSComboBox comboBox, nint index)
        {
            // The index is cast to int; an index outside the list throws
            // ArgumentOutOfRangeException.
            return NSObject.FromObject(_items[(int)index]);
        }

        readonly List<string> _items;
    }
}
