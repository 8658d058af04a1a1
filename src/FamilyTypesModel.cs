/*
 * Holds the display state of one entry in a list of Revit family types as a bindable view model.
 * Most members are plain auto-properties that raise no change notification, so bound views pick up
 * later changes to them only if something else makes the binding re-read. Only the button text,
 * the three brushes and the collapsed flag notify listeners through the shared base class. The
 * commands stored here are supplied from outside and are not invoked by this class.
 */
using ObveRa.Common.Models;
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace ObveRa.Common
{
    public class FamilyTypesModel : ViewModelBase
    {
        SolidColorBrush? brushColor = null;
        SolidColorBrush? fillColour = null;
        SolidColorBrush? foregroundColour = null;
        private string? _buttonText;

        public string? Name { get; set; }
        public string? Tooltip { get; set; }
        public ElementId ElementId { get; set; }

        /// <summary>
        /// Raises PropertyChanged only when the new text differs from the stored one, so repeating
        /// the same value causes no re-render.
        /// </summary>
        public string ButtonText {
            get => _buttonText;
            set
            {
                if (_buttonText != value)
                {
                    _buttonText = value;
                    OnPropertyChanged(nameof(ButtonText));
                }
            }
        }
        public FontWeight TextFontWeight { get; set; }
        public ICommand SelectButtonCommand { get; set; }
        public ICommand CollapseButtonCommand { get; set; }
        /// <summary>
        /// Unlike ButtonText, this and the other two brush setters raise PropertyChanged on every
        /// assignment, including one with the same brush.
        /// </summary>
        public SolidColorBrush? BrushColor
        {
            get => brushColor;
            set
            {
                brushColor = value;
                OnPropertyChanged(nameof(BrushColor));
            }
        }
        public SolidColorBrush? FillColour
        {
            get => fillColour;
            set
            {
                fillColour = value;
                OnPropertyChanged(nameof(FillColour));
            }
        }
        public SolidColorBrush? ForegroundColour
        {
            get => foregroundColour;
            set
            {
                foregroundColour = value;
                OnPropertyChanged(nameof(ForegroundColour));
            }
        }
        public Thickness TitlePadding { get; set; }
        public ImageSource ImageSource { get; set; }
        public RevitElement Element { get; set; }
        public Product Product { get; set; }
        public Boolean Selected { get; set; }
        public string Class { get; set; }
        public string? KeynoteTag { get; set; }
        public string? KeynoteTagToolTip { get; set; }
        public string? KeynoteText { get; set; }
        public string? KeynoteTextToolTip { get; set; }
        public Visibility IsEyeVisible { get; set; }
        public Visibility IsProductImageVisible { get; set; }
        public Visibility IsCollapseIconVisible { get; set; }
        public Visibility IsLinesVisible { get; set; }
        public ICommand HighlightButton { get; set; }
        public Thickness LinesSpacing { get; set; }
        private bool isCollapsed;
        /// <summary>
        /// Notifies on every assignment, even when the value does not change.
        /// </summary>
        public bool IsCollapsed
        {
            get => isCollapsed;
            set
            {
                isCollapsed = value;
                OnPropertyChanged(nameof(IsCollapsed));
            }
        }
    }
}
