// PLACEHOLDER (issue 6): compile-level shape only.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ObveRa.Common.Models;

namespace ObveRa.Common
{
    public partial class ProductAssetsWindow : Page
    {
        public ProductsAssetsViewModel ViewModel { get; private set; }

        public ProductAssetsWindow(string projectId, RevitElement revitElement, Product product, List<RevitElement> revitElements, List<Product> products, List<ScheduleCustomColumn> customProp)
        {
            InitializeComponent();
            ViewModel = new ProductsAssetsViewModel(projectId, Resources.MergedDictionaries.First(), revitElement, revitElements, products, customProp, product);
            DataContext = ViewModel;
        }
    }
}
