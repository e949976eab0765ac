// Stand-in for the Revit API (Autodesk.Revit.DB): parameters, definitions, shared parameter elements and bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        FAMILY_CAN_HOST_REBAR = -1001000
    }

    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, Definition definition)
        {
            Element = element;
            Definition = definition;
        }

        internal Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType => SpecTypeId.StorageOf(Definition.GetDataType());
        public bool IsShared => Definition.SharedGuid != Guid.Empty;
        // No parameter made here is read-only.
        public bool IsReadOnly => false;
        public bool HasValue => _value != null;
        public Guid GUID => IsShared ? Definition.SharedGuid : throw new InvalidOperationException("The parameter is not a shared parameter.");

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => _value is double d ? d : 0;
        public int AsInteger() => _value is int i ? i : 0;
        /// <summary>
        /// This method is internal here, whereas AsElementId is public on Revit's Parameter.
        /// </summary>
        internal ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public bool ClearValue() => SetRaw(null);

        private bool SetValue(StorageType type, object value) => type == StorageType && SetRaw(value);

        /// <summary>
        /// No open transaction or read-only check is made before the value changes, whereas Revit
        /// throws when a parameter is modified outside a transaction.
        /// </summary>
        private bool SetRaw(object value)
        {
            object old = _value;
            _value = value;
            Element.Document?.LogUndo(() => _value = old);
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            _parameters = parameters.ToList();
        }

        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(_parameters);

        public IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }

    public class ParameterSetIterator
    {
        private readonly List<Parameter> _parameters;
        private int _index = -1;

        internal ParameterSetIterator(List<Parameter> parameters)
        {
            _parameters = parameters;
        }

        public object Current => _parameters[_index];

        public bool MoveNext() => ++_index < _parameters.Count;

        public void Reset()
        {
            _index = -1;
        }
    }

    public abstract class Definition
    {
        private readonly ForgeTypeId _spec;

        internal Definition(string name, ForgeTypeId spec, Guid sharedGuid)
        {
            Name = name;
            _spec = spec;
            SharedGuid = sharedGuid;
        }

        public string Name { get; }
        internal Guid SharedGuid { get; }
        internal ForgeTypeId Group { get; set; } = GroupTypeId.General;

        public ForgeTypeId GetDataType() => _spec;
        public ForgeTypeId GetGroupTypeId() => Group;

        // The same definition, or one of the same shared parameter.
        internal bool Is(Definition other) => other == this || (other.SharedGuid != Guid.Empty && other.SharedGuid == SharedGuid);
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId spec, Guid sharedGuid, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
            : base(name, spec, sharedGuid)
        {
            BuiltInParameter = builtInParameter;
        }

        /// <summary>
        /// This property is internal here, whereas Revit's InternalDefinition exposes
        /// BuiltInParameter publicly.
        /// </summary>
        internal BuiltInParameter BuiltInParameter { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    }

    public class SharedParameterElement : Element
    {
        private InternalDefinition _definition;
        private bool _hideWhenNoValue;

        public Guid GuidValue => _definition.SharedGuid;

        public InternalDefinition GetDefinition() => _definition;

        public bool ShouldHideWhenNoValue() => _hideWhenNoValue;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);

        // The document's element for a shared parameter, made the first time its definition is bound.
        internal static SharedParameterElement Obtain(Document document, ExternalDefinition definition)
        {
            SharedParameterElement e = Lookup(document, definition.GUID);
            if (e == null)
            {
                InternalDefinition d = new InternalDefinition(definition.Name, definition.GetDataType(), definition.GUID);
                e = document.AddElement(new SharedParameterElement { Name = definition.Name, _definition = d, _hideWhenNoValue = definition.HideWhenNoValue });
                d.Id = e.Id;
            }
            return e;
        }
    }

    public class Binding
    {
    }

    public class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories)
        {
            Categories = categories;
        }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        internal InstanceBinding(CategorySet categories) : base(categories)
        {
        }
    }

    public class BindingMap
    {
        internal class Entry
        {
            public InternalDefinition Definition;
            public Binding Binding;
        }

        private readonly Document _document;
        private readonly List<Entry> _entries = new List<Entry>();

        internal BindingMap(Document document)
        {
            _document = document;
        }

        internal IEnumerable<Entry> Entries => _entries;

        private Entry Find(Definition definition) => _entries.FirstOrDefault(e => e.Definition.Is(definition));

        public bool Insert(Definition definition, Binding binding) => Insert(definition, binding, GroupTypeId.General);

        // A definition already bound keeps its binding.
        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (Find(definition) != null)
            {
                return false;
            }
            InternalDefinition internalDefinition = definition is ExternalDefinition external
                ? SharedParameterElement.Obtain(_document, external).GetDefinition()
                : (InternalDefinition)definition;
            internalDefinition.Group = groupTypeId;
            Entry entry = new Entry { Definition = internalDefinition, Binding = binding };
            _entries.Add(entry);
            _document.LogUndo(() => _entries.Remove(entry));
            return true;
        }

        public bool Remove(Definition definition)
        {
            Entry entry = Find(definition);
            if (entry == null)
            {
                return false;
            }
            int index = _entries.IndexOf(entry);
            _entries.RemoveAt(index);
            _document.LogUndo(() => _entries.Insert(index, entry));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<BindingMap.Entry> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<BindingMap.Entry> entries)
        {
            _entries = entries;
        }

        public Definition Key => _entries[_index].Definition;
        public object Current => _entries[_index].Binding;

        public bool MoveNext() => ++_index < _entries.Count;

        public void Reset()
        {
            _index = -1;
        }
    }
}
