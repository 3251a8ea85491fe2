/*
 * Keeps a fixed set of markers numbered from 1, ties each one to the output of the user trace
 * picked by its 1-based TraceNum, and links delta markers to their references. UpdateInputs
 * assigns plots first, then refreshes reference links, then moves markers whose trace changed
 * domain, using their saved bucket.
 */
namespace Agilent.SA.GPSA
{   
	public class MarkerHandler
	{
		private Marker[]    m_baseMarkerlist;
		private int         m_numMarkers;
		private bool[]      m_domainChanged;
		private int         m_activeDimensions;
		public MarkerHandler(int numMarkers)
		{
			m_numMarkers = numMarkers;
			m_baseMarkerlist = new Marker[m_numMarkers];
			m_domainChanged = new bool[numMarkers];
			m_activeDimensions = 2; // Screen<p*x*r> used to initialize in the Count Engine

			for (int i = 0; i < m_numMarkers; i++)
			{
				m_baseMarkerlist[i] = new Marker(i + 1);
				m_baseMarkerlist[i].Mode = MarkerMode.Off;
				// The default reference is the next marker, wrapping round: with 4 markers, 1
				// refers to 2 and 4 refers to 1.
				m_baseMarkerlist[i].RefMarkerNum = ((i+1)%m_numMarkers)+1; 
				m_baseMarkerlist[i].TraceNum = 1;
				m_domainChanged[i] = false;
			}

			this.UpdateRefMarkers();
		}


		/// <summary>
		/// Records per marker whether its trace's domain differs from the stored flag, and updates
		/// the flag. Only markers that are not Off and saw a change then reposition X. UserTraces
		/// must cover every TraceNum.
		/// </summary>
		private void HandleDomainChange(UserTrace[] UserTraces)
		{
			// Check if the domains have changed, to update their trace num set appropriately

			for (int markerListIndex = 0; markerListIndex < m_numMarkers; markerListIndex++)
			{
				int traceArrayIndex = m_baseMarkerlist[markerListIndex].TraceNum - 1; // 1 based to 0 based

				if (UserTraces[traceArrayIndex].Result.IsFreqDomain != m_baseMarkerlist[markerListIndex].IsFreqDomain)
				{
					m_domainChanged[markerListIndex] = true;
					m_baseMarkerlist[markerListIndex].IsFreqDomain = UserTraces[traceArrayIndex].Result.IsFreqDomain;
				}
				else
				{
					m_domainChanged[markerListIndex] = false;
				}
			}

			for (int markerListIndex = 0; markerListIndex < m_numMarkers; markerListIndex++)
			{
				if ((m_baseMarkerlist[markerListIndex].Mode != MarkerMode.Off) && m_domainChanged[markerListIndex])
					m_baseMarkerlist[markerListIndex].UpdateXUponDomainChange();
			}
		}


		public void UpdateInputs(UserTrace[] UserTraces)
		{
			for (int i = 0; i < m_numMarkers; i++)
			{
				// 1 based to 0 based
				m_baseMarkerlist[i].Plot = UserTraces[m_baseMarkerlist[i].TraceNum - 1].Output;
			}

		this.UpdateRefMarkers();
		this.HandleDomainChange(UserTraces);
		}

		public Marker this[int index]
		{
			get
			{
				return m_baseMarkerlist[index];
			}
		}

		/// <summary>
		/// Markers on a ZIndex above 0 are recomputed only when at least 3 dimensions are active.
		/// </summary>
		public void Execute(bool modifyMarker)
		{
			for (int i = 0; i < m_numMarkers; i++)
			{
				if (m_baseMarkerlist[i].Mode != MarkerMode.Off)
				{
					if ((m_baseMarkerlist[i].ZIndex <= 0) || (m_activeDimensions >= 3))
						m_baseMarkerlist[i].Execute(modifyMarker);
				}
			}
		}

		/// <summary>
		/// Markers that are not Delta lose their reference, so their delta values become NaN. A
		/// reference marker that is Off becomes Fixed at the delta marker's position.
		/// </summary>
		public void UpdateRefMarkers()
		{
			for (int i = 0; i < m_numMarkers; i++)
			{
				if( m_baseMarkerlist[i].Mode == MarkerMode.Delta)
				{
					// 1 based to 0 based
					m_baseMarkerlist[i].RefMarker = m_baseMarkerlist[m_baseMarkerlist[i].RefMarkerNum - 1];
				}
				else
				{
					m_baseMarkerlist[i].RefMarker = null;
				}
			}
		}

		public int NumOfMarkers
		{
			get
			{
				return m_numMarkers;
			}
		}

		public Marker[] Items
		{
			get
			{
				return m_baseMarkerlist;
			}
		}

		public int ActiveDimensions
		{
			get
			{
				return m_activeDimensions;
			}
			set
			{
				m_activeDimensions = value;
			}
		}
	}
}
