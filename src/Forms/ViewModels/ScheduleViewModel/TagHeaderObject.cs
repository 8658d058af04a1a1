/*
 * Holds three tag header slots, each bound to a schedule custom column, and keeps a label, a
 * tooltip and a saved document value in step with it. Setting a TagNNHeaderProperty copies the
 * column name to tooltip and header and saves it to the project's extensible storage under Tag01,
 * Tag02 or Tag03. A null column clears both and saves "Empty" instead. Header labels pass through
 * StringManipulation.NormalizeLength with 17, while tooltips keep the name unchanged.
 */
using System.Runtime.CompilerServices;
using ObveRa.Common.Models;
using ObveRa.Common.Utils;
using System.ComponentModel;
namespace ObveRa.Common.Forms.ViewModels.ScheduleViewModel
{
	public class TagHeaderObject : INotifyPropertyChanged
	{
		private ScheduleCustomColumn tag01HeaderProperty;

		private ScheduleCustomColumn tag02HeaderProperty;

		private ScheduleCustomColumn tag03HeaderProperty;

		/// <summary>
		/// Labels start as empty strings, not null, so bindings show blank before any column is
		/// chosen.
		/// </summary>
		private string tag01Header = "";

		private string tag02Header = "";

		private string tag03Header = "";

		private string tag01HeaderTooltip = "";

		private string tag02HeaderTooltip = "";

		private string tag03HeaderTooltip = "";

		public ScheduleCustomColumn Tag01HeaderProperty
		{
			get
			{
				return tag01HeaderProperty;
			}
			set
			{
				// There is no equality check, so every assignment writes to storage again, even
				// with the same column.
				tag01HeaderProperty = value;
				if (Tag01HeaderProperty != null)
				{
					Tag01HeaderTooltip = Tag01HeaderProperty.Name;
					Tag01Header = Tag01HeaderProperty.Name;
					Startup.ProjectExtensibleStorage.SaveVariableToDocument("Tag01", Tag01HeaderProperty.Name);
				}
				else
				{
					Tag01HeaderTooltip = string.Empty;
					Tag01Header = string.Empty;
					// A cleared slot is stored as the literal "Empty" rather than removed.
					Startup.ProjectExtensibleStorage.SaveVariableToDocument("Tag01", "Empty");
				}
			}
		}

		public ScheduleCustomColumn Tag02HeaderProperty
		{
			get
			{
				return tag02HeaderProperty;
			}
			set
			{
				tag02HeaderProperty = value;
				if (Tag02HeaderProperty != null)
				{
					Tag02HeaderTooltip = Tag02HeaderProperty.Name;
					Tag02Header = Tag02HeaderProperty.Name;
					Startup.ProjectExtensibleStorage.SaveVariableToDocument("Tag02", Tag02HeaderProperty.Name);
				}
				else
				{
					Tag02HeaderTooltip = string.Empty;
					Tag02Header = string.Empty;
					Startup.ProjectExtensibleStorage.SaveVariableToDocument("Tag02", "Empty");
				}
			}
		}

		public ScheduleCustomColumn Tag03HeaderProperty
		{
			get
			{
				return tag03HeaderProperty;
			}
			set
			{
				tag03HeaderProperty = value;
				if (Tag03HeaderProperty != null)
				{
					Tag03HeaderTooltip = Tag03HeaderProperty.Name;
					Tag03Header = Tag03HeaderProperty.Name;
					Startup.ProjectExtensibleStorage.SaveVariableToDocument("Tag03", Tag03HeaderProperty.Name);
				}
				else
				{
					Tag03HeaderTooltip = string.Empty;
					Tag03Header = string.Empty;
					Startup.ProjectExtensibleStorage.SaveVariableToDocument("Tag03", "Empty");
				}
				// Only the third slot raises a change notice for the column property itself. Slots
				// one and two notify only through their header and tooltip setters.
				OnPropertyChanged("Tag03HeaderProperty");
			}
		}

		public string Tag01Header
		{
			get
			{
				return tag01Header;
			}
			set
			{
				// The label is passed through NormalizeLength with 17. The full column name stays
				// available through the matching tooltip.
				tag01Header = StringManipulation.NormalizeLength(value, 17);
				OnPropertyChanged("Tag01Header");
			}
		}

		public string Tag02Header
		{
			get
			{
				return tag02Header;
			}
			set
			{
				tag02Header = StringManipulation.NormalizeLength(value, 17);
				OnPropertyChanged("Tag02Header");
			}
		}

		public string Tag03Header
		{
			get
			{
				return tag03Header;
			}
			set
			{
				tag03Header = StringManipulation.NormalizeLength(value, 17);
				OnPropertyChanged("Tag03Header");
			}
		}

		public string Tag01HeaderTooltip
		{
			get
			{
				return tag01HeaderTooltip;
			}
			set
			{
				tag01HeaderTooltip = value;
				OnPropertyChanged("Tag01HeaderTooltip");
			}
		}

		public string Tag02HeaderTooltip
		{
			get
			{
				return tag02HeaderTooltip;
			}
			set
			{
				tag02HeaderTooltip = value;
				OnPropertyChanged("Tag02HeaderTooltip");
			}
		}

		public string Tag03HeaderTooltip
		{
			get
			{
				return tag03HeaderTooltip;
			}
			set
			{
				tag03HeaderTooltip = value;
				OnPropertyChanged("Tag03HeaderTooltip");
			}
		}


		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Each setter passes its property name explicitly, so the CallerMemberName default is not
		/// used.
		/// </summary>
		private void OnPropertyChanged([CallerMemberName] string name = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
