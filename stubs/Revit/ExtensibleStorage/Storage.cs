// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered process-wide and entities stored on elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public,
        Vendor,
        Application
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> s_registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();

        private Schema(Guid guid)
        {
            GUID = guid;
        }

        public Guid GUID { get; }
        internal string SchemaName { get; private set; }

        public static Schema Lookup(Guid guid)
        {
            lock (s_registry)
            {
                s_registry.TryGetValue(guid, out Schema schema);
                return schema;
            }
        }

        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

        internal static Schema Register(SchemaBuilder builder)
        {
            lock (s_registry)
            {
                if (s_registry.ContainsKey(builder.Guid))
                {
                    throw new InvalidOperationException("A schema with this GUID already exists.");
                }
                Schema schema = new Schema(builder.Guid) { SchemaName = builder.Name };
                foreach (FieldBuilder f in builder.Fields)
                {
                    schema._fields.Add(new Field(schema, f.Name, f.KeyType, f.ValueType));
                }
                s_registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        internal readonly List<FieldBuilder> Fields = new List<FieldBuilder>();

        public SchemaBuilder(Guid guid)
        {
            Guid = guid;
        }

        internal Guid Guid { get; }
        internal string Name { get; private set; } = "";

        public SchemaBuilder SetSchemaName(string name)
        {
            Name = name;
            return this;
        }

        // Access levels are not enforced here.
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;

        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        /// <summary>
        /// Any field type is accepted here, whereas Revit throws for a type its storage does not
        /// support.
        /// </summary>
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => AddField(fieldName, null, fieldType);

        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => AddField(fieldName, keyType, valueType);

        private FieldBuilder AddField(string name, Type keyType, Type valueType)
        {
            if (string.IsNullOrEmpty(name) || Fields.Any(f => f.Name == name))
            {
                throw new ArgumentException("The field name is empty or already used.", nameof(name));
            }
            FieldBuilder field = new FieldBuilder(name, keyType, valueType);
            Fields.Add(field);
            return field;
        }

        public Schema Finish() => Schema.Register(this);
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type keyType, Type valueType)
        {
            Name = name;
            KeyType = keyType;
            ValueType = valueType;
        }

        internal string Name { get; }
        internal Type KeyType { get; }
        internal Type ValueType { get; }

        /// <summary>
        /// The text is dropped here; Revit keeps it as the field's documentation.
        /// </summary>
        public FieldBuilder SetDocumentation(string documentation) => this;
    }

    public class Field
    {
        internal Field(Schema schema, string name, Type keyType, Type valueType)
        {
            Schema = schema;
            FieldName = name;
            KeyType = keyType;
            ValueType = valueType;
        }

        internal Schema Schema { get; }
        internal string FieldName { get; }
        internal Type KeyType { get; }
        internal Type ValueType { get; }

        // The type Get and Set take: the value type, or IDictionary<key, value> for a map field.
        internal Type AccessType => KeyType == null ? ValueType : typeof(IDictionary<,>).MakeGenericType(KeyType, ValueType);
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        // An invalid entity: what GetEntity returns when an element has none for the schema.
        internal Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        }

        internal Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (KeyValuePair<string, object> v in other._values)
            {
                _values[v.Key] = Copy(v.Value);
            }
        }

        public Schema Schema { get; }
        internal IReadOnlyDictionary<string, object> Values => _values;
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;

        public T Get<T>(Field field) => Get<T>(field, UnitTypeId.General);

        public T Get<T>(Field field, DisplayUnitType unit) => Get<T>(field, UnitTypeId.General);

        /// <summary>
        /// The unit is ignored, so a value comes back exactly as stored; Revit converts a
        /// floating-point field's value from internal units into the given unit.
        /// </summary>
        public T Get<T>(Field field, ForgeTypeId unit)
        {
            Check<T>(field);
            if (_values.TryGetValue(field.FieldName, out object value))
            {
                return (T)Copy(value);
            }
            if (field.KeyType != null)
            {
                return (T)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            }
            return typeof(T) == typeof(string) ? (T)(object)"" : default;
        }

        public void Set<T>(Field field, T value) => Set(field, value, UnitTypeId.General);

        public void Set<T>(Field field, T value, DisplayUnitType unit) => Set(field, value, UnitTypeId.General);

        /// <summary>
        /// The unit is ignored here too; Revit converts the value into internal units before
        /// storing it.
        /// </summary>
        public void Set<T>(Field field, T value, ForgeTypeId unit)
        {
            Check<T>(field);
            _values[field.FieldName] = Copy(value);
        }

        private void Check<T>(Field field)
        {
            if (Schema == null || field == null || field.Schema != Schema)
            {
                throw new ArgumentException("The field does not belong to the entity's schema.", nameof(field));
            }
            if (typeof(T) != field.AccessType)
            {
                throw new InvalidOperationException($"The field {field.FieldName} holds {field.AccessType.Name}, not {typeof(T).Name}.");
            }
        }

        // Maps are kept as copies, so later changes to the caller's dictionary do not reach the stored value.
        private static object Copy(object value)
        {
            if (value == null || !value.GetType().IsGenericType || !(value is System.Collections.IDictionary map))
            {
                return value;
            }
            System.Collections.IDictionary copy = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(value.GetType().GetGenericArguments()));
            foreach (System.Collections.DictionaryEntry e in map)
            {
                copy[e.Key] = e.Value;
            }
            return copy;
        }
    }
}
