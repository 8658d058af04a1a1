/*
 * Builds the product preview card shown for a selected Revit element, as a bindable view model
 * plus a static factory that fills it in. The factory indexes the products by schedule row id and
 * looks up the element's own row id, or the row ids of its types. It then picks one of three
 * layouts: a "Select Product" prompt, a single product with company, name and image, or a count of
 * matched products. Each layout mutates the same fresh PreviewSelection and returns it.
 */
using ObveRa;
using ObveRa.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObveRa.Common;

/// <summary>
/// Each notifying setter compares the new value with the stored one and raises PropertyChanged only
/// on a real change.
/// </summary>
public class PreviewSelection : ViewModelBase
{
    private string? mainText;

    public string? MainText
    {
        get => mainText;
        set
        {
            if (mainText != value)
            {
                mainText = value;
                OnPropertyChanged(nameof(MainText));
            }
        }
    }
    private string? secondaryText;

    public string? SecondaryText
    {
        get => secondaryText;
        set
        {
            if (secondaryText != value)
            {
                secondaryText = value;
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }
    private Visibility _visibilitySecondaryText = Visibility.Collapsed;

    /// <summary>
    /// These three fields default to Visibility.Visible, the enum's zero value, while the first
    /// image and the secondary text start Collapsed; the factory below never sets them.
    /// </summary>
    private Visibility _visibilitySecondImage;
    private Visibility _visibilityThirdImage;
    private Visibility _visibilityFourthImage;

    private ImageSource _imageSource;
    private ImageSource _secondImageSource;
    private ImageSource _thirdImageSource;

    public ImageSource ImageSource
    {
        get => _imageSource;
        set
        {
            if (_imageSource != value)
            {
                _imageSource = value;
                OnPropertyChanged(nameof(ImageSource));
            }
        }
    }


    public ImageSource SecondImageSource
    {
        get => _secondImageSource;
        set
        {
            if (_secondImageSource != value)
            {
                _secondImageSource = value;
                OnPropertyChanged(nameof(SecondImageSource));
            }
        }
    }


    public ImageSource ThirdImageSource
    {
        get => _thirdImageSource;
        set
        {
            if (_thirdImageSource != value)
            {
                _thirdImageSource = value;
                OnPropertyChanged(nameof(ThirdImageSource));
            }
        }
    }


    public Visibility VisibilitySecondaryText
    {
        get => _visibilitySecondaryText;
        set
        {
            if (_visibilitySecondaryText != value)
            {
                _visibilitySecondaryText = value;
                OnPropertyChanged(nameof(VisibilitySecondaryText));
            }
        }
    }
    private Visibility _visibilityFirstImage = Visibility.Collapsed;

    public Visibility VisibilityFirstImage
    {
        get => _visibilityFirstImage;
        set
        {
            if (_visibilityFirstImage != value)
            {
                _visibilityFirstImage = value;
                OnPropertyChanged(nameof(VisibilityFirstImage));
            }
        }
    }


    public Visibility VisibilitySecondImage
    {
        get => _visibilitySecondImage;
        set
        {
            if (_visibilitySecondImage != value)
            {
                _visibilitySecondImage = value;
                OnPropertyChanged(nameof(VisibilitySecondImage));
            }
        }
    }


    public Visibility VisibilityThirdImage
    {
        get => _visibilityThirdImage;
        set
        {
            if (_visibilityThirdImage != value)
            {
                _visibilityThirdImage = value;
                OnPropertyChanged(nameof(VisibilityThirdImage));
            }
        }
    }


    public Visibility VisibilityFourthImage
    {
        get => _visibilityFourthImage;
        set
        {
            if (_visibilityFourthImage != value)
            {
                _visibilityFourthImage = value;
                OnPropertyChanged(nameof(VisibilityFourthImage));
            }
        }
    }

    /// <summary>
    /// Plain auto-property, so changing it raises no notification.
    /// </summary>
    public string FourthValue { get; set; }
    private SolidColorBrush backgroundColor;

    public SolidColorBrush BackgroundColor
    {
        get => backgroundColor;
        set
        {
            if (backgroundColor != value)
            {
                backgroundColor = value;
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }
    }
    private System.Windows.HorizontalAlignment horizontalAlignmentBorder;
    public HorizontalAlignment HorizontalAlignmentBorder
    {
        get => horizontalAlignmentBorder;
        set
        {
            if (horizontalAlignmentBorder != value)
            {
                horizontalAlignmentBorder = value;
                OnPropertyChanged(nameof(HorizontalAlignmentBorder));
            }
        }
    }

    private Thickness borderThickness;

    public Thickness BorderThickness
    {
        get => borderThickness;
        set
        {
            if (borderThickness != value)
            {
                borderThickness = value;
                OnPropertyChanged(nameof(BorderThickness));
            }
        }
    }

}
/// <summary>
/// The three Apply helpers all write the same text, image, background, alignment, border and
/// visibility properties, so whichever layout is chosen sets every one of them.
/// </summary>
public static class PreviewSelectionFactory
{
    /// <summary>
    /// Throws on a null element; a null product list is treated as empty. The darkBackgroundColour
    /// brush is used for the prompt and count layouts, and dimmGray for a single product.
    /// </summary>
    public static PreviewSelection GeneratePreview(RevitElement revitElement, List<Product> products, SolidColorBrush darkBackgroundColour, SolidColorBrush dimmGray)
    {
        if (revitElement == null)
            throw new ArgumentNullException(nameof(revitElement));

        // Products that are null or have a blank scheduleRowId are dropped. When several products
        // share a row id, only the first in list order is kept.
        PreviewSelection preview = new PreviewSelection();
        // Building a cheap lookup keeps repeated matching work out of the main flow.
        Dictionary<string, Product> productsByRowId = (products ?? new List<Product>())
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.scheduleRowId))
            .GroupBy(p => p.scheduleRowId)
            .ToDictionary(g => g.Key, g => g.First());

        // Materials and types carry one row id of their own. Any other element is treated as a
        // family and resolved through its types.
        if (IsSingleElement(revitElement.ElementType))
        {
            string singleScheduleRowId = revitElement.DaldavelScheduleRowId;
            // A blank row id or one with no matching product falls through to the "Select Product"
            // prompt.
            if (!string.IsNullOrWhiteSpace(singleScheduleRowId) && productsByRowId.TryGetValue(singleScheduleRowId, out Product matchedProduct))
            {
                return ApplySelectedProduct(preview, matchedProduct, dimmGray);
            }

            return ApplySelectProduct(preview, darkBackgroundColour);
        }

        // An element that is not a RevitFamily yields no types and so ends at the prompt. Example:
        // types with row ids "A", "A", "B", and products only for "A", give distinct ids [A, B]
        // and matched products [productA], so the single-product layout is used.
        List<Product> matchedProducts = ((revitElement as RevitFamily)?.RevitTypes ?? new List<RevitType>())
            .Select(t => t?.DaldavelScheduleRowId)
            .Where(scheduleRowId => !string.IsNullOrWhiteSpace(scheduleRowId))
            .Distinct()
            .Select(scheduleRowId => productsByRowId.TryGetValue(scheduleRowId, out Product matchedProduct) ? matchedProduct : null)
            .Where(p => p != null)
            .ToList();

        if (matchedProducts.Count == 0)
        {
            return ApplySelectProduct(preview, darkBackgroundColour);
        }

        if (matchedProducts.Count == 1)
        {
            return ApplySelectedProduct(preview, matchedProducts[0], dimmGray);
        }

        // Compares the matched products using Product's own equality; if they all count as one,
        // that product is shown alone.
        bool hasUniqueProduct = matchedProducts.Select(p => p).Distinct().Count() == 1;

        if (hasUniqueProduct)
        {
            return ApplySelectedProduct(preview, matchedProducts[0], dimmGray);
        }

        // Example: three matched products give the text "3 Products Selected".
        return ApplyMultipleProducts(preview, matchedProducts.Count, darkBackgroundColour);
    }

    /// <summary>
    /// Only these two element kinds are resolved by their own row id.
    /// </summary>
    private static bool IsSingleElement(RevitElementType type) =>
        type == RevitElementType.Material ||
        type == RevitElementType.Type;
    // ---------- helpers ----------
    private static PreviewSelection ApplySelectProduct(PreviewSelection preview, SolidColorBrush background)
    {
        // Prompt layout: centred with a 2-unit border. The image is cleared, yet the first image
        // slot stays Visible.
        preview.MainText = "Select Product";
        preview.SecondaryText = null;
        preview.ImageSource = null;
        preview.BackgroundColor = background;
        preview.HorizontalAlignmentBorder = System.Windows.HorizontalAlignment.Center;
        preview.BorderThickness = new Thickness(2);

        preview.VisibilitySecondaryText = Visibility.Collapsed;
        preview.VisibilityFirstImage = Visibility.Visible;

        return preview;
    }


    /// <summary>
    /// Single-product layout: company name as main text, product name as secondary text,
    /// left-aligned with a thinner 1-unit border.
    /// </summary>
    private static PreviewSelection ApplySelectedProduct(PreviewSelection preview, Product product, SolidColorBrush background)
    {
        preview.MainText = product.companyName;
        preview.SecondaryText = product.Name;
        preview.ImageSource = product.ProductImageUrl;
        preview.BackgroundColor = background;
        preview.HorizontalAlignmentBorder = System.Windows.HorizontalAlignment.Left;
        preview.BorderThickness = new Thickness(1);

        preview.VisibilitySecondaryText = Visibility.Visible;
        preview.VisibilityFirstImage = Visibility.Visible;

        return preview;
    }

    /// <summary>
    /// Count layout: the count goes only into the main text. The secondary text is hidden and
    /// cleared, as in the prompt layout.
    /// </summary>
    private static PreviewSelection ApplyMultipleProducts(PreviewSelection preview, int count, SolidColorBrush background)
    {
        preview.MainText = $"{count} Products Selected";
        preview.SecondaryText = null;
        preview.ImageSource = null;
        preview.BackgroundColor = background;
        preview.HorizontalAlignmentBorder = System.Windows.HorizontalAlignment.Center;
        preview.BorderThickness = new Thickness(2);

        preview.VisibilitySecondaryText = Visibility.Collapsed;
        preview.VisibilityFirstImage = Visibility.Visible;

        return preview;
    }
}
