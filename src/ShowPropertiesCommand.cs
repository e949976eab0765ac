/*
 * Shows stored details for the selected elements. For each selected DirectShape it reads
 * extensible-storage data kept under a schema that Generator identifies by GUID, and opens a
 * DimensionsDetails window with it. Elements of other kinds are skipped. A shape with no such data
 * gets a message dialog instead. The schema and the last opened window live in static fields, so
 * they are shared by every run of the command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// The command only reads stored data and opens no transaction of its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class ShowPropertiesCommand : IExternalCommand
    {
        /// <summary>
        /// Set on the first lookup that finds the schema; while Lookup returns null, each call
        /// searches again.
        /// </summary>
        static Schema _createSchema;
        /// <summary>
        /// Holds only the most recently opened window, so a later run can close it.
        /// </summary>
        static DimensionsDetails _dlg;

        private static Schema GetSchema()
        {
            if (_createSchema == null)
            {
                _createSchema = Schema.Lookup(new Guid(Generator.REVIT_SCHEMA_CREATE_GUID));
            }
            return _createSchema;
        }
        /// <summary>
        /// Fills the ref outputs from string fields and returns the dimensions map. It returns
        /// null, leaving the outputs as the caller set them, when the schema is not registered or
        /// the shape holds no data. A field missing from the schema leaves its output unchanged.
        /// </summary>
        private static IDictionary<string, string> GetElementDetails(
            ref string guid,
            ref string typeName,
            ref long cId,
            ref long fId,
            ref DirectShape ds)
        {
            var createSchema = GetSchema();
            if (createSchema == null)
                return null;

            var entity = ds.GetEntity(createSchema);
            // A shape without stored data gets an entity with no schema, not null.
            if (entity == null || entity.Schema == null)
                return null;

            var guidField = createSchema.GetField(Generator.IW_GUID_STR);
            if (guidField != null)
                guid = entity.Get<string>(guidField);

            var typeNameField = createSchema.GetField(Generator.IW_TYPENAME_STR);
            if (typeNameField != null)
                typeName = entity.Get<string>(typeNameField);

            var cIdField = createSchema.GetField(Generator.IW_CID_STR);
            if (cIdField != null)
                cId = long.Parse(entity.Get<string>(cIdField));

            var fIdField = createSchema.GetField(Generator.IW_FID_STR);
            if (fIdField != null)
                fId = long.Parse(entity.Get<string>(fIdField));

            IDictionary<string, string> mapDims = new Dictionary<string, string>();
            var dimsField = createSchema.GetField(Generator.IW_DIMS_STR);
            if (dimsField != null)
                mapDims = entity.Get<IDictionary<string, string>>(dimsField, UnitTypeId.General);

            return mapDims;
        }
        /// <summary>
        /// Reads the map field with the given name. It returns an empty map when that field is
        /// absent, and null when the schema or entity is missing.
        /// </summary>
        private static IDictionary<string, string> GetElementDetails(DirectShape ds, string name)
        {
            var createSchema = GetSchema();
            if (createSchema == null)
                return null;

            var entity = ds.GetEntity(createSchema);
            if (entity == null)
                return null;

            IDictionary<string, string> mapDims = new Dictionary<string, string>();
            var dimsField = createSchema.GetField(name);
            if (dimsField != null)
                mapDims = entity.Get<IDictionary<string, string>>(dimsField, UnitTypeId.General);

            return mapDims;
        }
        private static IDictionary<string, string> GetElementStaticDetails(DirectShape ds)
        {
            return GetElementDetails(ds, Generator.IW_STATIC_DIMS_STR);
        }
        private static IDictionary<string, string> GetElementSlicesDetails(DirectShape ds)
        {
            return GetElementDetails(ds, Generator.IW_SLICES_LOCATION_STR);
        }
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            if (uiApp.ActiveUIDocument == null || uiApp.ActiveUIDocument.Document == null)
                return Result.Succeeded;

            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc.Document;

            Selection selection = uiDoc.Selection;
            // An empty selection ends the command successfully with no message.
            if (selection == null || selection.GetElementIds().Count == 0)
                return Result.Succeeded;

            foreach (var id in selection.GetElementIds())
            {
                var e = doc.GetElement(id);
                if (e is not DirectShape ds)
                    continue;

                string iwGuid = "", iwTypeName = "";
                // These defaults remain for any field the schema lacks.
                long cId = 0, fId = 0;
                var mapDims = GetElementDetails(ref iwGuid, ref iwTypeName, ref cId, ref fId, ref ds);
                if (mapDims != null)
                {
                    // The previous window is closed first. With several shapes selected, each one
                    // replaces the last, leaving only the final shape's window open.
                    _dlg?.Close();
                    _dlg?.Dispose();

                    var mapStaticDims = GetElementStaticDetails(ds);
                    var mapSlicesDims = GetElementSlicesDetails(ds);

                    Process currentProcess = Process.GetCurrentProcess();
                    _dlg = new DimensionsDetails(iwGuid, fId, iwTypeName, mapDims, mapStaticDims, mapSlicesDims);
                    // The window is owned by Revit's main window through the current process's
                    // main window handle.
                    _dlg.Show(new RevitMainWindowHandle(currentProcess.MainWindowHandle));
                }
                else
                {
                    App.ShowMessageDialog(Properties.Resources.FailedTitle, e.Name, TaskDialogCommonButtons.None);
                }
            }
            // The command reports success even when some shapes had no stored details.
            return Result.Succeeded;
        }
    }
}
