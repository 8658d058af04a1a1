using System.Windows;
using System.Windows.Media;

namespace ObveRa.Common.Utils
{
    /// <summary>Visual-tree walks used by the list windows' click handlers.</summary>
    public static class VisualTreeSearch
    {
        /// <summary>The element itself or its nearest visual ancestor of type T, or null.</summary>
        public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>The first visual descendant of type T (depth first), or null.</summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                T found = FindChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
