/*
 * Finds a peak's frequency with a series of ever narrower sweeps, each centred on the peak found
 * by the previous one. The constructor reads two platform-database entries and configures one
 * SweepEngine and one peak search, which are reused across calls. Execute decides from the
 * span-to-RBW ratio how many zoom passes are needed and runs DoZoom that many times. Each DoZoom
 * rewrites the engine inputs, starts a sweep, blocks on m_idle until the engine's Completed event
 * sets it, then searches the trace for its maximum. m_frequency carries the centre from one pass
 * to the next.
 */
using System;
using System.Collections;
using System.Threading;

using Agilent.Common.MemoryManager;
using Agilent.Physics;
using static Agilent.Physics.DataSource;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using TriggerSource = Agilent.SA.Types.TriggerSource;
using GateMethod = Agilent.SA.Types.GateMethod;

namespace Agilent.SA.GPSA
{
	public class ZoomSearch : IDisposable, IArrayManager
	{
    public ZoomSearch(Agilent.Physics.PhysicsRequestFactory phys, 
                      System.Collections.Hashtable platformDatabase, 
                      ArrayManagerObserver parentArrManObserver)
		{
   		// The optional entry is unboxed with a cast, so it must be stored as a boxed double.
   		object fosObject = platformDatabase[ "ZoomSearchMaxFOS" ];
   		double maxFosValue = 0.005;
   		if( fosObject != null ){
   			maxFosValue = (double) fosObject;
   		}
   		
   		if( maxFosValue <= 0 ){
   			throw new ArgumentException( "Max fraction of span invalid" );
   		}
   		
   		m_fos = maxFosValue;

      // This entry has no null check, so it is required: unboxing a missing entry throws.
      m_maxFftWidth = (double)platformDatabase["MaxInfoBWForFftSweep"];

			m_search = new ParamPeakSearch();
			// With excursion and threshold off, DoZoom relies only on CalcMax over the first
			// trace.
			m_search.UseExcursion = false;
			m_search.UseThreshold = false;
			
			m_arrManObserver = new ArrayManagerObserver();
			m_arrManObserver.AllocateArraySegments += new EventHandler( OnAllocateArraySegments );
			m_arrManObserver.AddParentArrayManagerObserver( parentArrManObserver );
			
			m_sweepTime = new Rules.SweepTimeRule( phys, LocationType.Internal, false );

			m_sweep = new SweepEngine( phys, platformDatabase, m_arrManObserver, null, 100001, null );

			m_sweep.AllowFft = true;
			m_sweep.FftConfigType = FftConfigType.SweptQuasi;

			// This handler releases m_idle, which DoZoom waits on after starting each sweep.
			m_sweep.Completed += new EventHandler( SweepEngineComplete );
			
			m_sweep.Inputs.Detector1 = Detector.AverageLog;
			m_sweep.Inputs.SweepTimeRule = SwpTimeAutoRule.Accy;
			// Field initializers run before the constructor body, so this is already 20001.
			m_sweep.Inputs.DataAmount = ZoomPoints;
			m_sweep.Inputs.TriggerType = TriggerSource.Free;
			m_sweep.Inputs.AutoTech = true;
			m_sweep.Inputs.UpdateInterval = 0;
			m_sweep.Inputs.CopyFromSystemOnSetup = CopyFromSystemOnSetupType.Sweep;

			m_sweep.Inputs.SAInputOutputs.DebugName = "ZoomSrch";

			// Starts signalled, meaning idle, until the first sweep.
			m_idle = new ManualResetEvent( true );
		}
		
		public int ZoomPoints 
		{
			get 
			{ 
				return m_zoomPoints; 
			}
		}
		
		/// <summary>
		/// On the zero-zoom path, Execute copies the caller's span and RBW here without sweeping.
		/// </summary>
		public double FinalSpan 
		{
			get 
			{
				return m_sweep.Inputs.Span; 
			}
		}
		
		public double FinalRbw 
		{
			get 
			{
				return m_sweep.Inputs.ResolutionBW; 
			}
		}
		
		/// <summary>
		/// Not updated when no zoom runs or when the search finds nothing, so it can hold an
		/// earlier value (0 before any peak).
		/// </summary>
		public double PeakPower 
		{
			get 
			{ 
				return m_amplitude; 
			}
		}
		
		public void Dispose()
		{
			m_sweep.Dispose();
		}
		
		public double Execute( SweepParms p, double frequency )
		{
		   m_zoomTotal = CalcZoomTotal(p);
		   m_frequency = frequency;

		   if (m_zoomTotal == 0)
		   {
			   m_sweep.Inputs.ResolutionBW = p.ResolutionBW;
			   m_sweep.Inputs.Span = p.Span;
			   return frequency;
		   }

		   // The engine's inputs are loaded from the caller's settings first, because the first
		   // DoZoom reads Span and DataAmount from them.
		   m_sweep.InputsBlock = p.DataStore;

		   p.SAInputOutputs.ApplySettings(m_sweep.Inputs.SAInputOutputs);

		   // m_zoom is a field so that DoZoom can tell the first pass apart.
		   for (m_zoom = 1; m_zoom <= m_zoomTotal; m_zoom++)
		   {				   
			   DoZoom();
		   }

		   return m_frequency;
		}
		
