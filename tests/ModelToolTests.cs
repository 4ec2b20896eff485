/*
 * Checks room separator syncing around linked columns, and the duplicate remover, by running each
 * command on a fresh model copy and inspecting the elements afterwards. The sync tests save the
 * model, rewrite the linked structure file with TestModel.Edit and reopen. A second run then sees
 * the moved or removed columns against the lines the first run made. Each line is tied to its
 * column through a tag in its Comments parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Commands;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Tests
{
    public class ModelToolTests
    {
        /// <summary>
        /// Only model curves in the room separation category count, so other model lines in the
        /// sample are left out.
        /// </summary>
        private static List<ModelCurve> Separators(TestModel model) =>
            model.All<ModelCurve>().Where(c => c.Category.BuiltInCategory == BuiltInCategory.OST_RoomSeparationLines).ToList();

        [Fact]
        public void RoomSeparatorSync_CreatesThenUpdatesAndDeletesColumnOutlines()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new RoomSeparatorSyncCommand(), dialogs.Then(dialogs.Ok)));

            // Three linked columns cross Level 1; the two on Level 2 get no lines.
            List<ModelCurve> lines = Separators(model);
            // Each column outline is four lines, so 3 columns give 12.
            Assert.Equal(12, lines.Count);
            Assert.Equal(3, lines.Select(l => l.LookupParameter("Comments").AsString()).Distinct().Count());
            // Column col-002 stands at (6000, 0) mm in the link, which is placed at (1000, 1000) mm.
            var outline = lines.Where(l => l.LookupParameter("Comments").AsString() == "DorridorColumn:81|col-002")
                .SelectMany(l => new[] { l.GeometryCurve.GetEndPoint(0), l.GeometryCurve.GetEndPoint(1) }).ToList();
            // Link origin (1000, 1000) plus column point (6000, 0) gives (7000, 1000). The asserts
            // expect the outline 200 mm out from it, at X 6800 and Y 1200.
            Assert.Equal(6800, outline.Min(p => p.X) * 304.8, 3);
            Assert.Equal(1200, outline.Max(p => p.Y) * 304.8, 3);
            Assert.All(outline, p => Assert.Equal(0, p.Z));
            Assert.Equal("Đồng bộ Room Separator hoàn tất (số cột):\n- Tạo mới: 3\n- Cập nhật: 0\n- Xóa: 0", dialogs.Messages[0]);

            // Saving first keeps the created lines in the model file, since Open reloads
            // everything from disk.
            model.Doc.Save();
            model.Edit("sample-structure.json", elements =>
            {
                elements.RemoveAll(e => e.ContainsKey("uniqueId") && (string)e["uniqueId"] == "col-003");
                var box = (System.Collections.IList)elements.Single(e => e.ContainsKey("uniqueId") && (string)e["uniqueId"] == "col-001")["box"];
                // Shifts every corner of col-001's box by 500 mm in X, converted to feet, so the
                // next sync updates that outline. Removing col-003 deletes its four lines, leaving
                // 12 − 4 = 8.
                foreach (System.Collections.IList corner in box) corner[0] = System.Convert.ToDouble(corner[0]) + 500 / 304.8;
            });
            model.Open();
            dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new RoomSeparatorSyncCommand(), dialogs.Then(dialogs.Ok)));
            Assert.Equal("Đồng bộ Room Separator hoàn tất (số cột):\n- Tạo mới: 0\n- Cập nhật: 1\n- Xóa: 1", dialogs.Messages[0]);
            Assert.Equal(8, Separators(model).Count);
        }

        [Fact]
        public void RoomSeparatorSync_LeavesMatchingLines_AndNeedsAPlanOnALevel()
        {
            var model = new TestModel().Open();
            model.Run(new RoomSeparatorSyncCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK));
            var ids = Separators(model).Select(l => l.Id).ToList();

            var dialogs = new Dialogs();
            model.Run(new RoomSeparatorSyncCommand(), dialogs.Then(dialogs.Ok));
            Assert.EndsWith("Tạo mới: 0\n- Cập nhật: 0\n- Xóa: 0", dialogs.Messages[0]);
            // An unchanged column keeps its lines: the same element ids come back, rather than
            // lines deleted and redrawn.
            Assert.Equal(ids, Separators(model).Select(l => l.Id));

            model.UiDoc.ActiveView = model.Get<View>(12);
            Assert.Equal(Result.Cancelled, model.Run(new RoomSeparatorSyncCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK)));
        }

        [Fact]
        public void RoomSeparatorSync_DeletesTheLinesOfTheLastColumns_ThenFindsNothing()
        {
            var model = new TestModel().Open();
            model.Run(new RoomSeparatorSyncCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK));
            model.Doc.Save();
            // Removing every column makes the next sync delete all three outlines.
            model.Edit("sample-structure.json", elements => elements.RemoveAll(e => e.ContainsKey("uniqueId") && ((string)e["uniqueId"]).StartsWith("col-")));
            model.Open();

            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new RoomSeparatorSyncCommand(), dialogs.Then(dialogs.Ok)));
            Assert.EndsWith("Tạo mới: 0\n- Cập nhật: 0\n- Xóa: 3", dialogs.Messages[0]);
            Assert.Empty(Separators(model));

            dialogs = new Dialogs();
            // With no columns left, the next run cancels, and its first message starts with the
            // text checked here.
            Assert.Equal(Result.Cancelled, model.Run(new RoomSeparatorSyncCommand(), dialogs.Then(dialogs.Ok)));
            Assert.StartsWith("Không tìm thấy Revit Link", dialogs.Messages[0]);
        }

        [Fact]
        public void Overkill_DeletesDuplicatesKeepingTheLowestId()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            // The Yes answers the confirmation listing the duplicates, and the OK answers the
            // result message.
            Assert.Equal(Result.Succeeded, model.Run(new RevitOverkillCommand(), dialogs.Then(dialogs.Reply(DialogResult.Yes), dialogs.Ok)));

            Assert.Equal("Tìm thấy 3 đối tượng trùng:\n- Walls: 1\n- Lines: 1\n- Columns: 1\n\nBạn có muốn xóa các đối tượng trùng này không?", dialogs.Messages[0]);
            // Wall 63 is wall 62 drawn the other way round; wall 65 has another type than 64.
            Assert.Equal(new long[] { 63, 71, 77 }, new long[] { 62, 63, 64, 65, 70, 71, 72, 76, 77, 78 }.Where(id => model.Get<Element>(id) == null));

            // A second run finds nothing left to delete and cancels after a single dialog.
            Assert.Equal(Result.Cancelled, model.Run(new RevitOverkillCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK)));
        }

        [Fact]
        public void Overkill_NoKeepsEverything()
        {
            var model = new TestModel().Open();
            int count = new FilteredElementCollector(model.Doc).ToElements().Count;
            // Answering No to the confirmation cancels, and the element count stays the same.
            Assert.Equal(Result.Cancelled, model.Run(new RevitOverkillCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.No)));
            Assert.Equal(count, new FilteredElementCollector(model.Doc).ToElements().Count);
        }
    }
}
