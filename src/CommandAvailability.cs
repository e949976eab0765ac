/*
 * Enables the command only while a project is open with at least one element selected; the
 * category set Revit passes in is not consulted.
 */
using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.IWExportToRevit
{
    public class CommandAvailability : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet catSet)
        {
            bool bRet = false;

            // The null-conditional operator yields null when no document is active, and the check
            // below treats that as unavailable.
            Selection selection = uiApp.ActiveUIDocument?.Selection;

            // If some elements are selected, the command IW_RetrieveInfo is available

            if (null != selection && 0 != selection.GetElementIds().Count)
                bRet = true;

            return bRet;
        }
    }

}