		protected virtual int CalcZoomTotal( SweepParms p )
		{
		   // This equals the first pass's span in RBW units. Example: span 1 MHz, RBW 1 kHz, 1001
		   // points, fos 0.005 gives 1000·2·0.005999 ≈ 12.
		   double totalSpan = p.Span/p.ResolutionBW * 2 * (m_fos + 1.0 / p.DataAmount); 

		   if (totalSpan < 1) 
			   return 0;

		   // Each later pass shrinks the span by this factor; with defaults, 0.5/0.005025 ≈ 99.5.
		   // log 12 / log 99.5 ≈ 0.54, which rounds up to one zoom.
		   double step = 0.5/(m_fos + 0.5/ZoomPoints);
		   int totaZoom = (int)(Math.Ceiling(Math.Log( totalSpan ) / Math.Log( step )));

		   return totaZoom;
		}
		
		protected virtual void DoZoom()
		{
			double reqSpan;
			int pointsNumber;
			SweepParms p = m_sweep.Inputs;

			if (m_zoom == 1)
			{
				// First pass: 2·Span·(fos + 1/N). Example: 1 MHz, 1001 points, fos 0.005 gives ≈
				// 12 kHz around m_frequency.
				reqSpan = 2 * p.Span * (m_fos + 1.0 / p.DataAmount) ;
				pointsNumber = p.DataAmount;
			}
			else
			{
				reqSpan = 2 * p.Span * (m_fos + 0.5 / ZoomPoints) ;
				pointsNumber = ZoomPoints;
			}

			double startf = m_frequency - reqSpan / 2;
			double stopf = startf + reqSpan;

			double calcSweepTime = m_sweepTime.CalcSweptAcqSweepTime( startf, stopf,
				p.ResolutionBW, p.VideoBW1, pointsNumber, Detector.AverageLog, SwpTimeAutoRule.User, GateMethod.Normal,
				false, 0, GateControl.Edge, p.LoMode, ((ISAInputOutputProperties)p.SAInputOutputs).UseRFPreselector,  p.RFPresel_BandLock,
				((ISAInputOutputProperties)p.SAInputOutputs).RFSignalInput, ((ISAInputOutputProperties)p.SAInputOutputs).RFInputPort, ((ISAInputOutputProperties)p.SAInputOutputs).MixerSetup, p.UsePreselector,
				new Rules.ChirpSweepParams { RbwShape = p.RbwShape, VbwAverageType1 = p.VbwAvgType1, VbwAverageType2 = p.VbwAvgType2, VbwAverageType3 = p.VbwAvgType3 }, p.ImageProtect, false, false);
		
			p.AutoTech = true;
			p.FftWidth = m_maxFftWidth;
			// Rounds up so the FFT segments cover the whole span; a span 2.5 times the width needs
			// 3.
			p.FftPerSpan = (int)Math.Ceiling(reqSpan / m_maxFftWidth);

			p.DataAmount = pointsNumber;
			p.CenterFrequency = m_frequency;
			p.Span = reqSpan;
			p.SweepTime = calcSweepTime;
			((ISAInputOutputProperties)p.SAInputOutputs).Trigger1Out = TrigOutMode.FftSwpDone;
			((ISAInputOutputProperties)p.SAInputOutputs).Trigger2Out = TrigOutMode.FftSwpDone;
		
			// Resetting before Execute matters. If it came after, a Completed event that had
			// already fired would be cleared, and WaitOne would block forever.
			m_idle.Reset();
		
			try
			{
				m_sweep.Setup();
				m_sweep.Execute();
			}
			catch( Exception )
			{
				// Sets the event and aborts the sweep before rethrowing, so the object is left
				// idle.
				m_idle.Set();
				m_sweep.Abort();
				throw;
			}
			// Blocks the calling thread with no timeout until SweepEngineComplete runs.
			m_idle.WaitOne();
             
			// do peak search
			m_search.TargetTrace = m_sweep.Data[0];
			
			// should find one
			if( m_search.CalcMax() ){
				// If CalcMax fails, the values stay as they were and the next pass re-centres on
				// the same frequency.
				m_frequency = m_search.Results.X;
				m_amplitude = m_search.Results.Y;
			}
		}
		
		protected void SweepEngineComplete( object sender, EventArgs e )
		{
			m_idle.Set();
		}

		private void OnAllocateArraySegments( object sender, EventArgs args )
		{
		}

		protected ArraySegmentEx<T> AllocSegment<T>( ArraySegmentEx<T> segmentToAllocate, int maxLength )
		{
			return m_arrManObserver.AllocSegment<T>( segmentToAllocate, maxLength );
		}

		public void AddParentArrayManagerObserver( IArrayManagerObserver parentArrManObserver)
		{
			m_arrManObserver.AddParentArrayManagerObserver( parentArrManObserver );
		}

        /// <summary>
        /// XYList.Build4 puts this in place of positive-infinity levels and, when ignoreDiff is
        /// set, draws levels at or above it at reflev − 1.
        /// </summary>
        public const double RefLvlLarge = 1000000;

	    /// <summary>
	    /// Returned by ZoomPoints; sets the point count of every pass after the first.
	    /// </summary>
	    protected int m_zoomPoints = 20001;

		protected double m_fos;
		protected double m_maxFftWidth;
		protected int m_zoom;
		protected int m_zoomTotal;

		protected double m_frequency;
		protected double m_amplitude;
		
		protected ParamPeakSearch m_search;
		
		protected SweepEngine m_sweep;
		protected Rules.SweepTimeRule m_sweepTime;

		protected ManualResetEvent m_idle;
		
		private ArrayManagerObserver m_arrManObserver;
	}
}
