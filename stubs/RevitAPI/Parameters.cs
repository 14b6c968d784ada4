// Stand-in for Revit's API (shared parameter files, definitions and project parameter bindings):
// written from the add-ins' calls. A shared parameter file is kept as Revit's tab-separated text:
// the "*META", "*GROUP" and "*PARAM" table heads, a "META<tab>2<tab>1" row, "GROUP<tab>id<tab>name"
// rows and "PARAM<tab>guid<tab>name<tab>spec<tab>category<tab>group id<tab>..." rows; "#" lines
// are comments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }

        public string TypeId { get; }
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:string.text");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }
        public ForgeTypeId DataType { get; }
        public string Description { get; set; } = string.Empty;
        public bool UserModifiable { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid) : base(name)
        {
            GUID = guid;
        }

        public Guid GUID { get; }
    }

    public class DefinitionFile : IDisposable
    {
        private readonly string _path;

        private DefinitionFile(string path)
        {
            _path = path;
            Groups = new DefinitionGroups(this);
        }

        public DefinitionGroups Groups { get; }

        /// <summary>
        /// Null when the file is missing, lacks the META row or a table head, or holds a line of
        /// another form.
        /// </summary>
        internal static DefinitionFile Open(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var file = new DefinitionFile(path);
            var heads = new HashSet<string>();
            var meta = false;
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                var fields = line.Split('\t');
                if (fields[0] == "*META" || fields[0] == "*GROUP" || fields[0] == "*PARAM")
                {
                    heads.Add(fields[0]);
                    continue;
                }
                if (fields[0] == "META" && heads.Contains("*META"))
                {
                    meta = true;
                    continue;
                }
                if (fields.Length == 3 && fields[0] == "GROUP" && heads.Contains("*GROUP") && int.TryParse(fields[1], out var id))
                {
                    file.Groups.Items.Add(new DefinitionGroup(file, id, fields[2]));
                    continue;
                }
                var group = fields.Length >= 6 && fields[0] == "PARAM" && heads.Contains("*PARAM") ? file.Groups.Items.FirstOrDefault(item => item.Id.ToString() == fields[5]) : null;
                if (group == null || !Guid.TryParse(fields[1], out var guid)) return null;
                group.Definitions.Items.Add(new ExternalDefinition(fields[2], guid));
            }
            return meta && heads.Count == 3 ? file : null;
        }

        internal void Append(string line) { File.AppendAllText(_path, Environment.NewLine + line + Environment.NewLine); }

        public void Dispose() { }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        internal List<DefinitionGroup> Items { get; } = new List<DefinitionGroup>();

        public DefinitionGroup get_Item(string name)
        {
            return Items.FirstOrDefault(group => string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group \"" + name + "\" already exists.");
            var group = new DefinitionGroup(_file, Items.Select(item => item.Id).DefaultIfEmpty().Max() + 1, name);
            _file.Append(string.Join("\t", "GROUP", group.Id.ToString(), name));
            Items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name)
        {
            Id = id;
            Name = name;
            Definitions = new Definitions(file, this);
        }

        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;

        internal Definitions(DefinitionFile file, DefinitionGroup group)
        {
            _file = file;
            _group = group;
        }

        internal List<Definition> Items { get; } = new List<Definition>();

        public Definition get_Item(string name)
        {
            return Items.FirstOrDefault(definition => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A name may be used once in the whole file.
        /// </summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (_file.Groups.Any(group => group.Definitions.get_Item(options.Name) != null))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter \"" + options.Name + "\" already exists in the file.");
            }
            var definition = new ExternalDefinition(options.Name, Guid.NewGuid());
            _file.Append(string.Join("\t", "PARAM", definition.GUID.ToString(), options.Name, options.DataType.TypeId, "", _group.Id.ToString(),
                options.Visible ? "1" : "0", options.Description, options.UserModifiable ? "1" : "0", options.HideWhenNoValue ? "1" : "0"));
            Items.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>
    /// The document's project parameters, keyed by definition name.
    /// </summary>
    public class BindingMap
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, ElementBinding>> _entries = new List<KeyValuePair<Definition, ElementBinding>>();

        internal BindingMap(Document document) { _document = document; }

        public Binding this[Definition key] { get { return FindByName(key?.Name); } }

        public bool Contains(Definition key) { return FindByName(key?.Name) != null; }

        /// <summary>
        /// The groupTypeId argument is ignored here, so nothing records the group the parameter is
        /// shown under, unlike Revit, which places the parameter in that group.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (Contains(key) || !(item is ElementBinding binding)) return false;
            var entry = new KeyValuePair<Definition, ElementBinding>(key, binding);
            _document.RecordChange(() => _entries.Remove(entry));
            _entries.Add(entry);
            return true;
        }

        /// <summary>
        /// The groupTypeId argument is ignored here too, unlike Revit, which moves the parameter to
        /// that group.
        /// </summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            var index = _entries.FindIndex(entry => string.Equals(entry.Key.Name, key?.Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || !(item is ElementBinding binding)) return false;
            var previous = _entries[index];
            _document.RecordChange(() => _entries[index] = previous);
            _entries[index] = new KeyValuePair<Definition, ElementBinding>(previous.Key, binding);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() { return new DefinitionBindingMapIterator(_entries.ToList()); }

        internal ElementBinding FindByName(string name)
        {
            return _entries.FirstOrDefault(entry => string.Equals(entry.Key.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, ElementBinding>> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, ElementBinding>> entries) { _entries = entries; }

        public Definition Key { get { return _entries[_index].Key; } }

        public bool MoveNext() { return ++_index < _entries.Count; }
    }
}
