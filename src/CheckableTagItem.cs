namespace ObveRa.Common
{
    /// <summary>A schedule column offered as a tag column in the tag picker.</summary>
    public class CheckableTagItem : CheckableItem
    {
        private bool isSelectable = true;

        public string FieldSource { get; set; }
        public string CompanyLogoUrl { get; set; }
        public TagTypeEnum TagType { get; set; } = TagTypeEnum.None;

        /// <summary>False while the row can't be ticked (all three tag slots are taken).</summary>
        public bool IsSelectable
        {
            get => isSelectable;
            set
            {
                if (isSelectable != value)
                {
                    isSelectable = value;
                    OnPropertyChanged(nameof(IsSelectable));
                }
            }
        }
    }
}
