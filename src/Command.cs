/*
 * Reads and rewrites the metadata that Revit extensible storage keeps on DirectShape elements. It
 * uses two schemas looked up by GUID: a create schema on shapes in the open project and an update
 * schema on shapes in an update file. Execute shows that metadata for the selected shapes in a
 * modeless dialog. ApplyUpdate, once the user confirms, opens the update file, deletes project
 * shapes missing from it, recreates roads, copies geometry and metadata onto matching project
 * shapes, and then saves. A static flag, set by a schema check at the start of each update,
 * switches every dimension read and write between string and double dictionaries for older project
 * files.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute. Every model change in this
    /// class is made inside a Transaction that the changing method starts and commits itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// True when the open project stores dimension dictionaries as doubles rather than strings.
        /// ApplyUpdate resets it to false and IsASchemaClash sets it to true; nothing else clears
        /// it, so it also governs later Execute calls.
        /// </summary>
        private static bool IsOldSchemaFile = false;
        /// <summary>
        /// Cached schemas. A null lookup result is not kept, so GetSchema calls Schema.Lookup again
        /// on the next request.
        /// </summary>
        private static Schema _updateSchema = null;
        private static Schema _createSchema = null;
        /// <summary>
        /// The single modeless details window, kept static so that a later run of Execute can close
        /// the window left open by an earlier run.
        /// </summary>
        private static DimensionsDetails _dlg = null;

        /// <summary>
        /// Field names looked up in both schemas; SetElementDimensions copies a value only when the
        /// same name exists in each.
        /// </summary>
        public static string ADSK_STR = "ADSK";
        public static string IWGUIDPARAMETERS_STR = "IWGuidParameters";
        public static string IW_GUID_STR = "IW_GUID";
        public static string IW_TYPENAME_STR = "IW_TypeName";
        public static string IW_CID_STR = "IW_CID";
        public static string IW_FID_STR = "IW_FID";
        public static string IW_DIMS_STR = "IW_DIMS";
        public static string IW_STATIC_DIMS_STR = "IW_STATIC_DIMS";
        public static string IW_SLICES_STR = "IW_SLICES";

        /// <summary>
        /// Lazily looks up the update or create schema by its GUID and caches it. It returns null
        /// while that schema is not registered in the session, and every caller treats null as "no
        /// data".
        /// </summary>
        private static Schema GetSchema(bool isUpdate)
        {
            if (isUpdate)
            {
                if (null == _updateSchema)
                {
                    _updateSchema = Schema.Lookup(new Guid(Generator.REVIT_SCHEMA_UPDATE_GUID));
                }
                return _updateSchema;
            }
            else
            {
                if (null == _createSchema)
                {
                    _createSchema = Schema.Lookup(new Guid(Generator.REVIT_SCHEMA_CREATE_GUID));
                }
                return _createSchema;
            }
        }
        /// <summary>
        /// Reads the identity fields and the IW_DIMS dictionary from the entity the shape holds
        /// under the chosen schema. Identity values come back through the ref parameters and are
        /// left unchanged when their field is absent. The dictionary is returned empty when IW_DIMS
        /// is absent, and null is returned when the schema or the entity is missing.
        /// </summary>
        private static IDictionary<string, string> GetElementDetails(bool isUpdate, ref string guid, ref string typeName, ref long cid, ref long fid, ref DirectShape ds)
        {
            Schema schema = GetSchema(isUpdate);
            if (null == schema)
                return null;

            Entity entity = ds.GetEntity(schema);
            if (null == entity)
                return null;

            Field field = schema.GetField(IW_GUID_STR);
            if (null != field)
                guid = entity.Get<string>(field);

            field = schema.GetField(IW_TYPENAME_STR);
            if (null != field)
                typeName = entity.Get<string>(field);

            // CID and FID are stored as strings and parsed here, so "42" gives 42. Int64.Parse
            // throws on text that is not a whole number, and that exception reaches the caller.
            field = schema.GetField(IW_CID_STR);
            if (null != field)
                cid = Int64.Parse(entity.Get<string>(field));

            field = schema.GetField(IW_FID_STR);
            if (null != field)
                fid = Int64.Parse(entity.Get<string>(field));

            IDictionary<string, string> details = new Dictionary<string, string>();
            field = schema.GetField(IW_DIMS_STR);
            if (null != field)
            {
                // This is a work around, old fileschema were wrong, Revit 15 & 16
                if (IsOldSchemaFile && !isUpdate)
                {
                    // Old-format project data holds doubles, so each one is turned into text with
                    // the currency format in en-US; 12.5 becomes "$12.50". Only the create schema
                    // is affected, because update files are always read as strings.
                    string format = "C";
                    CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
                    IDictionary<string, double> dims = entity.Get<IDictionary<string, double>>(field, DisplayUnitType.DUT_GENERAL);
                    foreach (KeyValuePair<string, double> dim in dims)
                    {
                        details[dim.Key] = dim.Value.ToString(format, culture);
                    }
                }
                else
                {
                    // Replaces the empty dictionary created above with the stored one.
                    details = entity.Get<IDictionary<string, string>>(field, DisplayUnitType.DUT_GENERAL);
                }
            }
            return details;
        }
        /// <summary>
        /// Same pattern as GetElementDetails, but for IW_STATIC_DIMS and always under the create
        /// schema, so it serves only shapes in the open project. Old-format doubles get the same
        /// en-US currency formatting.
        /// </summary>
        private static IDictionary<string, string> GetElementStaticDetails(DirectShape ds)
        {
            Schema schema = GetSchema(false);
            if (null == schema)
                return null;

            Entity entity = ds.GetEntity(schema);
            if (null == entity)
                return null;

            IDictionary<string, string> sDetails = new Dictionary<string, string>();
            Field field = schema.GetField(IW_STATIC_DIMS_STR);
            if (null != field)
            {
                // This is a work around, old fileschema were wrong, Revit 15 & 16
                if (IsOldSchemaFile)
                {
                    string format = "C";
                    CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
                    IDictionary<string, double> sDims = entity.Get<IDictionary<string, double>>(field, DisplayUnitType.DUT_GENERAL);
                    foreach (KeyValuePair<string, double> sDim in sDims)
                    {
                        sDetails[sDim.Key] = sDim.Value.ToString(format, culture);
                    }
                }
                else
                {
                    sDetails = entity.Get<IDictionary<string, string>>(field, DisplayUnitType.DUT_GENERAL);
                }
            }
            return sDetails;
        }
        /// <summary>
        /// Reads IW_SLICES under the create schema. Slices are stored as strings in every format,
        /// so there is no conversion branch.
        /// </summary>
        private static IDictionary<string, string> GetElementSlicesDetails(DirectShape ds)
        {
            Schema schema = GetSchema(false);
            if (null == schema)
                return null;

            Entity entity = ds.GetEntity(schema);
            if (null == entity)
                return null;

            IDictionary<string, string> slicesDetails = new Dictionary<string, string>();
            Field field = schema.GetField(IW_SLICES_STR);
            if (null != field)
            {
                slicesDetails = entity.Get<IDictionary<string, string>>(field, DisplayUnitType.DUT_GENERAL);
            }
            return slicesDetails;
        }

        /// <summary>
        /// Shows stored metadata for each selected DirectShape. Each shape with data closes the
        /// previous window and opens a new one, so with several shapes selected only the last
        /// window remains. Returns Succeeded even when a shape has no data.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            Selection selection = uiDoc.Selection;
            foreach (ElementId id in selection.GetElementIds())
            {
                Element elem = doc.GetElement(id);
                // Selected elements that are not DirectShapes are skipped without any message.
                DirectShape ds = elem as DirectShape;
                if (null != ds)
                {
                    string guid = "";
                    string typeName = "";
                    long cid = 0;
                    long fid = 0;
                    // Create schema, because the selection lives in the open project.
                    IDictionary<string, string> details = GetElementDetails(false, ref guid, ref typeName, ref cid, ref fid, ref ds);
                    if (null != details)
                    {
                        // Closing and disposing first keeps at most one details window alive
                        // across command runs.
                        if (null != _dlg)
                        {
                            _dlg.Close();
                            _dlg.Dispose();
                        }
                        IDictionary<string, string> sDetails = GetElementStaticDetails(ds);
                        IDictionary<string, string> slicesDetails = GetElementSlicesDetails(ds);
                        // The Revit process main window becomes the owner of the modeless form, so
                        // the form is shown above Revit.
                        Process cur = Process.GetCurrentProcess();
                        _dlg = new DimensionsDetails(guid, fid, typeName, details, sDetails, slicesDetails);
                        _dlg.Show(new RevitMainWindowHandle(cur.MainWindowHandle));
                    }
                    else
                        TaskDialog.Show("Failed", elem.Name);
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Searches every non-type element in the document for a DirectShape whose create-schema
        /// GUID, type name and FID all equal the arguments; CID is read but not compared. Returns
        /// the first match or null. UpdateTypedFeatures calls it once per source shape, so the
        /// total work grows with both model sizes.
        /// </summary>
        private static DirectShape FindElement(Document doc, string guid, string typeName, long fid)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            foreach (Element e in collector)
            {
                if (null == e.Category)
                    continue;
                DirectShape ds = e as DirectShape;
                if (null != ds)
                {
                    string shapeGuid = "";
                    string shapeTypeName = "";
                    long shapeCid = 0;
                    long shapeFid = 0;
                    IDictionary<string, string> details = GetElementDetails(false, ref shapeGuid, ref shapeTypeName, ref shapeCid, ref shapeFid, ref ds);
                    if (null != details)
                    {
                        // All three must match; a shape with the same GUID but a different FID is
                        // not returned.
                        if (guid == shapeGuid && typeName == shapeTypeName && fid == shapeFid)
                        {
                            return ds;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Same search as the Document overload, run on the active document of the UI application.
        /// </summary>
        private static DirectShape FindElement(UIApplication uiApp, string guid, string typeName, long fid)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            foreach (Element e in collector)
            {
                if (null == e.Category)
                    continue;
                DirectShape ds = e as DirectShape;
                if (null != ds)
                {
                    string shapeGuid = "";
                    string shapeTypeName = "";
                    long shapeCid = 0;
                    long shapeFid = 0;
                    IDictionary<string, string> details = GetElementDetails(false, ref shapeGuid, ref shapeTypeName, ref shapeCid, ref shapeFid, ref ds);
                    if (null != details)
                    {
                        if (guid == shapeGuid && typeName == shapeTypeName && fid == shapeFid)
                        {
                            return ds;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Copies identity fields and the three dictionaries from a shape's update-schema entity to
        /// another shape's create-schema entity, field by field, skipping any name missing from
        /// either schema. Returns without writing when either schema or the source entity is
        /// missing. Must run inside an open transaction, because SetEntity changes the model.
        /// </summary>
        private static void SetElementDimensions(DirectShape srcElem, DirectShape destElem)
        {
            Schema updateSchema = GetSchema(true);
            Schema createSchema = GetSchema(false);

            if (null == updateSchema || null == createSchema)
                return ;

            // Retrieving GUID and dimensions from source element
            Entity srcEntity = srcElem.GetEntity(updateSchema);
            if (null == srcEntity)
                return;

            // Retrieving GUID and dimensions from destination element
            Entity dstEntity = destElem.GetEntity(createSchema);
            if (null == dstEntity)
                return;

            // A newly created shape returns an entity with no schema; a fresh entity is then built
            // and attached at the end.
            if (null == dstEntity.Schema)
            {
                dstEntity = new Entity(createSchema);
            }

            // Object identifier is the guid
            Field srcGuidField, dstGuidField;
            // GUID and type name are copied as strings without change.
            srcGuidField = updateSchema.GetField(IW_GUID_STR);
            dstGuidField = createSchema.GetField(IW_GUID_STR);
            if (null != srcGuidField && null != dstGuidField)
            {
                string srcGuid = srcEntity.Get<string>(srcGuidField);
                dstEntity.Set<string>(dstGuidField, srcGuid);
            }
            Field srcTypeNameField, dstTypeNameField;
            srcTypeNameField = updateSchema.GetField(IW_TYPENAME_STR);
            dstTypeNameField = createSchema.GetField(IW_TYPENAME_STR);
            if (null != srcTypeNameField && null != dstTypeNameField)
            {
                string srcTN = srcEntity.Get<string>(srcTypeNameField);
                dstEntity.Set<string>(dstTypeNameField, srcTN);
            }
            Field srcCidField, dstCidField;
            srcCidField = updateSchema.GetField(IW_CID_STR);
            dstCidField = createSchema.GetField(IW_CID_STR);
            if (null != srcCidField && null != dstCidField)
            {
                // Parsing and re-formatting keeps only the whole number, so " 007" becomes "7".
                // Non-numeric text throws, which ends the current step and is reported by
                // ApplyUpdate.
                long srcCID = Int64.Parse(srcEntity.Get<string>(srcCidField));
                dstEntity.Set<string>(dstCidField, srcCID.ToString());
            }
            Field srcFidField, dstFidField;
            srcFidField = updateSchema.GetField(IW_FID_STR);
            dstFidField = createSchema.GetField(IW_FID_STR);
            if (null != srcFidField && null != dstFidField)
            {
                long srcFID = Int64.Parse(srcEntity.Get<string>(srcFidField));
                dstEntity.Set<string>(dstFidField, srcFID.ToString());
            }

            // IW_DIMS
            Field srcDimsField, dstDimsField;
            srcDimsField = updateSchema.GetField(IW_DIMS_STR);
            dstDimsField = createSchema.GetField(IW_DIMS_STR);
            if (null != srcDimsField && null != dstDimsField)
            {
                // Old-format project: the update file's strings are parsed into doubles for the
                // destination. double.TryParse uses the current culture, so "2.75" gives 2.75
                // under en-US, and text that fails, such as "n/a", is stored as 0.0 under its key.
                // A null source writes nothing.
                if (IsOldSchemaFile)
                {
                    // This is a work around, old fileschema were wrong, Revit 15 & 16
                    IDictionary<string, string> dims = srcEntity.Get<IDictionary<string, string>>(srcDimsField, DisplayUnitType.DUT_GENERAL);
                    IDictionary<string, double> doubleDims = new Dictionary<string, double>();
                    if (null != dims)
                    {
                        foreach (KeyValuePair<string, string> dim in dims)
                        {
                            double value = 0.0;
                            if (double.TryParse(dim.Value, out value))
                            {
                                doubleDims[dim.Key] = value;
                            }
                            else
                            {
                                doubleDims[dim.Key] = 0.0;
                            }
                        }
                        dstEntity.Set<IDictionary<string, double>>(dstDimsField, doubleDims,  DisplayUnitType.DUT_GENERAL);
                    }
                }
                else
                {
                    // Current format: strings are copied as they are, and a missing source
                    // dictionary is written as empty, so the destination field always ends up set.
                    IDictionary<string, string> dims = srcEntity.Get<IDictionary<string, string>>(srcDimsField, DisplayUnitType.DUT_GENERAL);
                    if (null == dims)
                        dims = new Dictionary<string, string>();
                    dstEntity.Set<IDictionary<string, string>>(dstDimsField, dims, DisplayUnitType.DUT_GENERAL);
                }
            }

            // IW_STATIC_DIMS
            Field srcStaticDimsField, dstStaticDimsField;
            srcStaticDimsField = updateSchema.GetField(IW_STATIC_DIMS_STR);
            dstStaticDimsField = createSchema.GetField(IW_STATIC_DIMS_STR);
            if (null != srcStaticDimsField && null != dstStaticDimsField)
            {
                // This is a work around, old fileschema were wrong, Revit 15 & 16
                if (IsOldSchemaFile)
                {
                    // Same conversion as for IW_DIMS, applied to the static dimensions.
                    IDictionary<string, string> dims = srcEntity.Get<IDictionary<string, string>>(srcStaticDimsField, DisplayUnitType.DUT_GENERAL);
                    IDictionary<string, double> doubleDims = new Dictionary<string, double>();
                    if (null != dims)
                    {
                        foreach (KeyValuePair<string, string> dim in dims)
                        {
                            double value = 0.0;
                            if (double.TryParse(dim.Value, out value))
                            {
                                doubleDims[dim.Key] = value;
                            }
                            else
                            {
                                doubleDims[dim.Key] = 0.0;
                            }
                        }
                        dstEntity.Set<IDictionary<string, double>>(dstStaticDimsField, doubleDims, DisplayUnitType.DUT_GENERAL);
                    }
                }
                else
                {
                    IDictionary<string, string> dims = srcEntity.Get<IDictionary<string, string>>(srcStaticDimsField, DisplayUnitType.DUT_GENERAL);
                    if (null == dims)
                        dims = new Dictionary<string, string>();
                    dstEntity.Set<IDictionary<string, string>>(dstStaticDimsField, dims, DisplayUnitType.DUT_GENERAL);
                }
            }

            // IW_SLICE
            Field srcSlicesField, dstSlicesField;
            srcSlicesField = updateSchema.GetField(IW_SLICES_STR);
            dstSlicesField = createSchema.GetField(IW_SLICES_STR);
            if (null != srcSlicesField && null != dstSlicesField)
            {
                // Slices are always strings, and unlike the two dimension dictionaries they are
                // written without a unit type.
                IDictionary<string, string> dims = srcEntity.Get<IDictionary<string, string>>(srcSlicesField, DisplayUnitType.DUT_GENERAL);
                if (null == dims)
                    dims = new Dictionary<string, string>();
                dstEntity.Set<IDictionary<string, string>>(dstSlicesField, dims);
            }

            // Update the destination element; the entity read from it is a copy, so an existing
            // one is written back too
            destElem.SetEntity(dstEntity);
        }

        /// <summary>
        /// Runs one update from start to finish. Returns Cancel when preconditions fail or the
        /// update file cannot be opened, the dialog's own result when it is not OK, Ignore when a
        /// schema clash or an exception stops the work, and OK after a saved update.
        /// </summary>
        public static DialogResult ApplyUpdate(UIApplication uiApp, RevitUpdateStatus updateReq)
        {
            DialogResult result = DialogResult.Cancel;

            if (null == uiApp.ActiveUIDocument || null == updateReq.UpdateInfo
                || !File.Exists(updateReq.Destination) || !File.Exists(updateReq.UpdateInfo.Path))
                return result;

            Document docActive = uiApp.ActiveUIDocument.Document;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Process cur = Process.GetCurrentProcess();
            ApplyUpdateDialog dlg = new ApplyUpdateDialog(updateReq);
            result = dlg.ShowDialog(new RevitMainWindowHandle(cur.MainWindowHandle));
            if (DialogResult.OK == result)
            {
                // The update file is opened as a separate document and is closed without saving on
                // every path below.
                Document updateDoc = app.OpenDocumentFile(updateReq.UpdateInfo.Path);
                if (null != updateDoc)
                {
                    // Cleared before the check so that the result from an earlier update does not
                    // carry over.
                    IsOldSchemaFile = false;
                    // A clash always stops the update here.
                    if (IsASchemaClash(docActive))
                    {
                        updateDoc.Close(false);
                        TaskDialog.Show("Restart Revit", "To apply this update, please save your work, restart Revit, and reopen " + Path.GetFileName(updateReq.CreateInfo.Path) + ".");
                        return DialogResult.Ignore;
                    }
                    try
                    {
                        // Overwrites the project's .imx file with the update's .imx file before
                        // the model changes; a.rvt maps to a.imx.
                        File.Copy(Path.ChangeExtension(updateReq.UpdateInfo.Path, ".imx"), Path.ChangeExtension(updateReq.CreateInfo.Path, ".imx"), true);
                        // Order matters. All roads are dropped and later recreated from the update
                        // file, deleted bridge parts are removed before matching, and the
                        // remaining categories are then updated in place or added. Each step
                        // commits its own transaction, so a failure midway leaves the earlier
                        // steps committed in the open document but not saved.
                        RemoveRoadFeatures(docActive);
                        RemoveDeletedFeatures(docActive, updateDoc);
                        CreateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_GenericModel, "ROADS");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_GenericModel, "GENERIC_CITY_FEATURES");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_Decks, "DECKS");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_Abutments, "ABUTMENTS");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_Piers, "PIERS");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_PierFoundations, "PIERFOUNDATIONS");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_Segments, "SEGMENTS");
                        UpdateTypedFeatures(docActive, updateDoc, BuiltInCategory.OST_Girders, "GIRDERS");
                        // Reached only when every step above has succeeded.
                        docActive.Save();
                    }
                    catch (Exception ex)
                    {
                        result = DialogResult.Ignore;
                        TaskDialog.Show("Failed To Apply Update", ex.ToString());
                    }
                    updateDoc.Close(false);
                }
                else
                    result = DialogResult.Cancel;
            }
            return result;
        }
        /// <summary>
        /// Detects an old-format project by reading metadata from the first Generic Model
        /// DirectShape found. Any exception from that read marks the file as old and reports a
        /// clash. Only that first shape is tried, and a project without such a shape reports no
        /// clash.
        /// </summary>
        private static bool IsASchemaClash(Document doc)
        {
            ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_GenericModel);
            IList<Element> delems = new FilteredElementCollector(doc).WherePasses(filter).ToElements();
            foreach (Element delem in delems)
            {
                if (null == delem.Category)
                    continue;
                DirectShape ds = delem as DirectShape;
                if (null == ds)
                    continue;
                string guid = "";
                string typeName = "";
                long cid = 0;
                long fid = 0;
                try
                {
                    GetElementDetails(false, ref guid, ref typeName, ref cid, ref fid, ref ds);
                }
                catch
                {
                    IsOldSchemaFile = true;
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Deletes every Generic Model DirectShape whose create-schema type name is ROADS, in one
        /// transaction.
        /// </summary>
        private static void RemoveRoadFeatures(Document docToImportTo)
        {
            ICollection<ElementId> ids2Delete = new List<ElementId>();
            ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_GenericModel);
            IList<Element> elems = new FilteredElementCollector(docToImportTo).WherePasses(filter).ToElements();
            foreach (Element element in elems)
            {
                if (null == element.Category)
                    continue;
                DirectShape projectShape = element as DirectShape;
                if (null != projectShape)
                {
                    string guid = "";
                    string typeName = "";
                    long cid = 0;
                    long fid = 0;
                    GetElementDetails(false, ref guid, ref typeName, ref cid, ref fid, ref projectShape);
                    if ("ROADS" == typeName)
                    {
                        ids2Delete.Add(projectShape.Id);
                    }
                }
            }
            // The transaction is opened only when there is something to delete.
            if (0 != ids2Delete.Count)
            {
                using (Transaction trans = new Transaction(docToImportTo, "IW_RemoveDelGenericModel"))
                {
                    trans.Start();
                    docToImportTo.Delete(ids2Delete);
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Searches the update file for a DirectShape in the category whose update-schema GUID and
        /// type name match. Unlike FindElement, FID is not compared. Returns the first match or
        /// null.
        /// </summary>
        private static DirectShape FindTypedElement(Document doc, BuiltInCategory category, string typeName, string guid)
        {
            ElementCategoryFilter filter = new ElementCategoryFilter(category);
            IList<Element> delems = new FilteredElementCollector(doc).WherePasses(filter).ToElements();
            foreach (Element delem in delems)
            {
                if (null == delem.Category)
                    continue;
                DirectShape ds = delem as DirectShape;
                if (null == ds)
                    continue;
                string shapeGuid = "";
                string shapeTypeName = "";
                long shapeCid = 0;
                long shapeFid = 0;
                GetElementDetails(true, ref shapeGuid, ref shapeTypeName, ref shapeCid, ref shapeFid, ref ds);
                if (guid == shapeGuid && shapeTypeName == typeName)
                    return ds;
            }
            return null;
        }
        /// <summary>
        /// Deletes project shapes of one category and type name whose GUID has no counterpart in
        /// the update file. Shapes with an empty GUID are kept. Needs a transaction already open on
        /// the project document, which RemoveDeletedFeatures supplies.
        /// </summary>
        private static void RemoveDeletedTypedFeatures(Document docToImportTo, Document docToImportFrom, BuiltInCategory category, string pTypeName)
        {
            ICollection<ElementId> ids2Delete = new List<ElementId>();
            ElementCategoryFilter filter = new ElementCategoryFilter(category);
            IList<Element> elems = new FilteredElementCollector(docToImportTo).WherePasses(filter).ToElements();
            foreach (Element element in elems)
            {
                if (null == element.Category)
                    continue;
                DirectShape projectShape = element as DirectShape;
                if (null != projectShape)
                {
                    string guid = "";
                    string typeName = "";
                    long cid = 0;
                    long fid = 0;
                    GetElementDetails(false, ref guid, ref typeName, ref cid, ref fid, ref projectShape);
                    if (typeName == pTypeName && !String.IsNullOrEmpty(guid))
                    {
                        // Check if element has been deleted
                        DirectShape ds = FindTypedElement(docToImportFrom, category, typeName, guid);
                        if (null == ds)
                        {
                            // This is not an element that is in the exported iModel, let's delete it!
                            projectShape.Pinned = false;
                            // CreateTypedFeatures and UpdateTypedFeatures pin shapes, so the pin
                            // is cleared above before the shape is queued for deletion.
                            ids2Delete.Add(projectShape.Id);
                        }
                    }
                }
            }
            if (0 != ids2Delete.Count)
            {
                docToImportTo.Delete(ids2Delete);
            }
        }

        /// <summary>
        /// Runs the deletion pass for girders, decks, abutments, piers, pier foundations and
        /// segments inside one transaction, so all the passes commit together.
        /// </summary>
        private static void RemoveDeletedFeatures(Document docToImportTo, Document docToImportFrom)
        {
            using (Transaction trans = new Transaction(docToImportTo, "IW_RemoveDel"))
            {
                trans.Start();

                // Remove Girders
                RemoveDeletedTypedFeatures(docToImportTo, docToImportFrom, BuiltInCategory.OST_Girders, "GIRDERS");
                
                // Remove Decks
                RemoveDeletedTypedFeatures(docToImportTo, docToImportFrom, BuiltInCategory.OST_Decks, "DECKS");

                // Remove Abutments
                RemoveDeletedTypedFeatures(docToImportTo, docToImportFrom, BuiltInCategory.OST_Abutments, "ABUTMENTS");

                // Remove Piers
                RemoveDeletedTypedFeatures(docToImportTo, docToImportFrom, BuiltInCategory.OST_Piers, "PIERS");

                // Remove PierFoundations
                RemoveDeletedTypedFeatures(docToImportTo, docToImportFrom, BuiltInCategory.OST_PierFoundations, "PIERFOUNDATIONS");

                // Remove Segments
                RemoveDeletedTypedFeatures(docToImportTo, docToImportFrom, BuiltInCategory.OST_Segments, "SEGMENTS");

                trans.Commit();
            }

        }
        /// <summary>
        /// Copies every shape of the given category and type name from the update file into the
        /// project as a new DirectShape, with no matching against existing shapes. This is why
        /// ApplyUpdate removes roads beforehand.
        /// </summary>
        private static void CreateTypedFeatures(Document docToImportTo, Document docToImportFrom, BuiltInCategory category, string pTypeName)
        {
            using (Transaction trans = new Transaction(docToImportTo, "IW_Create"))
            {
                trans.Start();
                // The identity transform leaves coordinates unchanged, so shapes keep their
                // positions from the update file.
                Transform xForm = Transform.Identity;
                ElementCategoryFilter filter = new ElementCategoryFilter(category);
                IList<Element> elems = new FilteredElementCollector(docToImportFrom).WherePasses(filter).ToElements();
                foreach (Element element in elems)
                {
                    if (null == element.Category)
                        continue;
                    DirectShape updateShape = element as DirectShape;
                    if (null != updateShape)
                    {
                        string guid = "";
                        string typeName = "";
                        long cid = 0;
                        long fid = 0;
                        // Shapes in the update file carry the update schema, hence true.
                        GetElementDetails(true, ref guid, ref typeName, ref cid, ref fid, ref updateShape);
                        if (typeName == pTypeName)
                        {
                            Options geometryOptions = new Options();
                            geometryOptions.IncludeNonVisibleObjects = false;
                            Autodesk.Revit.DB.GeometryElement geomElem = updateShape.get_Geometry(geometryOptions);
                            Autodesk.Revit.DB.GeometryElement transformedGeomElem = geomElem.GetTransformed(xForm);
                            List<GeometryObject> geoms = new List<GeometryObject>();
                            if (null != transformedGeomElem)
                            {
                                foreach (GeometryObject obj in transformedGeomElem)
                                {
                                    if (null != obj)
                                    {
                                        geoms.Add(obj);
                                    }
                                }
                            }
                            // If the source yields no geometry, the new element is kept but gets
                            // no shape, metadata or pin.
                            DirectShape newDs = DirectShape.CreateElement(docToImportTo, new ElementId(category));
                            if (null != newDs)
                            {
                                if (0 != geoms.Count)
                                {
                                    newDs.SetShape(geoms);
                                    SetElementDimensions(updateShape, newDs);
                                    newDs.Pinned = true;
                                }
                            }
                        }
                    }
                }
                trans.Commit();
            }

        }
        /// <summary>
        /// For each source shape of the category and type name, finds the project shape with the
        /// same GUID, type name and FID, or creates one. It then replaces that shape's geometry and
        /// metadata and pins it.
        /// </summary>
        private static void UpdateTypedFeatures(Document docToImportTo, Document docToImportFrom, BuiltInCategory category, string pTypeName)
        {
            using (Transaction trans = new Transaction(docToImportTo, "IW_Update"))
            {
                trans.Start();
                Transform xForm = Transform.Identity;
                ElementCategoryFilter filter = new ElementCategoryFilter(category);
                IList<Element> elems = new FilteredElementCollector(docToImportFrom).WherePasses(filter).ToElements();
                foreach (Element element in elems)
                {
                    if (null == element.Category)
                        continue;
                    DirectShape updateShape = element as DirectShape;
                    if (null != updateShape)
                    {
                        string guid = "";
                        string typeName = "";
                        long cid = 0;
                        long fid = 0;
                        GetElementDetails(true, ref guid, ref typeName, ref cid, ref fid, ref updateShape);
                        if (typeName == pTypeName)
                        {
                            // The project side is matched through the create schema.
                            DirectShape newDs = FindElement(docToImportTo, guid, typeName, fid);
                            if (null == newDs)
                            {
                                newDs = DirectShape.CreateElement(docToImportTo, new ElementId(category));
                            }
                            Options geometryOptions = new Options();
                            geometryOptions.IncludeNonVisibleObjects = false;
                            Autodesk.Revit.DB.GeometryElement geomElem = updateShape.get_Geometry(geometryOptions);
                            Autodesk.Revit.DB.GeometryElement transformedGeomElem = geomElem.GetTransformed(xForm);
                            List<GeometryObject> geoms = new List<GeometryObject>();
                            if (null != transformedGeomElem)
                            {
                                foreach (GeometryObject obj in transformedGeomElem)
                                {
                                    if (null != obj)
                                    {
                                        geoms.Add(obj);
                                    }
                                }
                            }
                            if (null != newDs)
                            {
                                // Unpinned before SetShape and pinned again afterwards, so the
                                // element ends pinned whether it was found or new. Unlike
                                // CreateTypedFeatures, SetShape runs here even with an empty
                                // geometry list.
                                newDs.Pinned = false;
                                newDs.SetShape(geoms);
                                SetElementDimensions(updateShape, newDs);
                                newDs.Pinned = true;
                            }
                        }
                    }
                }
                trans.Commit();
            }
        }
    }
}
