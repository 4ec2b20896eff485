/*
 * These tests run the plan-view and shop-drawing commands against a TestModel. They script each
 * command's form through a Dialogs.Then callback that fills controls and clicks a button.
 * dialogs.Ok handles the later message boxes, whose texts land in Messages. Each test opens a
 * fresh model, runs a command, then queries the created views, sheets and viewports. Repeat runs
 * on the same model check that names already in use are skipped and counted, not duplicated.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Commands;
using Dorridor.Views;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Tests
{
    public class ViewToolTests
    {
        /// <summary>
        /// Unticking row 0 leaves only "KT - Mặt bằng" selected, so each level gets one plan.
        /// Phase, floor type and area become the name prefix.
        /// </summary>
        private static Dialogs CreatePlans(Dialogs dialogs) => dialogs.Then(form =>
        {
            // Templates are listed by name: "KC - Mặt bằng", then "KT - Mặt bằng".
            Dialogs.Field<DataGridView>(form, "_gridTemplates").Rows[0].Cells["Select"].Value = false;
            Dialogs.Field<ComboBox>(form, "_comboPhase").SelectedItem = "BD";
            Dialogs.Field<ComboBox>(form, "_comboFloorType").SelectedItem = "SP";
            Dialogs.Field<TextBox>(form, "_txtArea").Text = "KA";
            Dialogs.Click(form, "_btnOK");
        }, dialogs.Ok);

        [Fact]
        public void CreatePlanViews_MakesAPlanPerLevelAndTemplate()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new CreatePlanViewsCommand(), CreatePlans(dialogs)));

            // Names are built as phase-floorType-area-level-template, so the prefix isolates this
            // command's plans from the model's existing ones.
            var made = model.All<ViewPlan>().Where(v => v.Name.StartsWith("BD-SP-KA-")).ToList();
            Assert.Equal(new[] { "BD-SP-KA-Level 1-KT - Mặt bằng", "BD-SP-KA-Level 2-KT - Mặt bằng" }, made.Select(v => v.Name));
            Assert.Equal(new[] { "Level 1", "Level 2" }, made.Select(v => v.GenLevel.Name));
            Assert.All(made, v => Assert.Equal(12, v.ViewTemplateId.GetIdValue()));
            Assert.Equal("Đã tạo 2 View mặt bằng. Bỏ qua 0 View (tên đã tồn tại).", dialogs.Messages[0]);
        }

        [Fact]
        public void CreatePlanViews_SkipsNamesInUse_AndCancelMakesNothing()
        {
            var model = new TestModel().Open();
            model.Run(new CreatePlanViewsCommand(), CreatePlans(new Dialogs()));
            // The view count after the first run is the baseline. A second run with identical
            // inputs must add nothing.
            int views = model.All<View>().Count();

            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new CreatePlanViewsCommand(), CreatePlans(dialogs)));
            // Both names from the first run already exist, so the summary reports 0 created and 2
            // skipped.
            Assert.Equal("Đã tạo 0 View mặt bằng. Bỏ qua 2 View (tên đã tồn tại).", dialogs.Messages[0]);
            Assert.Equal(views, model.All<View>().Count());

            // Cancel returns Cancelled before any view is made. No Ok handler is needed because no
            // summary box is shown.
            Assert.Equal(Result.Cancelled, model.Run(new CreatePlanViewsCommand(), new Dialogs().Then(f => Dialogs.Click(f, "_btnCancel"))));
            Assert.Equal(views, model.All<View>().Count());
        }

        /// <summary>
        /// Deselecting SB-01 leaves SB-02 and SB-03 as the only scope boxes used. Index 1 in the
        /// level list is "Level 2", as the assertion on GenLevel confirms.
        /// </summary>
        private static Dialogs ShopDrawings(Dialogs dialogs, bool sheets) => dialogs.Then(f =>
        {
            var form = (ShopDrawingByScopeBoxForm)f;
            form.txtA.Text = "SD";
            form.txtB.Text = "X";
            form.cmbLevel.SelectedIndex = 1;
            form.cmbTemplate.SelectedItem = "KT - Mặt bằng";
            form.scopeList.SetSelected(form.scopeList.Items.IndexOf("SB-01"), false);
            form.chkCreateSheet.Checked = sheets;
            form.btnCreate.PerformClick();
        }, dialogs.Ok);

        [Fact]
        public void ShopDrawing_MakesAViewAndASheetPerScopeBoxAsPreviewed()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new ShopDrawingByScopeBoxCommand(), ShopDrawings(dialogs, true)));

            var views = model.All<ViewPlan>().Where(v => v.Name.StartsWith("SD-")).ToList();
            Assert.Equal(new[] { "SD-SB-02", "SD-SB-03" }, views.Select(v => v.Name));
            // Each view's crop volume parameter is set to the element id of the scope box it was
            // made from, in the same order as the views.
            Assert.Equal(new long[] { 22, 23 }, views.Select(v => v.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP).AsElementId().GetIdValue()));
            Assert.All(views, v => Assert.Equal("Level 2", v.GenLevel.Name));
            Assert.All(views, v => Assert.Equal(12, v.ViewTemplateId.GetIdValue()));

            var sheets = model.All<ViewSheet>().ToList();
            // Sheet numbers are the code plus "_" and a two-digit running index. Sheet names
            // repeat the view names.
            Assert.Equal(new[] { "X_01:SD-SB-02", "X_02:SD-SB-03" }, sheets.Select(s => $"{s.SheetNumber}:{s.Name}"));
            var viewport = model.All<Viewport>().Single(v => v.OwnerViewId == sheets[0].Id);
            Assert.Equal(views[0].Id, viewport.ViewId);
            // The centre is in feet, and 304.8 converts it to millimetres. 420.5 mm is half of
            // 841, so the view is centred horizontally on an 841 mm wide sheet.
            Assert.Equal(841 / 2.0, viewport.GetBoxCenter().X * 304.8, 3);
            Assert.Equal("Đã tạo 2 View và 2 Sheet. Bỏ qua 0 ScopeBox (tên hoặc số hiệu đã tồn tại).", dialogs.Messages[0]);
        }

        [Fact]
        public void ShopDrawing_ReopensWithThePrefixAndCodeAsTyped()
        {
            var model = new TestModel().Open();
            var shown = new System.Collections.Generic.List<string>();
            // The callback records what the form shows when it opens, before overwriting the
            // fields. That recording is how the test sees what the previous run saved.
            Dialogs Retype(string prefix, string code)
            {
                var dialogs = new Dialogs();
                return dialogs.Then(f =>
                {
                    var form = (ShopDrawingByScopeBoxForm)f;
                    shown.Add($"{form.txtA.Text}|{form.txtB.Text}");
                    form.txtA.Text = prefix;
                    form.txtB.Text = code;
                    form.chkCreateSheet.Checked = false;
                    form.btnCreate.PerformClick();
                }, dialogs.Ok);
            }

            model.Run(new ShopDrawingByScopeBoxCommand(), Retype("MB 12\"", "B\"1"));
            model.Run(new ShopDrawingByScopeBoxCommand(), Retype(@"A\B", @"A\"));
            model.Run(new ShopDrawingByScopeBoxCommand(), Retype("SD", "X"));
            // Skip(1) drops the first opening's defaults. The second and third openings show the
            // previous run's text verbatim, quotes and backslashes included.
            Assert.Equal(new[] { "MB 12\"|B\"1", @"A\B|A\" }, shown.Skip(1));
        }

        [Fact]
        public void ShopDrawing_WithoutSheets_AndNamesInUseAreSkipped()
        {
            var model = new TestModel().Open();
            model.Run(new ShopDrawingByScopeBoxCommand(), ShopDrawings(new Dialogs(), false));
            Assert.Equal(2, model.All<ViewPlan>().Count(v => v.Name.StartsWith("SD-")));
            Assert.Empty(model.All<ViewSheet>());

            var dialogs = new Dialogs();
            // Both view names exist from the run without sheets, so both scope boxes are skipped
            // whole. No sheet is made even though sheets are now requested.
            model.Run(new ShopDrawingByScopeBoxCommand(), ShopDrawings(dialogs, true));
            Assert.Equal("Đã tạo 0 View và 0 Sheet. Bỏ qua 2 ScopeBox (tên hoặc số hiệu đã tồn tại).", dialogs.Messages[0]);
            Assert.Empty(model.All<ViewSheet>());
        }
    }
}
