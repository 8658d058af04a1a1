/*
 * Holds the state of the progress window, one field per bound property. Every setter stores the
 * value and calls OnPropertyChanged, even when the value is unchanged.
 */
namespace ObveRa.Common.Forms.viewmodels
{
    /// <summary>What the progress window shows; the download updates it while it runs.</summary>
    public class ProgressBarWindowViewModel : ViewModelBase
    {
        private double progressBarGraphicValue;
        private double progressBarValue;
        private double progressBarMax;
        /// <summary>
        /// Nothing here derives the percentage or the graphic value from ProgressBarValue and
        /// ProgressBarMax, so whoever updates the window must set each of them.
        /// </summary>
        private double progressBarPercentage;
        private string message;
        private string action;

        public double ProgressBarGraphicValue { get => progressBarGraphicValue; set { progressBarGraphicValue = value; OnPropertyChanged(); } }
        public double ProgressBarValue { get => progressBarValue; set { progressBarValue = value; OnPropertyChanged(); } }
        public double ProgressBarMax { get => progressBarMax; set { progressBarMax = value; OnPropertyChanged(); } }
        public double ProgressBarPercentage { get => progressBarPercentage; set { progressBarPercentage = value; OnPropertyChanged(); } }
        public string Message { get => message; set { message = value; OnPropertyChanged(); } }
        public string Action { get => action; set { action = value; OnPropertyChanged(); } }
    }
}
