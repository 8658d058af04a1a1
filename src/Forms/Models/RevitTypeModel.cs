/*
 * View model that lists Revit categories and reloads the element types of the selected category,
 * sorted by name. The constructor builds a RevitCollectorService from the UI application and fills
 * Categories once. Setting SelectedCategory raises its change notice and then calls LoadTypes.
 */
using Autodesk.Revit.DB;
using ObveRa.Common.Models;
using ObveRa.Common.Service;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using System;
using System.Linq;
namespace ObveRa.Common.Forms.Models
{
	public class RevitTypeModel : INotifyPropertyChanged
	{
		private readonly RevitCollectorService _revitService;

		private Category _selectedCategory;

		public ObservableCollection<Category> Categories { get; set; } = new ObservableCollection<Category>();

		public Category SelectedCategory
		{
			get
			{
				return _selectedCategory;
			}
			set
			{
				_selectedCategory = value;
				OnPropertyChanged("SelectedCategory");
				LoadTypes();
			}
		}

		public ObservableCollection<RevitType> Types { get; set; } = new ObservableCollection<RevitType>();

		public RevitTypeModel(UIApplication uIApplication)
		{
			_revitService = new RevitCollectorService(uIApplication);
			LoadCategories();
		}

		private void LoadCategories()
		{
			Categories.Clear();
			foreach (Category category in _revitService.GetCategories())
			{
				Categories.Add(category);
			}
		}

		private void LoadTypes()
		{
			Types.Clear();
			// With no category selected, the list is just left empty.
			if (SelectedCategory == null)
			{
				return;
			}
			try
			{
				// The category's integer id is cast straight to BuiltInCategory for the collector.
				foreach (Element element in _revitService.GetTypes((BuiltInCategory)SelectedCategory.Id.IntegerValue))
				{
					Types.Add(new RevitType(element, null, null));
				}
				// Types is replaced by a new sorted collection rather than sorted in place. The
				// change notice on the next line is what makes bindings pick up the new instance.
				Types = new ObservableCollection<RevitType>(Types.OrderBy((RevitType t) => t.Name));
				OnPropertyChanged("Types");
			}
			catch (Exception ex)
			{
				// On failure the list is emptied so no partly filled list remains, and the error
				// is rethrown wrapped with the category name.
				Types.Clear();
				throw new InvalidOperationException("Failed to load types for category " + SelectedCategory?.Name, ex);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
