/*
 * Holds a table of frequency/amplitude correction points and turns it into a correction trace on
 * the same frequency grid as a measured trace, then adds that trace to the measurement point by
 * point. Setters for geometry, offsets, scale modes and the table mark the cached trace dirty only
 * when the value really changes, so BuildFromXY rebuilds lazily when ApplyCorrection calls it.
 * Changed is raised whenever the cached trace gets new values or is invalidated, and is left for
 * the caller to clear. The port and RF device settings decide, through CheckAndApplyToPort,
 * whether the correction belongs to the selected input; when it does not, nothing is built or
 * added.
 */
using System;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Vxd;
using Agilent.SA.GpsaTypes;



namespace Agilent.SA.GPSA
{
	public class Ampcor : IAmpcorInfoForPowerRange
	{
		private int m_ampcorNum = 0;
		/// <summary>
		/// Starts true so the first BuildFromXY call with usable inputs always builds the
		/// correction trace.
		/// </summary>
		private bool m_dirty = true;
		private XYList xy;
		private ISpectrum m_spectrum;
		private bool m_on;
		private bool m_logAmpl;
		private bool m_logFreq;
		/// <summary>
		/// Raised on every rebuild and every invalidation; within this class it is cleared only
		/// through the Changed setter.
		/// </summary>
		private bool m_changed;
		/// <summary>
		/// Starts true, which matches the constructor's None/None port pair that
		/// CheckAndApplyToPort also accepts.
		/// </summary>
		private bool m_appliedToPort = true;
		/// <summary>
		/// Remembered so it can be copied onto the correction spectrum when that spectrum is first
		/// created.
		/// </summary>
		private bool m_forceCorrectLength = true;
		private double m_xOffset;
		private double m_yOffset;
		private double m_cf;
		private double m_span;
		private double m_sweepTime;
		private int m_numPoints;
		/// <summary>
		/// Set when an empty table zeroed the cached trace, so the next build resizes and re-stamps
		/// the spectrum even if its geometry already matches.
		/// </summary>
		private bool m_wasEmpty;

		private RfInputPort m_rfInputPort;
		private RfCorrectionPort m_port;
		private RfCorrectionRFIODevice m_rfio1;
		private RfCorrectionRFIODevice m_rfio2;
		private RfCorrectionRFIODevice m_rfio3;
		private RfCorrectionRFIODevice m_rfio4;
		private RfCorrectionRFIODevice m_rfiohd;
		private RfCorrectionRFIODevice m_rfiofd;
		/// <summary>
		/// Together with m_maxFreqLower, these mark a band where BuildFromXY may replace
		/// interpolation with a single table value; both start at 0.
		/// </summary>
		private double m_minFreqUpper;
		private double m_maxFreqLower;


		/// <summary>
		/// New instances expect Y in dB (LogAmpl) on a linear frequency axis, and start switched
		/// off with no port selected.
		/// </summary>
		public Ampcor(int ampcorNum)
		{
			m_ampcorNum = ampcorNum;
			m_logFreq = false;
			m_logAmpl = true;
			m_on = false;
			m_changed = true;
			m_rfInputPort = RfInputPort.None;
			m_port = RfCorrectionPort.None;
			m_rfio1 = RfCorrectionRFIODevice.None;
			m_rfio2 = RfCorrectionRFIODevice.None;
			m_rfio3 = RfCorrectionRFIODevice.None;
			m_rfio4 = RfCorrectionRFIODevice.None;
			m_rfiohd = RfCorrectionRFIODevice.None;
			m_rfiofd = RfCorrectionRFIODevice.None;
			m_minFreqUpper = 0.0;
			m_maxFreqLower = 0.0;
		}

