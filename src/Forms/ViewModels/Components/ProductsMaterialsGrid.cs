/*
 * View model holding one header title that notifies bindings whenever it is set.
 */
namespace ObveRa.Common.Forms.ViewModels.Components
{
	public class ProductsMaterialsGrid : ViewModelBase
	{
		private string headerTitle;

		public string HeaderTitle
		{
			get
			{
				return headerTitle;
			}
			set
			{
				headerTitle = value;
				OnPropertyChanged("HeaderTitle");
			}
		}
	}
}
