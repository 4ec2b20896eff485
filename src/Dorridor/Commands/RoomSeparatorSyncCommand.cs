using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Utilities;

namespace Dorridor.Commands
{
    /// <summary>
    /// Keeps a rectangle of room separation lines around each structural column of the Revit links
    /// that crosses the active plan's level: creates, updates and deletes them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RoomSeparatorSyncCommand : IExternalCommand
    {
        // The lines made here carry "<prefix><link id>|<column UniqueId>" in Comments, so a later
        // run knows which column they belong to.
        private const string KeyPrefix = "DorridorColumn:";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            ViewPlan view = uidoc.ActiveView as ViewPlan;
            Level level = view?.GenLevel;

            if (level == null)
            {
                MessageBox.Show("Vui lòng mở một View mặt bằng (có Level) trước khi chạy lệnh.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Result.Cancelled;
            }

            Dictionary<string, List<Line>> wanted = GetColumnOutlines(doc, level.Elevation);
            Dictionary<string, List<CurveElement>> existing = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_RoomSeparationLines).OfType<CurveElement>()
                .Where(c => (c.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "").StartsWith(KeyPrefix))
                .GroupBy(c => c.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString())
                .ToDictionary(g => g.Key, g => g.ToList());

            // Keyed lines whose columns are all gone still need this run to delete them.
            if (wanted.Count == 0 && existing.Count == 0)
            {
                MessageBox.Show("Không tìm thấy Revit Link hoặc cột kết cấu nào cắt qua Level của View hiện hành.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Cancelled;
            }

            int created = 0, updated = 0, deleted = 0;
            using (Transaction t = new Transaction(doc, "Dorridor - Đồng bộ Room Separator"))
            {
                t.Start();
                SketchPlane sketchPlane = view.SketchPlane;
                if (sketchPlane == null)
                {
                    sketchPlane = SketchPlane.Create(doc, level.Id);
                    view.SketchPlane = sketchPlane;
                }

                foreach (KeyValuePair<string, List<Line>> column in wanted)
                {
                    if (existing.TryGetValue(column.Key, out List<CurveElement> lines))
                    {
                        if (SameLines(lines, column.Value)) continue;
                        foreach (CurveElement line in lines) doc.Delete(line.Id);
                        updated++;
                    }
                    else
                    {
                        created++;
                    }

                    var curves = new CurveArray();
                    foreach (Line line in column.Value) curves.Append(line);
                    foreach (ModelCurve line in doc.Create.NewRoomBoundaryLines(sketchPlane, curves, view))
                    {
                        line.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(column.Key);
                    }
                }

                // Lines whose column is gone from the links or no longer crosses this level.
                foreach (KeyValuePair<string, List<CurveElement>> stale in existing.Where(e => !wanted.ContainsKey(e.Key)))
                {
                    foreach (CurveElement line in stale.Value) doc.Delete(line.Id);
                    deleted++;
                }
                t.Commit();
            }

            MessageBox.Show($"Đồng bộ Room Separator hoàn tất (số cột):\n- Tạo mới: {created}\n- Cập nhật: {updated}\n- Xóa: {deleted}",
                "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Result.Succeeded;
        }

        /// <summary>
        /// Four lines at the level's elevation around each linked structural column whose placed
        /// box spans that elevation (bottom at or below it, top above it), by key.
        /// </summary>
        internal static Dictionary<string, List<Line>> GetColumnOutlines(Document doc, double elevation)
        {
            var outlines = new Dictionary<string, List<Line>>();
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linkDoc = link.GetLinkDocument();
                if (linkDoc == null) continue;
                Transform transform = link.GetTotalTransform();

                foreach (Element column in new FilteredElementCollector(linkDoc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType())
                {
                    BoundingBoxXYZ box = column.get_BoundingBox(null);
                    if (box == null) continue;
                    double bottom = transform.OfPoint(box.Min).Z, top = transform.OfPoint(box.Max).Z;
                    if (bottom > elevation || top <= elevation) continue;

                    XYZ[] corners =
                    {
                        new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0),
                        new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0)
                    };
                    XYZ[] placed = corners.Select(c => transform.OfPoint(c)).Select(p => new XYZ(p.X, p.Y, elevation)).ToArray();
                    outlines[$"{KeyPrefix}{link.Id.GetIdValue()}|{column.UniqueId}"] =
                        Enumerable.Range(0, 4).Select(i => Line.CreateBound(placed[i], placed[(i + 1) % 4])).ToList();
                }
            }
            return outlines;
        }

        private static bool SameLines(List<CurveElement> lines, List<Line> outline)
        {
            var have = new HashSet<string>(lines.Select(l => GeometryKey.Line(l.GeometryCurve)));
            return lines.Count == outline.Count && outline.All(l => have.Contains(GeometryKey.Line(l)));
        }
    }
}
