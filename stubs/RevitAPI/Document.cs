// Stand-in for Revit's API (Autodesk.Revit.DB.Document and transactions): written from the
// add-ins' calls. A document holds its elements in memory; every change made through the API is
// logged in the open transaction so that a roll-back undoes it, and a change with no transaction
// open throws, as in Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly Stack<List<Action>> _undoFrames = new Stack<List<Action>>();
        private long _nextId = 1000;

        public Document(Autodesk.Revit.ApplicationServices.Application application, string title, string pathName = "")
        {
            Application = application;
            Title = title;
            PathName = pathName;
            ParameterBindings = new BindingMap(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; }
        public string PathName { get; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; }
        public bool IsModifiable { get { return _undoFrames.Count > 0; } }

        /// <summary>
        /// Set through UIDocument.ActiveView.
        /// </summary>
        public View ActiveView { get; internal set; }

        internal IEnumerable<Element> Elements { get { return _elements.Values; } }
        internal int TransactionDepth { get { return _undoFrames.Count; } }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            return _elements.TryGetValue(id.Value, out var element) ? element : null;
        }

        /// <summary>
        /// Builds the model: adds an element with the next id, outside the transaction rule (the
        /// way a project file already holds its elements).
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            element.Attach(this, new ElementId(_nextId++));
            _elements[element.Id.Value] = element;
            return element;
        }

        public void Regenerate() { }

        /// <summary>
        /// An element created through the API: needs an open transaction, and a roll-back removes it.
        /// </summary>
        internal T Create<T>(T element) where T : Element
        {
            RecordChange(() => _elements.Remove(element.Id.Value));
            return Add(element);
        }

        internal void RecordChange(Action undo)
        {
            if (_undoFrames.Count == 0)
            {
                throw new ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            }
            _undoFrames.Peek().Add(undo);
        }

        internal void OpenFrame()
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            _undoFrames.Push(new List<Action>());
        }

        internal void CloseFrame(bool commit)
        {
            var frame = _undoFrames.Pop();
            if (!commit)
            {
                for (var index = frame.Count - 1; index >= 0; index--) frame[index]();
            }
            else if (_undoFrames.Count > 0)
            {
                _undoFrames.Peek().AddRange(frame);
            }
        }
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
    }

    /// <summary>
    /// A level of the document's undo log, opened by Start and closed by Commit or RollBack; one
    /// still open when disposed is rolled back.
    /// </summary>
    public abstract class UndoScope : IDisposable
    {
        private readonly Document _document;
        private readonly bool _nested;
        private int _depth;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        internal UndoScope(Document document, bool nested)
        {
            _document = document;
            _nested = nested;
        }

        /// <summary>
        /// A transaction needs none open; a sub-transaction needs one.
        /// </summary>
        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started || (_document.TransactionDepth > 0) != _nested)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(_nested
                    ? "A sub-transaction needs an open transaction."
                    : "A transaction is already open in this document.");
            }
            _document.OpenFrame();
            _depth = _document.TransactionDepth;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() { return End(true); }

        public TransactionStatus RollBack() { return End(false); }

        public TransactionStatus GetStatus() { return _status; }

        private TransactionStatus End(bool commit)
        {
            if (_status != TransactionStatus.Started || _document.TransactionDepth != _depth)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("It is not open, or a sub-transaction inside it still is.");
            }
            _document.CloseFrame(commit);
            return _status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document.TransactionDepth == _depth) RollBack();
        }
    }

    public class Transaction : UndoScope
    {
        public Transaction(Document document, string name) : base(document, false) { Name = name; }

        public string Name { get; }
    }

    /// <summary>
    /// Groups changes inside an open transaction; rolling it back undoes only its own changes.
    /// </summary>
    public class SubTransaction : UndoScope
    {
        public SubTransaction(Document document) : base(document, true) { }
    }

    public class ElementSet
    {
    }
}
