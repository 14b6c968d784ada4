/*
 * Lets any thread hand work to Revit's API context. Enqueue stores an action and raises the
 * external event, and Revit later calls Execute, which runs the queued actions in order. Dispose
 * marks the dispatcher closed and releases the event, after which Enqueue throws.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace MIDP.SheetManager.Infrastructure
{
    // Revit API work is queued here and raised through an ExternalEvent.
    internal sealed class RevitTaskDispatcher : IExternalEventHandler, IDisposable
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _queue = new ConcurrentQueue<Action<UIApplication>>();
        private readonly ExternalEvent _externalEvent;
        private bool _disposed;

        internal RevitTaskDispatcher()
        {
            // Registers this instance as the handler, so the event's Execute call comes back to
            // this object.
            _externalEvent = ExternalEvent.Create(this);
        }

        internal void Enqueue(Action<UIApplication> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (_disposed)
            {
                throw new ObjectDisposedException("RevitTaskDispatcher");
            }

            _queue.Enqueue(action);
            _externalEvent.Raise();
        }

        public void Execute(UIApplication application)
        {
            Action<UIApplication> next;
            // Drains the whole queue. One Execute call therefore also runs actions from several
            // Raise calls, and actions enqueued by earlier actions in this loop.
            while (_queue.TryDequeue(out next))
            {
                try
                {
                    next(application);
                }
                catch (Exception exception)
                {
                    AppLogger.Error("Unhandled exception in a queued Revit action.", exception);
                }
            }
        }

        public string GetName()
        {
            return "MIDP Sheet Manager";
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _externalEvent.Dispose();
            }
            catch (Exception exception)
            {
                AppLogger.Warn("Could not dispose the Revit external event: " + exception.Message);
            }
        }
    }
}
