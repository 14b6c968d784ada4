/*
 * Drives the tag-list command and its page's message handler against a sample model that has a
 * host window. Run executes the command and then pumps window messages so the window it opens can
 * settle. Ask sends one request as JSON through a fresh dialog's HandleMessage and reads the JSON
 * reply back as a dictionary, which Texts flattens into strings. Dispose shuts the add-in down so
 * no dialog outlives a test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Xunit;

namespace MaterialTagList.Tests
{
    /// <summary>
    /// The command and the page's messages on the sample model, whose Level 1 plan holds door,
    /// wall, material and room tags with repeated texts.
    /// </summary>
    public sealed class MaterialTagListTests : IDisposable
    {
        private readonly SampleModel _model = SampleModel.Build();
        private readonly Form _revitWindow = new Form();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public MaterialTagListTests()
        {
            // As App.OnStartup does before any window: finds the loader beside the add-in, once.
            WebView2Native.EnsureLoaded();
            // Gives the sample application a live window handle for the whole test; the form is
            // disposed only after shutdown in Dispose.
            _model.UIApplication.MainWindowHandle = _revitWindow.Handle;
        }

        public void Dispose()
        {
            // Closes any dialog a test left open, so the next test starts with no WebDialog in
            // OpenForms.
            new App().OnShutdown(null);
            _revitWindow.Dispose();
        }

        private Result Run(UIApplication application)
        {
            var message = string.Empty;
            var result = new MaterialTagCommand().Execute(new ExternalCommandData(application), ref message, new ElementSet());
            // Lets the newly shown window handle its queued messages before the test inspects it.
            Application.DoEvents();
            return result;
        }

        private Dictionary<string, object> Ask(object request)
        {
            var dialog = new WebDialog(_model.Document, "<html></html>");
            // Each request gets its own dialog over placeholder html, so answers depend only on
            // the model and the request.
            return _json.Deserialize<Dictionary<string, object>>(dialog.HandleMessage(_json.Serialize(request)));
        }

        private static List<string> Texts(object items, string field = null)
        {
            // Without a field, each item must already be a string; with one, each item is a JSON
            // object whose field holds the text.
            return ((IEnumerable)items).Cast<object>().Select(item => field == null ? (string)item : (string)((Dictionary<string, object>)item)[field]).ToList();
        }

        [Fact]
        public void TheCommandOpensOneWindowPerProjectAndShutdownClosesIt()
        {
            Assert.Equal(Result.Succeeded, Run(_model.UIApplication));
            var dialog = Application.OpenForms.OfType<WebDialog>().Single();
            // Pumps at most 50 times and stops as soon as fallback text appears; the test expects
            // the browser control not to start here.
            for (var pump = 0; pump < 50 && dialog.FallbackText.Length == 0; pump++) Application.DoEvents();
            Assert.Contains("WebView2 could not start", dialog.FallbackText);

            // A second run on the same project must reuse the minimized dialog and restore it
            // rather than open another.
            dialog.WindowState = FormWindowState.Minimized;
            Assert.Equal(Result.Succeeded, Run(_model.UIApplication));
            Assert.Same(dialog, Application.OpenForms.OfType<WebDialog>().Single());
            Assert.Equal(FormWindowState.Normal, dialog.WindowState);

            var other = SampleModel.Build();
            other.UIApplication.MainWindowHandle = _revitWindow.Handle;
            // A different project is active, so the earlier dialog must be disposed and the single
            // remaining one must belong to "Other Project".
            other.UIApplication.ActiveUIDocument = new UIDocument(new Document(other.Application, "Other Project"));
            Run(other.UIApplication);
            Assert.True(dialog.IsDisposed);
            Assert.Equal("Other Project", Application.OpenForms.OfType<WebDialog>().Single().Document.Title);

            new App().OnShutdown(null);
            Assert.Empty(Application.OpenForms.OfType<WebDialog>());
        }

        [Fact]
        public void WithoutAnOpenProjectTheCommandIsCancelled()
        {
            // This application has no active document, so the command cancels and opens nothing.
            Assert.Equal(Result.Cancelled, Run(new UIApplication(_model.Application)));
            Assert.Empty(Application.OpenForms.OfType<WebDialog>());
        }

        [Fact]
        public void ThePageGetsTheViewsWithTheActiveOneAndTheTagTypesOfAView()
        {
            var views = Ask(new { action = "getViews" });
            var tagTypes = Ask(new { action = "getTagTypes", viewId = _model.Level1Plan.Id.Value });

            // Convert.ToInt64 accepts whichever integer type the serializer produced for the id.
            Assert.Equal(_model.Level1Plan.Id.Value, Convert.ToInt64(views["activeViewId"]));
            Assert.Equal(new[] { "First Floor Plan", "Ground Floor Plan", "Level 1", "Level 2", "Sections", "{3D}" }, Texts(views["views"], "Name"));
            var counts = ((IEnumerable)tagTypes["tagTypes"]).Cast<Dictionary<string, object>>().ToDictionary(type => (string)type["Name"], type => (int)type["Count"]);
            Assert.Equal(2, counts["Door Tags"]);
            Assert.Equal(3, counts["Material Tags"]);
            Assert.Equal(2, counts["Room Tags"]);
            // A common tag type with no tags in the view is still offered.
            Assert.Equal(0, counts["Window Tags"]);
        }

        [Fact]
        public void TheTextsOfAViewAndTagTypeAreListedOnceInFoundOrderWithCaseKeptApart()
        {
            // Tag types are addressed by their built-in category value cast to int.
            var materials = Ask(new { action = "collect", viewId = _model.Level1Plan.Id.Value, tagTypeId = (int)BuiltInCategory.OST_MaterialTags });
            var rooms = Ask(new { action = "collect", viewId = _model.Level1Plan.Id.Value, tagTypeId = (int)BuiltInCategory.OST_RoomTags });

            // "Brick" and "brick" both appear, showing texts are compared case-sensitively and
            // kept in the order found.
            Assert.Equal(new[] { "Brick", "Concrete", "brick" }, Texts(materials["tags"]));
            Assert.Equal(("Level 1", "Material Tags"), ((string)materials["viewName"], (string)materials["tagTypeName"]));
            Assert.Equal(new[] { "101 Office", "102 Meeting" }, Texts(rooms["tags"]));
        }

        [Fact]
        public void AnUnknownViewOrRequestIsAnsweredAsSuch()
        {
            // No view with id 99999 exists, so the reply says so and still carries an empty tag
            // list.
            var missing = Ask(new { action = "collect", viewId = 99999, tagTypeId = (int)BuiltInCategory.OST_DoorTags });
            // An action the handler does not know is answered with an action of "error" rather
            // than an exception.
            var unknown = Ask(new { action = "delete" });

            Assert.False((bool)missing["viewFound"]);
            Assert.Empty(Texts(missing["tags"]));
            Assert.Equal("error", unknown["action"]);
        }
    }
}
