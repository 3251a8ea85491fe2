using Agilent.SA.Data;
namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Concrete signal tracking handler for legacy applications and solutions
    /// </summary>
    public class LegacySigTrackHandler : SigTrackHandler
    {
        private ParamPeakSearch m_peakSearch;

        /// <summary>
        /// Construct a new LegacySigTRackHandler
        /// </summary>
        /// <param name="pkSearch">The peak search to use</param>
        /// <param name="theMarker">The marker to use</param>
        public LegacySigTrackHandler(IPeakSearch pkSearch,Marker theMarker): 
            base(pkSearch,theMarker)
        {
            m_peakSearch = new ParamPeakSearch();
            m_peakSearch.Excursion = 9.0;
            m_peakSearch.UseExcursion = true;
            m_peakSearch.UseThreshold = false;
            m_peakSearch.TargetTrace = theMarker.Plot;
        }

        /// <summary>
        /// Execute the handler
        /// </summary>
        public override void Execute()
        {
           int peakIdx = -1;
           if (!Active)
           {
               m_valid = false;
               return;
           }

           // Since we're about to use TLM data, we need to know it's available
           if (m_marker.Trace.NumPoints != m_marker.Trace.NumValidPoints)
           {
               // Returns without touching m_valid, so the previous result stands until every trace
               // point is valid.
               return;
           }

           // update search trace for case where user changes it
           m_peakSearch.TargetTrace = m_marker.Plot;
          

            if (!m_refSet)
            {
                m_valid = m_peakSearch.CalcMaxPeak();
                if (m_valid)
                {
                    m_refX = m_peakSearch.Results.X;
                    m_refY = m_peakSearch.Results.Y;
                }
                else
                {
                    // If no peak is found, the reference falls back to the trace midpoint so later
                    // calls still have a place to search from; m_refY keeps its old value.
                    m_refX = m_marker.Trace.X[m_marker.Trace.NumPoints / 2];
                }
                m_refSet = true;
            }
            else
            {
                peakIdx = m_peakSearch.FindSignal(m_refX,m_refY);
                // A negative index means no signal was found; the marker then stays where it was.
                m_valid = (peakIdx >= 0);
                if (m_valid)
                {
                    m_marker.X = m_marker.Trace.X[peakIdx];
                    m_marker.Y = m_marker.Trace.Y[peakIdx];
                    // Only X follows the signal; the reference amplitude stays at the first peak's
                    // value.
                    m_refX = m_marker.X;
                }
            }
        }      
    }
}
