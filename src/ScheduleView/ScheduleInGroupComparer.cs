using System;
using System.Collections;

namespace ObveRa.Common.ScheduleView
{
    /// <summary>
    /// Orders schedule rows by their product group's value in a tag column, keeping each group's
    /// rows together: the group's sort key (in the chosen direction), then the group's position,
    /// then the row's original position.
    /// </summary>
    public sealed class ScheduleInGroupComparer : IComparer
    {
        private readonly ScheduleViewModel _vm;
        private readonly TagColumn _tag;
        private readonly int _dir;

        public ScheduleInGroupComparer(ScheduleViewModel vm, TagColumn tag, bool ascending)
        {
            _vm = vm;
            _tag = tag;
            _dir = ascending ? 1 : -1;
        }

        public int Compare(object x, object y)
        {
            var a = x as ItemModel;
            var b = y as ItemModel;
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;

            int primary = string.Compare(_vm.GetGroupSortKey(a, _tag), _vm.GetGroupSortKey(b, _tag), StringComparison.OrdinalIgnoreCase);
            if (primary != 0) return primary * _dir;

            int group = _vm.GetGroupIndex(a).CompareTo(_vm.GetGroupIndex(b));
            if (group != 0) return group;

            return _vm.GetItemOriginalIndex(a).CompareTo(_vm.GetItemOriginalIndex(b));
        }
    }
}
