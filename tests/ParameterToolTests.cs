/*
 * Drives the type renamer, the find-and-replace dialog and the Mark/Comments copier through their
 * forms, then reads names and parameters back from the model. Each change is confirmed in a
 * message box and then reported with a count. So the answers go in pairs of Yes (or No) and OK,
 * and the first count message is Messages[1].
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Commands;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Tests
{
    public class ParameterToolTests
    {
        [Fact]
        public void FamilyTypeRenamer_PreviewsAndRenamesTheFamilysTypes()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            string[] preview = null;
            Result result = model.Run(new FamilyTypeRenamerCommand(), dialogs.Then(form =>
            {
                Dialogs.Field<ComboBox>(form, "_cmbCategory").SelectedItem = "Doors";
                Dialogs.Field<ComboBox>(form, "_cmbFamily").SelectedItem = "Cửa đi";
                var parameters = Dialogs.Field<ComboBox[]>(form, "_cmbParams");
                // The first parameter box starts on Type Name; the new name is built from Width
                // and then Type Comments.
                Assert.Equal("Type Name", parameters[0].SelectedItem);
                parameters[0].SelectedItem = "Width";
                parameters[1].SelectedItem = "Type Comments";
                Dialogs.Click(form, "_btnPreview");
                preview = Dialogs.Field<ListView>(form, "_listViewPreview").Items.Cast<ListViewItem>()
                    .Select(i => $"{i.Text}>{i.SubItems[1].Text}>{i.SubItems[2].Text}").ToArray();
                Dialogs.Click(form, "_btnRename");
            }, dialogs.Reply(DialogResult.Yes), dialogs.Ok));

            Assert.Equal(Result.Succeeded, result);
            // A repeated name gets " (1)"; a name with a character Revit refuses is skipped.
            Assert.Equal(new[] { "D1>900>OK", "D2>1200>OK", "D3>900 (1)>OK", "D4>1000_Lối thoát <EXIT>>Không hợp lệ" }, preview);
            // D1 has width 900 and no type comment, so its new name is just 900. D3 also gives 900
            // and becomes 900 (1). D4's text holds angle brackets, so it keeps its old name.
            Assert.Equal(new[] { "900", "1200", "900 (1)", "D4" }, new long[] { 51, 52, 53, 54 }.Select(id => model.Get<Element>(id).Name));
            // Three of four types were renamed, D4 being the one skipped.
            Assert.Equal("Đã đổi tên thành công 3/4 types.", dialogs.Messages[1]);
        }

        // Picks Walls and one parameter in the Find & Replace dialog, then applies the replacement.
        private static void ReplaceOnWalls(Form form, string parameter, string find, string replace)
        {
            var categories = Dialogs.Field<ListBox>(form, "_listCategory");
            // Clearing any earlier category pick leaves Walls as the only selected category.
            categories.ClearSelected();
            categories.SelectedItem = "Walls";
            Dialogs.Field<ListBox>(form, "_listParameter").SelectedItem = parameter;
            Dialogs.Field<TextBox>(form, "_txtFind").Text = find;
            Dialogs.Field<TextBox>(form, "_txtReplace").Text = replace;
            Dialogs.Click(form, "_btnApply");
        }

        [Fact]
        public void FindReplace_ReplacesPlainTextThenByRegex()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            // There are two applies, each with its confirmation and result message, and then the
            // Cancel button closes the dialog; the command still reports success.
            Result result = model.Run(new FindReplaceParamsCommand(), dialogs.Then(form =>
            {
                ReplaceOnWalls(form, "Comments", "NGOÀI", "trong");
                // With regex mode on, ^W(\d)$ matches only whole marks made of W and one digit, so
                // W1 becomes T-1 and W4 becomes T-4.
                Dialogs.Field<CheckBox>(form, "_chkRegex").Checked = true;
                ReplaceOnWalls(form, "Mark", @"^W(\d)$", "T-$1");
                Dialogs.Click(form, "_btnCancel");
            }, dialogs.Reply(DialogResult.Yes), dialogs.Ok, dialogs.Reply(DialogResult.Yes), dialogs.Ok));

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal("Tường trong", model.Param(62, "Comments"));
            Assert.Equal("T-1", model.Param(62, "Mark"));
            Assert.Equal("T-4", model.Param(65, "Mark"));
            // Messages[1] is the first apply's result, so four walls had the search text in
            // Comments.
            Assert.Equal("Đã cập nhật thành công 4 đối tượng.", dialogs.Messages[1]);
        }

        [Fact]
        public void FindReplace_PlainTextIgnoringCase_KeepsDollarSignsLiteral()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            model.Run(new FindReplaceParamsCommand(), dialogs.Then(form =>
            {
                // The lower-case search still matches, so plain search ignores case. The
                // replacement is inserted as written; a regex substitution would have turned $0
                // into the match and $$ into one dollar sign.
                ReplaceOnWalls(form, "Comments", "ngoài", "$0.00 $$");
                Dialogs.Click(form, "_btnCancel");
            }, dialogs.Reply(DialogResult.Yes), dialogs.Ok));

            Assert.Equal("Tường $0.00 $$", model.Param(62, "Comments"));
        }

        [Fact]
        public void MarkCommentsSync_CopiesMarkToCommentsInTheActiveView()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            // Answering Yes copies Mark into Comments; the No in the next test copies the other
            // way.
            Result result = model.Run(new MarkCommentsSyncCommand(), dialogs.Then(dialogs.Reply(DialogResult.Yes), dialogs.Ok));

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal("D-01", model.Param(56, "Comments"));
            Assert.Equal("W1", model.Param(62, "Comments"));
            // Ceilings, doors, walls and columns on Level 1 have both parameters.
            Assert.Equal("Đã cập nhật 13 đối tượng.", dialogs.Messages[1]);
        }

        [Fact]
        public void MarkCommentsSync_CommentsToMark_Cancel_AndAViewWithoutSuchElements()
        {
            var model = new TestModel().Open();
            var dialogs = new Dialogs();
            Assert.Equal(Result.Succeeded, model.Run(new MarkCommentsSyncCommand(), dialogs.Then(dialogs.Reply(DialogResult.No), dialogs.Ok)));
            Assert.Equal("Cửa chính", model.Param(58, "Mark"));
            // Element 56 has no comment, so copying Comments to Mark clears the D-01 mark that the
            // other test reads from it.
            Assert.Equal("", model.Param(56, "Mark"));

            Assert.Equal(Result.Cancelled, model.Run(new MarkCommentsSyncCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.Cancel)));

            model.UiDoc.ActiveView = model.Get<View>(11);
            // View 11 is expected to hold none of the elements the command works on, so the
            // command cancels.
            Assert.Equal(Result.Cancelled, model.Run(new MarkCommentsSyncCommand(), new Dialogs().Then(f => f.DialogResult = DialogResult.OK)));
        }
    }
}
