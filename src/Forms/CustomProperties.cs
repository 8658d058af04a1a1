using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObveRa.Common.Models;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using ObveRa.Common.Forms.Controllers;
using ObveRa.Common.DTO;
using Newtonsoft.Json;
namespace ObveRa.Common.Forms
{
	public static class CustomProperties
	{
		/// <summary>
		/// Splits the columns into three lists. Custom fields go by Id whatever their source.
		/// Daldavel columns go by feature column id when they have one, and by their own Id
		/// otherwise. Other non-custom columns land in no list. The DataSource match is
		/// case-sensitive.
		/// </summary>
		public static (List<string> customFieldColumns, List<string> daldavelColumns, List<string> specialColumns) GetCustomDaldavelAndSpecialColumns(List<ScheduleCustomColumn> customProperties)
		{
			List<string> fieldColumns = customProperties.Where((ScheduleCustomColumn x) => x.IsCustomField).Select((ScheduleCustomColumn x) => x.Id).ToList();
			List<string> daldavelColumns = customProperties.Where((ScheduleCustomColumn x) => x.DataSource == "Daldavel" && !x.IsCustomField && x.fieldMetaData?.daldavelFeatureColumnId != null).Select((ScheduleCustomColumn x) => x.fieldMetaData.daldavelFeatureColumnId).ToList();
			List<string> specialColumns = customProperties.Where((ScheduleCustomColumn x) => x.DataSource == "Daldavel" && !x.IsCustomField && x.fieldMetaData?.daldavelFeatureColumnId == null).Select((ScheduleCustomColumn x) => x.Id).ToList();
			return (fieldColumns, daldavelColumns, specialColumns);
		}
	}
}
