/*
 * Runs RevitOps against a fresh sample model: listing link sources, reading categories and
 * entries, picking, selecting, zooming, and building the shared selection-box view. Element ids
 * are looked up by mark, in the host document or in the linked document, because a linked
 * element's id only means something inside its own document. Selection.QueuePick feeds the next
 * pick, and a pick made when the queue is empty returns nothing, which stands for the user
 * pressing Esc. The expected numbers in the zoom and section-box tests are worked out from the
 * model's boxes and the link's (100, 50, 0) offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Xunit;

namespace LinkedElementSelector.Tests
{
    /// <summary>
    /// RevitOps on the sample model, whose structural link is moved by (100, 50, 0).
    /// </summary>
    public sealed class RevitOpsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so changes such as an added link, a
        /// read-only flag or queued picks never carry over into another test.
        /// </summary>
        private readonly SampleModel _model = SampleModel.Build();

        private UIApplication App => _model.UIApplication;
        private LinkData Current => LinkData.CurrentFile();
        /// <summary>
        /// Single throws if two sources share a name, so this also checks that the main Structure
        /// instance keeps its plain name.
        /// </summary>
        private LinkData Structure => RevitOps.GetLinks(App).Single(link => link.Name == "Structure");
        private ElementId Host(string mark) => _model.ByMark(_model.Document, mark).Id;
        private ElementId Linked(string mark) => _model.ByMark(_model.LinkDocument, mark).Id;

        [Fact]
        public void SourcesLeaveOutUnloadedLinksAndTellRepeatedTitlesApart()
        {
            // A second instance of the same loaded link gets its element id added to its name,
            // while the unloaded MEP link is left out of the list altogether.
            var second = _model.Document.Add(new RevitLinkInstance(_model.LinkDocument, Transform.Identity, "Structure.rvt : 2"));

            var names = RevitOps.GetLinks(App).Select(link => link.Name).ToList();

            Assert.Equal(new[] { "Current File", "Structure", "Structure [" + second.Id.Value + "]" }, names);
        }

        [Fact]
        public void EntriesListTypedElementsOfTheCategoryWithLevelAndMark()
        {
            var columns = RevitOps.GetCategories(App, Structure).Single(category => category.Name == "Structural Columns");

            // Entries are expected in mark order, so entries[2] is C-03, the only column of the
            // larger 450 x 600mm type.
            var entries = RevitOps.GetEntries(App, Structure, columns.Id);

            Assert.Equal(new[] { "C-01", "C-02", "C-03" }, entries.Select(entry => entry.Mark));
            Assert.All(entries, entry => Assert.Equal("Concrete-Rectangular-Column", entry.Family));
            Assert.Equal("450 x 600mm", entries[2].TypeName);
            Assert.Equal("Level 1", entries[2].Level);
        }

        [Fact]
        public void AnUnloadedLinkIsReportedWhenItsCategoriesAreAsked()
        {
            // The MEP instance is found as the only link instance without a loaded document.
            var mep = new FilteredElementCollector(_model.Document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Single(link => link.GetLinkDocument() == null);

            var error = Assert.Throws<InvalidOperationException>(() => RevitOps.GetCategories(App, new LinkData(mep.Id, "MEP")));

            Assert.Contains("not loaded", error.Message);
        }

        [Fact]
        public void PickReadsTheClickedLinkedElementAndEscReturnsNothing()
        {
            var column = _model.LinkDocument.GetElement(Linked("C-03"));
            // CreateLinkReference turns the column's reference into one made through the Structure
            // instance, which is what a click on linked geometry gives.
            _model.UIDocument.Selection.QueuePick(new Reference(column).CreateLinkReference(_model.Link));

            var pick = RevitOps.Pick(App, Structure);

            Assert.Equal(_model.Link.Id, pick.LinkId);
            Assert.Equal(("Structural Columns", "Concrete-Rectangular-Column", "450 x 600mm"), (pick.Category, pick.Family, pick.TypeName));
            // The queue is now empty, so this pick acts as Esc and must return null.
            Assert.Null(RevitOps.Pick(App, Structure));
        }

        [Fact]
        public void SelectReplacesOrAddsWithoutRepeats()
        {
            var replaced = RevitOps.Select(App, Current, new[] { Host("W-01"), Host("W-02") }, false);
            // Worked counts: the first call replaces the selection with W-01 and W-02, giving (2,
            // 0, 2, 0). The second adds W-02 and W-03 and skips id 99999, an id no element has.
            // Existing is the 2 already selected, and Total is 3 because W-02 is counted only
            // once.
            var added = RevitOps.Select(App, Current, new[] { Host("W-02"), Host("W-03"), new ElementId(99999) }, true);

            Assert.Equal((2, 0, 2, 0), (replaced.Found, replaced.Skipped, replaced.Total, replaced.Existing));
            Assert.Equal((2, 1, 3, 2), (added.Found, added.Skipped, added.Total, added.Existing));
            Assert.Equal(new[] { Host("W-01"), Host("W-02"), Host("W-03") }, _model.UIDocument.Selection.GetElementIds());
        }

        [Fact]
        public void SelectingLinkedElementsHoldsLinkReferencesAndNothingFoundKeepsTheSelection()
        {
            RevitOps.Select(App, Structure, new[] { Linked("C-01") }, false);
            // Nothing in this call is found, so the earlier link selection must stay as it was.
            var none = RevitOps.Select(App, Current, new[] { new ElementId(99999) }, false);

            var reference = Assert.Single(_model.UIDocument.Selection.GetReferences());
            // A selected linked element is held as a reference whose ElementId is the link
            // instance and whose LinkedElementId is the element inside the link.
            Assert.Equal((_model.Link.Id, Linked("C-01")), (reference.ElementId, reference.LinkedElementId));
            Assert.Equal((0, 1), (none.Found, none.Skipped));
        }

        [Fact]
        public void ZoomFramesLinkedElementsInHostCoordinates()
        {
            // C-01 spans 0..1 and C-03 spans 20..22 by 0..2, so together they span 0..22 by 0..2
            // by 0..10 in the link. Moved by (100, 50, 0) this becomes 100..122 by 50..52 by
            // 0..10, and the padding of 2.2 gives the corners checked below.
            var result = RevitOps.Zoom(App, Structure, new[] { Linked("C-01"), Linked("C-03") });

            Assert.True(result.Ok, result.Message);
            var corners = _model.UIDocument.GetOpenUIViews().Single(view => view.ViewId == _model.Level1Plan.Id).GetZoomCorners();
            // The columns span 0..22 by 0..2 by 0..10 in the link; padding is 10% of 22.
            AssertPoint(97.8, 47.8, -2.2, corners[0]);
            AssertPoint(124.2, 54.2, 12.2, corners[1]);
        }

        [Fact]
        public void ZoomWithoutGeometryIsRefused()
        {
            // A plan view has no model box, so a zoom on it has nothing to frame and must fail.
            var result = RevitOps.Zoom(App, Current, new[] { _model.Level1Plan.Id });

            Assert.False(result.Ok);
        }

        [Fact]
        public void SelectionBoxViewIsCreatedOnceAndReused()
        {
            var first = RevitOps.CreateSelectionBox(App, Structure, new[] { Linked("C-01"), Linked("C-03") });
            // The plan is made active again, so the second call must switch back to the existing
            // box view as well as reuse it.
            _model.UIDocument.ActiveView = _model.Level1Plan;
            // The second call comes from a different source but must still reuse the same named
            // view rather than create a new one.
            var second = RevitOps.CreateSelectionBox(App, Current, new[] { Host("W-01") });

            Assert.True(first.Ok, first.Message);
            Assert.Contains("The view was created", first.Message);
            Assert.Equal(first.ViewId, second.ViewId);
            Assert.DoesNotContain("The view was created", second.Message);
            var view = (View3D)_model.Document.GetElement(second.ViewId);
            Assert.Equal("Zalvefen Selection Box", view.Name);
            Assert.Same(view, _model.UIDocument.ActiveView);
            Assert.True(view.IsSectionBoxActive);
            // W-01 spans 0..40 by 0..1 by 0..10; padding is 5% of 40.
            AssertPoint(-2, -2, -2, view.GetSectionBox().Min);
            AssertPoint(42, 3, 12, view.GetSectionBox().Max);
            Assert.True(RevitOps.FrameSelectionBox(App, second.ViewId));
        }

        [Fact]
        public void SelectionBoxIsRefusedOnAReadOnlyModel()
        {
            // On a read-only model no view may be created, and no view whose name starts with
            // Zalvefen may be left behind.
            _model.Document.IsReadOnly = true;

            var result = RevitOps.CreateSelectionBox(App, Current, new[] { Host("W-01") });

            Assert.False(result.Ok);
            Assert.DoesNotContain(new FilteredElementCollector(_model.Document).OfClass(typeof(View3D)).Cast<View3D>(), view => view.Name.StartsWith("Zalvefen"));
        }

        [Fact]
        public void ManualPicksFromHostAndLinkAreKeptOnceAndSelectedTogether()
        {
            var wall = _model.Document.GetElement(Host("W-01"));
            var column = _model.LinkDocument.GetElement(Linked("C-01"));
            // W-01 is queued twice; the manual list must keep it once, in the order first picked,
            // next to the linked column.
            foreach (var reference in new[] { new Reference(wall), new Reference(column).CreateLinkReference(_model.Link), new Reference(wall) })
            {
                _model.UIDocument.Selection.QueuePick(reference);
            }

            var picks = RevitOps.PickManualElements(App);
            var selected = RevitOps.SelectManual(App, picks, false);
            var zoom = RevitOps.ZoomManual(App, picks);

            Assert.Equal(new[] { "Current File|Walls|W-01", "Structure|Structural Columns|C-01" }, picks.Select(pick => pick.SourceName + "|" + pick.Category + "|" + pick.Mark));
            Assert.Equal((2, 2), (selected.Found, selected.Total));
            Assert.True(zoom.Ok);
            // All queued picks were used above, so a new manual pick returns an empty list.
            Assert.Empty(RevitOps.PickManualElements(App));
        }

        private static void AssertPoint(double x, double y, double z, XYZ point)
        {
            // The third argument compares to 6 decimal places, so rounding in the padding
            // arithmetic does not fail the test.
            Assert.Equal(x, point.X, 6);
            Assert.Equal(y, point.Y, 6);
            Assert.Equal(z, point.Z, 6);
        }
    }
}
