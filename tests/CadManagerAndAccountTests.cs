/*
 * Drives the CAD manager and account commands through their dialogs, then checks the model and
 * licence state they leave behind. Each test opens a fresh model copy and queues one answer per
 * expected dialog, in the order the dialogs appear. It reaches the forms' private controls by
 * field name. The licence tests point the client at a local address through a process-wide
 * environment variable, so each test sets that variable again before calling the licence code.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dorridor.Commands;
using Dorridor.Utilities;
using Dorridor.Views;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace Dorridor.Tests
{
    public class CadManagerAndAccountTests
    {
        [Fact]
        public void CadManager_ListsLinksAndImports_SearchesAndDeletesTheTickedOne()
        {
            var model = new TestModel().Open();
            var cads = CadManagerCommand.GetCadFiles(model.Doc);
            Assert.Equal(new[] { "sample-ceiling.dxf", "site-plan.dwg", "sample-mep.dwg" }, cads.Select(c => c.Name));
            Assert.Equal(new[] { "CAD Link", "CAD Import", "CAD Link" }, cads.Select(c => c.Type));
            Assert.Equal(new[] { "Level 1", "", "" }, cads.Select(c => c.OwnerViewName));
            Assert.EndsWith("sample-ceiling.dxf", cads[0].FilePath);
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d$", cads[0].CadModificationDate);
            // An import has no file, and a link whose file is missing has no dates.
            Assert.Equal("", cads[1].FilePath);
            Assert.Equal("", cads[2].CadCreationDate);

            var dialogs = new Dialogs();
            int shown = 0;
            // The three steps run in order: the manager form itself, then the Yes to the delete
            // confirmation that the click opens, then the OK to the result message. That is why
            // the result text is Messages[1], Messages[0] being the confirmation.
            Result result = model.Run(new CadManagerCommand(), dialogs.Then(form =>
            {
                var grid = Dialogs.Field<DataGridView>(form, "_grid");
                Dialogs.Field<TextBox>(form, "_txtSearch").Text = "MEP";
                shown = grid.Rows.Count;
                grid.Rows[0].Cells[0].Value = true;
                // The click blocks in the confirmation dialog until the next queued step answers
                // it, so the deletion is done when the following assert runs.
                Dialogs.Click(form, "_btnDelete");
                Assert.Equal(0, grid.Rows.Count);
                form.Close();
            }, dialogs.Reply(DialogResult.Yes), dialogs.Ok));

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal(1, shown);
            // Element 35 is expected to be the MEP link that was ticked and removed; 33 was
            // filtered out of the grid and survives.
            Assert.Null(model.Get<Element>(35));
            Assert.NotNull(model.Get<Element>(33));
            Assert.Equal("Đã xóa thành công 1 bản vẽ CAD.", dialogs.Messages[1]);
        }

        [Fact]
        public void CadManager_GoToView_ActivatesTheOwnerViewOfAViewSpecificDrawing()
        {
            var model = new TestModel().Open();
            model.UiDoc.ActiveView = model.Get<View>(11);
            var dialogs = new Dialogs();
            model.Run(new CadManagerCommand(), dialogs.Then(form =>
            {
                var grid = Dialogs.Field<DataGridView>(form, "_grid");
                // Selecting a cell in row 0 makes the Level 1 drawing the current row. The step
                // never closes the form, so the button is expected to end the dialog itself.
                grid.CurrentCell = grid.Rows[0].Cells[1];
                Dialogs.Click(form, "_btnGoToView");
            }));
            Assert.Equal("Level 1", model.UiDoc.ActiveView.Name);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port, which is read back and
        /// released for the test to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void UseServer(int port) =>
            Environment.SetEnvironmentVariable("DORRIDOR_LICENSE_SERVER", $"http://127.0.0.1:{port}/api");

        [Fact]
        public void Account_LoginAgainstTheLicenceServerShowsItsRefusal()
        {
            int port = FreePort();
            HttpListener server = LicenseServer.Program.Start(port);
            try
            {
                UseServer(port);
                var model = new TestModel().Open();
                string status = null;
                Result result = model.Run(new AccountCommand(), new Dialogs().Then(form =>
                {
                    Dialogs.Click(form, "_btnLogin");
                    status = Dialogs.Field<Label>(form, "_lblStatus").Text;
                    form.Close();
                }));
                Assert.Equal(Result.Succeeded, result);
                Assert.Equal("Máy chủ thử nghiệm: tài khoản không được cấp bản quyền.", status);
                Assert.False(LicenseManager.GetCurrentLicense().IsValid);

                // The update check compares versions with the server's release (1.1.0).
                Assert.True(LicenseManager.CheckForUpdates("1.0.9").HasUpdate);
                // A local version at or above the release, such as 1.10.0 against 1.1.0, reports
                // no update.
                Assert.False(LicenseManager.CheckForUpdates("1.1.0").HasUpdate);
                Assert.False(LicenseManager.CheckForUpdates("1.10.0").HasUpdate);
                Assert.False(LicenseManager.RegisterOnline("a@b.vn", "secret1", "A").Success);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void Licence_UnreachableServerAndNoKeptLicence()
        {
            // Nothing listens on a port that was just released, so every request fails to connect.
            UseServer(FreePort());
            LicenseInfo login = LicenseManager.AuthenticateOnline("a@b.vn", "secret1");
            Assert.False(login.IsValid);
            Assert.StartsWith("Không thể kết nối", login.ErrorMessage);
            Assert.NotEmpty(LicenseManager.CheckForUpdates("1.0.0").ErrorMessage);

            // After logout there is no kept licence: the result is invalid yet carries no error
            // text, unlike the failed login above.
            LicenseManager.Logout();
            LicenseInfo kept = LicenseManager.GetCurrentLicense();
            Assert.False(kept.IsValid);
            Assert.Null(kept.ErrorMessage);
        }
    }
}
