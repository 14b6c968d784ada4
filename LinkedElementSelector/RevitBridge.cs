/*
 * Queues work from any thread and runs it on Revit's API thread through one external event. Post
 * adds a job to the shared queue and raises the event, and Execute empties the queue, passing
 * results to done and errors to fail.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace LinkedElementSelector
{
    internal sealed class RevitBridge : IExternalEventHandler, IDisposable
    {
        private ExternalEvent _event;
        private readonly Queue<Action<UIApplication>> _queue = new Queue<Action<UIApplication>>();
        private readonly object _gate = new object();

        public RevitBridge() { _event = ExternalEvent.Create(this); }

        public void Post<T>(Func<UIApplication, T> work, Action<T> done, Action<Exception> fail)
        {
            Action<UIApplication> item = delegate(UIApplication app)
            {
                // An exception from work or from done goes to fail, and one thrown by fail is
                // dropped, so a bad callback never stops the loop that empties the queue.
                try { done(work(app)); }
                catch (Exception exception)
                {
                    try { fail(exception); }
                    catch { }
                }
            };

            lock (_gate) { _queue.Enqueue(item); }
            // The local copy keeps Dispose from setting the field to null between the check and
            // the Raise call.
            ExternalEvent current = _event;
            if (current != null) current.Raise();
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<UIApplication> item;
                lock (_gate)
                {
                    if (_queue.Count == 0) return;
                    item = _queue.Dequeue();
                }
                // Running the item outside the lock leaves Post unblocked on other threads while
                // it runs, and items posted meanwhile are handled in this same loop.
                item(app);
            }
        }

        public string GetName() { return "Element Selector"; }

        public void Dispose()
        {
            try { ExternalEvent current = _event; if (current != null) current.Dispose(); }
            catch { }
            _event = null;
        }
    }
}
