// Stand-in for the Revit API (Autodesk.Revit.DB): the document, its element table, settings and model paths.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private static int s_nextDocumentId;
        private readonly SortedDictionary<int, Element> _elements = new SortedDictionary<int, Element>();
        private int _nextElementId = 1;
        private List<Action> _undoLog;

        // A new project document: project information, a level at elevation 0, a 3D view family type and the locations.
        internal Document(Application application, string pathName, bool isFamilyDocument = false)
        {
            Application = application;
            PathName = pathName ?? "";
            IsFamilyDocument = isFamilyDocument;
            DocumentId = ++s_nextDocumentId;
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            if (!isFamilyDocument)
            {
                ProjectInformation = AddElement(new ProjectInfo { Name = "Project Information", Category = Settings.Categories[BuiltInCategory.OST_ProjectInformation] });
            }
            AddElement(new Level { Name = "Level 1", Elevation = 0, Category = Settings.Categories[BuiltInCategory.OST_Levels] });
            AddElement(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            SiteLocation = AddElement(new SiteLocation { Name = "Internal" });
            ActiveProjectLocation = AddElement(new ProjectLocation { Name = "Internal" });
        }

        public Application Application { get; }
        public string PathName { get; internal set; }
        public bool IsFamilyDocument { get; }
        /// <summary>
        /// Always false in this stub; Revit reports whether the document has worksharing enabled.
        /// </summary>
        public bool IsWorkshared => false;
        public Settings Settings { get; }
        public ProjectInfo ProjectInformation { get; }
        public BindingMap ParameterBindings { get; }
        public ProjectLocation ActiveProjectLocation { get; }
        public SiteLocation SiteLocation { get; }
        internal int DocumentId { get; }
        internal Transaction OpenTransaction { get; set; }

        internal IEnumerable<Element> Elements => _elements.Values;

        internal int NewId() => _nextElementId++;

        // Adds an element to the document and gives it an id; a rollback removes it again.
        internal T AddElement<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId)
            {
                element.Id = new ElementId(NewId());
            }
            element.Document = this;
            element.IsDeleted = false;
            _elements[element.Id.IntegerValue] = element;
            LogUndo(() => Remove(element));
            return element;
        }

        private void Remove(Element element)
        {
            _elements.Remove(element.Id.IntegerValue);
            element.IsDeleted = true;
        }

        // Records how to undo a change made while a transaction is open.
        internal void LogUndo(Action undo)
        {
            _undoLog?.Add(undo);
        }

        internal void BeginUndo()
        {
            _undoLog = new List<Action>();
        }

        internal void EndUndo(bool rollBack)
        {
            List<Action> log = _undoLog;
            _undoLog = null;
            if (rollBack)
            {
                for (int i = log.Count - 1; i >= 0; i--)
                {
                    log[i]();
                }
            }
        }

        public Element GetElement(ElementId id)
        {
            if (id == null)
            {
                return null;
            }
            _elements.TryGetValue(id.IntegerValue, out Element e);
            return e;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element e = GetElement(elementId);
            if (e == null)
            {
                throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
            }
            Remove(e);
            LogUndo(() => AddElement(e));
            // Only the given id is returned; Revit also deletes, and returns, the elements that
            // depend on the deleted one.
            return new List<ElementId> { elementId };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            return elementIds.Where(id => GetElement(id) != null).SelectMany(Delete).ToList();
        }

        public ModelPath GetWorksharingCentralModelPath() => null;

        // The host drops a closed document (and raises the events for project documents).
        public bool Close(bool saveModified) => true;

        /// <summary>
        /// Writes nothing in this stub; Revit saves the document to its file.
        /// </summary>
        public void Save()
        {
        }
    }

    public class Settings
    {
        internal Settings(Document document)
        {
            Categories = new Categories(document);
        }

        public Categories Categories { get; }
    }

    // Documents here are never workshared, so there is no central model path.
    public class ModelPath
    {
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => throw new NotSupportedException();
    }
}
