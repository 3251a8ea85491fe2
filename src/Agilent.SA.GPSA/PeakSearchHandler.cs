namespace Agilent.SA.GPSA
{
    using System;
    using System.Collections.Generic;


    // This class is the main logic for peak search.  It is driven by the MarkerMenu when the peak search
    // marker function is manually run, and by the Event status when a change in the trace or state is made
    // (occurs only when the continual peak track is on.)
	public unsafe class PeakSearchHandler
	{
		/// <summary>
		/// One search per marker, at index marker number minus one. Entry 0 also supplies the
		/// threshold for MaxThr searches and the flags read by DeterminePeakSearchType.
		/// </summary>
		IPeakSearch[] m_pkSearch;
		/// <summary>
		/// The peak table has its own search, so its temporary threshold and excursion overrides
		/// leave the marker searches untouched.
		/// </summary>
		IPeakSearch m_pkTblSearch;
		Marker[] m_markerList;

        // flag to indicate if the continual peak search is on
		bool m_contPeakOn;

        // This is the marker number that the continual peak search scans (an application restriction)
		int m_contPeakMkrNum;

        // This reflects the peak criteria menus(Peak exc on/off and threshhold on/off)
		PeakCriteriaType m_peakCriteria;

		public IPeakSearch[] PeakSearchArray
		{
			get
			{
				return m_pkSearch;
			}
			set
			{
				m_pkSearch = value;
			}
		}

		public IPeakSearch PeakTableSearch
		{
			get
			{
				return m_pkTblSearch;
			}
			set
			{
				m_pkTblSearch = value;
			}
		}

		public PeakSearchHandler(int numMarkers)
		{
            // The SetLimitSearch methods cast each entry to ParamPeakSearch. Any array assigned
            // through PeakSearchArray must hold that type, or the cast throws.
            m_pkSearch = new ParamPeakSearch[numMarkers];
            for (int i = 0; i < numMarkers; i++)
            {
                m_pkSearch[i] = new ParamPeakSearch();
            }
			
            m_pkTblSearch = new ParamPeakSearch();

			// These defaults go only on marker 1's search. The others and the table search keep
			// ParamPeakSearch's defaults until a Set method runs.
			m_pkSearch[0].Threshold = -90d;
			m_pkSearch[0].Excursion = 6d;

			m_pkSearch[0].UseExcursion = true;
			m_pkSearch[0].UseThreshold = true;

			m_contPeakOn = false;
			// Marker numbers are 1-based; continual peak tracks marker 1 unless changed.
			m_contPeakMkrNum = 1;
		}

		/// <summary>
		/// markerList must not be longer than the numMarkers given to the constructor. The array
		/// reference is kept, so later marker edits are seen by Execute.
		/// </summary>
		public void UpdateInputs(Marker[] markerList)
		{
			//this pointer is to our marker array.  This is the only link
			//to the markers at the lower level.
			m_markerList = markerList;

			// Now update the trace info for the peak search functions
			for (int i = 0; i < markerList.Length; i++)
			{
				m_pkSearch[i].TargetTrace = markerList[i].Plot;
			}

		}

        // This function implements the execution of all peak search searches.  We are
        // looking at different combinations of trace markers and delta markers.
	    public bool Execute(int selectedMarker, PeakSearchType pkType)
		{
            // get the interface to the search functions for the selected marker and the
            // interface for its reference marker (if that exists)
            IPeakSearch targetPeakSearch = m_pkSearch[selectedMarker - 1];

            // tell the functions where they are looking....
            int refMarkerIndex = m_markerList[selectedMarker - 1].RefMarkerNum;

            // Now perform the search functions.
            IPeakSearch refPeakSearch = m_pkSearch[refMarkerIndex - 1];

            // Seeds the current position so relative searches (next peak, left, right) start from
            // where the marker is now.
            targetPeakSearch.CurrentPosX = m_markerList[selectedMarker - 1].X;
            targetPeakSearch.CurrentPosY = m_markerList[selectedMarker - 1].YFromTrace;
            targetPeakSearch.CurrentPosZIndex = m_markerList[selectedMarker - 1].ZIndex;

            refPeakSearch.CurrentPosX = m_markerList[refMarkerIndex - 1].X;
            refPeakSearch.CurrentPosY = m_markerList[refMarkerIndex - 1].YFromTrace;
            refPeakSearch.CurrentPosZIndex = m_markerList[selectedMarker - 1].ZIndex;

            bool done = false;
            switch (pkType)
            {
                case PeakSearchType.MIN:
                    done = targetPeakSearch.CalcMin();
                    break;
                case PeakSearchType.MAX:
                    done = targetPeakSearch.CalcMax();
                    break;
                case PeakSearchType.MaxAll:
                    done = targetPeakSearch.CalcMaxAll();
                    break;
                case PeakSearchType.MaxThr:
                    // The threshold always comes from marker 1's search, whichever marker is
                    // selected.
                    done = targetPeakSearch.CalcMax(m_pkSearch[0].Threshold);
                    break;
                case PeakSearchType.MaxThrAll:
                    done = targetPeakSearch.CalcMaxAll(m_pkSearch[0].Threshold);
                    break;
                case PeakSearchType.MAXPEAK:  //max peak
                    done = targetPeakSearch.CalcMaxPeak();
                    break;
                case PeakSearchType.MaxPeakAll:
                    done = targetPeakSearch.CalcMaxPeakAll();
                    break;
                case PeakSearchType.NEXTPK:  // next peak
                    done = targetPeakSearch.CalcNextHigher();
                    break;
                case PeakSearchType.NEXTMIN:  //next minimum
                    done = targetPeakSearch.CalcNextLower();
                    break;
                case PeakSearchType.NEXTPK_LEFT:// next peak left
                    done = targetPeakSearch.CalcNextLeft();
                    break;
                case PeakSearchType.NEXTPK_RT:// next peak right
                    done = targetPeakSearch.CalcNextRight();
                    break;
                case PeakSearchType.NEXTMIN_LEFT://next minimum left
                    done = targetPeakSearch.CalcNextLeftLower();
                    break;
                case PeakSearchType.NEXTMIN_RT: //next minimum right
                    done = targetPeakSearch.CalcNextRightLower();
                    break;
                case PeakSearchType.MINNEXTMIN:
                    done = targetPeakSearch.CalcMinNextMin();
                    break;
                case PeakSearchType.MINNEXTLEFT:
                    done = targetPeakSearch.CalcMinNextLeft();
                    break;
                case PeakSearchType.MINNEXTRIGHT:
                    done = targetPeakSearch.CalcMinNextRight();
                    break;
                case PeakSearchType.PKTOPK:
                    // get the delta and reference marker settings that will be use for this search,
                    // we will use the settings that the user has selected in the menu but over ride
                    // them to collect the data for the delta and reference markers
                    bool useExcursionSetting = targetPeakSearch.UseExcursion;
                    bool useThresholdSetting = targetPeakSearch.UseThreshold;
                    // Under NEAREST, peak-to-peak ignores excursion and threshold. The user's
                    // flags are saved above and restored after the search.
                    if (m_peakCriteria == PeakCriteriaType.NEAREST)
                    {
                        targetPeakSearch.UseExcursion = false;
                        targetPeakSearch.UseThreshold = false;
                    }

                    double _freq, _x0, _delx, _y0;
                    // PkToPk moves both markers itself. On failure the markers are left as they
                    // were and done stays false.
                    if (targetPeakSearch.PkToPk(out _freq, out _x0, out _delx, out _y0, m_markerList[refMarkerIndex - 1].Plot))
                    {
                        done = true;
                        m_markerList[selectedMarker - 1].X = _freq;

                        // this is needed so that the delta marker will be updated after the work done here
                        m_markerList[refMarkerIndex - 1].X = _delx;
                        m_markerList[refMarkerIndex - 1].Y = _y0;
                    }

                    // restore the menu settings for thresholding
                    if (m_peakCriteria == PeakCriteriaType.NEAREST)
                    {
                        targetPeakSearch.UseExcursion = useExcursionSetting;
                        targetPeakSearch.UseThreshold = useThresholdSetting;
                    }
                    break;
            }

            // update the marker for any search function that returns its results common interface
            if (pkType != PeakSearchType.PKTOPK && targetPeakSearch.Results.Valid)
            {
                m_markerList[selectedMarker - 1].X = targetPeakSearch.Results.X;
                m_markerList[selectedMarker - 1].Y = targetPeakSearch.Results.Y;
                // Only the All variants update the marker's ZIndex.
                if (pkType == PeakSearchType.MaxAll ||
                    pkType == PeakSearchType.MaxThrAll ||
                    pkType == PeakSearchType.MaxPeakAll
                    )
                {
                    m_markerList[selectedMarker - 1].ZIndex = targetPeakSearch.Results.Z;
                }
            }

            return done;
        } // end of Execute

        /// <summary>
        /// Excursion takes precedence over threshold, using marker 1's flags. For example, PEAK
        /// with both on gives MAXPEAK, and PEAK with only threshold on gives MaxThr.
        /// </summary>
        public PeakSearchType DeterminePeakSearchType()
		{
			PeakSearchType pst;

			switch (m_peakCriteria)
			{
				case PeakCriteriaType.NEAREST:
					pst = PeakSearchType.MAX;
					break;
				case PeakCriteriaType.PEAK:
					if (m_pkSearch[0].UseExcursion.Equals(true))
					{
						pst = PeakSearchType.MAXPEAK;
					}
					else if (m_pkSearch[0].UseThreshold.Equals(true))
					{
						pst = PeakSearchType.MaxThr;
					}
					else
					{
						pst = PeakSearchType.MAX;
					}
					break;
				default :
					pst = PeakSearchType.MAX;
					break;
			}
			return pst;
		}

		public void GetTracePeaks(List<XYPair> pkList, UserTrace selTrace)
		{
			m_pkTblSearch.TargetTrace = selTrace.Output;
			m_pkTblSearch.GetPeaksXYList(pkList);
		}

		public void GetTracePeaks(List<XYPair> pkList, UserTrace selTrace, List<XYPair> deltaList, Limit limit)
		{
			m_pkTblSearch.TargetTrace = selTrace.Output;
			m_pkTblSearch.GetPeaksXYDeltaList(pkList, deltaList, limit);
		}

		public void GetTracePeaks(List<XYPair> pkList, UserTrace selTrace, double threshold, double excursion)
		{
			// This call overrides threshold and excursion, then restores them, so values set
			// through SetThreshold and SetExcursion stay in force.
			double tempThreshold = m_pkTblSearch.Threshold;
			double tempExcursion = m_pkTblSearch.Excursion;
			m_pkTblSearch.Threshold = threshold;
			m_pkTblSearch.Excursion = excursion;
			m_pkTblSearch.TargetTrace = selTrace.Output;
			m_pkTblSearch.GetPeaksXYList(pkList);
			m_pkTblSearch.Threshold = tempThreshold;
			m_pkTblSearch.Excursion = tempExcursion;
		}

		//These next functions are used to set the parameters of the array of peak search algorithms
		public void SetExcursion(double excursion)
		{
			// The Set methods apply to every marker search and the table search alike, so all of
			// them share one set of criteria.
			for (int i = 0; i < m_pkSearch.Length; i++)
			{
				m_pkSearch[i].Excursion = excursion;
			}
			m_pkTblSearch.Excursion = excursion;
		}

		public void SetExcursionOn(bool on)
		{
			for (int i = 0; i < m_pkSearch.Length; i++)
			{
				m_pkSearch[i].UseExcursion = on;
			}
			m_pkTblSearch.UseExcursion = on;
		}

		public void SetThreshold(double Threshold)
		{
			for (int i = 0; i < m_pkSearch.Length; i++)
			{
				m_pkSearch[i].Threshold = Threshold;
			}
			m_pkTblSearch.Threshold = Threshold;
		}

		public void SetThresholdOn(bool on)
		{
			for (int i = 0; i < m_pkSearch.Length; i++)
			{
				m_pkSearch[i].UseThreshold = on;
			}
			m_pkTblSearch.UseThreshold = on;
		}

		public void SetRLOffset(double value)
		{
			for (int i = 0; i < m_pkSearch.Length; i++)
			{
				m_pkSearch[i].RLOffset = value;
			}
			m_pkTblSearch.RLOffset = value;
		}

		public void SetExtGain(double value)
		{
			for (int i = 0; i < m_pkSearch.Length; i++)
			{
				m_pkSearch[i].ExtGain = value;
			}
			m_pkTblSearch.ExtGain = value;
		}

        public bool UpdateContPeak()
        {
            bool doneOp = true;

            // When continual peak is off, this reports done without searching.
            if (!m_contPeakOn)
                return true;

            int markerNum = m_contPeakMkrNum - 1;

            //See if we are updating the continual peak search with a new trace....
            m_pkSearch[markerNum].TargetTrace = m_markerList[markerNum].Plot;

            // A trace that is only partly filled is skipped, and true is returned as if done.
            if ((m_markerList[markerNum].Trace.NumPoints) != (m_markerList[markerNum].Trace.NumValidPoints))
                return true;

            PeakSearchType pst = this.DeterminePeakSearchType();
            doneOp = Execute(m_contPeakMkrNum, pst);
            return doneOp;
        }

		public void SetLimitSearchState(bool bValue)
		{
            for (int i = 0; i < m_pkSearch.Length; i++)
            {
                ((ParamPeakSearch)m_pkSearch[i]).HasLimit = bValue;
            }
		}
				
		/// <summary>
		/// The limit indices go to every marker search but not to the table search.
		/// </summary>
		public void SetLimitSearchStart(int intStartIndex)
		{
            for (int i = 0; i < m_pkSearch.Length; i++)
            {
                ((ParamPeakSearch)m_pkSearch[i]).StartIndex  = intStartIndex;
            }
        }

		public void SetLimitSearchStop(int intStopIndex)
		{
            for (int i = 0; i < m_pkSearch.Length; i++)
            {
                ((ParamPeakSearch)m_pkSearch[i]).StopIndex = intStopIndex;
            }
        }

		public IPeakSearch[] Items
		{
			get
			{
				return m_pkSearch;
			}
		}

		public bool ContPeakOn
		{
			get
			{
				return m_contPeakOn;
			}
			set
			{
				m_contPeakOn = value;
			}
		}

		public int ContPeakMkrNum
		{
			get
			{
				return m_contPeakMkrNum;
			}
			set
			{
				m_contPeakMkrNum = value;
			}
		}

		public PeakCriteriaType PeakCriteria
		{
			get
			{
				return m_peakCriteria;
			}
			set
			{
				m_peakCriteria = value;
			}
		}

    }

}
