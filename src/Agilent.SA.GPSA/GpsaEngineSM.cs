namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Drives one measurement cycle. A normal run goes Idle, MainSweep, FreqCount, TuneListen, and
    /// back to Idle, each step advanced by EventComplete. Playback and Pause branch off Idle and
    /// also return to Idle.
    /// </summary>
    internal class GpsaEngineSM : Agilent.SA.StateMachine.StateMachineDefinition
    {
        #region constants

        // States
        /// <summary>
        /// state name for wait for with ready to sweep
        /// </summary>
        public const string StateIdle = "Idle";
        /// <summary>
        /// state name for the main sweep
        /// </summary>
        public const string StateMainSweep = "MainSweep";
        /// <summary>
        /// state name for frequency count after the sweep
        /// </summary>
        public const string StateFreqCount = "FreqCount";
        /// <summary>
        /// state name for state which run tune and listen
        /// </summary>
        public const string StateTuneListen = "TuneListen";
        /// <summary>
        /// state name for wait for abort, after abort was requested
        /// </summary>
        public const string StateWaitForAbort = "WaitForAbort";

        /// <summary>
        /// state name for playing back data
        /// </summary>
        public const string StatePlayback = "Playback";

        /// <summary>
        /// state name for wait for abort after playback abort request
        /// </summary>
        public const string StatePlaybackWaitForAbort = "PlaybackWaitForAbort";

        /// <summary>
        /// state name when player is paused
        /// </summary>
        public const string StatePause = "Pause";

        /// <summary>
        /// state name for wait for abort after pause abort request
        /// </summary>
        public const string StatePauseWaitForAbort = "PauseWaitForAbort";

        /// <summary>
        /// state name for resume
        /// </summary>
        public const string StateResume = "Resume";

        // Events
        /// <summary>
        /// sweep execution started
        /// </summary>
        public const int EventExecute = 1;
        /// <summary>
        /// sweep was aborted
        /// </summary>
        public const int EventAbort = 2;
        /// <summary>
        /// newdata arrived
        /// </summary>
        public const int EventNewData = 3;
        /// <summary>
        /// sweep completed
        /// </summary>
        public const int EventComplete = 4;
        /// <summary>
        /// signal that the provider as aborted
        /// </summary>
        public const int EventProviderAborted = 5;
        /// <summary>
        /// signal that the provider as is processing, global event sent by SweepProcessor
        /// </summary>
        public const int EventProviderProcessing = 6;

        /// <summary>
        /// sweep was paused
        /// </summary>
        public const int EventPause = 7;

        /// <summary>
        /// sweep was resumed
        /// </summary>
        public const int EventResume = 8;

        /// <summary>
        /// playback started
        /// </summary>
        public const int EventPlayback = 9;

        #endregion

        /// <summary>
        /// construct an Sweeper State Machine 
        /// </summary>
        public GpsaEngineSM() :
            base()
        {
            this.FirstState = StateIdle;
            // States are registered before transitions because every transition below refers to
            // states by these names.
            this.SetupStates();
            this.SetupTransitions();
        }

        /// <summary>
        /// setup the state machine's States
        /// </summary>
        private void SetupStates()
        {
            // setup states
            this.States.Add(new Agilent.SA.StateMachine.State(StateIdle));
            this.States.Add(new Agilent.SA.StateMachine.State(StateMainSweep));
            this.States.Add(new Agilent.SA.StateMachine.State(StateFreqCount));
            this.States.Add(new Agilent.SA.StateMachine.State(StateTuneListen));
            this.States.Add(new Agilent.SA.StateMachine.State(StateWaitForAbort));
            this.States.Add(new Agilent.SA.StateMachine.State(StatePlayback));
            this.States.Add(new Agilent.SA.StateMachine.State(StatePause));
            this.States.Add(new Agilent.SA.StateMachine.State(StatePauseWaitForAbort));
        }

        /// <summary>
        /// construct the Transitions for the State machine
        /// </summary>
        private void SetupTransitions()
        {
            //-----GlobalEvents-----
            this.GlobalEvents.Add(
                new Agilent.SA.StateMachine.AllStateEvent(EventProviderProcessing, "ProviderProcessing")); // #6

            //-----Transitions-------
            // Immediate post to NOP during idle
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateIdle, StateMainSweep, EventExecute, "StartSweep")); // #1
            // Abort while idle stays in Idle and only clears buffers, since there is no sweep to
            // stop.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateIdle, StateIdle, EventAbort, "ClearBuffers")); // #2
            // Data that arrives after the cycle has returned to Idle is still processed rather
            // than dropped.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateIdle, StateIdle, EventNewData, "ProcessSweptData")); // #3
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateIdle, StatePause, EventPause, "PauseOnIdle")); // #7
            // Resume from Idle starts a main sweep directly, just like EventExecute.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateIdle, StateMainSweep, EventResume, "ResumeSweep")); // #8
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateIdle, StatePlayback, EventPlayback, "StartPlayback")); // #9

            // Main Sweep and all future point buffers are sent to provider
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateMainSweep, StateMainSweep, EventNewData, "ProcessSweptData")); // #3
            // Completing the main sweep does not end the cycle; frequency count and tune/listen
            // follow before Idle.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateMainSweep, StateFreqCount, EventComplete, "SweepComplete")); // #4
            // Abort does not return to Idle here. The machine waits in WaitForAbort until the
            // provider confirms with EventProviderAborted.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateMainSweep, StateWaitForAbort, EventAbort, "AbortSweep")); // #2
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateMainSweep, StateIdle, EventProviderAborted, "MeasCycleAborted")); // #5
            // Pause first has to stop the running sweep. StartPause runs only after the provider
            // reports the abort.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateMainSweep, StatePauseWaitForAbort, EventPause, "PauseSweep")); // #7

            // occurs after sweep to handle frequency count
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateFreqCount, StateFreqCount, EventNewData, "ProcessFreqCountData")); // #3
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateFreqCount, StateTuneListen, EventComplete, "StartTuneListen")); // #4
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateFreqCount, StateWaitForAbort, EventAbort, "AbortFreqCount")); // #2
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateFreqCount, StateIdle, EventProviderAborted, "MeasCycleAborted")); // #5
            // Pausing during frequency count stops it with the same action as a plain abort; only
            // the target state differs.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateFreqCount, StatePauseWaitForAbort, EventPause, "AbortFreqCount")); // #7

            // occurs after freq count to support listen
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateTuneListen, StateIdle, EventComplete, "MeasCycleComplete")); // #4
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateTuneListen, StateWaitForAbort, EventAbort, "AbortTuneListen")); // #2
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateTuneListen, StateIdle, EventProviderAborted, "MeasCycleAborted")); // #5
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateTuneListen, StatePauseWaitForAbort, EventPause, "AbortTuneListen")); // #7

            // wait for abort loop
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateWaitForAbort, StateIdle, EventProviderAborted, "MeasCycleAborted")); // #5
            // A pause requested while an abort is pending turns the pending abort into a pause, so
            // the provider's abort then leads to Pause instead of Idle.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StateWaitForAbort, StatePauseWaitForAbort, EventPause, "PauseDuringAbort")); // #7

            // Pause wait for abort loop
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePauseWaitForAbort, StatePause, EventProviderAborted, "StartPause")); // #5
            // An abort during a pending pause cancels the pause, so the provider's abort then ends
            // in Idle.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePauseWaitForAbort, StateWaitForAbort, EventAbort, "AbortDuringPause")); // #2

            // A pause has completed or aborted
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePause, StateIdle, EventComplete, "PauseComplete")); // #4
            // Pause leaves for Idle on completion, on abort and on a provider abort.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePause, StateIdle, EventAbort, "AbortOnPause")); // #2
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePause, StateIdle, EventProviderAborted, "AbortOnPause")); // #5

            // after playback
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePlayback, StateIdle, EventComplete, "PlaybackCycleComplete")); // #4
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePlayback, StatePlayback, EventAbort, "ClearBuffers")); // #2
            // In Playback, EventProviderProcessing also has its own transition that runs
            // ExecutePlayback and stays in Playback.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePlayback, StatePlayback, EventProviderProcessing, "ExecutePlayback")); // #6
            // Resume during playback only clears buffers and does not leave Playback.
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePlayback, StatePlayback, EventResume, "ClearBuffers")); // #8   
            this.Transitions.Add(new Agilent.SA.StateMachine.Transition(
                StatePlayback, StateIdle, EventProviderAborted, "PlaybackCycleAborted")); // #5

            // Shutdown events
            this.ShutdownEvents.Add(EventProviderAborted);

            this.ShutdownEvents.Add(EventProviderAborted);

        }

    }
}
