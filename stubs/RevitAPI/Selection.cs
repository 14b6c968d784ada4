// Stand-in for Revit's API (Autodesk.Revit.UI.Selection and Autodesk.Revit.DB.Reference): written
// from the add-ins' calls. Picks come from references the host or a test queued; an empty queue
// acts as Esc.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) : this(element.Id, ElementId.InvalidElementId) { }

        internal Reference(ElementId elementId, ElementId linkedElementId)
        {
            ElementId = elementId;
            LinkedElementId = linkedElementId;
        }

        /// <summary>
        /// The host element, or the link instance for a reference into a link.
        /// </summary>
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; }

        public Reference CreateLinkReference(RevitLinkInstance instance)
        {
            return new Reference(instance.Id, ElementId);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        LinkedElement = 6,
    }

    public class Selection
    {
        private List<Reference> _references = new List<Reference>();
        private readonly Queue<Reference> _queuedPicks = new Queue<Reference>();

        internal Selection() { }

        public IList<Reference> GetReferences() { return _references.ToList(); }

        public void SetReferences(IList<Reference> references) { _references = references.ToList(); }

        /// <summary>
        /// The host elements that are selected; references into links are left out.
        /// </summary>
        public ICollection<ElementId> GetElementIds()
        {
            return _references.Where(reference => reference.LinkedElementId == ElementId.InvalidElementId).Select(reference => reference.ElementId).ToList();
        }

        /// <summary>
        /// Plays the user's clicks: the host or a test queues what is clicked.
        /// </summary>
        public void QueuePick(Reference reference) { _queuedPicks.Enqueue(reference); }

        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            if (_queuedPicks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
            return Picked(_queuedPicks.Dequeue(), objectType);
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt)
        {
            if (_queuedPicks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
            var picked = _queuedPicks.Select(reference => Picked(reference, objectType)).ToList();
            _queuedPicks.Clear();
            return picked;
        }

        /// <summary>
        /// An element pick stops at the link instance of a click inside a link; a linked-element
        /// pick reaches the element in the link.
        /// </summary>
        private static Reference Picked(Reference clicked, ObjectType objectType)
        {
            if (objectType == ObjectType.LinkedElement || clicked.LinkedElementId == ElementId.InvalidElementId) return clicked;
            return new Reference(clicked.ElementId, ElementId.InvalidElementId);
        }
    }
}
