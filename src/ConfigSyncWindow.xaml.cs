// PLACEHOLDER (issue 8): compile-level shape only.
using System.Linq;
using System.Windows;

namespace ObveRa.Common
{
    public partial class ConfigSyncWindow : Window
    {
        public ConfigSyncViewModel ViewModel { get; private set; }

        public ConfigSyncWindow(string keynoteErrorMessage)
        {
            InitializeComponent();
            ViewModel = new ConfigSyncViewModel(Resources.MergedDictionaries.First());
            DataContext = ViewModel;
        }
    }
}
