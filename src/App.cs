/*
 * Revit add-in entry point that builds a ribbon panel, tracks open project documents against
 * update files, and applies updates from the Idling event. Document opened, saved-as, closing and
 * closed events keep m_documents in step with what is open; it maps each lowercased document path
 * to a LocalFileSystemWatcher. Update requests go into a pending map through RequestApplyUpdate.
 * OnIdling merges them into the active map and then dispatches one kind of work: a silent update,
 * an explicit update check, or a deferred document registration. Project-information parameters
 * named by fixed identifiers hold the link path, import version, structure ids and last import id
 * that these checks compare. Property definitions from two JSON files are loaded lazily and cached
 * in static properties.
 */
using Autodesk.Revit.UI;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using RevitAPIUI = Autodesk.Revit.UI;
using RevitAPI = Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using IWBridge.ShapeImport;
using Autodesk.IWExportToRevit.Properties;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// One instance serves every document in the session and passes itself to each
    /// LocalFileSystemWatcher it creates. The instance fields below are shared across all open
    /// documents. The lookup, dialog and definition helpers are static and need no instance.
    /// </summary>
    public class App : IExternalApplication, IRevitUpdaterHolder
    {
        /// <summary>
        /// Fixed identifiers used as parameter names on the document's project information;
        /// LinkValueName, ImportVersion, StructureIds and LastImportId are read with
        /// LookupParameter below. Changing a value here leaves values already stored in existing
        /// documents unreachable by the new name.
        /// </summary>
        public static readonly string LinkValueName = "F7AA8B8D-91EF-4DFB-B7EB-277778AA3BE6";
        public static readonly string OriginalImportId = "139395B1-0B99-49AE-B1E0-5CB121A967BD";
        public static readonly string ImportVersion = "8DD55367-9014-407A-8B39-AA101760077C";
        public static readonly string StructureIds = "07DA953F-D6C8-4F17-88C9-E4642A71C881";
        public static readonly string PropertyMapping = "A1DFAEC5-0819-4F35-B03C-7E3A4EF95A49";
        public static readonly string CategoryMapping = "02CE1CF9-F1B3-4952-AF73-ABF99F8FDD45";
        public static readonly string LastImportId = "B47EB269-74CC-46A9-B024-05A9E6946AB4";
        public static readonly string GroupsMapping = "FBED3213-7A7C-4D09-B8C3-4F359A6CDFE7";

        /// <summary>
        /// The two definition files are resolved against different folders: the default file sits
        /// beside the add-in assembly and the custom file beside the current shared parameters
        /// file.
        /// </summary>
        public static readonly string PropertyDefinitionsJSON = "PropertyDefinitions.json";
        public static readonly string CustomPropertyDefinitionsJSON = "CustomPropertyDefinitions.json";
        /// <summary>
        /// Update statuses whose Version is at least this value get the IMX fingerprint comparison
        /// before they are applied. Lower versions go straight to the last-import and
        /// file-existence checks.
        /// </summary>
        public static readonly double ActiveVersion = 2.0;
        /// <summary>
        /// Lazily loaded caches where null means not yet loaded. The getters replace a missing
        /// file, or a null read result, with an empty PropertyDefinitions, so callers never receive
        /// null.
        /// </summary>
        static PropertyDefinitions PropertyDefinitions { get; set; }
        static PropertyDefinitions CustomPropertyDefinitions { get; set; }
        /// <summary>
        /// Becomes true when AddNewDefinition returns a non-empty GUID;
        /// SaveCustomPropertyDefinitions writes the custom file only while it is true.
        /// </summary>
        static bool CustomContentChanged { get; set; }

        /// <summary>
        /// Temp folders waiting for recursive deletion. Deletion is attempted on every document
        /// close, and a folder that fails stays here for the next attempt.
        /// </summary>
        private static HashSet<string> m_cleanupFolders = new HashSet<string>();
        /// <summary>
        /// Keyed by the lowercased PathName so that lookups from every event handler agree whatever
        /// case the path is reported in; at most one watcher per document.
        /// </summary>
        private readonly Dictionary<string, LocalFileSystemWatcher> m_documents = new Dictionary<string, LocalFileSystemWatcher>();
        /// <summary>
        /// OnIdling acts only on m_updateRequests. RequestApplyUpdate writes to
        /// m_updatePendingRequests, which is merged in only when no action is running, so the
        /// active map is not altered by new requests while an update is being applied.
        /// </summary>
        private readonly Dictionary<string, RevitUpdateStatus> m_updateRequests = new Dictionary<string, RevitUpdateStatus>();
        private readonly Dictionary<string, RevitUpdateStatus> m_updatePendingRequests = new Dictionary<string, RevitUpdateStatus>();
        /// <summary>
        /// DocumentId mapped to lowercased path, filled when a document starts closing because
        /// DocumentClosed supplies only the id. It is cleared on every open and save-as.
        /// </summary>
        private readonly Dictionary<int, string> m_documentsToClose = new Dictionary<int, string>();
        /// <summary>
        /// Re-entrancy guard for OnIdling. While it is set, no second check or update run starts
        /// and pending requests are not merged.
        /// </summary>
        private bool m_disableActions;
        private UIApplication m_uiApp;

        internal static string CurrentSharedPropertiesFilePath { get; set; }
        internal static string RevitVersion { get; set; }
        public static string RequestDocumentCheckForUpdates { get; set; }
        public static bool IsInfraWorksExport { get; set; }
        public static Document RequestDocumentAdditionStatus { get; set; }

        internal static void AddTargetFolderForCleaning(string folder)
        {
            // The set ignores a folder that is already registered, so it is deleted only once per
            // attempt.
            m_cleanupFolders.Add(folder);
        }

        private static void TryToCleanTempFolders()
        {
            // The set is rebuilt from the failures: a deleted folder is forgotten, and a folder
            // that is still locked is retried on a later document close.
            HashSet<string> remainingTempFolders = new HashSet<string>();
            foreach(string folder in m_cleanupFolders)
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception)
                {
                    remainingTempFolders.Add(folder);
                }
            }
            m_cleanupFolders = remainingTempFolders;
        }

        /// <summary>
        /// Writes the category names and the category catalog to DumpedCategoryLabels.json and
        /// DumpedCategories.json in the user temp folder, overwriting earlier dumps. The catalog
        /// version is taken from the active document, while the categories come from doc.
        /// </summary>
        internal void DumpCatagoryMappings(RevitAPI.Document doc)
        {
            List<string> names = new List<string>();
            DumpedCatalog dumpedCatalog = new DumpedCatalog(App.GetRevitVersion(m_uiApp.ActiveUIDocument.Document));
            List<DumpedCategory> categories = dumpedCatalog.Categories;
            foreach (RevitAPI.Category category in doc.Settings.Categories)
            {
                try
                {
                    RevitAPI.BuiltInCategory builtInCategory = category.BuiltInCategory;

                    // Only model categories that DirectShape accepts are kept. Qualifying
                    // subcategories are nested under their parent and also added to the flat names
                    // list, so names holds one entry per kept category and per kept subcategory.
                    if (RevitAPI.DirectShape.IsValidCategoryId(category.Id, doc) && category.CategoryType == RevitAPI.CategoryType.Model)
                    {
                        DumpedCategory cat = new DumpedCategory(builtInCategory.ToString(), category.Name);
                        names.Add(category.Name);
                        

                        RevitAPI.CategoryNameMap subCategories = category.SubCategories;
                        if (subCategories != null && subCategories.Size > 0)
                        {
                            foreach (RevitAPI.Category subCat in subCategories)
                            {
                                RevitAPI.BuiltInCategory subBuiltInCategory = subCat.BuiltInCategory;

                                if (RevitAPI.DirectShape.IsValidCategoryId(subCat.Id, doc) && subCat.CategoryType == RevitAPI.CategoryType.Model)
                                {
                                    DumpedCategory subCatReplacement = new DumpedCategory(subBuiltInCategory.ToString(), subCat.Name);
                                    subCatReplacement.SetEmptySubCategoriesNull();
                                    cat.SubCategories.Add(subCatReplacement);
                                    names.Add(subCat.Name);
                                }
                            }
                        }
                        // Called after the subcategory loop, so a category whose subcategories
                        // were all filtered out is treated like one that had none.
                        cat.SetEmptySubCategoriesNull();
                        categories.Add(cat);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one category shows its details in a dialog, and the loop moves
                    // on to the next category.
                    ShowMessageDialog(Autodesk.IWExportToRevit.Properties.Resources.CategoryMapping, ex.ToString());
                }
            }

            // Indented output. With TypeNameHandling.Auto, type names are written only where a
            // value's type differs from its declared type, and null values are left out of the
            // file.
            Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.Formatting = Newtonsoft.Json.Formatting.Indented;
            settings.TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto;
            settings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
            Newtonsoft.Json.JsonSerializer catSerializer = Newtonsoft.Json.JsonSerializer.Create(settings);
            catSerializer.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
            using (StreamWriter file = new StreamWriter(Path.Combine(System.IO.Path.GetTempPath(), "DumpedCategoryLabels.json")))
            using (Newtonsoft.Json.JsonWriter writer = new Newtonsoft.Json.JsonTextWriter(file))
            {
                catSerializer.Serialize(writer, names);
            }
            using (StreamWriter file = new StreamWriter(Path.Combine(System.IO.Path.GetTempPath(), "DumpedCategories.json")))
            using (Newtonsoft.Json.JsonWriter writer = new Newtonsoft.Json.JsonTextWriter(file))
            {
                catSerializer.Serialize(writer, dumpedCatalog);
            }
        }

        static internal PropertyDefinitions GetPropertyDefinitions()
        {
            // Loaded once from the file beside the assembly and reused for the rest of the
            // session, so later edits to that file are not picked up.
            if (PropertyDefinitions != null)
            {
                return PropertyDefinitions;
            }
            string fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PropertyDefinitionsJSON);
            if (File.Exists(fileName))
            {
                PropertyDefinitions = ImportImxCommand.ReadFromFileStream<PropertyDefinitions>(fileName);
            }
            if (PropertyDefinitions == null)
            {
                PropertyDefinitions = new PropertyDefinitions();
            }
            return PropertyDefinitions;
        }

        internal static void ClearCustomPropertyDefinitions()
        {
            // Dropping the cache makes the next GetCustomPropertyDefinitions read from the folder
            // of the current shared parameters file. EnsureSharedParametersFilenameValid does this
            // after switching to another file.
            CustomPropertyDefinitions = null;
        }

        static internal PropertyDefinitions GetCustomPropertyDefinitions()
        {
            if (CustomPropertyDefinitions != null)
            {
                return CustomPropertyDefinitions;
            }
            // With no shared parameters path, an empty set is cached and returned without touching
            // disk. It stays cached until ClearCustomPropertyDefinitions is called.
            if (string.IsNullOrEmpty(CurrentSharedPropertiesFilePath))
            {
                CustomPropertyDefinitions = new PropertyDefinitions();
                return CustomPropertyDefinitions;
            }
            // For a shared parameters file at params\shared.txt, the custom file read is
            // params\CustomPropertyDefinitions.json. SyncItem runs on that path before the
            // existence check.
            string fileName = Path.Combine(Path.GetDirectoryName(CurrentSharedPropertiesFilePath), CustomPropertyDefinitionsJSON);
            DesktopConnectorHelper.SyncItem(fileName);
            if (File.Exists(fileName))
            {
                CustomPropertyDefinitions = ImportImxCommand.ReadFromFileStream<PropertyDefinitions>(fileName);
            }
            if (CustomPropertyDefinitions == null)
            {
                CustomPropertyDefinitions = new PropertyDefinitions();
            }
            return CustomPropertyDefinitions;
        }
        static internal void SaveCustomPropertyDefinitions()
        {
            PropertyDefinitions customDefinition = GetCustomPropertyDefinitions();
            // Writes only when all three hold: at least one component exists, something was added
            // in this session, and a shared parameters path is set. FileClosedWithinRunningProcess
            // is called only after a successful save.
            if (customDefinition.Components.Count > 0 && CustomContentChanged && !string.IsNullOrEmpty(CurrentSharedPropertiesFilePath))
            {
                string fileName = Path.Combine(Path.GetDirectoryName(CurrentSharedPropertiesFilePath), CustomPropertyDefinitionsJSON);
                if (ImportImxCommand.SaveToFileStream<PropertyDefinitions>(fileName, customDefinition))
                {
                    DesktopConnectorHelper.FileClosedWithinRunningProcess(fileName);
                }
            }
        }

        /// <summary>
        /// Resolves a property GUID from the default definitions first, then from the custom ones.
        /// Only when both miss does it create a new custom entry, and isNew reports that case. A
        /// non-empty GUID from AddNewDefinition marks custom content as changed, so
        /// SaveCustomPropertyDefinitions will persist it.
        /// </summary>
        static internal string GetApplicationPropertyDefinitionGuid(string componentIdentifier, string keyName, string partInstId, out bool isNew)
        {
            isNew = false; // Assume we do not have new key
            // Check our json's - first default, then custom one
            string currGuid = App.GetPropertyDefinitions().GetPropertyDefinitionGuid(componentIdentifier, keyName, partInstId);
            if (!string.IsNullOrEmpty(currGuid))
            {
                return currGuid;
            }
            PropertyDefinitions customDefinition = App.GetCustomPropertyDefinitions();
            currGuid = customDefinition.GetPropertyDefinitionGuid(componentIdentifier, keyName, partInstId);
            if (!string.IsNullOrEmpty(currGuid))
            {
                return currGuid;
            }
            // we do not have key - let's create ourselves one!
            isNew = true;
            currGuid = customDefinition.AddNewDefinition(componentIdentifier, keyName, partInstId);
            CustomContentChanged |= !string.IsNullOrEmpty(currGuid);
            return currGuid;
        }

        private static string GetRevitVersion(RevitAPI.Document document)
        {
            // Splits VersionBuild on parentheses, dots and spaces and drops empty tokens: a value
            // shaped "A.B.C (D)" becomes A, B, C, D, and A is returned. Fewer than two tokens
            // yields "00".
            string[] result = document.Application.VersionBuild.Split(new char[] { '(', ')', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if ((result != null) && (result.Count() >= 2))
            {
                return result[0];
            }
            return "00";
        }

        internal static bool IsPluginCompatibleWithRevit(RevitAPI.Document document)
        {
            // Uses the same split as GetRevitVersion. Only a first token of exactly "21" followed
            // by a second token of exactly "0" is rejected; any other value, including one with
            // fewer than two tokens, counts as compatible.
            string[] result = document.Application.VersionBuild.Split(new char[] { '(', ')', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if ((result != null) && (result.Count() >= 2))
            {
                if (result[0] == "21" && result[1] == "0")
                {
                    return false;
                }
            }
            return true;
        }

        internal static void ShowPluginIncompatibleWithRevitMessage()
        {
            ShowMessageDialog(Resources.IncompatiblePlugInTitle, Resources.IncompatiblePlugInMessage);
        }

        public Result OnStartup(UIControlledApplication app)
        {

            // Prepends the add-in folder to this process's PATH so that native libraries loaded by
            // name can be found there.
            string currentPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)  + ";" + currentPath);
            RibbonPanel ribbonPanel = app.CreateRibbonPanel(Resources.CivilStructures);
            AddPluginButtons(ribbonPanel);

            // Idling carries the deferred work, and the document events maintain the watcher map.
            // None of these is unsubscribed in OnShutdown.
            app.Idling += OnIdling;
            app.ControlledApplication.DocumentOpened += Application_DocumentOpened;
            app.ControlledApplication.DocumentClosed += Application_DocumentClosed;
            app.ControlledApplication.DocumentClosing += Application_DocumentClosing;
            app.ControlledApplication.DocumentSavedAs += Application_DocumentSavedAs;
            return Result.Succeeded;
        }

        public static TaskDialogResult ShowMessageDialog(string title, string mainInstruction, TaskDialogCommonButtons buttons = TaskDialogCommonButtons.None)
        {
            TaskDialogResult result = TaskDialogResult.None;
            using (TaskDialog taskDialog = new TaskDialog(title))
            {
                // With TitleAutoPrefix off, the title appears exactly as passed. The button that
                // closed the dialog is returned to the caller.
                taskDialog.TitleAutoPrefix = false;
                taskDialog.CommonButtons = buttons;
                taskDialog.MainContent = mainInstruction;
                result = taskDialog.Show();
            }
            return result;
        }

        public static string GetAutodeskUserDataFolder()
        {
            // The folder name is "20" followed by RevitVersion, so a RevitVersion of "XY" gives a
            // folder named for 20XY. RevitVersion is set only in OnIdling, so an earlier call gets
            // "20" alone. CreateDirectory makes the folder if it is absent and leaves an existing
            // one as it is.
            string autodeskFolder = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Autodesk\\Revit\\Autodesk Revit 20" + RevitVersion + "\\InfraWorks\\");
            System.IO.Directory.CreateDirectory(autodeskFolder);
            return autodeskFolder;
        }

        /// <summary>
        /// Loops the open dialog until the chosen file has both an .imx and a .json file with the
        /// same base name beside it, or the user cancels. Picking bridge.json, for example, also
        /// requires bridge.imx. The returned name is the one picked, and cancelling returns an
        /// empty string.
        /// </summary>
        public static string PickIMXFileToImport()
        {
            string resultFileName = "";
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = Resources.ImportCivilStructureTitle;
                ofd.Filter = Resources.ImportCivilStructureFiles;
                ofd.FilterIndex = 1;
                ofd.RestoreDirectory = true;
                bool completed = false;
                do
                {
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string imxFullName = Path.ChangeExtension(ofd.FileName, "imx");
                        string jsonFullName = Path.ChangeExtension(ofd.FileName, "json");
                        if (!File.Exists(imxFullName) || !File.Exists(jsonFullName))
                        {
                            resultFileName = "";
                            completed = false;
                            string message = Resources.InvalidCivilStructureFileMessage + ofd.FileName;
                            App.ShowMessageDialog(Resources.InvalidCivilStructureFileTitle, message);
                        }
                        else
                        {
                            completed = true;
                            resultFileName = ofd.FileName;
                        }
                    }
                    else
                    {
                        completed = true;
                    }
                }
                while (!completed);
            }
            return resultFileName;
        }

        private static void AddPluginButtons(RibbonPanel panel)
        {
            // Each button names its command class and its availability class by full type name
            // inside this DLL, and Revit resolves those strings when the button is used. Renaming
            // any of those classes means updating the strings here.
            string dllFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Autodesk.IWExportToRevit.dll");
            PushButton pushButton = panel.AddItem(new PushButtonData("ImportIMX", Resources.ImportIMX, dllFile, "Autodesk.IWExportToRevit.ImportImxCommand")) as PushButton;
            pushButton.ToolTip = Resources.ImportIMXTooltip;
            pushButton.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "http://www.plugin-help.example"));
            pushButton.Enabled = true;
            // The embedded bitmap is converted to a WPF BitmapSource, the image type that
            // LargeImage accepts.
            pushButton.LargeImage =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    Properties.Resources.import_imx_32.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            pushButton.AvailabilityClassName = "Autodesk.IWExportToRevit.ImportImxAccessibilityCheck";

            PushButton refreshButton = panel.AddItem(new PushButtonData("RefreshUpdates", Resources.CheckForUpdates, dllFile, "Autodesk.IWExportToRevit.ImportCheckForUpdatesCommand")) as PushButton;
            refreshButton.ToolTip = Resources.CheckForUpdatesTooltip;
            refreshButton.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "http://www.plugin-help.example"));
            refreshButton.Enabled = true;
            refreshButton.LargeImage =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    Properties.Resources.refresh_32.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            refreshButton.AvailabilityClassName = "Autodesk.IWExportToRevit.ImportCheckForUpdatesCheck";

            // The separator splits the import and update buttons from the category-mapping and
            // properties buttons.
            panel.AddSeparator();

            PushButton categorySettings = panel.AddItem(new PushButtonData("CategoryMapping", Resources.CategoryMapping, dllFile, "Autodesk.IWExportToRevit.CategorySettingsCommand")) as PushButton;
            categorySettings.ToolTip = Resources.CategoryMappingTooltip;
            categorySettings.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "http://www.plugin-help.example"));
            categorySettings.LargeImage =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    Properties.Resources.category_mapping_32.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            categorySettings.AvailabilityClassName = "Autodesk.IWExportToRevit.CategorySettingsAccessibilityCheck";

            PushButton showProperties = panel.AddItem(new PushButtonData("InfraWorksProperties", Resources.CivilProperties, dllFile, "Autodesk.IWExportToRevit.ShowPropertiesCommand")) as PushButton;
            showProperties.ToolTip = Resources.CivilPropertiesTooltip;
            showProperties.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "http://www.plugin-help.example"));
            showProperties.Enabled = true;
            showProperties.LargeImage =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    Properties.Resources.feature_properties_32.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            showProperties.AvailabilityClassName = "Autodesk.IWExportToRevit.CommandAvailability";
        }

        private void CopyPendingUpdateRequests(bool disableActions)
        {
            // Copies each pending request over the active one for the same document, so the latest
            // request wins, then empties the pending map. Nothing happens while actions are
            // disabled.
            if (!disableActions && m_updatePendingRequests.Count > 0)
            {
                foreach (var item in m_updatePendingRequests)
                {
                    m_updateRequests[item.Key] = item.Value;
                }
                m_updatePendingRequests.Clear();
            }
        }

        internal static bool EnsureSharedParametersFilenameValid(Application app)
        {
            // Returns true at once if the current shared parameters file exists and opens. If
            // opening it throws, returns false without prompting. Otherwise it shows an error and
            // loops a save dialog until a chosen file opens or the user cancels.
            if (!string.IsNullOrEmpty(app.SharedParametersFilename) && System.IO.File.Exists(app.SharedParametersFilename))
            {
                try
                {
                    if (app.OpenSharedParameterFile() != null)
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }
            App.ShowMessageDialog(Resources.SharedParametersFilenameErrorTitle, Resources.SharedParametersFilenameError);
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveFileDialog.Title = Resources.SharedParametersFilenameTile;
                saveFileDialog.Filter = Resources.SharedParametersFilenameFilter;
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.CheckPathExists = true;
                saveFileDialog.CheckFileExists = false;
                saveFileDialog.OverwritePrompt = false;
                saveFileDialog.FileName = UpdateHandlerInfo.DefaultInfraWorksFileName;
                // The FileOk handler creates the chosen file, empty, if it is missing, so it
                // exists on disk before SharedParametersFilename is pointed at it.
                saveFileDialog.FileOk += SaveFileDialog_FileOk;
                bool completed = false;
                do
                {
                    if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try
                        {
                            app.SharedParametersFilename = saveFileDialog.FileName;
                            if (app.OpenSharedParameterFile() != null)
                            {
                                // The shared parameters location has changed, so the cached custom
                                // definitions are dropped and the path is updated for the next
                                // load.
                                ClearCustomPropertyDefinitions();
                                CurrentSharedPropertiesFilePath = saveFileDialog.FileName;
                                return true;
                            }
                        }
                        catch
                        { 
                            // Not ready. Continue looping...
                        }
                    }
                    else
                    {
                        completed = true;
                    }
                }
                while (!completed);
            }
            return false;
        }

        private static void SaveFileDialog_FileOk(object sender, CancelEventArgs e)
        {
            // Accepts the chosen name after creating the file if it does not exist. If the sender
            // is not a SaveFileDialog, or the write throws, Cancel is set and the dialog stays
            // open.
            try
            {
                System.Windows.Forms.SaveFileDialog saveFileDialog = sender as System.Windows.Forms.SaveFileDialog;
                if (saveFileDialog != null)
                {
                    if (!File.Exists(saveFileDialog.FileName))
                    {
                        File.WriteAllText(saveFileDialog.FileName, string.Empty);
                    }
                    e.Cancel = false;
                    return;
                }
            }
            catch 
            {
                // can fail - just going to set e.Cancel to true
            }
            e.Cancel = true;
        }

        /// <summary>
        /// Each call does at most one kind of work, checked in this order: queued silent updates,
        /// then a requested update check, then a deferred document registration.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            // The Idling sender is the UIApplication, which OnStartup does not receive. It is
            // captured on the first call, and the shared parameters path is read from it at the
            // same time.
            if (m_uiApp == null)
            {
                m_uiApp = sender as UIApplication;
                CurrentSharedPropertiesFilePath = m_uiApp.Application.SharedParametersFilename;
            }
            if (m_uiApp != null && m_uiApp.ActiveUIDocument != null)
            {
                // The version is derived once, from the first active document, and reused after
                // that.
                if (string.IsNullOrEmpty(RevitVersion))
                {
                    RevitVersion = GetRevitVersion(m_uiApp.ActiveUIDocument.Document);
                }
                CopyPendingUpdateRequests(m_disableActions);
                // Records whether the active document currently has an entry in m_documents.
                IsInfraWorksExport = m_documents.ContainsKey(m_uiApp.ActiveUIDocument.Document.PathName.ToLower());
                if (m_updateRequests.Count > 0)
                {
                    try
                    {
                        // The flag stops a nested call from starting a second run while one is
                        // active. The finally block clears it even when the run throws.
                        if (!m_disableActions)
                        {
                            m_disableActions = true;
                            RunCheckUpdateOnMainThread(m_uiApp);
                        }
                    }
                    finally
                    {
                        m_disableActions = false;
                    }
                }
                else if (!string.IsNullOrEmpty(RequestDocumentCheckForUpdates))
                {
                    try
                    {
                        if (!m_disableActions)
                        {
                            m_disableActions = true;
                            RunCheckOnMainThread(m_uiApp);
                        }
                    }
                    finally
                    {
                        m_disableActions = false;
                    }
                }
                else if (RequestDocumentAdditionStatus != null)
                {
                    // The request is cleared before processing, so the same document is not
                    // processed again on the next idle call.
                    Document doc = RequestDocumentAdditionStatus;
                    RequestDocumentAdditionStatus = null;
                    ProcessDocumentAdd(doc);
                }
            }
        }

        /// <summary>
        /// Stores the IMX path in the link parameter, using DesktopConnectorHelper's storage form
        /// of the path when it supplies one. An unchanged value returns early. A new value also
        /// queues the document for ProcessDocumentAdd on the next idle call.
        /// </summary>
        internal static void RelinkDocuments(Document document, string imxFileName)
        {
            ProjectInfo projectInfo = document.ProjectInformation;
            if (projectInfo == null)
            {
                return;
            }
            string newIMXFileName = "";
            if (DesktopConnectorHelper.GetIMXLinkPathForStorage(imxFileName, ref newIMXFileName))
            {
                imxFileName = newIMXFileName;
            }
            Parameter parameter = projectInfo.LookupParameter(LinkValueName);
            if ((parameter != null) && (parameter.HasValue))
            {
                string currentValue = parameter.AsString();
                if (currentValue == imxFileName)
                {
                    return;
                }
            }
            UpdateHandlerInfo.CreateAndSetSystemProperty(document, LinkValueName, imxFileName);
            RequestDocumentAdditionStatus = document;
        }

        /// <summary>
        /// Returns the string value of the named project-information parameter. It returns an empty
        /// string when there is no project information, no such parameter, no value, a null string,
        /// or an exception.
        /// </summary>
        internal static string GetImportParameter(Document doc, string name)
        {
            string response = "";
            ProjectInfo projectInfo = doc.ProjectInformation;
            if (projectInfo != null)
            {
                try
                {
                    Parameter parameter = projectInfo.LookupParameter(name);
                    if ((parameter != null) && (parameter.HasValue))
                    {
                        response = parameter.AsString();
                        if (response == null)
                        {
                            response = "";
                        }
                    }
                }
                catch
                {
                    // Just in case a document had issues ...
                }
            }
            return response;
        }

        /// <summary>
        /// Parses the import version parameter as an int. A missing parameter, a non-numeric text
        /// or an exception all give 0, and so does a text like "2.5", because int.TryParse rejects
        /// decimals.
        /// </summary>
        internal static int GetFileImportVersion(Document doc)
        {
            int response = 0;
            ProjectInfo projectInfo = doc.ProjectInformation;
            if (projectInfo != null)
            {
                try
                {
                    Parameter parameter = projectInfo.LookupParameter(ImportVersion);
                    if ((parameter != null) && (parameter.HasValue))
                    {
                        int.TryParse(parameter.AsString(), out response);
                    }
                }
                catch
                {
                    // Just in case a document had issues ...
                }
            }
            return response;
        }

        /// <summary>
        /// Returns true as soon as any requested id equals any entry in the comma-separated saved
        /// list. Entries are not trimmed, so a saved "a,b" matches a request for "b" but a saved
        /// "a, b" does not. Missing project information, a missing parameter or an empty value
        /// gives false.
        /// </summary>
        public static bool GetFileImportCompatible(Document document, List<string> structureIds)
        {
            ProjectInfo projectInfo = document.ProjectInformation;
            if (projectInfo == null)
            {
                return false;
            }
            Parameter parameter = projectInfo.LookupParameter(StructureIds);
            if ((parameter != null) && (parameter.HasValue))
            {
                string strResponse = parameter.AsString();
                if (!string.IsNullOrEmpty(strResponse))
                {
                    List<string> savedIds = strResponse.Split(',').ToList();
                    foreach (var id in structureIds)
                    {
                        foreach (var savedId in savedIds)
                        {
                            if (string.Compare(savedId, id, StringComparison.InvariantCulture) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the fingerprint id from the IMX file. The run-check methods compare it with the
        /// update id and with the last import id.
        /// </summary>
        public static string GetFingerPrintId(string imxFileName)
        {
            IWBridge.ShapeImport.IMXReader reader = new IWBridge.ShapeImport.IMXReader(imxFileName);
            return reader.ImxFingerprintId();
        }

        /// <summary>
        /// Handles an explicit update check for the active document. If the request names this
        /// document and it has a watcher, the watched update is either reported as already applied
        /// or queued and applied through the m_updateRequests branch below. Otherwise the user
        /// picks an IMX file and a fresh import runs.
        /// </summary>
        private void RunCheckOnMainThread(UIApplication uiApp)
        {
            System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.DialogResult.Cancel;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            RevitUpdateStatus requestedUpdate = null;
            string docName = uiDoc.Document.PathName.ToLower();
            bool schedulePickers = true;
            string lastImportId = GetImportParameter(uiDoc.Document, LastImportId);
            // RequestDocumentCheckForUpdates must hold the lowercased path for this comparison to
            // match.
            if (!string.IsNullOrEmpty(RequestDocumentCheckForUpdates) && docName == RequestDocumentCheckForUpdates)
            {
                LocalFileSystemWatcher localCopyWatcher = null;
                if (m_documents.TryGetValue(docName, out localCopyWatcher))
                {
                    if (localCopyWatcher != null)
                    {
                        // The watched JSON path is turned into its .imx sibling and synced through
                        // DesktopConnectorHelper before any check runs.
                        string imxFileExternal = System.IO.Path.ChangeExtension(localCopyWatcher.UpdateStatus().JsonPath, ".imx");
                        string imxFile = DesktopConnectorHelper.SyncIMXItems(imxFileExternal);
                        RevitUpdateStatus updateStatus = localCopyWatcher.UpdateStatus();
                        // Only statuses at or above ActiveVersion, with update info, whose file is
                        // in the workspace get the fingerprint test. A fingerprint that differs
                        // from the update id, or equals the last import id, means there is nothing
                        // new, so a message is shown instead.
                        if (updateStatus.Version >= App.ActiveVersion && DesktopConnectorHelper.IsFileInWorkspace(imxFile) && updateStatus.UpdateInfo != null)
                        {
                            string updateFingerPrintId = App.GetFingerPrintId(imxFile);
                            if (updateFingerPrintId != updateStatus.UpdateInfo.Updateid || updateFingerPrintId == lastImportId)
                            {
                                RequestDocumentCheckForUpdates = string.Empty;
                                if (!App.IsPluginCompatibleWithRevit(uiDoc.Document))
                                {
                                    App.ShowPluginIncompatibleWithRevitMessage();
                                    return;
                                }
                                App.ShowMessageDialog(Resources.NoPendingUpdatesTitle, Resources.NoPendingUpdatesMessage);
                                return;
                            }
                        }
                        // Makes the watcher reread its file, queues its status, and merges it into
                        // m_updateRequests at once, because OnIdling has already done its merge
                        // for this call. Setting schedulePickers to false sends control to the
                        // apply branch below instead of the file picker.
                        RequestDocumentCheckForUpdates = string.Empty;
                        localCopyWatcher.ProcessFileChanged();
                        schedulePickers = false;
                        RequestApplyUpdate(docName, updateStatus);
                        CopyPendingUpdateRequests(false);
                        if (System.IO.File.Exists(imxFile))
                        {
                            // When the synced IMX exists, the update is pointed at it and the
                            // document link is rewritten. A changed link queues the document for
                            // re-registration.
                            updateStatus.EnforceUpdatePath(imxFile);
                            App.RelinkDocuments(uiDoc.Document, imxFile);
                        }
                    }
                }
            }
            // Cleared on every path, so the same check does not run again on the next idle call.
            RequestDocumentCheckForUpdates = string.Empty;
            if (schedulePickers)
            {
                string imxFileName = PickIMXFileToImport();
                imxFileName = DesktopConnectorHelper.SyncIMXItems(imxFileName);
                if (!string.IsNullOrEmpty(imxFileName) && File.Exists(imxFileName))
                {
                    try
                    {
                        string jsonFileName = Path.ChangeExtension(imxFileName, ".json");
                        string basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        // Loads the status from the JSON beside the picked IMX and applies it as a
                        // new import.
                        requestedUpdate = RevitUpdateStatus.LoadStatus(jsonFileName, basePath);
                        requestedUpdate.EnsurePathsAreUpdated(jsonFileName);
                        dialogResult = ImportImxCommand.ApplyUpdate(uiApp, requestedUpdate, true);
                        // A Retry result whose create path exists starts watching this document.
                        // The result then becomes Ignore, so the status is not cleared below.
                        if (dialogResult == System.Windows.Forms.DialogResult.Retry)
                        {
                            if (File.Exists(requestedUpdate.CreateInfo.Path))
                            {
                                bool isLocalCopy = PropertyHelper.GetPropertyValueAsBool(uiDoc.Document, "IsLocalModel");
                                m_documents.Add(docName, new LocalFileSystemWatcher(this, jsonFileName, docName, (isLocalCopy && uiDoc.Document.IsWorkshared)));
                                dialogResult = System.Windows.Forms.DialogResult.Ignore;
                            }
                        }
                    }
                    catch(Exception ex) 
                    {
                        dialogResult = System.Windows.Forms.DialogResult.Ignore;
                        App.ShowMessageDialog(Resources.FailedToApplyUpdateTitle, ex.ToString());
                    }
                    // Only an OK result clears the status's pending updates and saves it.
                    if (dialogResult == System.Windows.Forms.DialogResult.OK)
                    {
                        requestedUpdate.ClearUpdatesAndSave();
                    }
                }
            }            
            else if (m_updateRequests.TryGetValue(docName, out requestedUpdate))
            {
                if (requestedUpdate != null)
                {
                    try
                    {
                        if (requestedUpdate.Version >= App.ActiveVersion && requestedUpdate.UpdateInfo != null)
                        {
                            string imxFileExternal = System.IO.Path.ChangeExtension(requestedUpdate.UpdateInfo.Path, ".imx");
                            if (DesktopConnectorHelper.IsFileInWorkspace(imxFileExternal))
                            {
                                string updateFingerPrintId = App.GetFingerPrintId(imxFileExternal);
                                if (updateFingerPrintId != requestedUpdate.UpdateInfo.Updateid || updateFingerPrintId == lastImportId)
                                {
                                    m_updateRequests.Remove(docName);
                                    if (!App.IsPluginCompatibleWithRevit(uiDoc.Document))
                                    {
                                        App.ShowPluginIncompatibleWithRevitMessage();
                                        return;
                                    }
                                    App.ShowMessageDialog(Resources.NoPendingUpdatesTitle, Resources.NoPendingUpdatesMessage);
                                    return;
                                }
                            }
                        }
                        // Missing update info, a missing update file, or an update id equal to the
                        // last import id all mean there is nothing new. The request is dropped,
                        // and a message is shown: the incompatibility message for the rejected
                        // build, otherwise the no-updates message.
                        if ((requestedUpdate.UpdateInfo != null && requestedUpdate.UpdateInfo.Updateid == lastImportId) || (requestedUpdate.UpdateInfo == null || !System.IO.File.Exists(requestedUpdate.UpdateInfo.Path)))
                        {
                            m_updateRequests.Remove(docName);
                            if (!App.IsPluginCompatibleWithRevit(uiDoc.Document))
                            {
                                App.ShowPluginIncompatibleWithRevitMessage();
                                return;
                            }
                            App.ShowMessageDialog(Resources.NoPendingUpdatesTitle, Resources.NoPendingUpdatesMessage);
                            return;
                        }
                        dialogResult = ImportImxCommand.ApplyUpdate(uiApp, requestedUpdate, false);
                    }
                    catch (Exception ex)
                    {
                        dialogResult = System.Windows.Forms.DialogResult.Ignore;
                        App.ShowMessageDialog(Resources.FailedToApplyUpdateTitle, ex.ToString());
                    }
                    if (dialogResult == System.Windows.Forms.DialogResult.OK)
                    {
                        requestedUpdate.ClearUpdatesAndSave();
                    }
                    // The request is removed whatever the result, so a failed update is not
                    // retried automatically.
                    m_updateRequests.Remove(docName);
                }
            }
        }

        /// <summary>
        /// Silent counterpart of the apply branch in RunCheckOnMainThread. The same already-applied
        /// checks drop the request without any message. Both OK and Abort clear and save the
        /// status. An exception shows a dialog and leaves dialogResult at Cancel, so the status is
        /// kept but the request is still removed.
        /// </summary>
        private void RunCheckUpdateOnMainThread(UIApplication uiApp)
        {
            System.Windows.Forms.DialogResult dialogResult = System.Windows.Forms.DialogResult.Cancel;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            RevitUpdateStatus requestedUpdate = null;
            string docName = uiDoc.Document.PathName.ToLower();
            if (m_updateRequests.TryGetValue(docName, out requestedUpdate))
            {
                if (requestedUpdate != null)
                {
                    try
                    {
                        string lastImportId = GetImportParameter(uiDoc.Document, LastImportId);
                        if (requestedUpdate.Version >= App.ActiveVersion && requestedUpdate.UpdateInfo != null)
                        {
                            string imxFileExternal = System.IO.Path.ChangeExtension(requestedUpdate.UpdateInfo.Path, ".imx");
                            if (DesktopConnectorHelper.IsFileInWorkspace(imxFileExternal))
                            {
                                string updateFingerPrintId = App.GetFingerPrintId(imxFileExternal);
                                if (updateFingerPrintId != requestedUpdate.UpdateInfo.Updateid || updateFingerPrintId == lastImportId)
                                {
                                    m_updateRequests.Remove(docName);
                                    return;
                                }
                            }
                        }
                        if ((requestedUpdate.UpdateInfo != null && requestedUpdate.UpdateInfo.Updateid == lastImportId) || (requestedUpdate.UpdateInfo == null || !System.IO.File.Exists(requestedUpdate.UpdateInfo.Path)))
                        {
                            m_updateRequests.Remove(docName);
                            return;
                        }
                        dialogResult = ImportImxCommand.ApplyUpdate(uiApp, requestedUpdate, false);
                    }
                    catch (Exception ex)
                    {
                        App.ShowMessageDialog(Resources.FailedToApplyUpdateTitle, ex.ToString());
                    }
                    if (dialogResult == System.Windows.Forms.DialogResult.OK || dialogResult == System.Windows.Forms.DialogResult.Abort)
                    {
                        requestedUpdate.ClearUpdatesAndSave();
                    }
                    m_updateRequests.Remove(docName);
                }
            }
        }

        public void RequestApplyUpdate(string docName, RevitUpdateStatus update)
        {
            // Writes only to the pending map. OnIdling moves the entry into m_updateRequests when
            // no action is running, and a second call for the same document before then replaces
            // the first.
            m_updatePendingRequests[docName] = update;
        }

        private void Application_DocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            // Keeps the lowercased path, because DocumentClosed gives only the id and the path is
            // needed to find the watcher.
            m_documentsToClose[e.DocumentId] = e.Document.PathName.ToLower();
        }

        /// <summary>
        /// Starts watching a project document that has an update JSON. For a local copy of a
        /// workshared model the JSON beside the central model is checked, otherwise the one beside
        /// the document: a document named site.rvt checks site.json. If that file is missing, the
        /// IMX path in the link parameter is mapped to a local path and synced. That path is
        /// watched when both its .json and .imx files are present.
        /// </summary>
        private void ProcessDocumentAdd(Document document)
        {
            // We do not want to do anything with family documents
            if (document.IsFamilyDocument)
            {
                return;
            }
            ProjectInfo projectInfo = document.ProjectInformation;
            if (projectInfo == null)
            {
                return;
            }
            string jsonFileName = "";
            string documentName = document.PathName.ToLower();

            bool isLocalCopy = PropertyHelper.GetPropertyValueAsBool(document, "IsLocalModel");
            string checkFile = (isLocalCopy && document.IsWorkshared) ? Path.ChangeExtension(GetCentralServerPath(document), "json") : Path.ChangeExtension(documentName, "json");
            LocalFileSystemWatcher currentFSWatcher;
            // A document that already has a non-null watcher is left as it is, so repeated opens
            // or relinks do not create a second watcher.
            if (m_documents.TryGetValue(documentName, out currentFSWatcher))
            {
                if (currentFSWatcher != null)
                {
                    return;
                }
            }
            if (System.IO.File.Exists(checkFile))
            {
                LocalFileSystemWatcher copyWatcher = new LocalFileSystemWatcher(this, checkFile, documentName, (isLocalCopy && document.IsWorkshared));
                m_documents.Add(documentName, copyWatcher);
                return;
            }
            Parameter parameter = projectInfo.LookupParameter(LinkValueName);
            if ((parameter != null) && (parameter.HasValue))
            {
                string imxFullName = parameter.AsString();
                string imxLocal = "";
                if (DesktopConnectorHelper.GetIMXLinkPathForUsage(imxFullName, ref imxLocal))
                {
                    imxFullName = imxLocal;
                }
                imxFullName = DesktopConnectorHelper.SyncIMXItems(imxFullName);
                jsonFileName = Path.ChangeExtension(imxFullName, ".json");
                if (File.Exists(jsonFileName) && System.IO.File.Exists(Path.ChangeExtension(imxFullName, "imx")))
                {
                    LocalFileSystemWatcher copyWatcher = new LocalFileSystemWatcher(this, jsonFileName, documentName, (isLocalCopy && document.IsWorkshared));
                    m_documents.Add(documentName, copyWatcher);
                }
            }
        }

        private void Application_DocumentSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            // Close records gathered so far are discarded, so only a close that is not followed by
            // an open or save-as removes a watcher.
            m_documentsToClose.Clear();
            LocalFileSystemWatcher currentFSWatcher;
            string originalPath = e.OriginalPath.ToLower();
            // The watcher under the old path is removed and disposed. The document is then
            // registered under its new path, unless it was saved as a central file.
            if (m_documents.TryGetValue(originalPath, out currentFSWatcher))
            {
                if (currentFSWatcher != null)
                {
                    m_documents.Remove(originalPath);
                    using (currentFSWatcher) { }
                }
            }
            else
            {
                m_documents.Remove(originalPath);
            }
            if (!e.IsSavingAsCentralFile)
            {
                ProcessDocumentAdd(e.Document);
            }
        }

        private void Application_DocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            // Only documents whose closing was recorded and not cleared have their watcher removed
            // and disposed. Temp-folder cleanup is retried on every close.
            if (m_documentsToClose.ContainsKey(e.DocumentId))
            {
                LocalFileSystemWatcher currentFSWatcher;
                string documentName = m_documentsToClose[e.DocumentId];
                if (m_documents.TryGetValue(documentName, out currentFSWatcher))
                {
                    if (currentFSWatcher != null)
                    {
                        m_documents.Remove(documentName);
                        using (currentFSWatcher) { }
                    }
                }
                else
                {
                    m_documents.Remove(documentName);
                }
                m_documentsToClose.Remove(e.DocumentId);
            }
            TryToCleanTempFolders();
        }

        private string GetCentralServerPath(Document doc)
        {
            // Gives the user-visible path of the central model, so that the JSON next to the
            // central file is used rather than one next to the local copy.
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
        }

        private void Application_DocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            // Pending close records are cleared before the opened document is checked for an
            // update JSON.
            m_documentsToClose.Clear();
            ProcessDocumentAdd(e.Document);
        }

        public Result OnShutdown(UIControlledApplication a)
        {
            m_documents.Clear();
            System.Threading.Thread.Sleep(100);
            return Result.Succeeded;
        }
    }

}
