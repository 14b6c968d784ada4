/*
 * Drives the selector window the way a user would, against a fresh sample model: each test opens
 * it through SelectLinkedElementsCommand, changes controls, and calls Idle to run the external
 * events the form raised and to pump window messages before checking the result. A hidden Form
 * stands in for Revit's main window and supplies its handle. XDG_CONFIG_HOME points at a per-test
 * folder, so the saved last filter and presets start empty and can be read back after a reopen.
 * Dispose closes every selector window, because Open expects exactly one to exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Xunit;

namespace LinkedElementSelector.Tests
{
    /// <summary>
    /// The window on the sample model, as the command opens it. Raised external events run as
    /// Revit runs them when idle; settings and presets go to a scratch folder.
    /// </summary>
    [Collection("Windows")]
    public sealed class SelectorFormTests : IDisposable
    {
        private readonly SampleModel _model = SampleModel.Build();
        /// <summary>
        /// Reading Handle creates the window handle, which is then passed as the Revit main window
        /// handle.
        /// </summary>
        private readonly Form _revitWindow = new Form();
        private readonly string _profile = Path.Combine(Path.GetTempPath(), "selector-" + Guid.NewGuid().ToString("N"));

        public SelectorFormTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);
            _model.UIApplication.MainWindowHandle = _revitWindow.Handle;
        }

        public void Dispose()
        {
            // ToList copies OpenForms first, because closing a form removes it from that
            // collection during the loop.
            foreach (var form in Application.OpenForms.OfType<SelectorForm>().ToList()) form.Close();
            _revitWindow.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // The folder exists only if the form saved something, since the constructor never
            // creates it.
            if (Directory.Exists(_profile)) Directory.Delete(_profile, true);
        }

        private SelectorForm Open()
        {
            var message = string.Empty;
            Assert.Equal(Result.Succeeded, new SelectLinkedElementsCommand().Execute(new ExternalCommandData(_model.UIApplication), ref message, new ElementSet()));
            Idle();
            return Application.OpenForms.OfType<SelectorForm>().Single();
        }

        private void Idle()
        {
            // Runs pending events until a pass finds none, so events raised by a running handler
            // also run before the check.
            while (ExternalEvent.RunPending(_model.UIApplication) > 0) { }
            Application.DoEvents();
        }

        private void Choose(ComboBox combo, string text)
        {
            // If no item matches, FindIndex gives -1, which clears the combo box selection rather
            // than throwing.
            combo.SelectedIndex = combo.Items.Cast<object>().ToList().FindIndex(item => item.ToString() == text);
            Idle();
        }

        private static string[] Checked(SelectorForm form) => form.Types.CheckedItems.Cast<string>().ToArray();

        [Fact]
        public void TheCommandOpensOneWindowAndASecondRunBringsItForward()
        {
            var form = Open();
            form.WindowState = FormWindowState.Minimized;

            // A second run of the command must not open a second window; it must restore and
            // return the one already open.
            var again = Open();

            Assert.Same(form, again);
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            // The unloaded MEP link must not appear among the sources.
            Assert.Equal(new[] { "Current File", "Structure" }, form.Sources.Items.Cast<LinkData>().Select(link => link.Name));
        }

        [Fact]
        public void TheListsFillAndTheFamilyAndTypesFilterTheElements()
        {
            var form = Open();
            Choose(form.Sources, "Structure");
            Choose(form.Categories, "Structural Columns");

            // Unchecking the larger type leaves C-01 and C-02 out of the three columns, hence "2
            // of 3".
            form.Types.SetItemChecked(form.Types.Items.IndexOf("450 x 600mm"), false);
            Idle();

            Assert.Equal(new[] { "C-01", "C-02" }, form.CurrentMatches.Select(entry => entry.Mark));
            Assert.Equal("2 of 3 element(s) match", form.MatchCount.Text);

            form.SelectButton.PerformClick();
            Idle();
            Assert.Equal(2, _model.UIDocument.Selection.GetReferences().Count);
            Assert.Equal("Selected 2 element(s).", form.Status.Text);
        }

        [Fact]
        public void PickSetsTheFilterFromTheClickedElementAndEscKeepsIt()
        {
            var form = Open();
            Choose(form.Sources, "Structure");
            var column = _model.ByMark(_model.LinkDocument, "C-03");
            _model.UIDocument.Selection.QueuePick(new Reference(column).CreateLinkReference(_model.Link));

            form.PickButton.PerformClick();
            Idle();
            // The first click used up the queued pick, so this second click finds nothing queued
            // and acts as Esc, leaving the filter from the first pick in place.
            form.PickButton.PerformClick();
            Idle();

            Assert.Equal("Structural Columns", form.Categories.Text);
            Assert.Equal("Concrete-Rectangular-Column", form.Families.Text);
            Assert.Equal(new[] { "450 x 600mm" }, Checked(form));
            Assert.Equal("Pick cancelled; the filter is unchanged.", form.Status.Text);
        }

        [Fact]
        public void ZoomAndSelectionBoxReportTheirResult()
        {
            var form = Open();
            Choose(form.Categories, "Walls");

            form.ZoomButton.PerformClick();
            Idle();
            // The host has four walls, W-01 to W-03 on Level 1 and W-04 on Level 2, and all of
            // them are counted.
            Assert.Equal("Zoomed to 4 element(s) in the active view.", form.Status.Text);

            form.BoxButton.PerformClick();
            Idle();
            Assert.StartsWith("Selection Box applied around 4 matching element(s)", form.Status.Text);
            Assert.Equal("Zalvefen Selection Box", _model.UIDocument.ActiveView.Name);
        }

        [Fact]
        public void AFailingRevitCallIsShownInTheStatusLine()
        {
            var form = Open();
            // With no active document, the refresh must fail inside Revit, and that failure must
            // be shown as status text.
            _model.UIApplication.ActiveUIDocument = null;

            form.RefreshButton.PerformClick();
            Idle();

            Assert.Equal("No active Revit document is open.", form.Status.Text);
        }

        [Fact]
        public void ManualPicksAreListedOnceAndCanBeRemoved()
        {
            var form = Open();
            form.Tabs.SelectedIndex = 1;
            var wall = _model.ByMark(_model.Document, "W-01");
            var door = _model.ByMark(_model.Document, "D-01");
            _model.UIDocument.Selection.QueuePick(new Reference(wall));
            form.PickManualButton.PerformClick();
            Idle();
            // W-01 is picked again next to D-01; only D-01 is new, so 1 is added and the list
            // holds 2.
            _model.UIDocument.Selection.QueuePick(new Reference(wall));
            _model.UIDocument.Selection.QueuePick(new Reference(door));
            form.PickManualButton.PerformClick();
            Idle();

            Assert.Equal(new[] { "W-01", "D-01" }, form.ManualPicks.Select(pick => pick.Mark));
            Assert.Equal("Added 1 picked element(s); 2 in the list.", form.Status.Text);

            form.SelectManualButton.PerformClick();
            Idle();
            Assert.Equal(new[] { wall.Id, door.Id }, _model.UIDocument.Selection.GetElementIds());

            form.ManualList.Items[0].Selected = true;
            // Remove is checked without Idle, so removing an item changes only the form's list and
            // raises no Revit event.
            form.RemoveButton.PerformClick();
            Assert.Equal(new[] { "D-01" }, form.ManualPicks.Select(pick => pick.Mark));
        }

        [Fact]
        public void PresetsAndTheLastFilterAreKeptAcrossAReopen()
        {
            var form = Open();
            Choose(form.Sources, "Structure");
            Choose(form.Categories, "Structural Columns");
            form.Types.SetItemChecked(form.Types.Items.IndexOf("300 x 450mm"), false);
            form.PresetNames.Text = "Big columns";
            // The preset holds Structure, Structural Columns and only the larger type; the
            // category and add mode are changed after saving, so the reopen must restore those
            // later values.
            form.SaveButton.PerformClick();
            Choose(form.Categories, "Walls");
            form.AddMode.Checked = true;
            form.Close();

            form = Open();
            Assert.Equal(("Structure", "Walls"), (form.CurrentSource.Name, form.Categories.Text));
            Assert.True(form.AddMode.Checked);

            // Written in a different case from the saved name, so applying the preset must match
            // its name regardless of case.
            form.PresetNames.Text = "big columns";
            form.ApplyButton.PerformClick();
            Idle();
            Assert.Equal("Structural Columns", form.Categories.Text);
            Assert.Equal(new[] { "450 x 600mm" }, Checked(form));

            form.DeleteButton.PerformClick();
            Assert.Empty(PresetStore.LoadPresets());
        }
    }
}
