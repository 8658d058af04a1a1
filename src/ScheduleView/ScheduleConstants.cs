namespace ObveRa.Common.ScheduleView
{
    /// <summary>
    /// Class contains common constant values used throughout Scheduling Module
    /// </summary>
    public static class ScheduleConstants
    {
        /// <summary>
        /// Key used to store and retrieve the selected schedule name in application settings
        /// </summary>
        public const string SelectedScheduleKey = "SelectedSchedule";

        /// <summary>
        /// Key used to store the selected Daldavel Tag 01 value
        /// </summary>
        public const string Tag01SettingsKey = "Tag01";

        /// <summary>
        /// Key used to store the selected Daldavel Tag 02 value
        /// </summary>
        public const string Tag02SettingsKey = "Tag02";

        /// <summary>
        /// Key used to store the selected Daldavel Tag 03 value
        /// </summary>
        public const string Tag03SettingsKey = "Tag03";

        /// <summary>
        /// Text displayed on the Link Revit Asset button
        /// </summary>
        public const string LinkRevitAssetText = "Link Revit Asset";
        /// <summary>
        /// Labels for the project and schedule buttons; changing them changes the visible UI text
        /// only.
        /// </summary>
        public const string DaldavelProjectButtonText = "Daldavel Project";
        public const string DaldavelScheduleButtonText = "Daldavel Schedule";

        /// <summary>
        /// Message shown when no schedules exist
        /// </summary>
        public const string CreateScheduleMessage = "Create a schedule in Daldavel to see them here";

        /// <summary>
        /// Message shown when a schedule has no products
        /// </summary>
        public const string AddProductsMessage = "Add products to your Daldavel Schedule to see them here";

        /// <summary>
        /// Message shown when a product has no linked elements
        /// </summary>
        public const string NoLinkedElementsMessage = "This product doesn't have any elements linked";

        /// <summary>
        /// Message shown when there are no instances in the current view
        /// </summary>
        public const string NoInstancesInViewMessage = "There are no instances in the current view";

        /// <summary>
        /// Message shown when the same tag is selected for all columns
        /// </summary>
        public const string SelectDifferentTagsMessage = "Please select different tag headers for each column.";

        /// <summary>
        /// Resource key for green color brush
        /// </summary>
        public const string GreenColourResourceKey = "GreenColour";

        /// <summary>
        /// Resource key for secondary gray color brush
        /// </summary>
        public const string SecondaryGrayResourceKey = "SecondaryGray";

        // UI Constants
        public const double DefaultLineSpacingLeft = 30;

        // Text Trimming Constants
        public const int LengthTrimShortTexts = 13;
        /// <summary>
        /// Trim lengths rise in steps of characters: 13, 17, 20, 30, 40; a label longer than its
        /// limit is cut to fit its column.
        /// </summary>
        public const int LengthTrimShortMediumTexts = 17;
        public const int LengthTrimMediumTexts = 20;
        public const int LengthTrimMedLongTexts = 30;
        public const int LengthTrimLongTexts = 40;
    }

    /// <summary>
    /// Enum to distinguish between the tag columns
    /// </summary>
    public enum TagColumn
    {
        /// <summary>
        /// None means no tag column is selected; Tag01 to Tag03 line up with the Tag01, Tag02 and
        /// Tag03 settings keys above, so the order should stay in step with them.
        /// </summary>
        None,
        Tag01,
        Tag02,
        Tag03
    }
}
