using Agilent.SAPhysics;

namespace Agilent.SA.GPSA
{
	public class SigTrackHandler
	{
		protected IPeakSearch		m_pkSearch ;
		protected Marker			m_marker ;
		protected bool				m_state ;
		protected bool				m_valid ;
		protected bool				m_refSet ;
		protected double			m_refX ;
		protected double			m_refY ;

		public SigTrackHandler ( IPeakSearch pkSearch, Marker theMarker ) 
		{
			m_pkSearch = pkSearch ;
			m_marker = theMarker ;
		}

		public void UpdateInputs ( Marker[] markerList )
		{
			// An empty list throws; only the first marker's plot is searched.
			m_pkSearch.TargetTrace = markerList[0].Plot;		
		}

		public virtual void Execute ( )
		{
			if ( ! this.Active )
			{
				m_valid = true ;
				return ;
			}
            // A partly updated sweep leaves Valid and the reference unchanged until every point is
            // valid.
            if (m_marker.Trace.NumPoints != m_marker.Trace.NumValidPoints)
                return;

			if ( ! m_refSet )
			{
				//	The first measurement requires finding the strongest signal present
				m_valid = m_pkSearch.CalcMaxPeak () ;
				if ( m_valid )
				{
					m_refX = m_pkSearch.Results.X ;
					m_refY = m_pkSearch.Results.Y ;
					m_refSet = true ;
				}
			}
			else
			{
				// Normal tracking sequence just after a vertical measurement
				//	Look for new reference point from Marker properties in case user has changed it

				if ( m_marker.X != m_refX )
				{
					m_refX = m_marker.X ;
					m_refY = m_marker.YFromTrace;
				}

				// Look near the last signal found first.
				double deltaX = 0.025 * m_marker.Trace.XRange ;
				double peakExcursion = 3.0 ;
				int	peakIndex = m_pkSearch.FindSignal ( deltaX, peakExcursion, m_refX, m_refY ) ;
				m_valid = peakIndex >=0 ;
				if ( ! this.Valid )
				{
					//	Search wider in X next
					deltaX = 0.025 * m_marker.Trace.XRange ;
					// Retry with the same window but a peak excursion of 6 instead of 3.
					peakExcursion = 6.0 ;
					peakIndex = m_pkSearch.FindSignal ( deltaX, peakExcursion, m_refX, m_refY ) ;
					m_valid = peakIndex >=0 ;
					if ( !m_valid )
					{
						//	Search whole sweep as last resort
						peakIndex = m_pkSearch.FindSignal( m_refX, m_refY );						
					}
					m_valid = peakIndex >=0 ;
				}

				if ( m_valid )
				{
					//	Use X & Y values from selected point
					m_marker.X = m_marker.Trace.X[peakIndex];
					m_marker.Y = m_marker.Trace.Y[peakIndex];;

					m_refX = m_marker.X ;
				}
			}
		}

		public double 	XReference
		{
			get 
			{
				return m_refX;
			}
			set 
			{
				m_refX = value;
				// Setting either reference skips the initial max-peak search.
				m_refSet = true;
			}
		}

		public double 	YReference
		{
			get 
			{
				return m_refY;
			}
			set 
			{
				m_refY = value;
				m_refSet = true;
			}
		}
		
		public bool Active
		{
			get 
			{
				return m_state;
			}
			set 
			{
				if ( value != m_state )
				{
					m_state = value ;
					// Turning tracking on clears the reference, so the next Execute takes the
					// strongest peak.
					if ( m_state ) 
						m_refSet = false ;
				}
			}
		}
		
		public bool Valid
		{
			get 
			{
				return m_valid;
			}
		}
	}
}
