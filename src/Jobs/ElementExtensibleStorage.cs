/*
 * Stores two strings, a product id and a schedule row id, on each Revit element through one
 * extensible storage schema. The constructor finds or builds the schema. Reads turn a missing
 * element, a missing entity or an empty value into null. Every write rebuilds the whole entity,
 * copying the field it does not change and storing empty strings for null, so a removed value
 * reads back as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace ObveRa.Common.Jobs
{
    /// <summary>
    /// Keeps the Daldavel product id and schedule row id linked to a Revit element in the
    /// element's own extensible storage, the per-element twin of ProjectExtensibleStorage.
    /// </summary>
    public class ElementExtensibleStorage
    {
        private readonly UIApplication uiApplication;
        /// <summary>
        /// Entities are found by this GUID, so values written under another GUID are not read back.
        /// </summary>
        private static readonly Guid schemaGuid = new Guid("6F3C2B8E-41A7-4D5C-9B1E-7A2D0C9E5F13");
        private const string productField = "DaldavelProductId";
        private const string rowField = "DaldavelScheduleRowId";
        private readonly Schema schema;

        public ElementExtensibleStorage(UIApplication uIApplication)
        {
            uiApplication = uIApplication ?? throw new ArgumentNullException(nameof(uIApplication));
            // Lookup returns a schema with this GUID already in memory, so the builder below runs
            // only when none exists yet.
            schema = Schema.Lookup(schemaGuid);
            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName("DaldavelElementSchema");
                schemaBuilder.AddSimpleField(productField, typeof(string));
                schemaBuilder.AddSimpleField(rowField, typeof(string));
                schema = schemaBuilder.Finish();
            }
        }

        private Document Doc => uiApplication.ActiveUIDocument.Document;

        public void SaveProductIdToElement(ElementId id, string productId) => Write(id, productField, productId);
        public void SaveRowIdToElement(ElementId id, string scheduleRowId) => Write(id, rowField, scheduleRowId);
        public void RemoveProductIdFromElement(ElementId id) => Write(id, productField, null);
        public void RemoveRowIdFromElement(ElementId id) => Write(id, rowField, null);
        public string RetrieveProductIdFromElement(ElementId id) => Read(Doc.GetElement(id), productField);
        public string RetrieveRowIdFromElement(ElementId id) => Read(Doc.GetElement(id), rowField);

        /// <summary>The element types whose stored product id equals the value.</summary>
        public List<Element> ValidateElementTypesWithSchemaByValue(string value)
        {
            // Needed because Read returns null for every unlinked type; without this guard, a null
            // value would match all of them.
            if (string.IsNullOrEmpty(value)) return new List<Element>();
            return new FilteredElementCollector(Doc)
                .WhereElementIsElementType()
                .Where(e => Read(e, productField) == value)
                .ToList();
        }

        private string Read(Element element, string field)
        {
            if (element == null) return null;
            Entity entity = element.GetEntity(schema);
            if (!entity.IsValid()) return null;
            string value = entity.Get<string>(schema.GetField(field));
            // Pairs with Write, which stores empty strings in place of null.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>Writes inside the caller's transaction when one is open, else in its own.</summary>
        private void Write(ElementId id, string field, string value)
        {
            Document doc = Doc;
            Element element = doc.GetElement(id);
            if (element == null) return;

            // When the caller already has a transaction open, the document is modifiable and no
            // transaction is made. The null-conditional calls then skip Start, Commit and Dispose.
            Transaction tr = doc.IsModifiable ? null : new Transaction(doc, "Save to Element Storage");
            try
            {
                tr?.Start();
                Entity existing = element.GetEntity(schema);
                Entity entity = new Entity(schema);
                foreach (string name in new[] { productField, rowField })
                {
                    string current = existing.IsValid() ? existing.Get<string>(schema.GetField(name)) : null;
                    // Example: with product P1 and row R1 stored, RemoveRowIdFromElement writes
                    // product P1 and an empty row, which reads back as null.
                    entity.Set(schema.GetField(name), name == field ? value ?? string.Empty : current ?? string.Empty);
                }
                element.SetEntity(entity);
                tr?.Commit();
            }
            finally
            {
                // If anything throws before Commit, disposing the started transaction rolls back
                // the partial write.
                tr?.Dispose();
            }
        }
    }
}
