using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace ObveRa.Common.Jobs
{
    /// <summary>
    /// Manages saving, retrieving, and removing custom variables from the Revit Project Info - Extensible Storage.
    /// Properties are stored as JSON dictionaries in an extensible storage entity.
    /// </summary>
    public class ProjectExtensibleStorage
    {
        private readonly UIApplication uiApplication;
        /// <summary>
        /// This fixed GUID identifies the schema across documents and sessions. Changing it makes
        /// data already stored unreachable.
        /// </summary>
        private static readonly Guid schemaGuid = new Guid("2AB1C93F-D6BA-4339-A509-D8BDE07234EA");
        private readonly Schema schema;  // Shared schema for all configurations
        private readonly string schemaName = "DaldavelDocumentSchema";
        private readonly string fieldName = "DaldavelProperties";

        /// <summary>
        /// Initializes a new instance of the ProjectExtensibleStorage class.
        /// </summary>
        /// <param name="uIApplication">The Revit UIApplication instance.</param>
        /// <exception cref="ArgumentNullException">Thrown when uIApplication is null.</exception>
        public ProjectExtensibleStorage(UIApplication uIApplication)
        {
            if (uIApplication == null)
                throw new ArgumentNullException(nameof(uIApplication));

            this.uiApplication = uIApplication;
            // Schemas are registered per session. The schema is built only when no schema with
            // this GUID is registered yet.
            this.schema = Schema.Lookup(schemaGuid);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaGuid);
                schemaBuilder.SetSchemaName(schemaName);
                schemaBuilder.AddSimpleField(fieldName, typeof(string));
                schema = schemaBuilder.Finish();
            }
        }

        /// <summary>
        /// Saves a custom variable to the active Revit document's Project Info element.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <param name="value">The value to save.</param>
        public void SaveVariableToDocument(string propertyName, string value)
        {
            // Needs an active UI document and must run where a new transaction can be started.
            Document doc = uiApplication.ActiveUIDocument.Document;

            using (Transaction tr = new Transaction(doc, "Save to Extensible Storage"))
            {
                tr.Start();

                Autodesk.Revit.DB.Element projInfo = doc.ProjectInformation;
                // When nothing is stored yet, GetEntity returns an invalid entity, and that case
                // starts from an empty JSON object.
                Entity existingEntity = projInfo.GetEntity(schema);
                string json = existingEntity.IsValid()
                    ? existingEntity.Get<string>(schema.GetField(fieldName))
                    : "{}";

                Dictionary<string, string> dict;
                // Unreadable JSON is logged and replaced with an empty dictionary, so this save
                // then drops every property stored before.
                try
                {
                    dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                }
                catch (JsonException ex)
                {
                    AppLogger.Instance.AddInformation("Failed to deserialize properties: " + ex.Message);
                    dict = new Dictionary<string, string>();
                }

                // An existing key is overwritten.
                dict[propertyName] = value;
                string newJson = JsonConvert.SerializeObject(dict);
                // The field holds all properties as one JSON string, and the whole entity is
                // replaced on each save.
                Entity entity = new Entity(schema);
                entity.Set(schema.GetField(fieldName), newJson);
                projInfo.SetEntity(entity);
                tr.Commit();
            }
        }

        /// <summary>
        /// Retrieves a custom variable from a Revit document's Project Info element.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The saved value, or null if not found.</returns>
        public string RetrieveVariableFromDocument(string propertyName)
        {
            Document doc = uiApplication.ActiveUIDocument.Document;
            // Returns null when the schema is not registered in this session.
            Schema schema = Schema.Lookup(schemaGuid);
            Autodesk.Revit.DB.Element projInfo = doc.ProjectInformation;
            if (schema != null)
            {
                Entity entity = projInfo.GetEntity(schema);
                if (entity.IsValid())
                {
                    // Unlike the save path, a JSON error here is not caught and reaches the
                    // caller.
                    Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        entity.Get<string>(schema.GetField(fieldName))) ?? new Dictionary<string, string>();
                    if (dict.ContainsKey(propertyName))
                    {
                        return dict[propertyName];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes a custom variable from a Revit document's Project Info element.
        /// </summary>
        /// <param name="propertyName">The property name to remove.</param>
        public void RemoveVariableFromDocument(string propertyName)
        {
            Document doc = uiApplication.ActiveUIDocument.Document;

            using (Transaction tr = new Transaction(doc, "Remove from Extensible Storage"))
            {
                tr.Start();
                // The transaction is always committed, even when nothing changed.
                Schema schema = Schema.Lookup(schemaGuid);
                if (schema != null)
                {
                    Autodesk.Revit.DB.Element projInfo = doc.ProjectInformation;
                    Entity entity = projInfo.GetEntity(schema);
                    if (entity.IsValid())
                    {
                        Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                            entity.Get<string>(schema.GetField(fieldName))) ?? new Dictionary<string, string>();
                        // A missing key leaves the stored entity untouched.
                        if (dict.ContainsKey(propertyName))
                        {
                            dict.Remove(propertyName);
                            string json = JsonConvert.SerializeObject(dict);
                            entity = new Entity(schema);
                            entity.Set(schema.GetField(fieldName), json);
                            projInfo.SetEntity(entity);
                        }
                    }
                }
                tr.Commit();
            }
        }
    }
}
