/*
 * Debug window that binds a RevitTypeModel built from the running Revit application and, when an
 * element is picked in a combo box, highlights every instance of that element through
 * HighlightAllInstances.
 */
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using ObveRa.Common.Models;
using ObveRa.Common.Forms.Models;

namespace ObveRa.Common
{
    public partial class DebugWindow : Window
    {
        private RevitTypeModel revitTypes;

        public DebugWindow(UIApplication uIApplication)
        {
            // The model is created and set as DataContext before InitializeComponent runs.
            revitTypes = new RevitTypeModel(uIApplication);
            DataContext = revitTypes;
            InitializeComponent();

        }

        private void OnTypeSelectionChanged(object sender, RoutedEventArgs e)
        {
            var selectedComboBox = (ComboBox)sender;
            RevitElement material = selectedComboBox.SelectedItem as RevitElement;
            material.HighlightAllInstances();
        }
    }
}
