/*
 * Wraps the Revit main window handle as an IWin32Window so that WinForms dialogs can be owned by
 * Revit.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.IWExportToRevit
{
    public class UIProvider : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Zero until the constructor copies the handle from the UI application.
        /// </summary>
        IntPtr m_mainWindowHandle = IntPtr.Zero;
        
        public IntPtr Handle { get { return m_mainWindowHandle; } }

        public UIProvider(UIApplication uiApp)
        {
            m_mainWindowHandle = uiApp.MainWindowHandle;
        }
    }

}
