// Stand-in for the Revit API (Autodesk.Revit.DB.Events): the arguments of the document events the host raises.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    /// <summary>
    /// Revit's closing arguments can cancel the close; these have no Cancel, so a handler here
    /// cannot stop a document from closing.
    /// </summary>
    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document document)
        {
            Document = document;
            DocumentId = document.DocumentId;
        }

        public Document Document { get; }
        public int DocumentId { get; }
    }

    public class DocumentClosedEventArgs : EventArgs
    {
        internal DocumentClosedEventArgs(int documentId)
        {
            DocumentId = documentId;
        }

        public int DocumentId { get; }
    }

    public class DocumentSavedAsEventArgs : EventArgs
    {
        internal DocumentSavedAsEventArgs(Document document, string originalPath)
        {
            Document = document;
            OriginalPath = originalPath;
        }

        public Document Document { get; }
        public string OriginalPath { get; }
        // Documents here are never workshared.
        public bool IsSavingAsCentralFile => false;
    }
}
