// Stand-in for the Revit API (Autodesk.Revit.UI): the application and document seen from the user interface; the host drives them.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        internal UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public ControlledApplication ControlledApplication { get; }
        internal List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public event EventHandler<IdlingEventArgs> Idling;

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }

        // Revit raises Idling with the UIApplication as sender.
        internal void RaiseIdling(UIApplication sender)
        {
            Idling?.Invoke(sender, new IdlingEventArgs());
        }
    }

    public class UIApplication
    {
        internal UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; internal set; }
        public IntPtr MainWindowHandle { get; internal set; }
    }

    public class UISaveAsOptions
    {
        public bool ShowOverwriteWarning { get; set; }
    }

    public class UIDocument
    {
        internal UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();

        // As in Revit, the user is asked for the path: here it is the next input line (an empty line
        // or the end of input cancels, leaving the document unsaved).
        public void SaveAs(UISaveAsOptions options)
        {
            Console.WriteLine("saveas: path? (next input line; empty cancels)");
            string path = Host.Input.NextLine();
            if (string.IsNullOrWhiteSpace(path))
            {
                Console.WriteLine("saveas: cancelled");
                return;
            }
            Host.Session.Current.SaveAs(this, path.Trim());
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds()
        {
            return new List<ElementId>(_ids);
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = new List<ElementId>(elementIds);
        }
    }
}
