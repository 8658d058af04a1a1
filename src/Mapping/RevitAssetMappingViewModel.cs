using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ObveRa.Common.Models;
using ObveRa.Common.Service;

namespace ObveRa.Common.Mapping
{
    /// <summary>
    /// The asset-first twin of ApplyMaterialsViewModel: the same family/type/material list, switch,
    /// search and filters over every element of the model, where a row opens the product list for
    /// its element instead of toggling it, and "used" means linked to any product.
    /// </summary>
    public class RevitAssetMappingViewModel : ApplyMaterialsViewModel
    {
        private readonly string selectedProjectId;
        private List<Product> products;
        private List<ScheduleCustomColumn> customColumns;
        private bool canCloseWindow;

        public event EventHandler CloseRequested;
        public event EventHandler<OpenApplyMaterialsEventArgs> OpenApplyMaterialsRequested;

        public RevitAssetMappingViewModel(string selectedProjectId, ResourceDictionary dictionary, RevitElementType revitType)
            : base(null, null, Startup.RevitCollectorService.GetRevitElements(), dictionary)
        {
            this.selectedProjectId = selectedProjectId;
            MappingType = revitType;
            UpdatePreview();

            // Rows stay closed until the products have arrived, since the product page needs them.
            foreach (var item in ProductItems)
            {
                var element = item.Element;
                item.SelectButtonCommand = new RelayCommand(_ => OpenProducts(element), _ => products != null);
                item.HighlightButton = new RelayCommand(_ => Highlight(element));
            }
            LoadProducts();
        }

        /// <summary>
        /// False while the schedule columns and products are being fetched.
        /// </summary>
        public bool CanCloseWindow
        {
            get { return canCloseWindow; }
            private set
            {
                canCloseWindow = value;
                OnPropertyChanged(nameof(CanCloseWindow));
            }
        }

        protected override bool IsSelected(RevitElement element)
        {
            return !string.IsNullOrEmpty(element.DaldavelProductId);
        }

        private async void LoadProducts()
        {
            // The products come back linked to these same element objects.
            var refresh = await ScheduleProductRefreshService.RefreshAsync(selectedProjectId, RevitElements);
            customColumns = refresh.CustomColumns;
            products = refresh.Products;
            CommandManager.InvalidateRequerySuggested();
            CanCloseWindow = true;
        }

        /// <summary>
        /// A family is looked up by its first type, as the product page applies to all its types.
        /// </summary>
        private void OpenProducts(RevitElement element)
        {
            var linked = element is RevitFamily family ? family.RevitTypes?.FirstOrDefault() : element;
            OpenApplyMaterialsRequested?.Invoke(this, new OpenApplyMaterialsEventArgs
            {
                ProjectId = selectedProjectId,
                RevitElement = element,
                Product = products.FirstOrDefault(p => p.RevitElements != null && p.RevitElements.Contains(linked)),
                RevitElements = RevitElements,
                Products = products,
                CustomProp = customColumns
            });
        }

        /// <summary>
        /// The window closes after a highlight so the selection can be seen in Revit.
        /// </summary>
        private void Highlight(RevitElement element)
        {
            if (!element.HighlightAllInstances())
            {
                MessageWindow.Show("There are no instances in the current view", false);
                return;
            }
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
