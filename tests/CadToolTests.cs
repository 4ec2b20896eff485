/*
 * Exercises the CAD-based tools: flipping the draw layer of drawings in the active view, and
 * proposing ceiling heights from text in a DXF file. It also tests the DXF text reader and the
 * height parser that the ceiling tool relies on. Each test works on a fresh model copy. When a
 * ceiling test needs a particular DXF, it writes that file into the copy's folder before Open, so
 * the opened model picks it up.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Commands;
using Dorridor.Utilities;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Tests
{
    public class CadToolTests
    {
        private static string HeightsDxf => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "heights.dxf");

        [Fact]
        public void ToggleDrawLayer_SwapsTheCadInTheActiveViewBothWays()
        {
            var model = new TestModel().Open();
            // After the first run 31 reads 1 and 33 reads 0, and the message counts one move each
            // way. So 31 and 33 are the drawings in the active view, and 35 is not.
            int Layer(long id) => model.Get<Element>(id).get_Parameter(BuiltInParameter.IMPORT_BACKGROUND).AsInteger();

            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new ToggleCadDrawLayerCommand(), dialogs.Then(dialogs.Ok)));
            Assert.Equal(new[] { 1, 0, 0 }, new long[] { 31, 33, 35 }.Select(Layer));
            Assert.Equal("Đã đảo Draw Layer cho 2 bản vẽ CAD:\n- Sang Background: 1\n- Sang Foreground: 1", dialogs.Messages[0]);

            // The second run flips the same two back, giving 0, 1, 0; its message is closed with
            // OK without being recorded.
            model.Run(new ToggleCadDrawLayerCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK));
            Assert.Equal(new[] { 0, 1, 0 }, new long[] { 31, 33, 35 }.Select(Layer));

            // Level 2 shows only the linked DWG; the template view shows no CAD.
            model.UiDoc.ActiveView = model.Get<View>(12);
            Assert.Equal(Result.Cancelled, model.Run(new ToggleCadDrawLayerCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK)));
        }

        [Fact]
        public void UpdateCeilingHeight_SetsTheTickedMatchedCeilingsFromTheDxf()
        {
            var model = new TestModel();
            File.Copy(HeightsDxf, Path.Combine(model.Dir, "sample-ceiling.dxf"), true);
            model.Open();
            // Converts the stored height from feet to millimetres at 304.8 mm per foot, so about
            // 9.0223 ft reads as 2750.
            double OffsetMm(long id) => model.Get<Element>(id).get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble() * 304.8;

            var dialogs = new Dialogs();
            string[] rows = null;
            Result result = model.Run(new UpdateCeilingHeightByCadCommand(), dialogs.Then(form =>
            {
                var grid = Dialogs.Field<DataGridView>(form, "_gridCeilings");
                // Each row is recorded as tick, name and proposed height; a row with no matched
                // height shows N/A and starts unticked.
                rows = grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}|{r.Cells[2].Value}|{r.Cells[4].Value}").ToArray();
                // Unticking the third row leaves only ceiling 41 to update. So 41 goes to 2750,
                // while 42 (no match) and 43 (3100 proposed but unticked) keep 2700.
                grid.Rows[2].Cells["Select"].Value = false;
                Dialogs.Click(form, "_btnUpdate");
            }, dialogs.Ok));

            Assert.Equal(Result.Succeeded, result);
            // The text nearest the middle wins; a text with no number matches nothing.
            Assert.Equal(new[] { "True|Compound Ceiling: Trần thạch cao|2750", "False|Compound Ceiling: Trần thạch cao|N/A", "True|Compound Ceiling: Trần thạch cao|3100" }, rows);
            Assert.Equal(new[] { 2750.0, 2700.0, 2700.0 }, new long[] { 41, 42, 43 }.Select(id => System.Math.Round(OffsetMm(id), 3)));
            Assert.Equal("Đã cập nhật cao độ cho 1 trần.", dialogs.Messages[0]);
        }

        [Fact]
        public void UpdateCeilingHeight_ReadsOnlyModelSpaceTexts_WithUnicodeEscapes()
        {
            var model = new TestModel();
            // Each pair of lines is a DXF group code followed by its value. Two texts must be
            // ignored: the one inside the block definition, and the one carrying code 67 = 1,
            // which marks paper space. That leaves only the ENTITIES text with its \U+ escape.
            string[] pairs =
            {
                "0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "TAG",
                "0", "TEXT", "10", "1500.0", "20", "1500.0", "1", "CH+1234", "0", "ENDBLK", "0", "ENDSEC",
                "0", "SECTION", "2", "ENTITIES",
                "0", "TEXT", "10", "5500.0", "20", "1500.0", "1", @"TR\U+1EA6N CH+2800",
                "0", "TEXT", "67", "1", "10", "9500.0", "20", "1500.0", "1", "CH+2222",
                "0", "ENDSEC", "0", "EOF"
            };
            File.WriteAllLines(Path.Combine(model.Dir, "sample-ceiling.dxf"), pairs);
            model.Open();

            var dialogs = new Dialogs();
            string[] proposed = null;
            model.Run(new UpdateCeilingHeightByCadCommand(), dialogs.Then(form =>
            {
                var grid = Dialogs.Field<DataGridView>(form, "_gridCeilings");
                proposed = grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["Proposed"].Value}").ToArray();
                Dialogs.Click(form, "_btnUpdate");
            }, dialogs.Ok));

            // Only the middle ceiling finds a number, 2800; the others show N/A.
            Assert.Equal(new[] { "N/A", "2800", "N/A" }, proposed);
            Assert.Equal(2800, model.Get<Element>(42).get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble() * 304.8, 3);
        }

        [Fact]
        public void DxfReader_ReadsTextAndMTextWithoutFormatting()
        {
            var texts = DxfTextReader.Read(HeightsDxf);
            Assert.Equal(new[] { "CH+2750", "CH+2600", "GHI CHÚ", "TRẦN CH+3100", "CH+2500" }, texts.Select(t => t.Text));
            Assert.Equal(9500.0, texts[3].X);
            Assert.Equal(1500.0, texts[3].Y);
            // The font switch up to its semicolon, the underline toggles and the grouping braces
            // are dropped. The escaped braces stay as literal braces, and \~ becomes a plain
            // space.
            Assert.Equal("A{b} c", DxfTextReader.StripMTextCodes(@"{\fArial|b1;\LA\l\{b\}}\~c"));
        }

        [Fact]
        public void HeightText_GivesItsFirstNumber()
        {
            Assert.Equal(2700, UpdateCeilingHeightByCadCommand.ParseHeight("CH+2700"));
            // Only the first number counts, so 2650.5 wins over the 3100 in brackets; text with no
            // digits gives null.
            Assert.Equal(2650.5, UpdateCeilingHeightByCadCommand.ParseHeight("TRẦN 2650.5 (3100)"));
            Assert.Null(UpdateCeilingHeightByCadCommand.ParseHeight("GHI CHÚ"));
        }

        [Fact]
        public void UpdateCeilingHeight_NeedsAPlanViewOnALevel()
        {
            var model = new TestModel().Open();
            model.UiDoc.ActiveView = model.Get<View>(12);
            var dialogs = new Dialogs();
            Assert.Equal(Result.Cancelled, model.Run(new UpdateCeilingHeightByCadCommand(), dialogs.Then(dialogs.Ok)));
            Assert.Equal("Vui lòng mở một View mặt bằng (có Level) trước khi chạy lệnh.", dialogs.Messages[0]);
        }
    }
}
