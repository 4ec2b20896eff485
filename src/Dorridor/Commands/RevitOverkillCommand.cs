using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Utilities;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Commands
{
    /// <summary>
    /// Finds elements of the same category and type that lie at the same place in the active view,
    /// and deletes all but the oldest of each group.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RevitOverkillCommand : IExternalCommand
    {
        private static readonly BuiltInCategory[] Categories =
        {
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_RoomSeparationLines, BuiltInCategory.OST_StairsRailing
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            List<Element> duplicates = FindDuplicates(doc, uidoc.ActiveView);
            if (duplicates.Count == 0)
            {
                MessageBox.Show("Không tìm thấy đối tượng trùng nhau trong View hiện hành.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Cancelled;
            }

            string perCategory = string.Join("\n", duplicates.GroupBy(e => e.Category.Name).Select(g => $"- {g.Key}: {g.Count()}"));
            DialogResult confirm = MessageBox.Show($"Tìm thấy {duplicates.Count} đối tượng trùng:\n{perCategory}\n\nBạn có muốn xóa các đối tượng trùng này không?",
                "Xác nhận", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return Result.Cancelled;

            using (Transaction t = new Transaction(doc, "Dorridor - Xóa đối tượng trùng"))
            {
                t.Start();
                foreach (Element e in duplicates) doc.Delete(e.Id);
                t.Commit();
            }

            MessageBox.Show($"Đã xóa {duplicates.Count} đối tượng trùng.", "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Result.Succeeded;
        }

        /// <summary>
        /// In each group of elements with the same category, type and place, all but the lowest id.
        /// </summary>
        internal static List<Element> FindDuplicates(Document doc, View view)
        {
            return new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                .Where(e => e.Category != null && Categories.Contains(e.Category.BuiltInCategory))
                .Select(e => new { Element = e, Place = PlaceKey(e) })
                .Where(x => x.Place != null)
                .GroupBy(x => $"{x.Element.Category.Id.GetIdValue()}|{x.Element.GetTypeId().GetIdValue()}|{x.Place}")
                .SelectMany(g => g.Select(x => x.Element).OrderBy(e => e.Id.GetIdValue()).Skip(1))
                .ToList();
        }

        // The curve's ends in either order, the point and rotation, or else the bounding box.
        private static string PlaceKey(Element e)
        {
            switch (e.Location)
            {
                case LocationCurve lc:
                    return "C" + GeometryKey.Line(lc.Curve);
                case LocationPoint lp:
                    return "P" + GeometryKey.Point(lp.Point) + ";" + lp.Rotation.ToString("F4", CultureInfo.InvariantCulture);
            }
            BoundingBoxXYZ box = e.get_BoundingBox(null);
            return box == null ? null : "B" + GeometryKey.Point(box.Min) + ";" + GeometryKey.Point(box.Max);
        }
    }
}
