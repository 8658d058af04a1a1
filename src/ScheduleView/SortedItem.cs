using System;
using System.Collections.Generic;

namespace ObveRa.Common.ScheduleView
{
    /// <summary>
    /// The sort directions recorded per tag column, so a filter popup opens with the column's
    /// current state. One column at a time holds a sort: setting a direction clears the others.
    /// </summary>
    public class SortedItem
    {
        private readonly Dictionary<TagColumn, Tuple<bool, bool>> columns = new Dictionary<TagColumn, Tuple<bool, bool>>();

        public void SetColumn(TagColumn column, bool sortAZ, bool sortZA)
        {
            if (sortAZ || sortZA)
                columns.Clear();
            columns[column] = Tuple.Create(sortAZ, sortZA);
        }

        /// <summary>(A-Z, Z-A) for the column, or null when it was never sorted.</summary>
        public Tuple<bool, bool> GetColumnFlags(TagColumn column)
        {
            return columns.TryGetValue(column, out var flags) ? flags : null;
        }
    }
}
