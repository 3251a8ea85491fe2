/*
 * Works out how many IF chunks a span must be split into, using bandwidth limits read from the
 * platform dictionary. From that it derives the chunk spacing and the bins per bucket used by the
 * merge classes. The constructor fixes the limits, and Setup with SweepParms also stores the
 * Config that the merges read for trace length and detector.
 */
using System;
using System.Collections;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
	public class RtsaSweptDensitySetup
	{
		public int NumChunks { get; private set; }
		public bool MultiChunk { get; private set; }
		private bool m_discourageExtendedIfBw = true;
		public bool DiscourageExtendedIfBw
		{
			get { return m_discourageExtendedIfBw; }
			set { m_discourageExtendedIfBw = value; }
		}
        public int UpdatesPerChunk { get; private set; }
		public int BinsAmount { get; private set; }
		public double BinsPerBucket { get; private set; }
		public double ChunkSpacing { get; private set; }
		public double MaxIfBw { get; private set; }
		public double MaxNonExtendedIfBw { get; private set; }
		public double MaxPreselectedIfBw { get; private set; }
		public double MaxStreamingIfBw { get; private set; }
		public SweepParms Config { get; private set; }
		
		private double m_highband;
		private const double MicrowavePreselectorWidth = 40e6;

		public RtsaSweptDensitySetup(IDictionary platform)
		{
			MaxIfBw = (double)platform["RtsaSpanMax"];
			// The non-extended limit is the smallest of the WBDIF limit, the span maximum and the
			// stepped-density maximum; the preselected limit below is further capped at 40 MHz.
			MaxNonExtendedIfBw = PlatformUtils.GetWBDIF_MaxIFBw(platform);
			MaxNonExtendedIfBw = Math.Min(MaxNonExtendedIfBw, MaxIfBw);
			MaxNonExtendedIfBw = Math.Min(MaxNonExtendedIfBw, (double)platform["RtsaSteppedDensityMax"]);
			MaxPreselectedIfBw = Math.Min(MaxNonExtendedIfBw, MicrowavePreselectorWidth);
			MaxStreamingIfBw = (double)platform["RtsaMaxStepWhileStreaming"];
            
			m_highband = (double)platform["UWStopFreqMin"];
			// A negative highband value becomes -1e12, so almost any span's upper edge counts as
			// above highband.
			if (m_highband < 0)
			{
				m_highband = -1e12;
			}
		}

		public void Setup(SweepParms p, int updatesPerChunk)
		{
			Config = p;
			UpdatesPerChunk = updatesPerChunk;
			Setup(p.Span, p.CenterFrequency, p.UsePreselector , p.WidebandStreaming, 
				p.DataAmount, p.FftPerSpan);
		}

		public void Setup(double span, double cf, bool preselected, bool streaming, int points = -1, int precalcChunks = -1)
		{
			// Compares the span's upper edge, cf + span/2, against the highband value.
			bool isAboveHighband = cf + span/2 > m_highband;
			// A non-negative precalcChunks overrides the computation.
			if (precalcChunks > -1)
			{
				NumChunks = precalcChunks;
			}
			else
			{
				if ((preselected) && (isAboveHighband))
				{
					NumChunks = (int)Math.Ceiling(span/MaxPreselectedIfBw);
				}
				else
				{
					double eachMax = streaming ? MaxStreamingIfBw : MaxIfBw;
					NumChunks = (int)Math.Ceiling(span/eachMax);
					// If the full width would need more than one chunk, the span is split by the
					// non-extended limit instead: a span of 300e6 with a limit of 100e6 gives 3
					// chunks.
					if (NumChunks > 1 && m_discourageExtendedIfBw)
					{
						double maxIfVal = streaming ? Math.Min(MaxNonExtendedIfBw, MaxStreamingIfBw) : MaxNonExtendedIfBw;
						NumChunks = (int)Math.Ceiling(span/maxIfVal);
					}
				}
			}
			MultiChunk = NumChunks > 1;
			ChunkSpacing = span / NumChunks;
			BinsAmount = points;
			double midBins = BinsAmount * NumChunks;
			// Equals NumChunks for any nonzero points; 801 points and 3 chunks give 2403 / 801 =
			// 3.
			BinsPerBucket = midBins / points; // density per output bin
		}
	}
}
