using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Utilities;
using Dorridor.Views;

namespace Dorridor.Commands
{
    /// <summary>
    /// Sets the height offset of the ceilings in the active plan from the height texts of the linked
    /// CAD drawings that lie inside them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UpdateCeilingHeightByCadCommand : IExternalCommand
    {
        private const double MmPerFoot = 304.8;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            ViewPlan view = uidoc.ActiveView as ViewPlan;

            if (view == null || view.GenLevel == null)
            {
                MessageBox.Show("Vui lòng mở một View mặt bằng (có Level) trước khi chạy lệnh.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Result.Cancelled;
            }

            List<Ceiling> ceilings = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Ceiling)).Cast<Ceiling>().ToList();
            if (ceilings.Count == 0)
            {
                MessageBox.Show("Không có đối tượng Trần nào trong View hiện hành.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Cancelled;
            }

            int unreadable = 0;
            var texts = new List<KeyValuePair<XYZ, string>>();
            foreach (ImportInstance cad in new FilteredElementCollector(doc, view.Id).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                if (!cad.IsLinked || !(doc.GetElement(cad.GetTypeId()) is CADLinkType linkType)) continue;
                string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(linkType.GetExternalFileReference().GetAbsolutePath());
                // Only a DXF can be read here; a DWG link gives no text.
                if (!string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                {
                    unreadable++;
                    continue;
                }

                Transform transform = cad.GetTotalTransform();
                foreach (DxfText text in DxfTextReader.Read(path))
                {
                    texts.Add(new KeyValuePair<XYZ, string>(transform.OfPoint(new XYZ(text.X / MmPerFoot, text.Y / MmPerFoot, 0)), text.Text));
                }
            }

            List<CeilingMatchResult> results = ceilings.Select(c => Match(doc, c, texts)).ToList();

            using (var form = new UpdateCeilingHeightByCadForm(results))
            {
                if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
            }

            int updated = 0;
            using (Transaction t = new Transaction(doc, "Dorridor - Cập nhật cao độ trần theo CAD"))
            {
                t.Start();
                foreach (CeilingMatchResult res in results.Where(r => r.IsSelected && r.IsMatched))
                {
                    Parameter offset = res.CeilingElement.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                    if (offset == null || offset.IsReadOnly) continue;
                    offset.Set(res.ProposedHeightOffsetMm / MmPerFoot);
                    updated++;
                }
                t.Commit();
            }

            string summary = $"Đã cập nhật cao độ cho {updated} trần.";
            if (unreadable > 0)
            {
                summary += $"\n{unreadable} bản vẽ CAD link không phải DXF (hoặc không tìm thấy file) nên không đọc được text.";
            }
            MessageBox.Show(summary, "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Result.Succeeded;
        }

        /// <summary>
        /// The texts holding a number inside the ceiling's box in plan; the one nearest the box's
        /// middle gives the proposed offset.
        /// </summary>
        internal static CeilingMatchResult Match(Document doc, Ceiling ceiling, List<KeyValuePair<XYZ, string>> texts)
        {
            ElementType type = doc.GetElement(ceiling.GetTypeId()) as ElementType;
            Parameter offset = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            var result = new CeilingMatchResult
            {
                CeilingElement = ceiling,
                ElementId = ceiling.Id.GetIdValue(),
                FamilyAndTypeName = type != null ? $"{type.FamilyName}: {type.Name}" : "",
                CurrentHeightOffsetMm = offset != null ? offset.AsDouble() * MmPerFoot : 0
            };

            BoundingBoxXYZ box = ceiling.get_BoundingBox(null);
            if (box != null)
            {
                double midX = (box.Min.X + box.Max.X) / 2, midY = (box.Min.Y + box.Max.Y) / 2;
                var best = texts
                    .Where(t => t.Key.X >= box.Min.X && t.Key.X <= box.Max.X && t.Key.Y >= box.Min.Y && t.Key.Y <= box.Max.Y && ParseHeight(t.Value).HasValue)
                    .OrderBy(t => Math.Pow(t.Key.X - midX, 2) + Math.Pow(t.Key.Y - midY, 2))
                    .FirstOrDefault();
                if (best.Value != null)
                {
                    result.IsMatched = true;
                    result.MatchedTextValue = best.Value;
                    result.ProposedHeightOffsetMm = ParseHeight(best.Value).Value;
                }
            }
            result.IsSelected = result.IsMatched;
            return result;
        }

        /// <summary>
        /// The first number in a height text, in millimetres: "CH+2700" gives 2700.
        /// </summary>
        internal static double? ParseHeight(string text)
        {
            Match m = Regex.Match(text ?? "", @"\d+(\.\d+)?");
            return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : (double?)null;
        }
    }
}
