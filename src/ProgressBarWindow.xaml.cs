using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObveRa.Common;
using ObveRa.Common.Forms.viewmodels;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    /// <summary>
    /// Interaction logic for ProgressBarWindow.xaml
    /// </summary>
    public partial class ProgressBarWindow : Window
    {
        #region PROPERTIES
        // holds address for this object
        public static ProgressBarWindow MainView { get; set; }
        /// <summary>
        /// Static, so every window shares one view model and each Create call overwrites its
        /// values.
        /// </summary>
        public static ProgressBarWindowViewModel ViewModel { get; set; }= new ProgressBarWindowViewModel();
        #endregion

        #region CONSTRCUTOR
        public ProgressBarWindow()
        {
            // create the main form design
            InitializeComponent();
            // Each new window replaces MainView, so CloseWindow only ever acts on the most
            // recently created instance.
            MainView = this;
            this.DataContext = this;

            // dark/ligth mode
            Theme.ApplyDarkLightMode(base.Resources.MergedDictionaries[0]);

            // Parent to the Revit main window so the dialog takes lifecycle cues from Revit
            // and paints at Revit's monitor at a sensible DPI scale.
            RevitWindowHelper.AttachOwnerToRevit(this);

            // Re-center over the Revit window once the window has loaded.
            this.Loaded += (_, __) => RevitWindowHelper.CenterOverRevit(this);
        }

        #endregion

        #region METHODS
        /// <summary>
        /// Crates a window with a progress bar
        /// </summary>
        /// <param name="maxValue">bar limit</param>
        /// <param name="currentValue">progress</param>
        /// <param name="message">message to show in body</param>
        /// <returns>an instance of the window</returns>
        public static ProgressBarWindow Create(double maxValue, double currentValue, string message)
        {
            // create form
            ProgressBarWindow v = new ProgressBarWindow();

            // size vars
            ViewModel.ProgressBarGraphicValue = maxValue * 0.07;

            // send to data view vars
            ViewModel.ProgressBarValue = currentValue;
            ViewModel.Message = message;
            ViewModel.Action = "Cancel";
            // The graphic value set above is 7% of this maximum, e.g. maxValue 200 gives 14.
            ViewModel.ProgressBarMax = maxValue;
            // Reset on every Create, since the shared view model would otherwise keep the previous
            // run's percentage.
            ViewModel.ProgressBarPercentage = 0;

            // create form
            v.Show();

            return v;
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// Window close event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // validation
            if (MainView == null)
                return;

            // close form
            if (MainView.IsActive)
                MainView.Close();
        }
        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void CancelProcess_Click(object sender, RoutedEventArgs e)
        {
            // Closes this instance, which may differ from MainView when several windows were
            // created.
            this.Close();
        }
        private void Leia_Link(object sender, RoutedEventArgs e)
        {
            UrlHelper.OpenUrl("https://vendor.example/leia/");
        }
        #endregion
    }
}
