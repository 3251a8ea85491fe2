// Stand-in for the platform's state machine runner: runs a StateMachineDefinition on its own thread and calls the
// callback method named by each transition (a public parameterless method, found by reflection on the callbacks
// object).
//
// Events are queued and handled one at a time, in the order they were pushed, on the runner's thread; a callback
// may push further events, which are handled after it returns. When an event is handled, the current state is
// set to the transition's target first, then the callback runs (so a thread woken by that callback already sees
// the new state). A state's own transition for an event wins over a global event.
//
// PushEvent answers at once whether the event is taken (GpsaEngine aborts a playback when it is not). The answer
// is decided against the state the machine will be in when the event is reached, i.e. after every event already
// queued: the runner keeps that "queued state" and moves it on with each accepted event. Since the next state
// depends only on (state, event), this is exactly the answer the machine gives when it gets there. The other way,
// running the callbacks synchronously on the pushing thread, is not used: GpsaEngine pushes while it holds its
// own lock (Abort, FreqCountComplete) and its callbacks take that lock (StartSweep), so two threads would deadlock.
//
// If a callback throws, the machine goes back to its first state, drops the queued events and calls the callbacks
// object's UnexpectedAbort method (IGpsaSMCallbacks has it for this; no transition names it).
// Dispose refuses new events except the definition's ShutdownEvents, lets the thread handle what is queued, and
// waits for it to end.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Agilent.SA.StateMachine
{
    public class StateRunner : IDisposable
    {
        /// <summary>An accepted event: the state it leads to and the callback it runs.</summary>
        private class Step
        {
            public string Target;
            public MethodInfo Action;
        }

        private readonly StateMachineDefinition _definition;
        private readonly object _callbacks;
        private readonly Dictionary<string, MethodInfo> _actions = new Dictionary<string, MethodInfo>();
        private readonly MethodInfo _unexpectedAbort;
        private readonly Queue<Step> _queue = new Queue<Step>();
        private readonly object _lock = new object();
        private readonly Thread _thread;
        private string _queuedState;
        private volatile string _currentState;
        private bool _shuttingDown;

        public StateRunner(StateMachineDefinition definition, object callbacks, string name)
        {
            _definition = definition;
            _callbacks = callbacks;
            IEnumerable<string> names = definition.Transitions.Select(t => t.Action)
                .Concat(definition.GlobalEvents.Select(g => g.Action)).Distinct();
            foreach (string actionName in names)
            {
                MethodInfo method = FindMethod(actionName);
                if (method == null)
                {
                    throw new ArgumentException(callbacks.GetType().Name + " has no public method " + actionName + "()", "callbacks");
                }
                _actions[actionName] = method;
            }
            _unexpectedAbort = FindMethod("UnexpectedAbort");

            _queuedState = definition.FirstState;
            _currentState = definition.FirstState;
            _thread = new Thread(Run);
            _thread.Name = name;
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>The name of the state the machine is in.</summary>
        public string CurrentState
        {
            get { return _currentState; }
        }

        /// <summary>
        /// Queues an event. Returns false, and drops the event, when the state the machine will be in when it reaches
        /// the event has no transition for it and no global event matches (or the runner is shutting down).
        /// </summary>
        public bool PushEvent(int eventId)
        {
            lock (_lock)
            {
                if (_shuttingDown && !_definition.ShutdownEvents.Contains(eventId))
                {
                    return false;
                }
                Step step = null;
                Transition transition = _definition.Transitions.FirstOrDefault(t => t.From == _queuedState && t.Event == eventId);
                if (transition != null)
                {
                    step = new Step { Target = transition.To, Action = _actions[transition.Action] };
                }
                else
                {
                    AllStateEvent global = _definition.GlobalEvents.FirstOrDefault(g => g.Event == eventId);
                    if (global != null)
                    {
                        step = new Step { Target = _queuedState, Action = _actions[global.Action] };
                    }
                }
                if (step == null)
                {
                    return false;
                }
                _queue.Enqueue(step);
                _queuedState = step.Target;
                Monitor.Pulse(_lock);
                return true;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _shuttingDown = true;
                Monitor.Pulse(_lock);
            }
            _thread.Join();
        }

        private MethodInfo FindMethod(string name)
        {
            return _callbacks.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        }

        private void Run()
        {
            while (true)
            {
                Step step;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_shuttingDown)
                    {
                        Monitor.Wait(_lock);
                    }
                    if (_queue.Count == 0)
                    {
                        return;
                    }
                    step = _queue.Dequeue();
                    _currentState = step.Target;
                }

                try
                {
                    step.Action.Invoke(_callbacks, null);
                }
                catch (TargetInvocationException)
                {
                    lock (_lock)
                    {
                        _queue.Clear();
                        _queuedState = _definition.FirstState;
                        _currentState = _definition.FirstState;
                    }
                    if (_unexpectedAbort != null)
                    {
                        _unexpectedAbort.Invoke(_callbacks, null);
                    }
                }
            }
        }
    }
}
