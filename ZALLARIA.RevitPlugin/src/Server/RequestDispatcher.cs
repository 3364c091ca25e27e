/*
 * Moves operation requests from HTTP threads onto Revit's API thread, where Revit API calls are
 * allowed. DispatchAsync queues a PendingOperation and raises an ExternalEvent. Revit later calls
 * Execute, which drains the whole queue, routes each action through OperationRouter, and completes
 * each pending task with its result or exception. The awaiting HTTP handler resumes with that
 * outcome, so an operation's exception surfaces there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Models;
using ZALLARIA.RevitPlugin.Operations;

namespace ZALLARIA.RevitPlugin.Server
{
    public class RequestDispatcher : IExternalEventHandler
    {
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// The queue is concurrent because listener threads enqueue while Revit's thread dequeues
        /// in Execute.
        /// </summary>
        private readonly ConcurrentQueue<PendingOperation> _queue;
        private UIApplication _uiApp;

        public RequestDispatcher()
        {
            _queue = new ConcurrentQueue<PendingOperation>();
            // ExternalEvent.Create binds this handler to the event, and Revit accepts that call
            // only in a valid API context, which limits where the dispatcher can be constructed.
            _externalEvent = ExternalEvent.Create(this);
        }

        public async Task<object> DispatchAsync(ExecuteRequest request)
        {
            var pending = new PendingOperation(request);
            _queue.Enqueue(pending);
            // Any result other than Accepted or Pending throws to the caller, which the server
            // turns into a 500 response.
            var raise = _externalEvent.Raise();
            // Pending: an earlier raise has not run yet; that run empties the queue, this request included.
            if (raise != ExternalEventRequest.Accepted && raise != ExternalEventRequest.Pending)
            {
                throw new InvalidOperationException(
                    "Revit is busy and could not accept the request. Please try again in a moment.");
            }

            return await pending.CompletionSource.Task;
        }

        public void Execute(UIApplication uiApp)
        {
            _uiApp = uiApp;
            while (_queue.TryDequeue(out var pending))
            {
                try
                {
                    // Each operation has its own try, so one failure completes only its own task
                    // and the rest of the queue still runs.
                    var operation = OperationRouter.Route(pending.Request.Action);
                    var result = operation.Execute(uiApp, pending.Request.Parameters);
                    pending.CompletionSource.SetResult(result);
                }
                catch (Exception ex)
                {
                    pending.CompletionSource.SetException(ex);
                }
            }
        }

        public string GetName() => "ZALLARIA Request Dispatcher";
    }

    /// <summary>
    /// Pairs a request with the TaskCompletionSource that DispatchAsync awaits and Execute
    /// completes.
    /// </summary>
    public class PendingOperation
    {
        public ExecuteRequest Request { get; }
        public TaskCompletionSource<object> CompletionSource { get; }

        public PendingOperation(ExecuteRequest request)
        {
            Request = request;
            CompletionSource = new TaskCompletionSource<object>();
        }
    }
}
