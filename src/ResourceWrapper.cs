/*
 * Wraps Generator transactions and provides the Revit external commands for importing and updating
 * from IMX files. GeneratorTransactionCommitter opens a transaction when it is constructed and
 * commits it on Dispose, so it is meant for a using block. GeneratorTransaction opens only when
 * ActivateTransaction is called, then commits or rolls back at most once. ImportImxCommand makes
 * sure the document has been saved and lets the user pick an IMX file. It then runs
 * Generator.Import with a fail processor writing to a "-log.json" file beside the IMX, reports
 * analytics and shows that log. The static ApplyUpdate follows the same path for updates. The two
 * JSON helpers save and read such files.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.Text;
using System.Diagnostics;


namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Commits in Dispose, so the transaction spans the using block that owns this object.
    /// </summary>
    public class GeneratorTransactionCommitter : IDisposable
    {
       
        /// <summary>
        /// When true, Dispose asks the parent to commit and reopen under m_reopenName instead of
        /// closing with the resource "none" name.
        /// </summary>
        bool m_reopen = false;
        string m_reopenName;
        Generator m_parent;

        public GeneratorTransactionCommitter(Generator parent, string name)
        {
            m_parent = parent;
            m_parent.StartTransaction(name);
            // Only this constructor records the name as active. The reopening constructor leaves
            // ActiveTransactionName alone until Dispose sets it.
            m_parent.ActiveTransactionName = name;
        }
        public GeneratorTransactionCommitter(Generator parent, string name, bool reopen, string reopenName)
        {
            m_reopen = reopen;
            m_reopenName = reopenName;
            m_parent = parent;
            m_parent.StartTransaction(name);
        }
        public void RollbackTransaction()
        {
            // Passes true to the parent's rollback and clears the active name. Dispose still runs
            // afterwards and calls CommitTransaction on the parent.
            m_parent.RollbackTransaction(true);
            m_parent.ActiveTransactionName = String.Empty;
        }

        void IDisposable.Dispose()
        {
            if (m_reopen)
            {
                // Passes the reopen name and the reopen flag to the parent's commit.
                m_parent.CommitTransaction(m_reopenName, true);
            }
            else
            {
                m_parent.CommitTransaction(Autodesk.IWExportToRevit.Properties.Resources.NoneString, false);
            }
            // After commit, the active name becomes the reopen name, or empty when none was given
            // (null or "").
            if (String.IsNullOrEmpty(m_reopenName))
                m_parent.ActiveTransactionName = String.Empty;
            else
                m_parent.ActiveTransactionName = m_reopenName;
        }
    }

    /// <summary>
    /// Unlike GeneratorTransactionCommitter, nothing is started at construction. The transaction
    /// begins only in ActivateTransaction, so one instance can wrap optional work.
    /// </summary>
    public class GeneratorTransaction : IDisposable
    {
       
        /// <summary>
        /// Makes commit and rollback act only after ActivateTransaction and only once, so Dispose
        /// after an explicit commit or rollback does nothing.
        /// </summary>
        bool m_isOpen = false;
        string m_reopenName;
        Generator m_parent;

        public GeneratorTransaction(Generator parent, string reopenName)
        {
            m_parent = parent;
            m_reopenName = reopenName;
        }
        public bool IsOpen() { return m_isOpen; }

        public void ActivateTransaction(string name)
        {
            m_parent.StartTransaction(name);
            m_isOpen = true;
        }

        public void RollbackTransaction()
        {
            if (m_isOpen)
            {
                // Reopening is requested only when a non-empty reopen name was given. An empty
                // name just closes the transaction.
                m_parent.RollbackTransaction(m_reopenName.Length > 0);
                m_parent.ActiveTransactionName = m_reopenName;
                m_isOpen = false;
            }
        }
        public void CommitTransaction()
        {
            if (m_isOpen)
            {
                // Commits under the reopen name and restores it as the active name, so the parent
                // continues in the outer named transaction.
                m_parent.CommitTransaction(m_reopenName, m_reopenName.Length > 0);
                m_parent.ActiveTransactionName = m_reopenName;
                m_isOpen = false;
            }
        }

        /// <summary>
        /// Ending a using block commits any transaction that is still open. Callers that want to
        /// discard work must call RollbackTransaction first.
        /// </summary>
        void IDisposable.Dispose()
        {
            CommitTransaction();
        }
    }
    
    /// <summary>
    /// CheckForUpdates command is use to check for and handle update request.
    /// The command check if the selected document has pending update request,
    /// if so, the command display update dialog to the user.
    /// </summary>
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class ImportCheckForUpdatesCommand : IExternalCommand
    {
        /// <summary>
        /// Handle update request from the selected document
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // With no open document, the command ends as succeeded and does nothing.
            UIApplication uiApp = commandData.Application;
            if ((uiApp.ActiveUIDocument == null) || (uiApp.ActiveUIDocument.Document == null))
                return Result.Succeeded;

            // Handle update request, if any
            Document doc = uiApp.ActiveUIDocument.Document;
            if(doc != null)
            {
                // Compatibility and the shared parameters file are checked before anything is
                // recorded. Either failure cancels the command.
                if (!App.IsPluginCompatibleWithRevit(doc))
                {
                    App.ShowPluginIncompatibleWithRevitMessage();
                    return Result.Cancelled;
                }

                if (!App.EnsureSharedParametersFilenameValid(uiApp.Application))
                    return Result.Cancelled;

                // Only stores the document's lower-cased path on App. This command shows no update
                // dialog itself.
                App.RequestDocumentCheckForUpdates = doc.PathName.ToLower();
            }
            return Result.Succeeded;  
        }
    }

    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class ImportImxCommand : IExternalCommand
    {
        /// <summary>
        /// Set in Execute just before Import, which reads it for the Generator and the analytics
        /// calls.
        /// </summary>
        Autodesk.Revit.DB.Document _document;

        /// <summary>
        /// Save TYPE object to json file
        /// </summary>
        /// <typeparam name="TYPE">the data type for json serialization</typeparam>
        /// <param name="path">the saving path, not including the folder name</param>
        /// <param name="value">the object needed to serialize</param>
        /// <returns>true if successful, false otherwise</returns>
        internal static bool SaveToFileStream<TYPE>(string path, TYPE value)
        {
            try
            {
                // Creates the target folder first. CreateDirectory does nothing if the folder
                // already exists.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
                var settings = new JsonSerializerSettings();
                settings.Formatting = Newtonsoft.Json.Formatting.Indented;
                // Newtonsoft's Auto mode writes a $type entry when an object's runtime type
                // differs from its declared type, so derived objects can be read back as their own
                // types.
                settings.TypeNameHandling = TypeNameHandling.Auto;
                string jsonString = JsonConvert.SerializeObject(value, settings);
                // FileMode.Create truncates any existing file, so the JSON replaces earlier
                // contents instead of appending.
                using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    Byte[] bytes = new UTF8Encoding(true).GetBytes(jsonString);
                    
                    fileStream.Write(bytes, 0, bytes.Length);
                    fileStream.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                // Every exception is shown in a dialog and reported to the caller as false.
                // Nothing is rethrown.
                App.ShowMessageDialog(IWExportToRevit.Properties.Resources.FailedTitle, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Read TYPE object from json file
        /// </summary>
        /// <typeparam name="TYPE">the data type for json serialization</typeparam>
        /// <param name="path">the saving path, not including the folder name</param>
        /// <returns>the deserialized TYPE instance, null if any exception</returns>
        internal static TYPE ReadFromFileStream<TYPE>(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var sb = new StringBuilder();
                    string stringData;
                    // FileShare.ReadWrite allows reading a log that another handle still has open
                    // for writing.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            string line;
                            // ReadLine drops line breaks and the lines are joined without
                            // separators. JSON treats newlines between tokens as whitespace, so
                            // the parse is unaffected.
                            while ((line = sr.ReadLine()) != null)
                            {
                                sb.Append(line);
                            }
                        }
                        fs.Close();
                    }
                    stringData = sb.ToString();
                    // A missing or empty file falls through to default(TYPE), which is null for
                    // reference types such as RevitUpdateLogInfo.
                    if (!string.IsNullOrEmpty(stringData))
                    {
                        return JsonConvert.DeserializeObject<TYPE>(stringData);
                    }
                }            
            }
            catch (Exception e)
            {
                App.ShowMessageDialog(IWExportToRevit.Properties.Resources.FailedTitle, e.ToString());
            }
            return default(TYPE);
        }

        /// <summary>
        /// Execute a command for checking if IMX file is valid for sync and/or import 
        /// and detecting if the bridge file for update is added before.
        /// </summary>
        /// <param name="commandData"></param>
        /// <param name="message"></param>
        /// <param name="elements"></param>
        /// <returns>Result object</returns>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Autodesk.Revit.UI.UIApplication uiApp = commandData.Application;
            Autodesk.Revit.ApplicationServices.Application revitApp = uiApp.Application;
            if ((uiApp.ActiveUIDocument == null) || (uiApp.ActiveUIDocument.Document == null))
                return Result.Cancelled;

            // Checks run in this order: open document, plugin compatibility, shared parameters
            // file. Each failure cancels the command.
            if (!App.IsPluginCompatibleWithRevit(uiApp.ActiveUIDocument.Document))
            {
                App.ShowPluginIncompatibleWithRevitMessage();
                return Result.Cancelled;
            }

            if (!App.EnsureSharedParametersFilenameValid(revitApp))
                return Result.Cancelled;

            // Check if need to save the current document
            if (String.IsNullOrEmpty(uiApp.ActiveUIDocument.Document.PathName))
            {
                // For an unsaved document, the user must confirm a save. Any answer other than OK
                // ends the command as succeeded without importing.
                if (App.ShowMessageDialog(IWExportToRevit.Properties.Resources.SaveDialogTitle, IWExportToRevit.Properties.Resources.SaveDialogMessage,
                    TaskDialogCommonButtons.Ok) != TaskDialogResult.Ok)
                {
                    return Result.Succeeded;
                }
                Autodesk.Revit.UI.UISaveAsOptions options = new Autodesk.Revit.UI.UISaveAsOptions();
                options.ShowOverwriteWarning = true;
                // Shows Revit's Save As dialog and warns before overwriting an existing file.
                uiApp.ActiveUIDocument.SaveAs(options);

                // the user may click the X button
                if (String.IsNullOrEmpty(uiApp.ActiveUIDocument.Document.PathName))
                {
                    return Result.Succeeded;
                }
            }

            // Pick IMX file for importing
            string fileName = App.PickIMXFileToImport();
            // Cancelling the file picker ends the command quietly with success.
            if (String.IsNullOrEmpty(fileName))
            {
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            // Folder of this assembly, passed on to the generator
            string assemblyFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            _document = uiApp.ActiveUIDocument.Document;
            if (_document != null)
            {
                this.Import(fileName, assemblyFolder);
                // Stores the document on App after the import finishes.
                App.RequestDocumentAdditionStatus = _document;  // doing this so we can check if the document has the add-in callbar later...
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        void Import(String imxFileName, String assemblyFolder)
        {
            // Syncs the IMX items before checking for files. Both the .imx and its .json sibling
            // must exist, for example bridge.imx needs bridge.json in the same folder.
            DesktopConnectorHelper.SyncIMXItems(imxFileName);
            if (!File.Exists(imxFileName) || !File.Exists(Path.ChangeExtension(imxFileName, ".json")))
            {
                App.ShowMessageDialog(IWExportToRevit.Properties.Resources.InvalidCivilStructureFileTitle, IWExportToRevit.Properties.Resources.InvalidCivilStructureFileMessage + imxFileName);
                return;
            }

            // For a file named bridge.imx, the log path is bridge-log.json in the same folder.
            string logFileName = Path.Combine(Directory.GetParent(imxFileName).FullName,
                Path.GetFileNameWithoutExtension(imxFileName) + "-log" + ".json");
            if (File.Exists(logFileName))
            {
                File.Delete(logFileName);
            }
            // Deletes any earlier log and creates an empty file, so the dialog shown afterwards
            // only holds entries from this run.
            File.Create(logFileName).Close();

            Generator generator = new Generator(_document, imxFileName, assemblyFolder);
            // The fail processor is registered before the import and unregistered right after it,
            // so failures are logged only during generation.
            generator.SetCallback(FailProcessor.Instance().RegisterFailProcessor(logFileName));

            generator.Import(imxFileName);
            FailProcessor.Instance().UnregisterFailProcessor(true);

            // The import ids are read after Generator.Import, so the analytics report reflects
            // this import.
            String lastImportId = App.GetImportParameter(_document, App.LastImportId);
            String originalImportId = App.GetImportParameter(_document, App.OriginalImportId);
            ADPClient.reportImportAnalytics(_document, imxFileName, originalImportId, lastImportId);

            // The log is shown only when it contains entries.
            ShowLogFile(logFileName);
        }

        /// <summary>
        /// Apply an update and return the dialog result; other code may call this method.
        /// </summary>
        /// <returns></returns>
        public static DialogResult ApplyUpdate(UIApplication uiApp, Autodesk.IWExportToRevit.RevitUpdateStatus updateReq, bool forceUpdate)
        {
            // Compatibility failure shows a message only for forced updates. Automatic checks fail
            // silently with Ignore.
            if (!App.IsPluginCompatibleWithRevit(uiApp.ActiveUIDocument.Document))
            {
                if (forceUpdate)
                    App.ShowPluginIncompatibleWithRevitMessage();
                return DialogResult.Ignore;
            }

            if (!App.EnsureSharedParametersFilenameValid(uiApp.Application))
                return DialogResult.Ignore;

            // An update request whose destination file no longer exists is ignored.
            if (uiApp.ActiveUIDocument == null || !File.Exists(updateReq.Destination))
                return DialogResult.Ignore;

            Document doc = uiApp.ActiveUIDocument.Document;
            // With no update file present, a forced request checks whether the document's
            // structures match the created file. It asks the user to confirm any mismatch, then
            // relinks to the created file. An unforced request only reports that nothing is
            // pending. Both paths return Ignore.
            if (updateReq.UpdateInfo == null || !File.Exists(updateReq.UpdateInfo.Path))
            {
                if (forceUpdate)
                {
                    if (!App.GetFileImportCompatible(doc, updateReq.CreateInfo.StructureIds))
                    {
                        if (App.ShowMessageDialog(IWExportToRevit.Properties.Resources.WarningWrongFileTitle,
                            IWExportToRevit.Properties.Resources.WarningWrongFile,
                            TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes)
                            return DialogResult.Ignore;
                    }
                    App.RelinkDocuments(doc, updateReq.CreateInfo.Path);
                }
                else
                {
                    // notify use the status
                    App.ShowMessageDialog(IWExportToRevit.Properties.Resources.NoPendingUpdatesTitle, IWExportToRevit.Properties.Resources.NoPendingUpdatesMessage);
                }
                return DialogResult.Ignore;
            }

            // The update path's .imx sibling is the file that is applied. If it is missing, the
            // request is ignored.
            string fileName = Path.ChangeExtension(updateReq.UpdateInfo.Path, ".imx");
            if (!File.Exists(fileName))
                return DialogResult.Ignore;

            // Call this helper function becuase calling a Form.ShowDialog in Revit seems
            // to cause the dialog process to be the "parent" of the Revit process (i.e. a 
            // complete hang of UI). I'm not sure why.
            Process thisProcess = Process.GetCurrentProcess();
            // The dialog is owned by Revit's main window handle instead of being shown without an
            // owner.
            DialogResult result = (new ApplyUpdateDialog(updateReq)).ShowDialog(
                new RevitMainWindowHandle(thisProcess.MainWindowHandle));

            // relink this the united IMX file for future update
            App.RelinkDocuments(doc, fileName);
            if (result != DialogResult.OK)
                return result;

            // Same log naming and reset as Import, but derived from the update IMX file.
            string logFileName = Path.Combine(Directory.GetParent(fileName).FullName,
                Path.GetFileNameWithoutExtension(fileName) + "-log" + ".json");
            if (File.Exists(logFileName))
            {
                File.Delete(logFileName);
            }
            File.Create(logFileName).Close();

            // This Generator constructor takes the update request and the force flag instead of
            // the assembly folder.
            Generator generator = new Generator(doc, fileName, updateReq, forceUpdate);
            generator.SetCallback(FailProcessor.Instance().RegisterFailProcessor(logFileName));

            bool success = generator.ApplyUpdate(fileName);
            FailProcessor.Instance().UnregisterFailProcessor(true);
            // On failure the log is shown and Ignore is returned. On success no log dialog is
            // shown here.
            if (!success)
            {
                ShowLogFile(logFileName);
                return DialogResult.Ignore;
            }

            // special handling for patch message 
            // version 0 means nothing in current model to be updated due to patch; only copy updated map file
            if (updateReq.Version == 0)
            {
                try
                {
                    File.Copy(Path.ChangeExtension(updateReq.UpdateInfo.Path, ".imx"), Path.ChangeExtension(updateReq.CreateInfo.Path, ".imx"), true);
                }
                catch (Exception ex)
                {
                    App.ShowMessageDialog(IWExportToRevit.Properties.Resources.FailedTitle, ex.ToString());
                }
            }

            String lastImportId = App.GetImportParameter(doc, App.LastImportId);
            String originalImportId = App.GetImportParameter(doc, App.OriginalImportId);
            ADPClient.reportUpdateAnalytics(doc, fileName, originalImportId, lastImportId);

            // Reaching here means the dialog returned OK and the update succeeded.
            return result;
        }

        /// <summary>
        /// Reads the log as RevitUpdateLogInfo and shows it in a dialog owned by Revit's main
        /// window, only when it has at least one item. Any exception while reading or showing is
        /// swallowed.
        /// </summary>
        private static void ShowLogFile(String logFileName)
        {
            if (File.Exists(logFileName))
            {
                try
                {
                    Process thisProcess = Process.GetCurrentProcess();
                    RevitUpdateLogInfo logInfo = ImportImxCommand.ReadFromFileStream<RevitUpdateLogInfo>(logFileName);
                    if (logInfo != null && logInfo.RevitUpdateLogItems != null && logInfo.RevitUpdateLogItems.Count > 0)
                    {
                        (new ShowLogForm(logInfo)).ShowDialog(new RevitMainWindowHandle(thisProcess.MainWindowHandle));
                    }
                }
                catch
                {

                }
            }
        }
    }

}
