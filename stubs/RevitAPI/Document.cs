// Stand-in for Revit's Document, Transaction and FilteredElementCollector: Revit can't run here,
// so a model lives in memory and opens from / saves to a JSON file in the stand-in's own format.
//
// Model file format (lengths in feet, angles in radians, ids are whole numbers):
// {
//   "title": "Sample", "activeViewId": 100, "isWorkshared": false,
//   "elements": [ { ... }, ... ]
// }
// Each element:
//   "id", "class" (the Autodesk.Revit.DB class: Level, ViewPlan, ViewSheet, Viewport, ViewFamilyType,
//   ElementType, FamilySymbol, FamilyInstance, Wall, Floor, Ceiling, ModelCurve, ImportInstance,
//   CADLinkType, RevitLinkType, RevitLinkInstance, SketchPlane, Element), "name", "category"
//   (a category name such as "Walls"; any other name makes a category of that name, as a CAD
//   import does), "typeId", "levelId", "ownerViewId" (the element is view-specific when it has
//   one), "uniqueId", "parameters" by name, built-in ones under their Revit names ("Mark",
//   "Comments", "Draw Layer", "Height Offset From Level", "Scope Box", "Sheet Number"):
//     "Mark": "A1"                      a string
//     "Draw Layer": {"int": 1}          an integer
//     "Width": {"double": 0.5}          a length in feet
//     "Scope Box": {"id": 12}           an element id
//     any of them with "readOnly": true
//   and what a class needs:
//     "elevation" (Level); "viewType", "isTemplate", "templateId" (views); "viewFamily"
//     (ViewFamilyType); "familyName" (element types); "isLinked" (ImportInstance); "path" (CADLinkType,
//     RevitLinkType: the linked file, relative to the model file); "origin" [x,y,z] and "rotation"
//     (placement of ImportInstance and RevitLinkInstance); "point" [x,y,z] and "rotation"
//     (LocationPoint); "curve" [[x,y,z],[x,y,z]] (LocationCurve); "box" [[min],[max]] (bounding box);
//     "viewId" (Viewport); "creator" (who made the element, in a workshared model).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly Dictionary<string, Category> _categories = new Dictionary<string, Category>();
        private readonly Dictionary<string, Document> _links = new Dictionary<string, Document>();
        private Dictionary<string, object> _data;
        private long _nextId;

        internal bool InTransaction { get; set; }
        public string PathName { get; private set; }
        public string Title => _data.TryGetValue("title", out object t) ? (string)t : Path.GetFileNameWithoutExtension(PathName);
        public bool IsWorkshared => _data.TryGetValue("isWorkshared", out object w) && (bool)w;
        public Creation.Document Create => new Creation.Document(this);
        public View ActiveView
        {
            get => GetElement(new ElementId(Convert.ToInt64(_data["activeViewId"]))) as View;
            internal set => _data["activeViewId"] = value.Id.Value;
        }

        internal static Document Open(string path)
        {
            var doc = new Document { PathName = Path.GetFullPath(path) };
            doc._data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            foreach (Dictionary<string, object> data in (IList)doc._data["elements"])
            {
                string cls = (string)data["class"];
                Type type = typeof(Element).Assembly.GetType("Autodesk.Revit.DB." + cls) ?? throw new InvalidDataException("Unknown class " + cls);
                doc.Add((Element)Activator.CreateInstance(type, true), data);
            }
            return doc;
        }

        public void Save()
        {
            _data["elements"] = _elements.Values.OrderBy(e => e.Id.Value).Select(e => e.ToData()).ToList();
            File.WriteAllText(PathName, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(_data));
        }

        private void Add(Element element, Dictionary<string, object> data)
        {
            element.Attach(this, data);
            _elements[element.Id.Value] = element;
            _nextId = Math.Max(_nextId, element.Id.Value + 1);
        }

        // Creates an element of the given class as a Revit creation method does.
        internal T NewElement<T>(Dictionary<string, object> data) where T : Element, new()
        {
            CheckTransaction();
            data["id"] = _nextId;
            data["class"] = typeof(T).Name;
            var element = new T();
            Add(element, data);
            return element;
        }

        internal void CheckTransaction()
        {
            if (!InTransaction)
                throw new ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal IEnumerable<Element> Elements => _elements.Values.OrderBy(e => e.Id.Value);

        internal Category GetCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_categories.TryGetValue(name, out Category cat))
            {
                cat = new Category(name, Category.BuiltInByName(name));
                _categories[name] = cat;
            }
            return cat;
        }

        internal Document OpenLink(string relativePath)
        {
            string path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(PathName), relativePath));
            if (!File.Exists(path)) return null;
            if (!_links.TryGetValue(path, out Document link)) _links[path] = link = Open(path);
            return link;
        }

        public Element GetElement(ElementId id)
        {
            return id != null && _elements.TryGetValue(id.Value, out Element e) ? e : null;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckTransaction();
            if (!_elements.ContainsKey(elementId.Value))
                throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
            var deleted = new List<ElementId> { elementId };
            _elements.Remove(elementId.Value);
            // Elements owned by a deleted view (or sheet) and viewports showing it go with it.
            foreach (Element dependent in _elements.Values.Where(e => e.OwnerViewId == elementId || (e as Viewport)?.ViewId == elementId).ToList())
                if (_elements.ContainsKey(dependent.Id.Value)) deleted.AddRange(Delete(dependent.Id));
            return deleted;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            _doc = document;
        }

        public TransactionStatus Start()
        {
            if (_doc.InTransaction) throw new InvalidOperationException("A transaction is already started.");
            _doc.InTransaction = true;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _doc.InTransaction = false;
            return _status = TransactionStatus.Committed;
        }

        // Revit rolls back a transaction that is disposed while still started. The stand-in keeps
        // no undo history, so only the transaction ends here.
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) _doc.InTransaction = false;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        // Elements in a view: those the view owns, and model elements on its level or on none.
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            View view = (View)document.GetElement(viewId);
            ElementId levelId = (view as ViewPlan)?.GenLevel?.Id;
            _elements = document.Elements.Where(e => !(e is ElementType) && !(e is View) && (e.OwnerViewId == viewId
                || (!e.ViewSpecific && (e.LevelId == ElementId.InvalidElementId || e.LevelId == levelId))));
        }

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public IList<Element> ToElements() => _elements.ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class NamingUtils
    {
        public static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(@"\:{}[]|;<>?`~".ToCharArray()) < 0;
        }
    }

    public class WorksharingTooltipInfo
    {
        public string Creator { get; internal set; }
    }

    public static class WorksharingUtils
    {
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
        {
            if (!document.IsWorkshared) throw new ArgumentException("The document is not workshared.", nameof(document));
            Element e = document.GetElement(elementId);
            return new WorksharingTooltipInfo { Creator = e.Str("creator") };
        }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public class ExternalFileReference
    {
        private readonly string _path;
        internal ExternalFileReference(string path) { _path = path; }
        public ModelPath GetAbsolutePath() => new ModelPath(_path);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            var result = new ModelCurveArray();
            foreach (Curve curve in curves)
            {
                result.Append(_doc.NewElement<ModelCurve>(new Dictionary<string, object>
                {
                    ["category"] = "<Room Separation>",
                    ["levelId"] = sketchPlane.LevelId.Value,
                    ["curve"] = new[] { Element.ToArray(curve.GetEndPoint(0)), Element.ToArray(curve.GetEndPoint(1)) },
                    ["parameters"] = new Dictionary<string, object> { ["Comments"] = "", ["Mark"] = "" },
                }));
            }
            return result;
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}
