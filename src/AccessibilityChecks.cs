using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Import needs an open project document; an unsaved one is fine, the command asks to save it.
    /// </summary>
    public class ImportImxAccessibilityCheck : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet catSet)
        {
            Document doc = uiApp.ActiveUIDocument?.Document;
            return doc != null && !doc.IsFamilyDocument;
        }
    }

    /// <summary>
    /// Check for updates needs a saved project document, because the request is keyed on its path.
    /// </summary>
    public class ImportCheckForUpdatesCheck : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet catSet)
        {
            Document doc = uiApp.ActiveUIDocument?.Document;
            return doc != null && !doc.IsFamilyDocument && !string.IsNullOrEmpty(doc.PathName);
        }
    }

    /// <summary>
    /// Category mapping needs an open project document, the target of the imports it configures.
    /// </summary>
    public class CategorySettingsAccessibilityCheck : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet catSet)
        {
            Document doc = uiApp.ActiveUIDocument?.Document;
            return doc != null && !doc.IsFamilyDocument;
        }
    }
}
