using System;
using System.Collections.Generic;

namespace Utility.Helpers
{
    public class FapHashSet<T> : HashSet<T>
    {
    }

    /// <summary>
    /// A list of names (drives, volumes) that compares them without case.
    /// </summary>
    public class CaselessList : List<string>
    {
        public new bool Contains(string item)
        {
            return FindIndex(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase)) >= 0;
        }

        public new bool Remove(string item)
        {
            int index = FindIndex(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }
    }
}
