// Stand-in for the platform's state machine framework, definition side: a machine is described by its states,
// its transitions (state + event -> next state, with the name of the callback method to run), the events every
// state takes (global events), and the events still handled while the runner shuts down. StateRunner runs it.
using System.Collections.Generic;

namespace Agilent.SA.StateMachine
{
    /// <summary>The description of a state machine; a derived class fills it in its constructor.</summary>
    public abstract class StateMachineDefinition
    {
        /// <summary>The state the machine starts in.</summary>
        public string FirstState { get; protected set; }

        public List<State> States { get; } = new List<State>();

        public List<Transition> Transitions { get; } = new List<Transition>();

        /// <summary>Events taken in every state that has no transition of its own for them; they keep the state.</summary>
        public List<AllStateEvent> GlobalEvents { get; } = new List<AllStateEvent>();

        /// <summary>Events still accepted while the runner is being disposed.</summary>
        public List<int> ShutdownEvents { get; } = new List<int>();
    }

    public class State
    {
        public State(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>In state From, event Event leads to state To and runs the callback method named Action.</summary>
    public class Transition
    {
        public Transition(string from, string to, int eventId, string action)
        {
            From = from;
            To = to;
            Event = eventId;
            Action = action;
        }

        public string From { get; private set; }

        public string To { get; private set; }

        public int Event { get; private set; }

        public string Action { get; private set; }
    }

    /// <summary>An event taken in any state: runs the callback method named Action and keeps the state.</summary>
    public class AllStateEvent
    {
        public AllStateEvent(int eventId, string action)
        {
            Event = eventId;
            Action = action;
        }

        public int Event { get; private set; }

        public string Action { get; private set; }
    }
}
