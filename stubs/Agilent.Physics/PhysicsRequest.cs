// Stand-in for the physics (hardware) server's request base: the engine fills a request's settings, calls
// Process() and gets its results back on another thread through the request's events. Here the "hardware" is
// the SimulatedInput of the factory that built the request: each request kind computes its results from its own
// settings and that input (see the Acquire override of each kind).
using System;
using System.Threading;
using System.Threading.Tasks;
using Agilent.SAPhysics.DataMarshalling;

namespace Agilent.Physics
{
    public delegate void AbortCompleteEventHandler(object sender, object args);
    public delegate void BaseCompleteEventHandler(object sender, object args);
    public delegate void WaitForTriggerEventHandler(object sender, object args);
    public delegate void WaitingToArmTriggerEventHandler(object sender, object args);

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class PhysicsResultShim
    {
        public static T Create<T>(T handler) where T : Delegate
        {
            return handler;
        }

        /// <summary>A result handler named as a method group (void (object, object)): it becomes the result delegate it is assigned to.</summary>
        public static ResultHandler Create(Action<object, object> handler)
        {
            return new ResultHandler(handler);
        }

        /// <summary>A notification handler named as a method group (void (object, EventArgs)).</summary>
        public static EventHandler Create(Action<object, EventArgs> handler)
        {
            return new EventHandler(handler);
        }
    }

    /// <summary>A result handler that converts to each result delegate type of the physics requests.</summary>
    public sealed class ResultHandler
    {
        private readonly Action<object, object> _handler;

        internal ResultHandler(Action<object, object> handler)
        {
            _handler = handler;
        }

        public static implicit operator AbortCompleteEventHandler(ResultHandler handler)
        {
            return new AbortCompleteEventHandler(handler._handler);
        }

        public static implicit operator BaseCompleteEventHandler(ResultHandler handler)
        {
            return new BaseCompleteEventHandler(handler._handler);
        }

        public static implicit operator WaitForTriggerEventHandler(ResultHandler handler)
        {
            return new WaitForTriggerEventHandler(handler._handler);
        }

        public static implicit operator WaitingToArmTriggerEventHandler(ResultHandler handler)
        {
            return new WaitingToArmTriggerEventHandler(handler._handler);
        }
    }

    public static class PhysicsResultShim2
    {
        public static T Create<T>(T handler) where T : Delegate
        {
            return handler;
        }

        public static ResultHandler Create(Action<object, object> handler)
        {
            return PhysicsResultShim.Create(handler);
        }

        public static EventHandler Create(Action<object, EventArgs> handler)
        {
            return PhysicsResultShim.Create(handler);
        }
    }

    /// <summary>The parameters block of a request that travels with it to the server.</summary>
    public class PhysicsParameters
    {
        /// <summary>Client-side buffers the server may fill directly.</summary>
        public DataMarshallingObject DataMarshallingObject { get; set; } = new DataMarshallingObject();
    }

    [Serializable]
    public class PhysicsResultEventArgs : EventArgs
    {
        public Guid RequestID { get; set; }

        /// <summary>The server's messages about this result (never null).</summary>
        public PhysicsInformation[] ResultInformation { get; set; } = new PhysicsInformation[0];
    }

    [Serializable]
    public class WaitForTriggerEventArgs : PhysicsResultEventArgs
    {
        public bool WaitForTriggerState { get; set; }
    }

    public class PhysicsRequest : IDisposable
    {
        private CancellationTokenSource _cancel;
        private Task _worker = Task.CompletedTask;
        private readonly object _lock = new object();

        public Guid RequestID { get; set; }

        public PhysicsParameters PhysicsParameters { get; } = new PhysicsParameters();

        /// <summary>The RF input the stand-in hardware sees; set by the factory that built the request.</summary>
        public SimulatedInput Input { get; set; } = new SimulatedInput();

        public event AbortCompleteEventHandler AbortComplete;
        public event WaitForTriggerEventHandler WaitForTrigger;

        /// <summary>Starts one acquisition on the server's thread and returns at once; it supersedes one still running.</summary>
        public virtual void Process()
        {
            lock (_lock)
            {
                if (_cancel != null)
                {
                    _cancel.Cancel();
                }
                _cancel = new CancellationTokenSource();
                CancellationToken token = _cancel.Token;
                Guid id = RequestID;
                Task previous = _worker;
                _worker = Task.Run(() =>
                {
                    previous.Wait();
                    if (!token.IsCancellationRequested)
                    {
                        Acquire(id, token);
                    }
                });
            }
        }

        /// <summary>Stops the acquisition in progress, if any, then raises AbortComplete (information 100: aborted).</summary>
        public virtual void Abort()
        {
            Task worker;
            lock (_lock)
            {
                if (_cancel != null)
                {
                    _cancel.Cancel();
                }
                worker = _worker;
            }
            Guid id = RequestID;
            Task raised = worker.ContinueWith(t =>
            {
                PhysicsResultEventArgs args = new PhysicsResultEventArgs
                {
                    RequestID = id,
                    ResultInformation = new[] { new PhysicsInformation(100, InformationType.Informative, "Acquisition aborted") }
                };
                AbortComplete?.Invoke(this, args);
            });
            if (AbortCompletesBeforeReturn)
            {
                raised.Wait();
            }
        }

        /// <summary>True for a kind whose Abort() returns only once AbortComplete has been raised.</summary>
        protected virtual bool AbortCompletesBeforeReturn
        {
            get { return false; }
        }

        /// <summary>The acquisition started last (done when idle).</summary>
        internal Task Pending
        {
            get { lock (_lock) { return _worker; } }
        }

        /// <summary>Runs one acquisition on the caller's thread (a batch runs its requests this way).</summary>
        internal void AcquireNow(CancellationToken cancel)
        {
            Acquire(RequestID, cancel);
        }

        /// <summary>Computes this request's results and raises its result events; returns early when cancelled.</summary>
        protected virtual void Acquire(Guid requestId, CancellationToken cancel)
        {
        }

        protected void RaiseWaitForTrigger(Guid requestId, bool waiting)
        {
            WaitForTrigger?.Invoke(this, new WaitForTriggerEventArgs { RequestID = requestId, WaitForTriggerState = waiting });
        }

        public virtual void Dispose()
        {
            lock (_lock)
            {
                if (_cancel != null)
                {
                    _cancel.Cancel();
                }
            }
        }
    }
}
