// Stand-in for the Revit API (Autodesk.Revit.DB): built-in categories and a document's category table.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_GenericModel = -2000100,
        OST_ProjectInformation,
        OST_Levels,
        OST_Views,
        OST_Materials,
        OST_Walls,
        OST_Floors,
        OST_Roofs,
        OST_Columns,
        OST_StructuralColumns,
        OST_StructuralFraming,
        OST_StructuralFoundation,
        OST_Roads,
        OST_Site,
        OST_Topography,
        OST_Planting,
        OST_Entourage,
        OST_Parking,
        OST_Mass,
        OST_BridgeGirders,
        OST_BridgeDecks,
        OST_BridgeAbutments,
        OST_BridgePiers,
        OST_BridgeFoundations,
        OST_BridgeBearings,
        OST_BridgeCables,
        OST_BridgeArches,
        OST_BridgeTowers,
        OST_BridgeFraming,
        OST_BridgeFramingCrossBracing,
        OST_BridgeFramingDiaphragms,
        OST_BridgeFramingTrusses,
        OST_Decks,
        OST_Abutments,
        OST_Piers,
        OST_PierFoundations,
        OST_Segments,
        OST_Girders
    }

    public enum CategoryType
    {
        Invalid,
        Model,
        Annotation,
        Internal
    }

    public enum GraphicsStyleType
    {
        Projection,
        Cut
    }

    public class Category
    {
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        private readonly Document _document;

        internal Category(Document document, BuiltInCategory builtInCategory, string name, CategoryType type)
        {
            _document = document;
            BuiltInCategory = builtInCategory;
            Name = name;
            CategoryType = type;
            Id = new ElementId(builtInCategory);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        // Model categories have a projection and a cut style; they are elements of the document, made on first use.
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type)
        {
            if (CategoryType != CategoryType.Model)
            {
                return null;
            }
            // A style made inside a transaction is removed again by a rollback, and the next call
            // then makes a new one; in Revit a model category's styles already exist in the
            // document and are not created by this call.
            if (!_styles.TryGetValue(type, out GraphicsStyle style) || style.IsDeleted)
            {
                style = _document.AddElement(new GraphicsStyle { Name = Name });
                _styles[type] = style;
            }
            return style;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories[categoryId];
    }

    public class Categories : IEnumerable
    {
        // Top-level categories with their subcategories: (category, name, type, parent).
        private static readonly (BuiltInCategory, string, CategoryType, BuiltInCategory)[] s_table =
        {
            (BuiltInCategory.OST_ProjectInformation, "Project Information", CategoryType.Internal, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Views, "Views", CategoryType.Internal, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Materials, "Materials", CategoryType.Internal, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Walls, "Walls", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Floors, "Floors", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Roofs, "Roofs", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Columns, "Columns", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_StructuralColumns, "Structural Columns", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_StructuralFraming, "Structural Framing", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_StructuralFoundation, "Structural Foundations", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Roads, "Roads", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Site, "Site", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Topography, "Topography", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Planting, "Planting", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Entourage, "Entourage", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Parking, "Parking", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_Mass, "Mass", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeGirders, "Bridge Girders", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeDecks, "Bridge Decks", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeAbutments, "Abutments", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgePiers, "Piers", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeFoundations, "Bridge Foundations", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeBearings, "Bearings", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeCables, "Bridge Cables", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeArches, "Bridge Arches", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeTowers, "Bridge Towers", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeFraming, "Bridge Framing", CategoryType.Model, BuiltInCategory.INVALID),
            (BuiltInCategory.OST_BridgeFramingCrossBracing, "Cross Bracing", CategoryType.Model, BuiltInCategory.OST_BridgeFraming),
            (BuiltInCategory.OST_BridgeFramingDiaphragms, "Diaphragms", CategoryType.Model, BuiltInCategory.OST_BridgeFraming),
            (BuiltInCategory.OST_BridgeFramingTrusses, "Trusses", CategoryType.Model, BuiltInCategory.OST_BridgeFraming)
        };

        private readonly Dictionary<BuiltInCategory, Category> _all = new Dictionary<BuiltInCategory, Category>();
        private readonly List<Category> _top = new List<Category>();

        /// <summary>
        /// Only the categories listed in the table are built; a Revit document holds many more.
        /// </summary>
        internal Categories(Document document)
        {
            foreach ((BuiltInCategory bic, string name, CategoryType type, BuiltInCategory parentId) in s_table)
            {
                _all.TryGetValue(parentId, out Category parent);
                Category c = new Category(document, bic, name, type);
                _all[bic] = c;
                if (parent == null)
                {
                    _top.Add(c);
                }
                else
                {
                    parent.SubCategories.Add(c);
                }
            }
        }

        // A category the document does not have gives null.
        public Category this[BuiltInCategory categoryId]
        {
            get
            {
                _all.TryGetValue(categoryId, out Category c);
                return c;
            }
        }

        internal Category Find(ElementId id) => _all.Values.FirstOrDefault(c => c.Id == id);

        public IEnumerator GetEnumerator() => _top.GetEnumerator();
    }

    public class CategoryNameMap : IEnumerable
    {
        private readonly SortedDictionary<string, Category> _byName = new SortedDictionary<string, Category>();

        public int Size => _byName.Count;
        public bool IsEmpty => _byName.Count == 0;

        internal void Add(Category category)
        {
            _byName[category.Name] = category;
        }

        public IEnumerator GetEnumerator() => _byName.Values.GetEnumerator();
    }

    public class CategorySet
    {
        private readonly List<Category> _categories = new List<Category>();

        public bool Insert(Category category)
        {
            if (category == null || Contains(category))
            {
                return false;
            }
            _categories.Add(category);
            return true;
        }

        public bool Contains(Category category) => category != null && _categories.Any(c => c.Id == category.Id);
    }
}
