// Stand-in for the physics server's batch request: it runs the requests in its list one after the other on the
// server's thread (each raises its own results as it completes), then raises Complete. Abort stops the request in
// progress and skips the rest; AbortComplete follows.
using System;
using System.Collections;
using System.Threading;

namespace Agilent.Physics.Batch
{
    public delegate void CompleteEventHandler(object sender, object args);

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static T Create<T>(T handler) where T : Delegate
        {
            return handler;
        }
    }

    /// <summary>The end of a batch: every request in it has completed.</summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
    }

    public class BatchRequest : PhysicsRequest
    {
        public event CompleteEventHandler Complete;

        /// <summary>The requests to run, in order (PhysicsRequest items).</summary>
        public IList Requests { get; set; } = new ArrayList();

        /// <summary>Starts the batch; when waitForCompletion is set, returns only once it has ended.</summary>
        public void Process(bool waitForCompletion)
        {
            Process();
            if (waitForCompletion)
            {
                Pending.Wait();
            }
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            PhysicsRequest[] requests = new PhysicsRequest[Requests.Count];
            Requests.CopyTo(requests, 0);
            foreach (PhysicsRequest request in requests)
            {
                if (cancel.IsCancellationRequested)
                {
                    return;
                }
                request.AcquireNow(cancel);
            }
            if (!cancel.IsCancellationRequested)
            {
                Complete?.Invoke(this, new CompleteEventArgs { RequestID = requestId });
            }
        }
    }
}
