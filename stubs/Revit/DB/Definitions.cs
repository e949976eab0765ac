// Stand-in for the Revit API (Autodesk.Revit.DB): the shared parameter file with its groups and external definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    // The file is tab-separated text: a *META header, then GROUP lines (id, name) and PARAM lines
    // (guid, name, data type, data category, group id, visible, description, user modifiable, hide when no value).
    public class DefinitionFile
    {
        private DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
        }

        internal string Filename { get; }
        public DefinitionGroups Groups { get; }

        // Null when the file is not a shared parameter file; an empty file opens as an empty definition file.
        internal static DefinitionFile Open(string filename)
        {
            DefinitionFile file = new DefinitionFile(filename);
            string[] lines = File.ReadAllLines(filename).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToArray();
            if (lines.Length == 0)
            {
                return file;
            }
            if (!lines[0].StartsWith("*META"))
            {
                return null;
            }
            Dictionary<string, DefinitionGroup> byId = new Dictionary<string, DefinitionGroup>();
            foreach (string[] f in lines.Select(l => l.Split('\t')))
            {
                if (f[0] == "GROUP" && f.Length >= 3)
                {
                    byId[f[1]] = file.Groups.Add(f[2]);
                }
                else if (f[0] == "PARAM" && f.Length >= 6 && byId.TryGetValue(f[5], out DefinitionGroup group))
                {
                    group.Definitions.Add(new ExternalDefinition(f[2], new ForgeTypeId("spec:" + f[3].ToLowerInvariant()), Guid.Parse(f[1]))
                    {
                        Visible = Field(f, 6) != "0",
                        Description = Field(f, 7),
                        UserModifiable = Field(f, 8) != "0",
                        HideWhenNoValue = Field(f, 9) == "1"
                    });
                }
            }
            return file;
        }

        private static string Field(string[] fields, int index) => index < fields.Length ? fields[index] : "";

        // A name fits in a field of the file.
        internal static bool IsValidName(string name) => !string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0;

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            text.Append("# This is a shared parameter file.\r\n# Do not edit manually.\r\n");
            text.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            text.Append("*GROUP\tID\tNAME\r\n");
            List<DefinitionGroup> groups = Groups.ToList();
            for (int i = 0; i < groups.Count; i++)
            {
                text.Append($"GROUP\t{i + 1}\t{groups[i].Name}\r\n");
            }
            text.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            for (int i = 0; i < groups.Count; i++)
            {
                foreach (ExternalDefinition d in groups[i].Definitions)
                {
                    string type = d.GetDataType().TypeId.Substring("spec:".Length).ToUpperInvariant();
                    text.Append($"PARAM\t{d.GUID}\t{d.Name}\t{type}\t\t{i + 1}\t{(d.Visible ? 1 : 0)}\t{d.Description}\t{(d.UserModifiable ? 1 : 0)}\t{(d.HideWhenNoValue ? 1 : 0)}\r\n");
                }
            }
            File.WriteAllText(Filename, text.ToString());
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file)
        {
            _file = file;
        }

        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        internal DefinitionGroup Add(string name)
        {
            DefinitionGroup group = new DefinitionGroup(_file, name);
            _groups.Add(group);
            return group;
        }

        public DefinitionGroup Create(string name)
        {
            if (!DefinitionFile.IsValidName(name) || this[name] != null)
            {
                throw new ArgumentException("The group name is empty, invalid or already in use.", nameof(name));
            }
            DefinitionGroup group = Add(name);
            _file.Save();
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly List<Definition> _definitions = new List<Definition>();

        internal Definitions(DefinitionFile file)
        {
            _file = file;
        }

        public Definition this[string name] => _definitions.FirstOrDefault(d => d.Name == name);

        internal void Add(Definition definition)
        {
            _definitions.Add(definition);
        }

        // The name must be new in the group and the GUID new in the file.
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            Guid guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (!DefinitionFile.IsValidName(options.Name) || this[options.Name] != null
                || _file.Groups.SelectMany(g => g.Definitions).Any(d => d.SharedGuid == guid))
            {
                throw new ArgumentException("The definition name is invalid or in use, or the GUID is in use.", nameof(options));
            }
            ExternalDefinition definition = new ExternalDefinition(options.Name, options.Type, guid)
            {
                Visible = options.Visible,
                Description = options.Description ?? "",
                UserModifiable = options.UserModifiable,
                HideWhenNoValue = options.HideWhenNoValue
            };
            _definitions.Add(definition);
            _file.Save();
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) : base(name, spec, guid)
        {
        }

        public Guid GUID => SharedGuid;
        internal bool Visible { get; set; }
        internal string Description { get; set; }
        internal bool UserModifiable { get; set; }
        internal bool HideWhenNoValue { get; set; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; }
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
        public string Description { get; set; } = "";
    }
}
