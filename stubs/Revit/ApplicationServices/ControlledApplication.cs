// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices): the application events an add-in hooks at startup; the host raises them.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;

        internal void RaiseDocumentOpened(object sender, DocumentOpenedEventArgs e) => DocumentOpened?.Invoke(sender, e);
        internal void RaiseDocumentClosing(object sender, DocumentClosingEventArgs e) => DocumentClosing?.Invoke(sender, e);
        internal void RaiseDocumentClosed(object sender, DocumentClosedEventArgs e) => DocumentClosed?.Invoke(sender, e);
        internal void RaiseDocumentSavedAs(object sender, DocumentSavedAsEventArgs e) => DocumentSavedAs?.Invoke(sender, e);
    }
}
