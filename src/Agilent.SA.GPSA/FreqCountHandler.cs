using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Diagnostics;

using Agilent.Physics;
using Agilent.SA.MAC;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.GPSA
{
    /// <summary>
	/// Frequency Counter maintains the state of the frequency counter behavior.
	/// </summary>
	public class FreqCountHandler : System.IDisposable, Agilent.SA.MAC.IArrayManager
	{
        /// <summary>
        /// AllComplete event - issued when the handler completes.
        /// </summary>
        public event EventHandler AllComplete;

        private enum State
        {
            Idle,
            ResponsePending,
            ResponseReceived
        }

		private State m_state;				// machine state
		private FreqCount m_counter;		// the physical frequency counter

		private Marker[] m_markers;			// used to read marker parameters
		private IUserTraces m_userTraces;
		private int m_selectedMarkerNum;	// current marker
		private int m_countingMarkerNum;
		/// <summary>
		/// -1 means the selected marker is not in delta mode. Otherwise this holds the 1-based
		/// reference marker number.
		/// </summary>
		private int m_refMarkerNum = -1;	// managed internally
		private bool m_fixedRef;			// true if reference marker is fixed (not tracking), 
											// false if reference marker is a variable marker that will need to be tracked.
		private bool m_counterOn;			// true if marker frequency counter present
		private double m_gateTime;			// current gate time selection
		private double m_maxFreq;			// maximum test freq
		private double m_minFreq;			// minimum test freq

		/// <summary>
		/// Indexed by marker number minus one. NaN means no count is available for that marker.
		/// </summary>
		private double[] m_results;			// one result for each marker number
		private string m_name = "FreqCountHandler";
		private System.Threading.ManualResetEvent m_idle;
		private System.Diagnostics.TraceSwitch m_debug;
        private Agilent.SA.MAC.ArrayManagerObserver m_arrManObserver;
        private object m_syncRoot;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="physics">Framework physics object from the driver.</param>
		/// <param name="platformDatabase">XML database holding platform information.</param>
        /// <param name="parentArrManObserver">Parent array manager observer.</param>
        /// <param name="sweepParameters">Swept sa sweep parameters.</param>
		/// <param name="markerList">List of all Swept SA markers.</param>
		/// <param name="userTraces">User traces arrays.</param>
		/// <param name="numMarkers">Number of markers in use.</param>
		public FreqCountHandler(Agilent.Physics.PhysicsRequestFactory physics, System.Collections.Hashtable platformDatabase, Agilent.SA.MAC.ArrayManagerObserver parentArrManObserver, SweepParms sweepParameters, Agilent.SA.GPSA.Marker [] markerList,
			IUserTraces userTraces, int numMarkers)
		{
            // All completion processing locks on this instance.
            m_syncRoot = this;
            
            // initialize the debug trace switch
			m_debug = new System.Diagnostics.TraceSwitch (m_name, "Freq Count Handler");
			// Starts signalled (idle). It is reset when a count starts and set again in
			// SignalComplete.
			m_idle = new System.Threading.ManualResetEvent(true);

            m_markers = markerList;
            m_userTraces = userTraces;

            // get the maximum frequency from the spec database
            m_maxFreq = (double)platformDatabase["FreqMax"];
			// A 1 Hz floor; StartCounter raises any centre at or below it to this value.
			m_minFreq = 1.0;	// set minimum for use in case of bad lower limit

			// initialize results to NaN
			m_results = new double[numMarkers];
			for (int i=0; i<numMarkers; i++)
				m_results[i] = Double.NaN;

            // Create array manager
            m_arrManObserver = new Agilent.SA.MAC.ArrayManagerObserver();
            m_arrManObserver.AllocateArraySegments += new EventHandler(OnAllocateArraySegments);
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);

            // The counter's array manager hangs under this handler's observer.
            m_counter = new FreqCount(physics, sweepParameters, platformDatabase, m_arrManObserver);
			m_counter.PhysicsFreqCntComplete += CounterComplete;

			m_counterOn = false;
        }

        /// <summary>
        /// IDisposable interface.
        /// </summary>
		public void Dispose()
		{
			m_counter.Dispose();
        }


		/// <summary>
		/// Execute a frequency count.  Does nothing if the counter is turned off.
		/// Issues AllComplete() immediately after checking some conditions.
		/// </summary>
		public void Execute()
		{
			Trace.WriteLineIf(m_debug.TraceInfo, "Execute() Begin count cycle", m_name);

			// A previous cycle is still running. Wait up to 5 s for it to finish; the assertion
			// fires if it has not.
			if (m_state != State.Idle)
			{
				Trace.WriteLineIf(m_debug.TraceWarning, "Syncing FreqCountHandler", m_name);
				m_idle.WaitOne(5000, true);
				Trace.Assert(m_state == State.Idle);
			}

			// SelectedMarker is 1-based; a value of 0 indexes -1 and throws.
			int idx = m_selectedMarkerNum - 1;
			if (!m_counterOn || m_markers[m_selectedMarkerNum - 1].Mode == MarkerMode.Off)
			{
				SignalComplete();
				return;
			}

			if (m_markers[idx].Mode == MarkerMode.Discrete)
			{
				SignalComplete();
				return;
			}

			int traceNumber = m_markers[idx].TraceNum;
			// TraceNum is 1-based. On a trace that is not updating, the old count is cleared to
			// NaN so a stale value is not shown.
			if (!m_userTraces[traceNumber - 1].Update)
			{
				if (!Double.IsNaN(m_results[(int)idx]))
					m_results[(int)idx] = Double.NaN;
				SignalComplete();
				return;
			}

			// In delta mode, the reference is counted only when it is not discrete. A discrete
			// reference is subtracted as a fixed value later.
			if (m_markers[m_selectedMarkerNum - 1].Mode.Equals(MarkerMode.Delta))
			{
				int refMarkerNum = m_markers[m_selectedMarkerNum - 1].RefMarkerNum;
				int refIndex = refMarkerNum - 1;
				m_refMarkerNum = refIndex + 1;	// set member variable for comparison later

				// If the reference marker is discrete, we use its start time now for substitution later.
				// Otherwise, we have to count it.
				if (m_markers[refIndex].Mode.Equals(MarkerMode.Discrete))
					m_fixedRef = true;
				else
					m_fixedRef = false;
			}
			else
				m_refMarkerNum = -1;

			// Waiters on Idle now block until SignalComplete.
			m_idle.Reset();
			StartCounter(m_selectedMarkerNum);
		}

        private void OnAllocateArraySegments(Object sender, EventArgs args)
        {
            // No allocations here
        }

        protected Agilent.Common.MemoryManager.ArraySegmentEx<T> AllocSegment<T>(Agilent.Common.MemoryManager.ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return m_arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
        }

        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }
        
		/// <summary>
		/// Launches a request to the frequency counter to measure the marker's trace data.
		/// </summary>
		/// <param name="markerNum"></param>
		public void StartCounter(int markerNum)
		{
			if(m_debug.TraceVerbose)
				Trace.WriteLine("StartCounter " + markerNum, m_name);

			m_countingMarkerNum = markerNum;

			Marker marker = m_markers[markerNum - 1];
			IXYData trace = marker.Trace;
            // The marker's trace must implement ISpectrum, or the cast throws.
            ISpectrum spectrum = (ISpectrum)trace;

            double center;
            if (spectrum.IsFreqDomain)
            {
                // Use marker x as the trigger frequency for spectrum data.
                center = marker.X;
            }
            else
            {
                // Use existing center frequency for non-spectrum data (for example, I/Q).
                center = spectrum.CenterFreq;
            }

			// The upper bound is applied first, so if MinFreq exceeds MaxFreq the centre ends at
			// MinFreq. E.g. a centre of 0 becomes 1.0 with the default floor.
			if (center > m_maxFreq)
				center = m_maxFreq;
			if (center <= m_minFreq)
				center = m_minFreq;

			// The state is set before Execute, since completion may arrive on another thread.
			m_state = FreqCountHandler.State.ResponsePending;
			m_counter.Execute(center, m_gateTime);
		}

		private void CounterComplete()
		{
            // This runs on the counter's completion thread. The rest of the work is moved to the
            // pool so this handler returns first.
            lock (m_syncRoot)
            {
                m_state = FreqCountHandler.State.ResponseReceived;
                m_results[m_countingMarkerNum - 1] = m_counter.CounterResult;

                if (m_debug.TraceVerbose)
                    System.Diagnostics.Trace.WriteLine(string.Format("Counter {0} complete.  Result = {1}", m_countingMarkerNum, m_counter.CounterResult), m_name);

                // Terminate the physics response handler before spawning this thread to avoid deadlocks.
                System.Threading.ThreadPool.QueueUserWorkItem(ProcessCounterComplete);
            }
		}

		/// <summary>
		/// Fixed reference: the reference's earlier count is subtracted, or its X if it has no
		/// count. E.g. 1.000 GHz counted minus 999.9 MHz gives 100 kHz.
		/// </summary>
		private void ProcessCounterComplete(object o)
		{
            bool signal = true;

            lock (m_syncRoot)
            {
                // Is counter finished for the selected marker?
                if (m_countingMarkerNum == m_selectedMarkerNum)
                {
                    // Is it marker delta mode?
                    if (m_refMarkerNum != -1)
                    {
                        int refMarkerIndex = m_refMarkerNum - 1;

                        // Are we using a fixed reference?
                        if (m_fixedRef)
                        {
                            if(Double.IsNaN(m_results[refMarkerIndex]))
                                m_results[m_selectedMarkerNum - 1] -= m_markers[refMarkerIndex].X;
                            else
                                m_results[m_selectedMarkerNum - 1] -= m_results[refMarkerIndex];
                        }
                        // Do we need to measure the variable reference marker?
                        else
                        {
                            if (m_debug.TraceVerbose)
                                Trace.WriteLine("Counting reference - Marker " + m_refMarkerNum, m_name);

                            // The cycle stays open. The reference count comes back through here
                            // with m_countingMarkerNum equal to m_refMarkerNum.
                            signal = false;
                            // The counter is already Idle here, because FreqCount resets its state
                            // before raising completion.
                            StartCounter(m_refMarkerNum);
                        }
                    }
                }
                // Is counter finished for marker delta mode reference marker?
                else if (m_countingMarkerNum == m_refMarkerNum)
                {
                    // Selected result becomes selected minus reference, e.g. 1.000 GHz minus
                    // 999.95 MHz gives 50 kHz.
                    m_results[m_selectedMarkerNum - 1] -= m_results[m_countingMarkerNum - 1];
                    signal = true;
                }

                // Frequency count results are ready for every marker now
                if (signal)
                    SignalComplete();
            }
		}

		/// <summary>
		/// Signal that all counters have completed.
		/// </summary>
		protected void SignalComplete()
		{
			Trace.WriteLineIf(m_debug.TraceVerbose, "Signal AllComplete", m_name);
			// The state returns to Idle before subscribers run, so they may call Execute again.
			Debug.Assert(m_state != State.Idle);
			m_state = FreqCountHandler.State.Idle;
			AllComplete(this, null);
			// Waiters are released only after AllComplete handlers have run, so results are final
			// by then.
			m_idle.Set();
		}

		/// <summary>
		/// Data member to turn the counter on or off.
		/// </summary>
		public bool CounterOn { set { m_counterOn = value; } get { return m_counterOn; } }

		/// <summary>
		/// Data member holding selected marker number.
		/// </summary>
		public int SelectedMarker { set { m_selectedMarkerNum = value; } get { return m_selectedMarkerNum; } }

		/// <summary>
		/// Data member holding the gate time to use for measuring.
		/// </summary>
		public double GateTime { set { m_gateTime = value; } get { return m_gateTime; } }

		/// <summary>
		/// Data member for current maximum test frequency.
		/// </summary>
		public double MaxFreq { set { m_maxFreq = value; } get { return m_maxFreq; } }

		/// <summary>
		/// Data member for current minimum test frequency.
		/// </summary>
		public double MinFreq { set { m_minFreq = value; } get { return m_minFreq; } }

		/// <summary>
		/// Property for counter results.  Should be read after AllComplete().
		/// </summary>
		public double[] Results { get { return m_results; } }

		/// <summary>
		/// Property for checking idle state of the handler.
		/// </summary>
		public System.Threading.ManualResetEvent Idle { get { return m_idle; } }
	}
}
