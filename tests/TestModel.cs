/*
 * Gives each test a private copy of the sample model files, with ways to open it, edit it and run
 * commands on it. A second helper answers modal dialogs from a queue, driven by a timer. A test
 * builds a TestModel, may change or replace files, calls Open, and then hands each command to Run
 * together with a Dialogs whose steps match the dialogs that command shows. Parallel runs are
 * switched off because the helper scans every open form of the process, and the licence tests set
 * a process-wide variable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dorridor.Tests
{
    /// <summary>
    /// A copy of the host stand-in's sample model in a folder of its own, opened as the host opens it.
    /// </summary>
    internal sealed class TestModel
    {
        /// <summary>
        /// A new GUID folder per instance keeps the models of different tests apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dorridor-tests", Guid.NewGuid().ToString("N"));
        public ExternalCommandData Data { get; private set; }
        public UIDocument UiDoc => Data.Application.ActiveUIDocument;
        public Document Doc => UiDoc.Document;

        public TestModel()
        {
            Directory.CreateDirectory(Dir);
            // Copies every file whose name starts with "sample", so the main model and its linked
            // files move together.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "sample*.*"))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        }

        public TestModel Open()
        {
            var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            // Creating a fresh application each time makes a reopen read the files again,
            // including saved changes and edits. Until Open is called, Data is null and UiDoc and
            // Doc throw.
            uiapp.OpenAndActivateDocument(Path.Combine(Dir, "sample.json"));
            Data = new ExternalCommandData(uiapp);
            return this;
        }

        // Changes the elements of a model file before it is opened (again).
        public void Edit(string file, Action<List<Dictionary<string, object>>> change)
        {
            string path = Path.Combine(Dir, file);
            var json = new JavaScriptSerializer();
            var model = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            var elements = ((IList)model["elements"]).Cast<Dictionary<string, object>>().ToList();
            change(elements);
            // The changed list goes back under the same key before the whole file is written
            // again; the other keys are kept as they were read.
            model["elements"] = elements;
            File.WriteAllText(path, json.Serialize(model));
        }

        /// <summary>
        /// A missing element comes back as null, which the deletion asserts rely on.
        /// </summary>
        public T Get<T>(long id) where T : Element => (T)Doc.GetElement(new ElementId(id));

        /// <summary>
        /// Returns null when the parameter is absent; a missing element throws instead.
        /// </summary>
        public string Param(long id, string name) => Get<Element>(id).LookupParameter(name)?.AsString();

        public IEnumerable<T> All<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>();

        // Runs a command as the host does, answering its dialogs in order.
        public Result Run(IExternalCommand command, Dialogs dialogs)
        {
            // Execute blocks while the command's modal dialogs run, and the timer answers them
            // meanwhile. Disposing afterwards checks that every step was used and that no dialog
            // went unanswered.
            using (dialogs)
            {
                string message = "";
                return command.Execute(Data, ref message, new ElementSet());
            }
        }
    }

    /// <summary>
    /// Answers the forms and message boxes that the code under test opens modally: each step gets the
    /// next form that appears. A form with no step left is cancelled and noted, so no test hangs.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> _steps = new Queue<Action<Form>>();
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        /// <summary>
        /// This is a Windows Forms timer, so ticks run on the UI thread, including while a modal
        /// dialog's message loop is running.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 50 };
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> Unexpected = new List<string>();

        public Dialogs()
        {
            _timer.Tick += (s, e) =>
            {
                // Takes the newest visible form not yet handled; marking it as seen stops the next
                // tick from giving it a second step.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !_seen.Contains(f));
                if (form == null) return;
                _seen.Add(form);
                if (_steps.Count == 0)
                {
                    Unexpected.Add(TextOf(form));
                    form.DialogResult = DialogResult.Cancel;
                    return;
                }
                Action<Form> step = _steps.Dequeue();
                // The step runs from the form's message queue after the tick returns. A step that
                // opens another modal dialog then waits inside it, while later ticks answer that
                // dialog.
                form.BeginInvoke((Action)(() => step(form)));
            };
            _timer.Start();
        }

        public Dialogs Then(params Action<Form>[] steps)
        {
            foreach (Action<Form> step in steps) _steps.Enqueue(step);
            return this;
        }

        // Answers a message box, keeping its text.
        public Action<Form> Reply(DialogResult answer) => form =>
        {
            Messages.Add(TextOf(form));
            form.DialogResult = answer;
        };

        public Action<Form> Ok => Reply(DialogResult.OK);

        /// <summary>
        /// Reads a private msgbox_text field when the form's type has one, otherwise the form
        /// caption.
        /// </summary>
        private static string TextOf(Form form) =>
            form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text;

        public void Dispose()
        {
            _timer.Dispose();
            // The test fails here if a form appeared that no step expected, or if a queued step
            // never got its form.
            Xunit.Assert.Empty(Unexpected);
            Xunit.Assert.Empty(_steps);
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(owner);

        public static void Click(object owner, string button) => Field<Button>(owner, button).PerformClick();
    }
}
