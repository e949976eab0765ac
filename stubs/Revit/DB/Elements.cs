// Stand-in for the Revit API (Autodesk.Revit.DB): element ids, the element base class and the plain element kinds.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public ElementId(BuiltInCategory category) : this((int)category)
        {
        }

        internal int IntegerValue { get; }

        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ElementSet
    {
    }

    public partial class Element
    {
        // Own parameters (built-in ones and a family type's); bound shared parameters are added per binding.
        internal readonly List<Parameter> OwnParameters = new List<Parameter>();
        private readonly Dictionary<Guid, Parameter> _boundParameters = new Dictionary<Guid, Parameter>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = "";
        public Category Category { get; internal set; }
        public bool Pinned { get; set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        internal bool IsDeleted { get; set; }

        public ParameterSet Parameters => new ParameterSet(AllParameters());

        internal IEnumerable<Parameter> AllParameters()
        {
            foreach (Parameter p in OwnParameters)
            {
                yield return p;
            }
            if (Document == null || Category == null)
            {
                yield break;
            }
            foreach (BindingMap.Entry entry in Document.ParameterBindings.Entries.ToList())
            {
                if (entry.Binding is ElementBinding eb && eb.Categories.Contains(Category))
                {
                    if (!_boundParameters.TryGetValue(entry.Definition.SharedGuid, out Parameter p))
                    {
                        p = new Parameter(this, entry.Definition);
                        _boundParameters[entry.Definition.SharedGuid] = p;
                    }
                    yield return p;
                }
            }
        }

        public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetParameters(string name) => AllParameters().Where(p => p.Definition.Name == name).ToList();

        public Parameter get_Parameter(Definition definition)
        {
            if (definition == null)
            {
                return null;
            }
            return AllParameters().FirstOrDefault(p => p.Definition.Is(definition));
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            OwnParameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        // Adds an own parameter (built-in or family) of the given spec.
        internal Parameter AddParameter(Definition definition)
        {
            Parameter p = new Parameter(this, definition);
            OwnParameters.Add(p);
            return p;
        }

        public Entity GetEntity(Schema schema)
        {
            if (schema != null && _entities.TryGetValue(schema.GUID, out Entity e))
            {
                return new Entity(e);
            }
            return new Entity();
        }

        public void SetEntity(Entity entity)
        {
            Guid key = entity.Schema.GUID;
            bool had = _entities.TryGetValue(key, out Entity old);
            _entities[key] = new Entity(entity);
            Document?.LogUndo(() =>
            {
                if (had)
                {
                    _entities[key] = old;
                }
                else
                {
                    _entities.Remove(key);
                }
            });
        }

        internal IEnumerable<Entity> Entities => _entities.Values;
    }

    public class ElementType : Element
    {
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public class ProjectInfo : Element
    {
    }

    public class GraphicsStyle : Element
    {
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
        }
    }

    public class Material : Element
    {
        public int Transparency { get; set; }
        public Color Color { get; set; }

        public static ElementId Create(Document document, string name)
        {
            if (new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => m.Name == name))
            {
                throw new ArgumentException("The name is already in use for a material.", nameof(name));
            }
            Material m = new Material { Name = name, Category = document.Settings.Categories[BuiltInCategory.OST_Materials] };
            return document.AddElement(m).Id;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    // The add-in imports this namespace without naming a type from it.
    public enum RoomTagType
    {
        Default
    }
}
