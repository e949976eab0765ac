using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Shows the category mapping dialog for the active document. On OK the chosen mapping is
    /// saved as the per-user overrides that later imports use.
    /// </summary>
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.NoCommandData)]
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class CategorySettingsCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc == null)
                return Result.Cancelled;

            using (CategorySettings dlg = new CategorySettings(doc))
            {
                // Owned by the main window, as the other dialogs are, so the host's UI does not hang.
                Process thisProcess = Process.GetCurrentProcess();
                if (dlg.ShowDialog(new RevitMainWindowHandle(thisProcess.MainWindowHandle)) != DialogResult.OK)
                    return Result.Cancelled;

                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                RevitUpdateStatus.SaveCategoryOverrides(assemblyFolder, dlg.ResultsOverrides());
            }
            return Result.Succeeded;
        }
    }
}