		public double CenterFreq
		{
			set
			{
				// Assigning the value already held does not mark the trace dirty, so repeated
				// syncs from ApplyCorrection cost no rebuild; the other numeric setters follow the
				// same rule.
				if (m_cf != value)
				{
					m_cf = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_cf;
			}
		}

		public double Span
		{
			set
			{
				if (m_span != value)
				{
					m_span = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_span;
			}
		}


		public double MinFreqUpper
		{
			set
			{
				if (m_minFreqUpper != value)
				{
					m_minFreqUpper = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_minFreqUpper;
			}
		}


		public double MaxFreqLower
		{
			set
			{
				if (m_maxFreqLower != value)
				{
					m_maxFreqLower = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_maxFreqLower;
			}
		}


		public double SweepTime
		{
			set
			{
				if (m_sweepTime != value)
				{
					m_sweepTime = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_sweepTime;
			}
		}

		public int NumPoints
		{
			set
			{
				if (m_numPoints != value)
				{
					m_numPoints = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_numPoints;
			}
		}

		public bool Changed
		{
			// Callers use this to tell whether the correction trace has new values since they last
			// cleared it.
			set
			{
				m_changed = value;
			}
			get
			{
				return m_changed;
			}
		}

		public bool LogAmpl
		{
			set
			{
				if (m_logAmpl != value)
				{
					m_logAmpl = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_logAmpl;
			}
		}
	
		public bool LogFreq
		{
			set
			{
				if (m_logFreq != value)
				{
					m_logFreq = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_logFreq;
			}
		}

		public bool AppliedToPort
		{
			set
			{
				// Unlike the port setters, this marks dirty on every assignment and does not
				// consult CheckAndApplyToPort.
				m_appliedToPort = value;
				m_dirty = true;
			}
			get
			{
				return m_appliedToPort;
			}
		}

		public bool On
		{
			set
			{
				if (m_on != value)
				{
					m_on = value;
					// Turning on only requests a rebuild; turning off hides the existing trace by
					// zeroing its valid count and reports the change, without discarding its data.
					if (value)
						this.m_dirty = true;
					else
					{
						if (m_spectrum != null)
							m_spectrum.NumValidPoints = 0;
						m_changed = true;
					}
				}
			}
			get
			{
				return m_on;
			}
		}

		public RfInputPort RfInputPort
		{
			set
			{
				if (m_rfInputPort != value)
				{
					m_rfInputPort = value;
					// Any change to the input, port or device settings re-evaluates whether the
					// correction still applies.
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfInputPort;
			}
		}
		
		public RfCorrectionPort RfPort
		{
			set
			{
                if (m_port != value)
				{
					m_port = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_port;
			}
		}

		/// <summary>
		/// A device setting only matters when RfPort names the same RFIO port; there, NotConnected
		/// disables the correction.
		/// </summary>
		public RfCorrectionRFIODevice RFIO1
		{
			set
			{
				if (m_rfio1 != value)
				{
					m_rfio1 = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfio1;
			}
		}

		public RfCorrectionRFIODevice RFIO2
		{
			set
			{
				if (m_rfio2 != value)
				{
					m_rfio2 = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfio2;
			}
		}

		public RfCorrectionRFIODevice RFIO3
		{
			set
			{
				if (m_rfio3 != value)
				{
					m_rfio3 = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfio3;
			}
		}
	
		public RfCorrectionRFIODevice RFIO4
		{
			set
			{
				if (m_rfio4 != value)
				{
					m_rfio4 = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfio4;
			}
		}

		public RfCorrectionRFIODevice RFIOHD
		{
			set
			{
				if (m_rfiohd != value)
				{
					m_rfiohd = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfiohd;
			}
		}

		public RfCorrectionRFIODevice RFIOFD
		{
			set
			{
				if (m_rfiofd != value)
				{
					m_rfiofd = value;
					CheckAndApplyToPort();
				}
			}
			get
			{
				return m_rfiofd;
			}
		}

		public bool AlwaysReallocOnResize
		{
			set
			{
				// Also pushed into an existing spectrum immediately, since BuildFromXY copies it
				// only at creation.
				m_forceCorrectLength = value;
				if (m_spectrum != null)
					m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;

			}
			get
			{
				return m_forceCorrectLength;
			}
		}


		/// <summary>
		/// The correction applies with no correction port on input None or Input1, or with each
		/// RFIO port paired to its own input (RFIO1 with Input2 through RFIOFD with Input7) while
		/// that port's device is not NotConnected. Only transitions act: becoming applicable
		/// requests a rebuild, becoming inapplicable hides the trace and raises Changed.
		/// </summary>
		private void CheckAndApplyToPort()
		{
			if ((m_port == RfCorrectionPort.None && m_rfInputPort == RfInputPort.None) ||
				(m_port == RfCorrectionPort.None && m_rfInputPort == RfInputPort.Input1) ||
				(m_port == RfCorrectionPort.RFIO1 && m_rfInputPort == RfInputPort.Input2 && m_rfio1 != RfCorrectionRFIODevice.NotConnected) ||
				(m_port == RfCorrectionPort.RFIO2 && m_rfInputPort == RfInputPort.Input3 && m_rfio2 != RfCorrectionRFIODevice.NotConnected) ||
				(m_port == RfCorrectionPort.RFIO3 && m_rfInputPort == RfInputPort.Input4 && m_rfio3 != RfCorrectionRFIODevice.NotConnected) ||
				(m_port == RfCorrectionPort.RFIO4 && m_rfInputPort == RfInputPort.Input5 && m_rfio4 != RfCorrectionRFIODevice.NotConnected) ||
				(m_port == RfCorrectionPort.RFIOHD && m_rfInputPort == RfInputPort.Input6 && m_rfiohd != RfCorrectionRFIODevice.NotConnected) ||
				(m_port == RfCorrectionPort.RFIOFD && m_rfInputPort == RfInputPort.Input7 && m_rfiofd != RfCorrectionRFIODevice.NotConnected))
			{
				if (!AppliedToPort)
				{
					m_dirty = true;
					m_appliedToPort = true;
				}
			}
			else
			{
				if (AppliedToPort)
				{
					if (m_spectrum != null)
						m_spectrum.NumValidPoints = 0;
					m_changed = true;
					m_appliedToPort = false;
				}
			}
		}

		public ISpectrum Spectrum
		{
			get
			{
				return m_spectrum;
			}
		}


		public double XOffset
		{
			set
			{
				if (m_xOffset != value)
				{
					m_xOffset = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_xOffset;
			}
		}

		public XYList XY
		{
			set
			{
				// Compared by reference, so editing the same XYList in place does not mark dirty;
				// a new list must be assigned to force a rebuild.
				if (!object.ReferenceEquals(xy, value))
				{
					xy = value;
					m_dirty = true;
				}
			}
			get
			{
				return xy;
			}
		}

		public double YOffset
		{
			set
			{
				if (m_yOffset != value)
				{
					m_yOffset = value;
					m_dirty = true;
				}
			}
			get
			{
				return m_yOffset;
			}
		}

		/// <summary>
		/// Amplitude ratio to dB and back, e.g. ToLin(-20) = 0.1 and ToDB(0.1) = -20.
		/// </summary>
		private double ToDB(double y)
		{
			return 20.0 * Math.Log10(y);
		}

		private double ToLin(double y)
		{
			return Math.Pow(10.0, y / 20.0);
		}


		/// <summary>
		/// Copies the trace's geometry into this object (marking dirty where it differs), rebuilds
		/// the correction if needed, then adds correction Y to trace Y for indices from up to but
		/// not including to. Both traces must hold at least to points.
		/// </summary>
		public void ApplyCorrection(ISpectrum trace, int from, int to)
		{
			if (m_numPoints == 0 || !m_on || xy == null || xy.Length == 0 || !m_appliedToPort)
				return;

			ISpectrum tr = trace;
			if (tr.CenterFreq != m_cf)
			{
				this.CenterFreq = tr.CenterFreq;
			}
			if (tr.Span != m_span)
			{
				this.Span = tr.Span;
			}
			if (tr.SweepTime != m_sweepTime)
			{
				this.SweepTime = tr.SweepTime;
			}
			if (tr.NumPoints != m_numPoints)
			{
				this.NumPoints = tr.NumPoints;
			}

			BuildFromXY();

			for (int i = from; i < to; i++)
				tr.Y[i] += m_spectrum.Y[i];
		}

		/// <summary>
		/// Zero-span case: the whole trace is one frequency, CenterFreq minus XOffset, so one table
		/// value plus YOffset fills every point.
		/// </summary>
		private void BuildTimeFromFreqXY()
		{
			double xOffset = m_xOffset;
			double yOffset = m_yOffset;
			double boundary = m_spectrum.CenterFreq - xOffset;

			double prevy;
			// find the least index X that is less that our freq lower bound.
			int xyloc = -1;
			int xylen = xy.Length;
			// Leaves xyloc at the last point whose X is below the boundary, or -1 if none; the
			// table must be sorted by X.
			while(xyloc + 1 < xylen && xy[xyloc + 1].X < boundary)
				xyloc++;
			if (xyloc + 1 >= xylen)
			{
				// we are out of range, assume the last valid segment.
				prevy = xy[xyloc].Y;
			}
			else
			{
				prevy = this.SegmentYAtX(xyloc, boundary);
				// With several points at exactly the boundary, the last one wins, so a stepped
				// table takes the value after the step.
				while(xyloc + 1 < xylen && xy[xyloc + 1].X == boundary)
				{
					// if there are more x's equal to b, use the last y
					xyloc++;
					prevy = xy[xyloc].Y;
				}
			}

			for (int k = 0; k < m_spectrum.NumPoints; k++)
			{
				m_spectrum.Y[k] = prevy + yOffset;
			}
			m_spectrum.NumValidPoints = m_spectrum.NumPoints;
			m_changed = true;
		}
	
		/// <summary>
		/// Returns early when nothing changed; otherwise creates or reshapes the correction
		/// spectrum to match the stored geometry and fills every point from the table.
		/// </summary>
		public void BuildFromXY()
		{
			if (!m_dirty)
				return;

			if (m_numPoints == 0 || !m_on || xy == null || !m_appliedToPort)
				return;


			// An empty table zeroes the existing trace and returns with m_dirty still set, so a
			// later non-empty table is built.
			if (xy.Length == 0)
			{
				// flush whatever we have around
				if (m_spectrum != null)
				{
					for (int i = 0; i < m_spectrum.NumPoints; i++)
					{
						m_spectrum.X[i] = 0.0;
						m_spectrum.Y[i] = 0.0;
					}
					m_wasEmpty = true;
				}
				return;
			}

			if (m_spectrum == null)
			{
				m_spectrum = new Spectrum(m_numPoints, m_sweepTime, m_cf, m_span);
				m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;
				m_wasEmpty = false;
			}
			else if (m_wasEmpty ||
				m_spectrum.NumPoints != m_numPoints ||
				m_spectrum.SweepTime != m_sweepTime ||
				m_spectrum.CenterFreq != m_cf ||
				m_spectrum.Span != m_span)
			{
				m_spectrum.Resize(m_numPoints);
				m_spectrum.SweepTime = m_sweepTime;
				m_spectrum.CenterFreq = m_cf;
				m_spectrum.Span = m_span;
				m_wasEmpty = false;
			}
			double xOffset = m_xOffset;
			double yOffset = m_yOffset;

			if (xy == null || !m_on || !m_appliedToPort) return;


			bool isMannyCorrection = false;
			// If the trace starts inside [MinFreqUpper, MaxFreqLower) and ends above it, and some
			// table point sits exactly at MaxFreqLower, points in that band take the Y of the
			// table point right after it instead of an interpolated value.
			int indexMinFreqUpper = 0;
			if (m_spectrum.X[0] >= m_minFreqUpper && m_spectrum.X[0] < m_maxFreqLower && m_spectrum.X[m_spectrum.NumPoints - 1] > m_maxFreqLower ) 
			{
				 while(indexMinFreqUpper < xy.Length && xy[indexMinFreqUpper].X != m_maxFreqLower) 
					 indexMinFreqUpper++;

				if (indexMinFreqUpper < xy.Length && xy[indexMinFreqUpper].X == m_maxFreqLower)
					isMannyCorrection = true;
			}
				

			if (m_spectrum.Span == 0.0)
			{
				BuildTimeFromFreqXY();
				return;
			}

			// find the least index X that is less that our freq lower bound.
			int xyloc = -1;
			int xylen = xy.Length;
			for (int i = 0; i < m_spectrum.NumPoints; i ++)
			{
				double x = m_spectrum.X[i];
				x -= xOffset;

				while(xyloc + 1 < xylen && xy[xyloc + 1].X < x)
					xyloc ++;
				// Beyond the last table point the last Y is held; below the first, SegmentYAtX
				// returns the first Y.
				if (xyloc + 1 >= xylen)
					m_spectrum.Y[i] = xy[xyloc].Y;
				else if (isMannyCorrection && x >= m_minFreqUpper && x <= m_maxFreqLower) 
				{
					m_spectrum.Y[i] = xy[indexMinFreqUpper+1].Y;
					xyloc = indexMinFreqUpper + 1;
				}
				else
					m_spectrum.Y[i] = SegmentYAtX(xyloc, x);
				m_spectrum.Y[i] += yOffset;


			}
			m_spectrum.NumValidPoints = m_spectrum.NumPoints;
			m_changed = true;
			m_dirty = false;
		}

		/// <summary>
		/// Interpolates between table points i and i+1; i of -1 gives the first Y. The amplitude
		/// scale chooses dB or linear-ratio interpolation, and the frequency scale chooses linear
		/// or log spacing.
		/// </summary>
		public double SegmentYAtX(int i, double x)
		{
			if (i < 0)
				return xy[0].Y;
			if (i >= xy.Length)
				return xy[i].Y;


			double x1 = xy[i].X;
			double x2 = xy[i+1].X;
			double y1 = xy[i].Y;
			double y2 = xy[i+1].Y;
			double ad;
			if (!m_logFreq)
			{
				if (m_logAmpl)
					return (ad = (x - x1) * (y2-y1)/(x2-x1) + y1);

				// Interpolates linear ratios: halfway between 0 dB and -20 dB gives ratio (1 +
				// 0.1) / 2 = 0.55, about -5.2 dB rather than -10 dB.
				return ToDB(((x - x1) * (ToLin(y2) - ToLin(y1)) / (x2 - x1) + ToLin(y1)));
			}

			// Log frequency needs a positive start point; otherwise the segment's first Y is held.
			if (x1 <= 0.0)
				return y1;

			if (m_logAmpl)
				return (ToDB(x) - ToDB(x1)) * (y2 - y1) / (ToDB(x2) - ToDB(x1)) + y1;
			
			return ToDB((ToDB(x) - ToDB(x1)) * (ToLin(y2) - ToLin(y1)) / (ToDB(x2) - ToDB(x1)) + ToLin(y1));
		}
	}
}
