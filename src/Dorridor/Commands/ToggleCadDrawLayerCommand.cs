using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dorridor.Commands
{
    /// <summary>
    /// Swaps the Draw Layer of every CAD in the active view between foreground and background.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ToggleCadDrawLayerCommand : IExternalCommand
    {
        // Values of the "Draw Layer" parameter (IMPORT_BACKGROUND).
        private const int Foreground = 0;
        private const int Background = 1;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            var cads = new FilteredElementCollector(doc, uidoc.ActiveView.Id).OfClass(typeof(ImportInstance)).ToList();
            if (cads.Count == 0)
            {
                MessageBox.Show("Không có bản vẽ CAD nào trong View hiện hành.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Result.Cancelled;
            }

            int toBackground = 0, toForeground = 0;
            using (Transaction t = new Transaction(doc, "Dorridor - Đảo Draw Layer CAD"))
            {
                t.Start();
                foreach (Element cad in cads)
                {
                    Parameter layer = cad.get_Parameter(BuiltInParameter.IMPORT_BACKGROUND);
                    if (layer == null || layer.IsReadOnly) continue;
                    if (layer.AsInteger() == Background)
                    {
                        layer.Set(Foreground);
                        toForeground++;
                    }
                    else
                    {
                        layer.Set(Background);
                        toBackground++;
                    }
                }
                t.Commit();
            }

            MessageBox.Show($"Đã đảo Draw Layer cho {toBackground + toForeground} bản vẽ CAD:\n- Sang Background: {toBackground}\n- Sang Foreground: {toForeground}",
                "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Result.Succeeded;
        }
    }
}
