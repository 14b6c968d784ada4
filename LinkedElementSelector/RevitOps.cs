/*
 * Lists, picks, selects, zooms to and boxes elements that live in the host model or in a loaded
 * Revit link. Each public method starts from the active document. Source-based calls go through
 * GetSource to a SourceContext that holds the document and the link transform. Manual-pick calls
 * group picks by link id and resolve each group with ResolveContext. Element bounds are gathered
 * in host coordinates by BoundsAccumulator, then used to zoom the active view or to set a section
 * box on a 3D view inside a transaction. Linked elements are selected through link references.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace LinkedElementSelector;

internal static class RevitOps
{
    /// <summary>
    /// Name of the reusable 3D view. FindSelectionBoxView matches it case-insensitively, and
    /// CreateSelectionBoxView uses it as the base for a unique name.
    /// </summary>
    private const string SelectionBoxViewName = "Zalvefen Selection Box";

    /// <summary>
    /// Throws instead of returning null, so every caller fails with a readable message when no
    /// model is open.
    /// </summary>
    private static UIDocument ActiveUiDoc(UIApplication app) => app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document is open.");

    /// <summary>
    /// Pairs the document that owns the elements with the link instance they came from, if any,
    /// plus the transform that maps that document's coordinates into the host.
    /// </summary>
    private sealed class SourceContext
    {
        public SourceContext(Document document, RevitLinkInstance? link)
        {
            Document = document;
            Link = link;
            // Host elements get the identity transform because their coordinates are already in
            // host space. Linked elements use the link's total transform so bounds from different
            // sources can be combined.
            Transform = link == null ? Transform.Identity : link.GetTotalTransform();
        }

        public Document Document { get; }
        public RevitLinkInstance? Link { get; }
        public Transform Transform { get; }
    }

    /// <summary>
    /// Grows one axis-aligned box, in host coordinates, over every element box added to it.
    /// </summary>
    private sealed class BoundsAccumulator
    {
        /// <summary>
        /// Minimums start at MaxValue and maximums at MinValue so the first Add replaces them.
        /// Until then Width, Depth and Height are meaningless, which is why callers check HasBounds
        /// first.
        /// </summary>
        private double _minX = double.MaxValue;
        private double _minY = double.MaxValue;
        private double _minZ = double.MaxValue;
        private double _maxX = double.MinValue;
        private double _maxY = double.MinValue;
        private double _maxZ = double.MinValue;
        public int Count { get; private set; }
        public bool HasBounds => Count > 0;
        public double Width => _maxX - _minX;
        public double Depth => _maxY - _minY;
        public double Height => _maxZ - _minZ;

        public void Add(BoundingBoxXYZ box, Transform transform)
        {
            // All eight corners are transformed, not just Min and Max, because a rotated box or a
            // rotated link can move the extremes. For example, a unit square turned 45 degrees
            // about Z reaches about -0.707 to 0.707 in X, which Min and Max alone would not show.
            foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        // The box's own transform comes first, taking its local corners into the
                        // element's model, and the link transform second, taking them into the
                        // host.
                        XYZ point = transform.OfPoint(box.Transform.OfPoint(new XYZ(x, y, z)));
                        _minX = Math.Min(_minX, point.X);
                        _minY = Math.Min(_minY, point.Y);
                        _minZ = Math.Min(_minZ, point.Z);
                        _maxX = Math.Max(_maxX, point.X);
                        _maxY = Math.Max(_maxY, point.Y);
                        _maxZ = Math.Max(_maxZ, point.Z);
                    }
            // Count counts boxes (elements), not corners.
            Count++;
        }

        /// <summary>
        /// Padding is added on every side, so each dimension grows by twice the padding. The
        /// transform is identity because the corners are already in host space.
        /// </summary>
        public BoundingBoxXYZ ToBox(double padding) => new()
        {
            Min = new XYZ(_minX - padding, _minY - padding, _minZ - padding),
            Max = new XYZ(_maxX + padding, _maxY + padding, _maxZ + padding),
            Transform = Transform.Identity
        };
    }

    /// <summary>
    /// Resolves the chosen source. The current file maps to the host document. A link must still
    /// exist as a RevitLinkInstance and must be loaded, and the error text tells the user how to
    /// recover.
    /// </summary>
    private static SourceContext GetSource(UIApplication app, LinkData source)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        if (source.IsCurrentFile)
            return new SourceContext(uiDoc.Document, null);
        Element element = uiDoc.Document.GetElement(source.Id);
        if (element is not RevitLinkInstance link)
            throw new InvalidOperationException("The selected Revit link no longer exists. Click Refresh.");
        Document document = link.GetLinkDocument() ?? throw new InvalidOperationException("The selected Revit link is not loaded. Reload it in Manage Links, then click Refresh.");
        return new SourceContext(document, link);
    }

    /// <summary>
    /// Softer version of GetSource for manual picks. A null or invalid link id means the host, and
    /// a missing or unloaded link yields null so callers can skip that group instead of throwing.
    /// </summary>
    private static SourceContext? ResolveContext(Document host, ElementId linkId)
    {
        if (linkId == null || linkId == ElementId.InvalidElementId)
            return new SourceContext(host, null);
        if (host.GetElement(linkId) is not RevitLinkInstance link)
            return null;
        Document document = link.GetLinkDocument();
        return document == null ? null : new SourceContext(document, link);
    }

    /// <summary>
    /// The first entry is always the current file. Links follow, ordered case-insensitively by
    /// instance name, and unloaded links are left out.
    /// </summary>
    public static List<LinkData> GetLinks(UIApplication app)
    {
        Document host = ActiveUiDoc(app).Document;
        List<LinkData> links = [LinkData.CurrentFile()];
        foreach (RevitLinkInstance instance in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            Document? linked = instance.GetLinkDocument();
            if (linked == null) continue;
            // Uses the linked document's title when it has one, otherwise the instance name.
            string title = string.IsNullOrWhiteSpace(linked.Title) ? instance.Name : linked.Title;
            // Keeps display names distinct. For example, a second instance of a link titled
            // "Structure" becomes "Structure [id]", where id is that instance's element id.
            if (links.Any(x => string.Equals(x.Name, title, StringComparison.OrdinalIgnoreCase)))
                title = $"{title} [{instance.Id.Value}]";
            links.Add(new LinkData(instance.Id, title, false));
        }
        return links;
    }

    /// <summary>
    /// Returns only model categories that allow bound parameters, read from the source document and
    /// sorted by name.
    /// </summary>
    public static List<CategoryData> GetCategories(UIApplication app, LinkData source)
    {
        SourceContext context = GetSource(app, source);
        return context.Document.Settings.Categories.Cast<Category>()
            .Where(c => c != null && c.AllowsBoundParameters && c.CategoryType == CategoryType.Model)
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => new CategoryData(c.Id, c.Name))
            .ToList();
    }

    /// <summary>
    /// Lists every non-type element of the category in the source document, with its family, type,
    /// level and mark.
    /// </summary>
    public static List<EntryData> GetEntries(UIApplication app, LinkData source, ElementId categoryId)
    {
        SourceContext context = GetSource(app, source);
        // The type cache is keyed by type id value, so each type's names are looked up once. It
        // also stores empty results, so types that will be skipped are not re-read. The level
        // cache is shared with GetLevelName for the same reason.
        Dictionary<long, Tuple<string, string>> typeCache = [];
        Dictionary<long, string> levelCache = [];
        List<EntryData> entries = [];
        foreach (Element element in new FilteredElementCollector(context.Document).OfCategoryId(categoryId).WhereElementIsNotElementType().ToElements())
        {
            ElementId typeId;
            // Elements whose type id cannot be read are skipped instead of failing the whole
            // listing.
            try { typeId = element.GetTypeId(); }
            catch { continue; }
            if (typeId == null || typeId == ElementId.InvalidElementId || typeId.Value < 0) continue;
            if (!typeCache.TryGetValue(typeId.Value, out Tuple<string, string>? names))
            {
                Element symbol = context.Document.GetElement(typeId);
                names = Tuple.Create(GetFamilyName(symbol), GetTypeName(symbol));
                typeCache[typeId.Value] = names;
            }
            // Elements without both a family name and a type name do not become entries, including
            // types where GetFamilyName finds no family.
            if (string.IsNullOrWhiteSpace(names.Item1) || string.IsNullOrWhiteSpace(names.Item2)) continue;
            entries.Add(new EntryData(element.Id, names.Item1, names.Item2, GetLevelName(element, levelCache), GetMark(element)));
        }
        return entries;
    }

    /// <summary>
    /// Asks the user to click one element and returns its category, family and type names. PickData
    /// carries the link id, or InvalidElementId for the current file. Esc returns null.
    /// </summary>
    public static PickData? Pick(UIApplication app, LinkData source)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        Reference reference;
        try
        {
            // LinkedElement lets the click reach into a link, while Element keeps it within the
            // host model.
            reference = uiDoc.Selection.PickObject(source.IsCurrentFile ? ObjectType.Element : ObjectType.LinkedElement, source.IsCurrentFile ? "Click an element in the current model (Esc to cancel)" : "Click an element in the linked model (Esc to cancel)");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
        if (source.IsCurrentFile)
        {
            Element? element = uiDoc.Document.GetElement(reference.ElementId);
            if (element == null) return null;
            // A null type element is allowed here because GetFamilyName and GetTypeName return
            // empty strings for null.
            Element symbol = uiDoc.Document.GetElement(element.GetTypeId());
            return new PickData(ElementId.InvalidElementId, element.Category?.Name ?? "", GetFamilyName(symbol), GetTypeName(symbol));
        }
        // For a linked pick, ElementId names the link instance in the host and LinkedElementId
        // names the element inside the link document.
        Element? host = uiDoc.Document.GetElement(reference.ElementId);
        if (host is not RevitLinkInstance link) return null;
        Document? document = link.GetLinkDocument();
        Element? linkedElement = document?.GetElement(reference.LinkedElementId);
        if (document == null || linkedElement == null) return null;
        Element linkedSymbol = document.GetElement(linkedElement.GetTypeId());
        return new PickData(link.Id, linkedElement.Category?.Name ?? "", GetFamilyName(linkedSymbol), GetTypeName(linkedSymbol));
    }

    /// <summary>
    /// Multi-pick across host and links. Any cancellation or failure returns an empty list, and
    /// picks whose Key has already been seen are dropped.
    /// </summary>
    public static List<ManualPickData> PickManualElements(UIApplication app)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        List<ManualPickData> picks = [];
        IList<Reference> references;
        try
        {
            // Both host and linked picks are handled below; they are told apart by whether
            // LinkedElementId is set.
            references = uiDoc.Selection.PickObjects(ObjectType.LinkedElement, "Click one or more elements in the current model or a linked model. Click Finish when done; Esc cancels.");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return picks;
        }
        catch
        {
            return picks;
        }
        if (references == null) return picks;

        // Ordinal comparison, so Keys that differ only by case count as different picks.
        HashSet<string> added = new(StringComparer.Ordinal);
        // Level ids are only unique within one document, so each source gets its own cache. Links
        // are keyed by instance id value and the host by 0.
        Dictionary<long, Dictionary<long, string>> levelCachesBySource = [];
        foreach (Reference reference in references)
        {
            try
            {
                if (reference.LinkedElementId != ElementId.InvalidElementId)
                {
                    if (uiDoc.Document.GetElement(reference.ElementId) is not RevitLinkInstance link) continue;
                    Document? document = link.GetLinkDocument();
                    if (document == null) continue;
                    Element? linkedElement = document.GetElement(reference.LinkedElementId);
                    if (linkedElement == null) continue;
                    long linkKey = link.Id.Value;
                    if (!levelCachesBySource.TryGetValue(linkKey, out Dictionary<long, string>? linkedLevelCache))
                    {
                        linkedLevelCache = [];
                        levelCachesBySource[linkKey] = linkedLevelCache;
                    }
                    // Same title fallback as GetLinks, but without the id suffix.
                    string sourceName = string.IsNullOrWhiteSpace(document.Title) ? link.Name : document.Title;
                    ManualPickData pick = BuildManualPick(document, linkedElement, link.Id, sourceName, linkedLevelCache);
                    if (added.Add(pick.Key)) picks.Add(pick);
                }
                else
                {
                    Element? element = uiDoc.Document.GetElement(reference.ElementId);
                    if (element == null) continue;
                    if (!levelCachesBySource.TryGetValue(0L, out Dictionary<long, string>? hostLevelCache))
                    {
                        hostLevelCache = [];
                        levelCachesBySource[0L] = hostLevelCache;
                    }
                    ManualPickData pick = BuildManualPick(uiDoc.Document, element, ElementId.InvalidElementId, "Current File", hostLevelCache);
                    if (added.Add(pick.Key)) picks.Add(pick);
                }
            }
            catch
            {
                // Skip stale/unresolvable references and continue collecting valid picks.
            }
        }
        return picks;
    }

    /// <summary>
    /// Turns element ids from the source into references and sets the Revit selection. With add,
    /// the new references are merged with the current selection. The result reports new references,
    /// skipped ids, final selection size and prior selection size.
    /// </summary>
    public static SelectResult Select(UIApplication app, LinkData source, IList<ElementId> ids, bool add)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        SourceContext context = GetSource(app, source);
        List<Reference> fresh = [];
        int skipped = 0;
        foreach (ElementId id in ids)
        {
            try
            {
                Element? element = context.Document.GetElement(id);
                if (element == null) { skipped++; continue; }
                Reference reference = new(element);
                // Wraps the reference so that, in the host, it points at the element inside this
                // link instance.
                if (context.Link != null) reference = reference.CreateLinkReference(context.Link);
                fresh.Add(reference);
            }
            catch { skipped++; }
        }
        // If nothing resolved, the current selection is left untouched.
        if (fresh.Count == 0) return new SelectResult(0, skipped, 0, 0);

        IList<Reference> final = fresh;
        int existing = 0;
        if (add)
        {
            try
            {
                // The current selection comes first and duplicates are keyed by host and linked id
                // values, so earlier entries win. For example, 3 current plus 2 fresh, with one
                // already selected, gives a final count of 4 and an existing count of 3.
                IList<Reference> current = uiDoc.Selection.GetReferences();
                existing = current.Count;
                HashSet<string> seen = [];
                List<Reference> combined = [];
                foreach (Reference reference in current.Concat(fresh))
                {
                    string key = reference.ElementId.Value + ":" + reference.LinkedElementId.Value;
                    if (seen.Add(key)) combined.Add(reference);
                }
                final = combined;
            }
            catch
            {
                final = fresh;
                existing = 0;
            }
        }
        uiDoc.Selection.SetReferences(final);
        return new SelectResult(fresh.Count, skipped, final.Count, existing);
    }

    /// <summary>
    /// Same as Select, but each pick carries its own source. When a link cannot be resolved, its
    /// whole group counts as skipped.
    /// </summary>
    public static SelectResult SelectManual(UIApplication app, IList<ManualPickData> picks, bool add)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        List<Reference> fresh = [];
        int skipped = 0;
        // Host picks share InvalidElementId, so they fall into one group, and each link gets its
        // own group.
        foreach (IGrouping<long, ManualPickData> group in picks.GroupBy(p => p.LinkId.Value))
        {
            SourceContext? context = ResolveContext(uiDoc.Document, group.First().LinkId);
            if (context == null)
            {
                skipped += group.Count();
                continue;
            }
            foreach (ManualPickData pick in group)
            {
                try
                {
                    Element? element = context.Document.GetElement(pick.ElementId);
                    if (element == null) { skipped++; continue; }
                    Reference reference = new(element);
                    if (context.Link != null) reference = reference.CreateLinkReference(context.Link);
                    fresh.Add(reference);
                }
                catch { skipped++; }
            }
        }
        if (fresh.Count == 0) return new SelectResult(0, skipped, 0, 0);

        IList<Reference> final = fresh;
        int existing = 0;
        if (add)
        {
            try
            {
                IList<Reference> current = uiDoc.Selection.GetReferences();
                existing = current.Count;
                HashSet<string> seen = [];
                List<Reference> combined = [];
                foreach (Reference reference in current.Concat(fresh))
                {
                    string key = reference.ElementId.Value + ":" + reference.LinkedElementId.Value;
                    if (seen.Add(key)) combined.Add(reference);
                }
                final = combined;
            }
            catch
            {
                final = fresh;
                existing = 0;
            }
        }
        uiDoc.Selection.SetReferences(final);
        return new SelectResult(fresh.Count, skipped, final.Count, existing);
    }

    /// <summary>
    /// Zooms the active view to the combined bounds of the ids.
    /// </summary>
    public static BoxResult Zoom(UIApplication app, LinkData source, IList<ElementId> ids)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        BoundsAccumulator bounds = GetBounds(GetSource(app, source), ids);
        if (!bounds.HasBounds) return new BoxResult(false, "The matching elements have no geometry to zoom to.");
        // Padding is 10% of the larger horizontal extent, but at least 1 internal unit. For
        // example, a width of 40 and a depth of 15 give padding 4, so the rectangle grows by 8 in
        // each direction.
        double padding = Math.Max(1.0, Math.Max(bounds.Width, bounds.Depth) * 0.1);
        BoundingBoxXYZ box = bounds.ToBox(padding);
        View activeView = uiDoc.ActiveView;
        // Zooming needs the UIView whose id matches the active view. If none is open, a failure
        // message is returned.
        foreach (UIView view in uiDoc.GetOpenUIViews())
        {
            if (view.ViewId.Value == activeView.Id.Value)
            {
                view.ZoomAndCenterRectangle(box.Min, box.Max);
                return new BoxResult(true, "Zoomed to " + bounds.Count + " element(s) in the active view.");
            }
        }
        return new BoxResult(false, "The active view is not open for zooming.");
    }

    public static BoxResult CreateSelectionBox(UIApplication app, LinkData source, IList<ElementId> ids)
    {
        SourceContext context = GetSource(app, source);
        BoundsAccumulator bounds = GetBounds(context, ids);
        if (!bounds.HasBounds) return new BoxResult(false, "The matching elements have no geometry for a Selection Box.");

        List<Reference> references = BuildReferences(context, ids);
        // The count in the message is the number of elements that had bounding boxes, which may
        // differ from the number of references.
        return ApplySelectionBox(app, bounds, references, bounds.Count + " matching element(s)");
    }

    public static BoxResult CreateSelectionBoxManual(UIApplication app, IList<ManualPickData> picks)
    {
        BoundsAccumulator bounds = GetManualBounds(app, picks);
        if (!bounds.HasBounds) return new BoxResult(false, "The selected elements have no geometry for a Selection Box.");

        // The skipped count is not needed here and is discarded.
        List<Reference> references = BuildManualReferences(app, picks, out _);
        return ApplySelectionBox(app, bounds, references, bounds.Count + " manually selected element(s)");
    }

    /// <summary>
    /// Manual counterpart of Zoom, using the same 10% horizontal padding rule.
    /// </summary>
    public static BoxResult ZoomManual(UIApplication app, IList<ManualPickData> picks)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        BoundsAccumulator bounds = GetManualBounds(app, picks);
        if (!bounds.HasBounds) return new BoxResult(false, "The selected elements have no geometry to zoom to.");
        double padding = Math.Max(1.0, Math.Max(bounds.Width, bounds.Depth) * 0.1);
        BoundingBoxXYZ box = bounds.ToBox(padding);
        View activeView = uiDoc.ActiveView;
        foreach (UIView view in uiDoc.GetOpenUIViews())
        {
            if (view.ViewId.Value == activeView.Id.Value)
            {
                view.ZoomAndCenterRectangle(box.Min, box.Max);
                return new BoxResult(true, "Zoomed to " + bounds.Count + " selected element(s) in the active view.");
            }
        }
        return new BoxResult(false, "The active view is not open for zooming.");
    }

    /// <summary>
    /// Puts a section box around the bounds. It uses the active 3D view if there is one, otherwise
    /// it reuses or creates the named view and activates it. It then sets the box in a transaction,
    /// selects the references and zooms. Each failure returns a message instead of throwing.
    /// </summary>
    private static BoxResult ApplySelectionBox(UIApplication app, BoundsAccumulator bounds, IList<Reference> references, string description)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        Document document = uiDoc.Document;
        if (document.IsReadOnly) return new BoxResult(false, "This model is read-only, so its Selection Box cannot be changed.");

        // Any active 3D view is used as is, even one without the Selection Box name, and its
        // display style is left alone.
        View3D? view = uiDoc.ActiveView as View3D;
        bool viewCreated = false;
        bool viewReopened = false;
        if (view == null)
        {
            view = FindSelectionBoxView(document);
            if (view == null)
            {
                try
                {
                    view = CreateSelectionBoxView(document);
                    viewCreated = true;
                }
                catch (Exception ex)
                {
                    return new BoxResult(false, "A 3D view could not be created for the Selection Box: " + ex.Message);
                }
            }
            try
            {
                // Activation happens before the section-box transaction, so a created view stays
                // and is active even if setting the box fails later.
                uiDoc.ActiveView = view;
                viewReopened = true;
            }
            catch (Exception ex)
            {
                return new BoxResult(false, "The 3D view \"" + view.Name + "\" could not be activated: " + ex.Message);
            }
        }

        // Padding here is 5% of the largest of all three dimensions, at least 1. For example, 30
        // by 20 by 12 gives 1.5.
        double padding = Math.Max(1.0, Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height)) * 0.05);
        BoundingBoxXYZ box = bounds.ToBox(padding);
        try
        {
            using Transaction transaction = new(document, "Zalvefen - Set Selection Box");
            transaction.Start();
            try
            {
                // The box is set and activated in the same transaction, so both commit or both
                // roll back.
                view.SetSectionBox(box);
                view.IsSectionBoxActive = true;
                transaction.Commit();
            }
            catch
            {
                // Rolls back only while the transaction is still open, then rethrows so the outer
                // catch can report the error with the view's name.
                if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                throw;
            }
        }
        catch (Exception ex)
        {
            return new BoxResult(false, "The Selection Box could not be applied to \"" + view.Name + "\": " + ex.Message);
        }

        try
        {
            // A selection failure is ignored because the section box is already committed.
            uiDoc.Selection.SetReferences(references);
        }
        catch
        {
        }
        TryZoomToBox(uiDoc, view, box);
        string message = "Selection Box applied around " + description + " in the 3D view \"" + view.Name + "\".";
        if (viewCreated) message += " The view was created for this Selection Box.";
        if (viewReopened) message += " The active view was switched to it.";
        message += " The view's display style was not changed.";
        // The view id lets the caller reframe this view later through FrameSelectionBox.
        return new BoxResult(true, message, view.Id);
    }

    /// <summary>
    /// Returns the first non-template 3D view whose name matches, ignoring case.
    /// </summary>
    private static View3D? FindSelectionBoxView(Document document)
    {
        IEnumerable<View3D> views = new FilteredElementCollector(document)
            .OfClass(typeof(View3D))
            .Cast<View3D>();
        return views.FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, SelectionBoxViewName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the first 3D view family type found. The view is created in its own committed
    /// transaction, before the one that sets the section box.
    /// </summary>
    private static View3D CreateSelectionBoxView(Document document)
    {
        ViewFamilyType? viewType = new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
        if (viewType == null) throw new InvalidOperationException("No 3D view family type is available in this model.");

        using Transaction transaction = new(document, "Zalvefen - Create Selection Box View");
        transaction.Start();
        try
        {
            View3D view = View3D.CreateIsometric(document, viewType.Id);
            // The base name may still belong to a template or to a view of another kind, so a
            // unique name is chosen.
            view.Name = GetUniqueViewName(document, SelectionBoxViewName);
            transaction.Commit();
            return view;
        }
        catch
        {
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Collects all view names case-insensitively and appends the first free number starting at 2.
    /// For example, if the base name and "base 2" exist, the result is "base 3".
    /// </summary>
    private static string GetUniqueViewName(Document document, string baseName)
    {
        HashSet<string> existingNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
        {
            try { existingNames.Add(view.Name); }
            catch { /* A stale view element should not block name discovery. */ }
        }
        if (!existingNames.Contains(baseName)) return baseName;
        for (int suffix = 2; ; suffix++)
        {
            string candidate = baseName + " " + suffix;
            if (!existingNames.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Bounds for manual picks, each transformed by its own link. Unresolved links and failing
    /// elements are skipped silently, without counting.
    /// </summary>
    private static BoundsAccumulator GetManualBounds(UIApplication app, IList<ManualPickData> picks)
    {
        BoundsAccumulator bounds = new();
        UIDocument uiDoc = ActiveUiDoc(app);
        foreach (IGrouping<long, ManualPickData> group in picks.GroupBy(p => p.LinkId.Value))
        {
            SourceContext? context = ResolveContext(uiDoc.Document, group.First().LinkId);
            if (context == null) continue;
            foreach (ManualPickData pick in group)
            {
                try
                {
                    Element? element = context.Document.GetElement(pick.ElementId);
                    // Passing null asks for the element's model bounding box rather than one for a
                    // particular view.
                    BoundingBoxXYZ? box = element?.get_BoundingBox(null);
                    if (box != null) bounds.Add(box, context.Transform);
                }
                catch { }
            }
        }
        return bounds;
    }

    /// <summary>
    /// Same reference building as SelectManual, with skipped counting unresolved links and missing
    /// or failing elements.
    /// </summary>
    private static List<Reference> BuildManualReferences(UIApplication app, IList<ManualPickData> picks, out int skipped)
    {
        UIDocument uiDoc = ActiveUiDoc(app);
        List<Reference> references = [];
        skipped = 0;
        foreach (IGrouping<long, ManualPickData> group in picks.GroupBy(p => p.LinkId.Value))
        {
            SourceContext? context = ResolveContext(uiDoc.Document, group.First().LinkId);
            if (context == null)
            {
                skipped += group.Count();
                continue;
            }
            foreach (ManualPickData pick in group)
            {
                try
                {
                    Element? element = context.Document.GetElement(pick.ElementId);
                    if (element == null) { skipped++; continue; }
                    Reference reference = new(element);
                    if (context.Link != null) reference = reference.CreateLinkReference(context.Link);
                    references.Add(reference);
                }
                catch { skipped++; }
            }
        }
        return references;
    }

    /// <summary>
    /// Each field is read in its own guard, so one failing property leaves that field empty instead
    /// of losing the pick. The type falls back to the element's own name.
    /// </summary>
    private static ManualPickData BuildManualPick(Document document, Element element, ElementId linkId, string sourceName, Dictionary<long, string> levelCache)
    {
        string category = "";
        try { category = element.Category?.Name ?? ""; } catch { }
        string family = "";
        string type = "";
        try
        {
            ElementId typeId = element.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                Element symbol = document.GetElement(typeId);
                family = GetFamilyName(symbol);
                type = GetTypeName(symbol);
            }
        }
        catch { }
        if (string.IsNullOrWhiteSpace(type))
        {
            try { type = element.Name ?? ""; } catch { }
        }
        return new ManualPickData(linkId, element.Id, sourceName, category, family, type, GetLevelName(element, levelCache), GetMark(element));
    }

    /// <summary>
    /// Zooms an already open 3D view to its active section box. Returns false if the view is
    /// missing, has no active box, is not open, or anything throws.
    /// </summary>
    public static bool FrameSelectionBox(UIApplication app, ElementId viewId)
    {
        try
        {
            UIDocument uiDoc = ActiveUiDoc(app);
            if (uiDoc.Document.GetElement(viewId) is not View3D view || !view.IsSectionBoxActive) return false;
            BoundingBoxXYZ box = view.GetSectionBox();
            foreach (UIView openView in uiDoc.GetOpenUIViews())
            {
                if (openView.ViewId.Value == viewId.Value)
                {
                    openView.ZoomAndCenterRectangle(box.Min, box.Max);
                    return true;
                }
            }
        }
        catch
        {
            // Reusing the existing, open view is helpful but not required.
        }
        return false;
    }

    /// <summary>
    /// Zooms the view only if it is open, and ignores any failure.
    /// </summary>
    private static void TryZoomToBox(UIDocument uiDoc, View3D view, BoundingBoxXYZ box)
    {
        try
        {
            foreach (UIView openView in uiDoc.GetOpenUIViews())
            {
                if (openView.ViewId.Value == view.Id.Value)
                {
                    openView.ZoomAndCenterRectangle(box.Min, box.Max);
                    break;
                }
            }
        }
        catch
        {
            // The Section Box was applied; zooming is only a convenience.
        }
    }

    /// <summary>
    /// Unlike Select, ids that no longer resolve are dropped without being counted, and there is no
    /// per-element guard.
    /// </summary>
    private static List<Reference> BuildReferences(SourceContext context, IList<ElementId> ids)
    {
        List<Reference> references = [];
        foreach (ElementId id in ids)
        {
            Element element = context.Document.GetElement(id);
            if (element == null) continue;
            Reference reference = new(element);
            if (context.Link != null) reference = reference.CreateLinkReference(context.Link);
            references.Add(reference);
        }
        return references;
    }

    /// <summary>
    /// Bounds for ids in one source. Elements that are missing, have no box, or throw are left out,
    /// so Count can be smaller than ids.Count.
    /// </summary>
    private static BoundsAccumulator GetBounds(SourceContext context, IList<ElementId> ids)
    {
        BoundsAccumulator bounds = new();
        foreach (ElementId id in ids)
        {
            try
            {
                Element? element = context.Document.GetElement(id);
                BoundingBoxXYZ? box = element?.get_BoundingBox(null);
                if (box != null) bounds.Add(box, context.Transform);
            }
            catch { }
        }
        return bounds;
    }

    /// <summary>
    /// Tries FamilySymbol.FamilyName, then the Family's name, then the family-name parameter.
    /// Non-FamilySymbol types only have the parameter to rely on, and the result is empty if every
    /// attempt fails.
    /// </summary>
    private static string GetFamilyName(Element symbol)
    {
        if (symbol == null) return "";
        try { if (symbol is FamilySymbol fs && !string.IsNullOrWhiteSpace(fs.FamilyName)) return fs.FamilyName; } catch { }
        try { if (symbol is FamilySymbol fs && fs.Family != null) return fs.Family.Name; } catch { }
        try
        {
            string value = symbol.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString() ?? "";
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Tries the element's Name, then the type-name parameter, and returns an empty string if
    /// neither gives text.
    /// </summary>
    private static string GetTypeName(Element symbol)
    {
        if (symbol == null) return "";
        try { if (!string.IsNullOrWhiteSpace(symbol.Name)) return symbol.Name; } catch { }
        try
        {
            string value = symbol.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Reads the level from LevelId first, caching the name by level id, including empty names. It
    /// then falls back to the displayed value of the level parameter, and returns an empty string
    /// otherwise.
    /// </summary>
    private static string GetLevelName(Element element, Dictionary<long, string> cache)
    {
        try
        {
            ElementId id = element.LevelId;
            if (id != null && id != ElementId.InvalidElementId && id.Value >= 0)
            {
                if (!cache.TryGetValue(id.Value, out string? name)) { name = element.Document.GetElement(id)?.Name ?? ""; cache[id.Value] = name; }
                if (!string.IsNullOrEmpty(name)) return name;
            }
        }
        catch { }
        try
        {
            string value = element.get_Parameter(BuiltInParameter.LEVEL_PARAM)?.AsValueString() ?? "";
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        catch { }
        return "";
    }

    /// <summary>
    /// The mark parameter as text, or an empty string when it is absent or unreadable.
    /// </summary>
    private static string GetMark(Element element)
    {
        try { return element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""; }
        catch { return ""; }
    }
}
