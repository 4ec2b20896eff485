// Stand-in for Revit's element, id, category and parameter types: plain bodies on the in-memory
// model that Document.cs reads and writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>
    /// This stub's set has no way to add an element, so it always enumerates nothing, unlike
    /// Revit's ElementSet, which has Insert and Size.
    /// </summary>
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Element
    {
        internal Dictionary<string, object> Data;
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public Document Document { get; private set; }
        public ElementId Id => new ElementId(Convert.ToInt64(Data["id"]));
        /// <summary>
        /// When no stored unique id exists, this stub builds one from the document title and the id
        /// padded to eight decimal digits, for example "Model-00000042" for id 42, which is not the
        /// GUID-based string Revit gives.
        /// </summary>
        public string UniqueId => Str("uniqueId") ?? $"{Document.Title}-{Id.Value:D8}";
        public Category Category => Document.GetCategory(Str("category"));
        public ElementId LevelId => IdOf("levelId");
        public ElementId OwnerViewId => IdOf("ownerViewId");
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId GetTypeId() => IdOf("typeId");

        public virtual string Name
        {
            // An unnamed instance is called by its type's name, as in Revit.
            get => Str("name") ?? Document.GetElement(GetTypeId())?.Name ?? "";
            set
            {
                Document.CheckTransaction();
                CheckName(value);
                Data["name"] = value;
            }
        }

        // Each class refuses the names Revit refuses for it.
        internal virtual void CheckName(string name)
        {
            if (!NamingUtils.IsValidName(name)) throw new ArgumentException("The name is invalid.", nameof(name));
        }

        public ParameterSet Parameters
        {
            get
            {
                var set = new ParameterSet();
                foreach (Parameter p in _parameters) set.Insert(p);
                return set;
            }
        }

        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();
        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        /// <summary>
        /// This stub finds a built-in parameter only by its display name from the table below, so
        /// only those six can be found, any other gives null, and a parameter that merely has the
        /// same name (such as one called "Mark") is returned; Revit matches by the built-in id
        /// itself.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) => LookupParameter(Parameter.NameOf(parameterId));

        public Location Location
        {
            get
            {
                if (Data.ContainsKey("curve"))
                {
                    var ends = (IList)Data["curve"];
                    return new LocationCurve(Line.CreateBound(ToXYZ(ends[0]), ToXYZ(ends[1])));
                }
                return Data.ContainsKey("point") ? new LocationPoint(ToXYZ(Data["point"]), Num("rotation")) : null;
            }
        }

        /// <summary>
        /// The view argument is ignored and the box is the stored model box for any view, whereas
        /// Revit gives the box as seen in the given view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (!Data.ContainsKey("box")) return null;
            var corners = (IList)Data["box"];
            return new BoundingBoxXYZ { Min = ToXYZ(corners[0]), Max = ToXYZ(corners[1]) };
        }

        internal void Attach(Document document, Dictionary<string, object> data)
        {
            Document = document;
            Data = data;
            if (data.TryGetValue("parameters", out object parameters))
                foreach (KeyValuePair<string, object> p in (IDictionary<string, object>)parameters)
                    _parameters.Add(Parameter.FromData(this, p.Key, p.Value));
            OnAttached();
        }

        internal virtual void OnAttached() { }

        internal void AddParameter(Parameter parameter) => _parameters.Add(parameter);

        internal Dictionary<string, object> ToData()
        {
            var parameters = _parameters.Where(p => !p.Derived).ToDictionary(p => p.Definition.Name, p => p.ToData());
            if (parameters.Count > 0) Data["parameters"] = parameters;
            return Data;
        }

        internal string Str(string key) => Data.TryGetValue(key, out object v) ? v as string : null;
        internal double Num(string key) => Data.TryGetValue(key, out object v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;
        internal bool Flag(string key) => Data.TryGetValue(key, out object v) && (bool)v;
        internal ElementId IdOf(string key) => Data.TryGetValue(key, out object v) && v != null ? new ElementId(Convert.ToInt64(v)) : ElementId.InvalidElementId;

        internal static XYZ ToXYZ(object value)
        {
            var c = (IList)value;
            return new XYZ(Convert.ToDouble(c[0], CultureInfo.InvariantCulture), Convert.ToDouble(c[1], CultureInfo.InvariantCulture), Convert.ToDouble(c[2], CultureInfo.InvariantCulture));
        }

        internal static double[] ToArray(XYZ p) => new[] { p.X, p.Y, p.Z };
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items = new List<Parameter>();
        public bool Insert(Parameter item) { _items.Add(item); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Category
    {
        private static readonly Dictionary<string, BuiltInCategory> BuiltInNames = new Dictionary<string, BuiltInCategory>
        {
            ["Walls"] = BuiltInCategory.OST_Walls,
            ["Floors"] = BuiltInCategory.OST_Floors,
            ["Ceilings"] = BuiltInCategory.OST_Ceilings,
            ["Doors"] = BuiltInCategory.OST_Doors,
            ["Columns"] = BuiltInCategory.OST_Columns,
            ["Structural Columns"] = BuiltInCategory.OST_StructuralColumns,
            ["Structural Framing"] = BuiltInCategory.OST_StructuralFraming,
            ["Lines"] = BuiltInCategory.OST_Lines,
            ["<Room Separation>"] = BuiltInCategory.OST_RoomSeparationLines,
            ["Railings"] = BuiltInCategory.OST_StairsRailing,
            ["Generic Models"] = BuiltInCategory.OST_GenericModel,
            ["Scope Boxes"] = BuiltInCategory.OST_VolumeOfInterest,
            ["Title Blocks"] = BuiltInCategory.OST_TitleBlocks,
            ["Levels"] = BuiltInCategory.OST_Levels,
            ["Views"] = BuiltInCategory.OST_Views,
            ["Sheets"] = BuiltInCategory.OST_Sheets,
            ["Viewports"] = BuiltInCategory.OST_Viewports,
            ["RVT Links"] = BuiltInCategory.OST_RvtLinks,
        };
        private static long _nextCustomId = 1000000;

        internal Category(string name, BuiltInCategory builtIn)
        {
            Name = name;
            BuiltInCategory = builtIn;
            // A category made for an import gets an id of its own, as Revit gives it an element.
            Id = builtIn != BuiltInCategory.INVALID ? new ElementId(builtIn) : new ElementId(_nextCustomId++);
        }

        internal static BuiltInCategory BuiltInByName(string name) => BuiltInNames.TryGetValue(name, out BuiltInCategory c) ? c : BuiltInCategory.INVALID;

        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Ceilings = -2000038,
        OST_Doors = -2000023,
        OST_Columns = -2000100,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_Lines = -2000051,
        OST_RoomSeparationLines = -2000066,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_VolumeOfInterest = -2006000,
        OST_TitleBlocks = -2000280,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_Sheets = -2003100,
        OST_Viewports = -2000510,
        OST_RvtLinks = -2001352,
    }

    public enum BuiltInParameter
    {
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        IMPORT_BACKGROUND = -1002404,
        CEILING_HEIGHTABOVELEVEL_PARAM = -1007600,
        VIEWER_VOLUME_OF_INTEREST_CROP = -1006960,
        SHEET_NUMBER = -1007401,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        private static readonly Dictionary<BuiltInParameter, string> BuiltInNames = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ALL_MODEL_MARK] = "Mark",
            [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments",
            [BuiltInParameter.IMPORT_BACKGROUND] = "Draw Layer",
            [BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM] = "Height Offset From Level",
            [BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP] = "Scope Box",
            [BuiltInParameter.SHEET_NUMBER] = "Sheet Number",
        };

        private readonly Element _owner;
        private object _value;
        private readonly Func<object> _derivedValue;

        internal Parameter(Element owner, string name, StorageType storageType, object value, bool readOnly, Func<object> derivedValue = null)
        {
            _owner = owner;
            Definition = new Definition(name);
            StorageType = storageType;
            _value = value;
            IsReadOnly = readOnly;
            _derivedValue = derivedValue;
        }

        internal static string NameOf(BuiltInParameter id) => BuiltInNames.TryGetValue(id, out string name) ? name : null;

        internal static Parameter FromData(Element owner, string name, object data)
        {
            if (data is string s) return new Parameter(owner, name, StorageType.String, s, false);
            var d = (IDictionary<string, object>)data;
            bool readOnly = d.TryGetValue("readOnly", out object r) && (bool)r;
            if (d.TryGetValue("int", out object i)) return new Parameter(owner, name, StorageType.Integer, Convert.ToInt32(i), readOnly);
            if (d.TryGetValue("double", out object x)) return new Parameter(owner, name, StorageType.Double, Convert.ToDouble(x, CultureInfo.InvariantCulture), readOnly);
            if (d.TryGetValue("id", out object id)) return new Parameter(owner, name, StorageType.ElementId, new ElementId(Convert.ToInt64(id)), readOnly);
            return new Parameter(owner, name, StorageType.String, d.TryGetValue("string", out object v) ? v : null, readOnly);
        }

        internal bool Derived => _derivedValue != null;

        internal object ToData()
        {
            if (StorageType == StorageType.String && !IsReadOnly) return _value ?? "";
            var d = new Dictionary<string, object>();
            switch (StorageType)
            {
                case StorageType.Integer: d["int"] = _value; break;
                case StorageType.Double: d["double"] = _value; break;
                case StorageType.ElementId: d["id"] = ((ElementId)_value).Value; break;
                default: d["string"] = _value; break;
            }
            if (IsReadOnly) d["readOnly"] = true;
            return d;
        }

        private object Value => _derivedValue != null ? _derivedValue() : _value;

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => Value != null && (StorageType != StorageType.String || (string)Value != "");

        public string AsString() => StorageType == StorageType.String ? (string)Value : null;
        public int AsInteger() => StorageType == StorageType.Integer ? (int)Value : 0;
        public double AsDouble() => StorageType == StorageType.Double ? (double)Value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)Value : ElementId.InvalidElementId;

        // Lengths are shown in millimetres, the model's display unit.
        public string AsValueString()
        {
            switch (StorageType)
            {
                // Every double is taken as feet and shown in millimetres with at most two
                // decimals: 1.5 gives 1.5 × 304.8 = 457.2, shown as "457.2". Revit formats by the
                // parameter's spec and the document's unit settings, so a non-length double would
                // read differently there.
                case StorageType.Double: return (AsDouble() * 304.8).ToString("0.##", CultureInfo.InvariantCulture);
                case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId: return _owner.Document.GetElement(AsElementId())?.Name ?? "";
                default: return AsString();
            }
        }

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType type, object value)
        {
            _owner.Document.CheckTransaction();
            if (IsReadOnly) throw new InvalidOperationException($"The parameter '{Definition.Name}' is read-only.");
            if (type != StorageType) throw new InvalidOperationException($"The parameter '{Definition.Name}' does not store a {type}.");
            _value = value;
            return true;
        }
    }
}
