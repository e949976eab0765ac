// Stand-in for the Revit API (Autodesk.Revit.DB): element locations and geometry, DirectShapes and SAT bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public virtual Location Location => null;

        public virtual GeometryElement get_Geometry(Options options) => null;
    }

    // Moving or rotating applies a transform to the element that owns the location.
    public class Location
    {
        private readonly Action<Transform> _apply;

        internal Location(Action<Transform> apply)
        {
            _apply = apply;
        }

        public bool Move(XYZ translation)
        {
            _apply(Transform.CreateTranslation(translation));
            return true;
        }

        // Turns right-handed by angle (radians) about the line through the axis' two ends.
        public bool Rotate(Line axis, double angle)
        {
            XYZ origin = axis.GetEndPoint(0);
            _apply(Transform.CreateTranslation(origin) * Transform.CreateRotation(axis.GetEndPoint(1) - origin, angle) * Transform.CreateTranslation(-origin));
            return true;
        }
    }

    public class LocationPoint : Location
    {
        private readonly Func<XYZ> _point;

        internal LocationPoint(Action<Transform> apply, Func<XYZ> point) : base(apply)
        {
            _point = point;
        }

        public XYZ Point => _point();
    }

    // The geometry objects of a DirectShape or DirectShapeType, in model coordinates.
    internal class ShapeStore
    {
        private readonly Element _owner;
        private List<GeometryObject> _items = new List<GeometryObject>();

        internal ShapeStore(Element owner)
        {
            _owner = owner;
        }

        internal IList<GeometryObject> Items => _items;

        internal GeometryElement Geometry => _items.Count == 0 ? null : new GeometryElement(_items);

        internal void Replace(IEnumerable<GeometryObject> shape)
        {
            List<GeometryObject> old = _items;
            _items = shape.ToList();
            _owner.Document?.LogUndo(() => _items = old);
        }

        internal static List<GeometryObject> Checked(IList<GeometryObject> shape)
        {
            if (shape == null || shape.Any(g => g == null))
            {
                throw new ArgumentException("The shape contains invalid geometry.");
            }
            return shape.ToList();
        }
    }

    public class DirectShape : Element
    {
        internal readonly ShapeStore Shape;

        private DirectShape()
        {
            Shape = new ShapeStore(this);
        }

        public override Location Location => new Location(t => Shape.Replace(Shape.Items.Select(g => g.Transformed(t))));

        public override GeometryElement get_Geometry(Options options) => Shape.Geometry;

        public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
            document.Settings.Categories.Find(categoryId)?.CategoryType == CategoryType.Model;

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, document))
            {
                throw new ArgumentException("The category is not valid for a DirectShape.", nameof(categoryId));
            }
            return document.AddElement(new DirectShape { Category = document.Settings.Categories.Find(categoryId) });
        }

        // An instance of a DirectShapeType: the type's shape through the transform.
        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string name, Transform transform)
        {
            if (!(document.GetElement(typeId) is DirectShapeType type))
            {
                throw new ArgumentException("The id is not a DirectShapeType.", nameof(typeId));
            }
            DirectShape shape = CreateElement(document, categoryId);
            shape.Name = name;
            shape.Shape.Replace(type.Shape.Items.Select(g => g.Transformed(transform)));
            return shape;
        }

        public void SetShape(IList<GeometryObject> shape) => Shape.Replace(ShapeStore.Checked(shape));

        public void AppendShape(IList<GeometryObject> shape) => Shape.Replace(Shape.Items.Concat(ShapeStore.Checked(shape)));
    }

    public class DirectShapeType : ElementType
    {
        internal readonly ShapeStore Shape;

        private DirectShapeType()
        {
            Shape = new ShapeStore(this);
        }

        public override GeometryElement get_Geometry(Options options) => Shape.Geometry;

        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            if (!DirectShape.IsValidCategoryId(categoryId, document))
            {
                throw new ArgumentException("The category is not valid for a DirectShapeType.", nameof(categoryId));
            }
            return document.AddElement(new DirectShapeType { Name = name, Category = document.Settings.Categories.Find(categoryId) });
        }

        public void SetShape(IList<GeometryObject> shape) => Shape.Replace(ShapeStore.Checked(shape));
    }

    // The document's named DirectShapeTypes.
    public class DirectShapeLibrary
    {
        private readonly Dictionary<string, ElementId> _types = new Dictionary<string, ElementId>();

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => document.ShapeLibrary;

        public void AddDefinitionType(string id, ElementId typeId) => _types[id] = typeId;
    }

    // What Document.Import makes: one plain body standing for the imported file, on a level.
    public class ImportInstance : Element
    {
        internal Solid Body;

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[] { Body });
    }

    public class SATImportOptions
    {
        public XYZ ReferencePoint { get; set; } = XYZ.Zero;
    }

    public enum ShapeImporterSourceFormat
    {
        SAT
    }

    public class ShapeImporter
    {
        public ShapeImporterSourceFormat InputFormat { get; set; }

        // The ACIS kernel is not rebuilt: a readable SAT text file gives one body standing for it.
        public IList<GeometryObject> Convert(Document document, string filename) => new List<GeometryObject> { ReadSat(filename) };

        internal static Solid ReadSat(string filename)
        {
            if (File.ReadAllText(filename).Trim().Length == 0)
            {
                throw new InvalidDataException("The SAT file is empty: " + filename);
            }
            return new Solid { Source = Path.GetFileName(filename) };
        }
    }
}
