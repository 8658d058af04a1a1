using System.Windows;

namespace ObveRa.Common.ScheduleView
{
    public static class CalculateStyle
    {
        /// <summary>
        /// Margin of a linked-asset row's tree line: the first row starts below the product row,
        /// and a product with a single row also closes the line below it.
        /// </summary>
        public static Thickness SetLineThickness(int totalRows, int index)
        {
            return new Thickness(ScheduleConstants.DefaultLineSpacingLeft, index == 0 ? 20 : 0, 0, totalRows == 1 ? 20 : 0);
        }
    }
}
