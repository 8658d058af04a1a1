// PLACEHOLDER (issue 6): compile-level shape only; replaced by the real view model.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using ObveRa.Common.Models;

namespace ObveRa.Common.Mapping
{
    public class RevitAssetMappingViewModel : ViewModelBase
    {
        public RevitAssetMappingViewModel(string selectedProjectId, ResourceDictionary dictionary, RevitElementType revitType) => throw new NotImplementedException();
        public event EventHandler CloseRequested;
        public event EventHandler<OpenApplyMaterialsEventArgs> OpenApplyMaterialsRequested;
        public RevitElementType MappingType { get; set; }
        public ObservableCollection<FamilyTypesModel> ProductItems { get; set; }
        public bool CanCloseWindow { get; set; }
        public bool ShowOnlySelected { get; set; }
        public string SearchText { get; set; }
        public void UpdatePreview() => throw new NotImplementedException();
    }
}
