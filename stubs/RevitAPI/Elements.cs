// Stand-in for the Revit element classes that the add-in reads and creates; each keeps its values
// in the model file's fields (see Document.cs) and refuses what Revit refuses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        public string FamilyName => Str("familyName") ?? "";

        // Revit refuses a type name that another type of the same family already has.
        internal override void CheckName(string name)
        {
            base.CheckName(name);
            if (new FilteredElementCollector(Document).OfClass(GetType()).Any(e => e.Id != Id && ((ElementType)e).FamilyName == FamilyName && e.Name == name))
                throw new ArgumentException($"The name \"{name}\" is already in use.", nameof(name));
        }

        internal override void OnAttached()
        {
            if (LookupParameter("Type Name") == null)
                AddParameter(new Parameter(this, "Type Name", StorageType.String, null, true, () => Name));
        }
    }

    public class FamilySymbol : ElementType { }

    public class Instance : Element
    {
        /// <summary>
        /// The transform here holds only a stored rotation about Z and an origin, with no tilt or
        /// mirroring. A Revit instance's total transform can hold any rotation, and it is mirrored
        /// when the instance is.
        /// </summary>
        public Transform GetTotalTransform()
        {
            Transform t = Transform.CreateRotation(XYZ.BasisZ, Num("rotation"));
            t.Origin = Data.ContainsKey("origin") ? ToXYZ(Data["origin"]) : XYZ.Zero;
            return t;
        }
    }

    public class FamilyInstance : Instance { }
    public class Wall : Element { }
    public class Floor : Element { }
    public class Ceiling : Element { }

    public class ImportInstance : Instance
    {
        public bool IsLinked => Flag("isLinked");
    }

    public class CADLinkType : ElementType
    {
        public ExternalFileReference GetExternalFileReference()
        {
            string dir = System.IO.Path.GetDirectoryName(Document.PathName);
            return new ExternalFileReference(System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, Str("path"))));
        }
    }

    public class RevitLinkType : ElementType { }

    public class RevitLinkInstance : Instance
    {
        public Document GetLinkDocument()
        {
            var type = Document.GetElement(GetTypeId()) as RevitLinkType;
            return type == null ? null : Document.OpenLink(type.Str("path"));
        }
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;
    }

    public class ModelCurve : CurveElement { }

    public class SketchPlane : Element
    {
        public static SketchPlane Create(Document document, ElementId levelId)
        {
            return document.NewElement<SketchPlane>(new Dictionary<string, object> { ["levelId"] = levelId.Value });
        }
    }

    public class Level : Element
    {
        public double Elevation => Num("elevation");
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, DrawingSheet, Section }
    public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, Elevation, ThreeDimensional, Sheet, Section }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily => (ViewFamily)Enum.Parse(typeof(ViewFamily), Str("viewFamily"));
    }

    public class View : Element
    {
        public ViewType ViewType => (ViewType)Enum.Parse(typeof(ViewType), Str("viewType") ?? "Undefined");
        public bool IsTemplate => Flag("isTemplate");
        public SketchPlane SketchPlane
        {
            get => Document.GetElement(IdOf("sketchPlaneId")) as SketchPlane;
            set
            {
                Document.CheckTransaction();
                Data["sketchPlaneId"] = value.Id.Value;
            }
        }

        public ElementId ViewTemplateId
        {
            get => IdOf("templateId");
            set
            {
                Document.CheckTransaction();
                if (value != ElementId.InvalidElementId && (Document.GetElement(value) as View)?.IsTemplate != true)
                    throw new ArgumentException("The element is not a view template.", nameof(value));
                Data["templateId"] = value.Value;
            }
        }

        // Revit refuses a view name already used by another view of the same type.
        internal override void CheckName(string name)
        {
            base.CheckName(name);
            if (new FilteredElementCollector(Document).OfClass(typeof(View)).Any(v => v.Id != Id && ((View)v).ViewType == ViewType && v.Name == name))
                throw new ArgumentException($"The name \"{name}\" is already in use.", nameof(name));
        }
    }

    public class ViewPlan : View
    {
        public Level GenLevel => Document.GetElement(LevelId) as Level;

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || (type.ViewFamily != ViewFamily.FloorPlan && type.ViewFamily != ViewFamily.CeilingPlan))
                throw new ArgumentException("The type is not a plan view family type.", nameof(viewFamilyTypeId));
            var level = document.GetElement(levelId) as Level ?? throw new ArgumentException("The level does not exist.", nameof(levelId));
            string viewType = type.ViewFamily.ToString();
            // Revit names a new plan after its level, adding a number while that name is taken.
            string name = level.Name;
            for (int i = 1; new FilteredElementCollector(document).OfClass(typeof(View)).Any(v => ((View)v).ViewType.ToString() == viewType && v.Name == name); i++)
                name = $"{level.Name} ({i})";
            var view = document.NewElement<ViewPlan>(new Dictionary<string, object>
            {
                ["name"] = name, ["category"] = "Views", ["viewType"] = viewType, ["levelId"] = levelId.Value, ["typeId"] = viewFamilyTypeId.Value,
                ["parameters"] = new Dictionary<string, object> { ["Scope Box"] = new Dictionary<string, object> { ["id"] = -1L } },
            });
            return view;
        }
    }

    public class ViewSheet : View
    {
        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString();
            set
            {
                if (new FilteredElementCollector(Document).OfClass(typeof(ViewSheet)).Any(s => s.Id != Id && ((ViewSheet)s).SheetNumber == value))
                    throw new ArgumentException($"Sheet number \"{value}\" is already in use.", nameof(value));
                get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value);
            }
        }

        // Sheet names need not be unique in Revit.
        internal override void CheckName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The name is invalid.", nameof(name));
        }

        // The sheet's extent is that of its title block: its type's "Sheet Width" and "Sheet Height".
        public BoundingBoxUV Outline
        {
            get
            {
                Element titleBlock = new FilteredElementCollector(Document, Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
                Element type = titleBlock == null ? null : Document.GetElement(titleBlock.GetTypeId());
                double width = type?.LookupParameter("Sheet Width")?.AsDouble() ?? 0, height = type?.LookupParameter("Sheet Height")?.AsDouble() ?? 0;
                return new BoundingBoxUV(0, 0, width, height);
            }
        }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (!(document.GetElement(titleBlockTypeId) is FamilySymbol symbol) || symbol.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                throw new ArgumentException("The type is not a title block.", nameof(titleBlockTypeId));
            // A new sheet takes the next free number, as Revit numbers it.
            var numbers = new HashSet<string>(new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Select(s => ((ViewSheet)s).SheetNumber));
            int n = 1;
            while (numbers.Contains("A" + n)) n++;
            var sheet = document.NewElement<ViewSheet>(new Dictionary<string, object>
            {
                ["name"] = "Unnamed", ["category"] = "Sheets", ["viewType"] = "DrawingSheet",
                ["parameters"] = new Dictionary<string, object> { ["Sheet Number"] = "A" + n },
            });
            document.NewElement<FamilyInstance>(new Dictionary<string, object>
            {
                ["name"] = symbol.Name, ["category"] = "Title Blocks", ["typeId"] = titleBlockTypeId.Value, ["ownerViewId"] = sheet.Id.Value,
            });
            return sheet;
        }
    }

    public class Viewport : Element
    {
        public ElementId ViewId => IdOf("viewId");
        public XYZ GetBoxCenter() => ToXYZ(Data["point"]);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new ArgumentException("The element is not a sheet.", nameof(viewSheetId));
            if (!(document.GetElement(viewId) is View view) || view is ViewSheet || view.IsTemplate)
                throw new ArgumentException("The view cannot be placed on a sheet.", nameof(viewId));
            if (new FilteredElementCollector(document).OfClass(typeof(Viewport)).Any(v => ((Viewport)v).ViewId == viewId))
                throw new ArgumentException("The view is already placed on a sheet.", nameof(viewId));
            return document.NewElement<Viewport>(new Dictionary<string, object>
            {
                ["category"] = "Viewports", ["ownerViewId"] = viewSheetId.Value, ["viewId"] = viewId.Value, ["point"] = ToArray(point),
            });
        }
    }
}
