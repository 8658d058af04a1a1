/*
 * Wraps Revit families, element types and materials in one common shape that the add-in uses to
 * show them and to tie them to a platform product. Each subclass constructor copies the name,
 * category and element id from the Revit element. Types and materials also read any stored product
 * id and schedule row id through the platform service, and a family links each of its RevitType
 * children back to itself. ApplyProduct and ClearProductData keep the in-memory ids and the model
 * in step: they set or clear the fields, then call the service with true or false.
 * HighlightAllInstances dispatches to the virtual HighlightInstances, which families and types
 * override; a material falls back to the base version.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObveRa.Common.Utils;
using System.IO;
using System;
using System.Windows;
using ObveRa.Common.Models;
using System.Windows.Media.Media3D;

namespace ObveRa.Common.Models
{
    public abstract class RevitElement
    {
        public string? Name { get; set; }
        public string? ParentName { get; set; }
        public string? CategoryName { get; set; }
        /// <summary>
        /// Replaced as a whole, never appended to, by ApplyProduct and ClearProductData.
        /// </summary>
        public List<DaldavelCategory> DaldavelCategories = new List<DaldavelCategory>();

        public ElementId? CategoryId { get; set; }
        public string? DaldavelCompanyId { get; set; }
        public string? DaldavelProductId { get; set; }
        public string? DaldavelScheduleRowId { get; set; }
        public BitmapImage? Image { get; set; }
        /// <summary>
        /// Size requested from Revit for preview images; the constructors then decode each preview
        /// down to an 18 by 18 pixel icon.
        /// </summary>
        public System.Drawing.Size imgSize = new System.Drawing.Size(200, 200);

        public ElementId? ElementId { get; set; }

        public RevitElementType ElementType { get; set; }

        public bool HighlightAllInstances()
        {
            return HighlightInstances();
        }

        /// <summary>
        /// Reports whether anything was highlighted. This base version touches nothing and returns
        /// false, which is what a material gets.
        /// </summary>
        virtual internal bool HighlightInstances()
        {
            return false;
        }

        /// <summary>
        /// Turns a GDI+ bitmap into a frozen WPF BitmapImage by saving it as PNG into memory and
        /// decoding it back. A null bitmap yields a solid white image from ImageUtils instead.
        /// </summary>
        internal BitmapImage BitmapToImageSource(System.Drawing.Bitmap? bitmap, int? decodePixelWidth = null, int? decodePixelHeight = null)
        {
            if (bitmap == null)
            {
                return ImageUtils.CreateBitmapImageFromColor(255, 255, 255);
            }

            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds after Save; otherwise the decoder would start reading at the end of the
                // stream.
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream at once, so the MemoryStream can be
                // disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                // Each dimension is applied only when given. With one dimension set, WPF keeps the
                // aspect ratio for the other; the constructors pass 18 and 18, giving exactly 18
                // by 18.
                if (decodePixelWidth.HasValue)
                {
                    bitmapImage.DecodePixelWidth = decodePixelWidth.Value;
                }
                if (decodePixelHeight.HasValue)
                {
                    bitmapImage.DecodePixelHeight = decodePixelHeight.Value;
                }
                bitmapImage.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Sets the in-memory ids first, then has the service write the product into the model with
        /// the true flag.
        /// </summary>
        public void ApplyProduct(Product product)
        {
            DaldavelProductId = product.ProductId;
            DaldavelCompanyId = product.CompanyId;
            DaldavelCategories = product.Categories!;
            DaldavelScheduleRowId = product.scheduleRowId;
            Startup.DaldavelService.ApplyProduct(product, this, true);
        }

        public void ClearProductData(Product product)
        {
            //filter out -> only clear data for this product
            if (DaldavelProductId != product.ProductId)
            {
                return;
            }

            DaldavelProductId = null;
            DaldavelCompanyId = null;
            DaldavelScheduleRowId = null;
            DaldavelCategories = new List<DaldavelCategory>();
            // Runs after the fields are cleared, still handing over the product, together with the
            // false flag.
            Startup.DaldavelService.ApplyProduct(product, this, false);
        }
    }

    public class RevitFamily : RevitElement
    {

        /// <summary>
        /// Takes either a Family or an ElementType; any other element, or null, throws before a
        /// field is set.
        /// </summary>
        public RevitFamily(Element Family, List<RevitType>? RevitTypes)
        {
            if (Family == null)
            {
                throw new ArgumentNullException(nameof(Family), "Element cannot be null.");
            }

            if (!(Family is Autodesk.Revit.DB.ElementType) && !(Family is Autodesk.Revit.DB.Family))
            {
                throw new ArgumentNullException(nameof(Family), "Element is not a family nor a type.");
            }

            // A family's own FamilyCategory comes first. An element type falls back to its
            // Category, and if that is null, CategoryName and CategoryId stay null.
            Category? famCategory = ((Family as Autodesk.Revit.DB.Family)?.FamilyCategory
                                      ?? Family.Category);

            CategoryName = famCategory?.Name;
            CategoryId = famCategory?.Id;
            ElementId = Family.Id;
            this.RevitTypes = RevitTypes;
            ElementType = RevitElementType.Family;

            // For a type, the name comes from FamilyName and the preview from the type itself.
            if (Family is Autodesk.Revit.DB.ElementType elementType)
            {
                var typeOfElement = Family as Autodesk.Revit.DB.ElementType;
                Name = typeOfElement.FamilyName;
                using System.Drawing.Bitmap bitmap = elementType.GetPreviewImage(imgSize);
                Image = BitmapToImageSource(bitmap, 18, 18);
            }

            else if (Family is Autodesk.Revit.DB.Family family)
            {
                Name = Family.Name;
                // A family has no preview of its own, so the preview of its first symbol is used.
                // With no symbols, FirstOrDefault gives null and Image stays unset.
                ElementId firstTypeId = family.GetFamilySymbolIds().FirstOrDefault();
                
                if (firstTypeId != null)
                {
                    Autodesk.Revit.DB.FamilySymbol? firstType = Family.Document.GetElement(firstTypeId) as Autodesk.Revit.DB.FamilySymbol;
                    using System.Drawing.Bitmap bitmap = firstType!.GetPreviewImage(imgSize);
                    Image = BitmapToImageSource(bitmap, 18, 18);
                }
            }

            // Points each child type back at this family, so a type can reach its parent through
            // Family.
            if (this.RevitTypes != null)
            {
                foreach (RevitType type in this.RevitTypes)
                {
                    type.Family = this;
                }
            }
        }

        public List<RevitType>? RevitTypes { get; set; }

        /// <summary>
        /// Highlights the instances of every child type in a single call and reports whether there
        /// were any.
        /// </summary>
        internal override bool HighlightInstances()
        {
            var elementsToHighlight = new List<Element>();
            // A family built with a null type list has nothing to highlight; a type that no longer
            // resolves adds nothing.
            foreach (RevitType type in RevitTypes ?? new List<RevitType>())
            {
                elementsToHighlight.AddRange(Startup.RevitCollectorService.GetInstancesOfElementType(type.ElementId) ?? new List<Element>());
            }

            // With no instances, the view is left untouched and false is returned.
            if (elementsToHighlight.Any())
            {
                Startup.RevitCollectorService.HighlightElementsInCurrentView(elementsToHighlight);
                return true;
            }

            return false;
        }
    }

    public class RevitType : RevitElement
    {
        /// <summary>
        /// A Revit element type. Its product link is read from the element's storage; a product
        /// passed in is taken as the one it holds.
        /// </summary>
        public RevitType(Element element, RevitFamily? family = null, Product? product = null)
        {
            Name = element.Name;
            CategoryName = element.Category?.Name;
            CategoryId = element.Category?.Id;
            ElementId = element.Id;
            ElementType = RevitElementType.Type;
            Family = family;
            // Both values are read from storage first. A product passed in then replaces both,
            // even when its schedule row id is null. Company id and categories are set only from a
            // product.
            DaldavelProductId = Startup.DaldavelService.ReadProduct(this);
            DaldavelScheduleRowId = Startup.DaldavelService.ReadRowId(this);
            if (product != null)
            {
                DaldavelProductId = product.ProductId;
                DaldavelCompanyId = product.CompanyId;
                DaldavelCategories = product.Categories!;
                DaldavelScheduleRowId = product.scheduleRowId;
            }
        }

        /// <summary>
        /// Typed as the base class; RevitFamily assigns itself here when it is built with this type
        /// in its list.
        /// </summary>
        public RevitElement? Family { get; set; }

        internal override bool HighlightInstances()
        {
            // Null when the stored type no longer resolves in the model.
            var instances = Startup.RevitCollectorService.GetInstancesOfElementType(ElementId);
            // Returns false both for a type that no longer resolves and for one with no placed
            // instances.
            if (instances == null || !instances.Any())
                return false;

            Startup.RevitCollectorService.HighlightElementsInCurrentView(instances);
            return true;
        }
    }

    public class RevitMaterial : RevitElement
    {
        public RevitMaterial(Element materialElement)
        {
            Name = materialElement.Name;
            CategoryName = materialElement.Category?.Name;
            CategoryId = materialElement.Category?.Id;
            ElementId = materialElement.Id;
            ElementType = RevitElementType.Material;
            // An empty string when the element is not a Material, so Class is not left null.
            Class = (materialElement as Autodesk.Revit.DB.Material)?.MaterialClass ?? string.Empty;
            DaldavelProductId = Startup.DaldavelService.ReadProduct(this);
            DaldavelScheduleRowId = Startup.DaldavelService.ReadRowId(this);
        }

        public string Class { get; set; }
    }
}
