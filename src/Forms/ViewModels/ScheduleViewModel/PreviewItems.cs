/*
 * Builds display data for previewing a Revit material, type or family: a main title, an optional
 * secondary title, an image and an element kind. GeneratePreview picks the titles by the element's
 * ElementType and checks that the runtime class matches that kind. It throws on a null element or
 * a mismatch.
 */
using System.Windows;
using System.Windows.Media;
using ObveRa.Common.Models;
using System;
namespace ObveRa.Common.Forms.ViewModels.ScheduleViewModel
{
	public class PreviewItems
	{
		public string MainTitle { get; set; }

		public string SecondaryTitle { get; set; }

		public ImageSource ImagePath { get; set; }

		public Visibility IsSecondaryTitleVisible { get; set; }

		public RevitElementType RevitElemType { get; set; }
	}

	public static class PreviewItemsFactory
	{
		public static PreviewItems GeneratePreview(RevitElement revitElement)
		{
			if (revitElement == null)
			{
				throw new ArgumentNullException("revitElement");
			}
			PreviewItems preview = new PreviewItems();
			preview.ImagePath = revitElement.Image;
			switch (revitElement.ElementType)
			{
			case RevitElementType.Material:
				preview.RevitElemType = RevitElementType.Material;
				preview.MainTitle = revitElement.Name;
				preview.SecondaryTitle = null;
				preview.IsSecondaryTitleVisible = Visibility.Collapsed;
				return preview;
			case RevitElementType.Type:
			{
				preview.RevitElemType = RevitElementType.Type;
				RevitType revitType = revitElement as RevitType;
				if (revitType == null)
				{
					throw new InvalidCastException("ElementType is Type but element is not a RevitType.");
				}
				// A type shows its family's name as the main title when it has a family, and its
				// own name otherwise. Its own name is always the secondary line.
				preview.MainTitle = ((revitType.Family != null) ? revitType.Family.Name : revitType.Name);
				preview.SecondaryTitle = revitType.Name;
				preview.IsSecondaryTitleVisible = Visibility.Visible;
				return preview;
			}
			// Any ElementType other than Material and Type lands here, and the element must then
			// be a RevitFamily.
			default:
			{
				preview.RevitElemType = RevitElementType.Type;
				RevitFamily revitFamily = revitElement as RevitFamily;
				if (revitFamily == null)
				{
					throw new InvalidCastException("ElementType is not Material/Type but element is not a RevitFamily.");
				}
				preview.MainTitle = revitElement.Name;
				// A null type list counts as 0, giving "0 Revit Types"; a family with three types
				// gives "3 Revit Types".
				int count = ((revitFamily.RevitTypes != null) ? revitFamily.RevitTypes.Count : 0);
				preview.SecondaryTitle = $"{count} Revit Types";
				preview.IsSecondaryTitleVisible = Visibility.Visible;
				return preview;
			}
			}
		}
	}
}
