/*
 * Backs one product row in a list: most members are plain auto-properties for display text,
 * images, tooltips, tags, visibility and commands, which raise no notification, so later changes
 * to them won't refresh bound views. Three backing fields hold the notifying properties, and each
 * setter writes the field before raising PropertyChanged.
 */
namespace ObveRa.Common
{
    using ObveRa.Common.Models;
    using Autodesk.Revit.UI;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Display row for one product in a list; only Visible, BrushColor and Selection raise a
    /// change notification (the last two change when a row's Select button is pressed).
    /// </summary>
    public class ItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to false, so a new row reports Visible as false until it is set.
        /// </summary>
        private bool _visible;
        private SolidColorBrush _brushColor;
        private string _selection;
        public ImageSource ImagePath { get; set; }

        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string ButtonText { get; set; }
        public SolidColorBrush BrushColor
        {
            get => _brushColor;
            // Notifies on every assignment, even when the same brush is assigned again, unlike
            // Visible.
            set { _brushColor = value; OnPropertyChanged(nameof(BrushColor)); }
        }
        public ICommand ButtonCommand { get; set; }
        public ICommand HighlightButton { get; set; }

        public RevitElement RevitElem { get; set; }
        public ImageSource ButtonImage { get; set; }

        public Visibility IsImageButtonVisible { get; set; }
        public Visibility IsProductImageVisible { get; set; }
        public Visibility IsLinesVisible { get; set; }

        public Thickness LinesSpacing { get; set; }

        public string CompanyNameTooltip { get; set; }
        public string ProductNameTooltip { get; set; }
        public string ButtonTooltip { get; set; }
        public string Tag01 { get; set; }
        public string Tag02 { get; set; }
        public string Tag03 { get; set; }
        public string Tag01Tooltip { get; set; }
        public string Tag02Tooltip { get; set; }
        public string Tag03Tooltip { get; set; }
        public bool MultipleValues01 { get; set; }
        public bool MultipleValues02 { get; set; }
        public bool MultipleValues03 { get; set; }
        /// <summary>"Select" or "Unselect": the row's selection button text.</summary>
        public string Selection
        {
            get => _selection;
            // Like BrushColor, raises PropertyChanged without an equality check.
            set { _selection = value; OnPropertyChanged(nameof(Selection)); }
        }
        public Product Product { get; set; }
        public bool Visible
        {
            get => _visible;
            set
            {
                // Skips the event when the value is unchanged, so assigning true to a row that is
                // already visible raises nothing.
                if (_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged(nameof(Visible));
                }

            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, the null-conditional call does nothing; the event is read once,
            // so it can't become null between the check and the call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
