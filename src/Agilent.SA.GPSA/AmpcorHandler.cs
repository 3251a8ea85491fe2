/*
 * Owns a fixed-size array of Ampcor amplitude-correction objects, created in the constructor and
 * indexed 0 to Length-1. Execute applies every enabled correction to a range of a trace, but only
 * while ApplyCorrections is set, which starts false. GetCorrectionValue sums the enabled,
 * port-applied corrections at one frequency. SetTo copies the master flag and the per-correction
 * settings into another handler, and the bulk setters and AlwaysReallocOnResize push one value
 * into every correction.
 */
using System;

using Agilent.SA.Types;
using Agilent.SAPhysics.Interfaces;
using Agilent.SAPhysics.Interfaces20;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
	public class AmpcorHandler : IAmpcorHandler
	{
		private readonly int			m_numCorrections;
		private bool					m_applyCorrections = false;
		
		private Ampcor[]			m_ampcor;

		public MAC.IAmpcorInfoForPowerRange[] AmpcorForInputRange
		{
			get
			{
				// Returns the internal array itself through array covariance, so callers see the
				// live corrections; storing an element that is not an Ampcor through this
				// reference throws ArrayTypeMismatchException.
				MAC.IAmpcorInfoForPowerRange[] range = m_ampcor;
				return range;
			}
		}

		/// <summary>
		/// Field initializers run before the constructor body, so each Ampcor created there starts
		/// with this value, true.
		/// </summary>
		private bool m_forceCorrectLength = true;

		public AmpcorHandler(int numCorrections)
		{
			m_numCorrections = numCorrections;
			m_ampcor = new Ampcor[numCorrections];

			for (int i = 0; i < numCorrections; i++)
			{
				m_ampcor[i] = new Ampcor(i);
				m_ampcor[i].AlwaysReallocOnResize = m_forceCorrectLength;
			}
		}

		public int Length
		{
			get
			{
				return m_numCorrections;
			}
		}

		public Ampcor this[int i] 
		{
			get 
			{ 
				return m_ampcor[i];
			}
		}


		public void Execute(ISpectrum trace, int from, int to)
		{
			if (!m_applyCorrections)
			{
				return;
			}

			for (int i = 0; i < m_numCorrections; i++)
			{
				if (m_ampcor[i].On)
				{
					m_ampcor[i].ApplyCorrection(trace, from, to);
				}
			}
		}

		public double GetCorrectionValue(double frequency)
		{
			double sum = 0.0;
			for (int i = 0; i < m_numCorrections; i++)
			{
				// Only corrections that are on, applied to the port and holding a Spectrum
				// contribute; if none qualify, the sum stays 0.0.
				if (this[i].On && this[i].AppliedToPort && this[i].Spectrum != null)
				{
					AssertUtil.DebugAssert(GetType().Name + ".GetCorrectionValue", 
						frequency >= this[i].CenterFreq - this[i].Span/2 && frequency <= this[i].CenterFreq + this[i].Span/2,
						"frequency out of range", 
						string.Format("frequency={0}, this[{1}].CenterFreq={2}, this[{1}].Span={3}", frequency, i, this[i].CenterFreq, this[i].Span), null);

					int index = 0;
					// A zero span always reads point 0; otherwise the bucket is clamped to the
					// valid range, so with 401 points a bucket of 450 reads point 400 and -3 reads
					// point 0.
					if (this[i].Span != 0.0)
					{
						index = (int)this[i].Spectrum.FindBucket(frequency);
						index = Math.Min(Math.Max(0, index), this[i].NumPoints-1);
					}
					sum += this[i].Spectrum.Y[index];
				}
			}
			return sum;
		}

		public void SetTo(IAmpcorHandler ampcorHandlerDest)
		{
			ampcorHandlerDest.ApplyCorrections = this.ApplyCorrections;

			// Iterates this handler's own count and indexes the destination with the same indices;
			// the Spectrum property is not assigned here.
			for (int i = 0; i < m_numCorrections; i++)
			{
				ampcorHandlerDest[i].CenterFreq = this[i].CenterFreq;
				ampcorHandlerDest[i].Span = this[i].Span;
				ampcorHandlerDest[i].NumPoints = this[i].NumPoints;
				ampcorHandlerDest[i].LogFreq = this[i].LogFreq;
				ampcorHandlerDest[i].On = this[i].On;
				ampcorHandlerDest[i].XY = this[i].XY;
				ampcorHandlerDest[i].MaxFreqLower = this[i].MaxFreqLower;
				ampcorHandlerDest[i].MinFreqUpper = this[i].MinFreqUpper;
				ampcorHandlerDest[i].AppliedToPort = this[i].AppliedToPort;
			}
		}

		public void SetCenterFreqAll(double centerFreq)
		{
			for(int index=0; index<m_numCorrections; index++)
			{
				m_ampcor[index].CenterFreq = centerFreq;
			}
		}

		public void SetSpanAll(double span)
		{
			for(int index=0; index<m_numCorrections; index++)
			{
				m_ampcor[index].Span = span;
			}
		}

		public void SetNumPointsAll(int numPoints)
		{
			for(int index=0; index<m_numCorrections; index++)
			{
				m_ampcor[index].NumPoints = numPoints;
			}
		}

		public bool ApplyCorrections
		{
			get
			{
				return m_applyCorrections;
			}
			set
			{
				m_applyCorrections = value;
			}
		}

		public bool AlwaysReallocOnResize
		{
			set
			{
				m_forceCorrectLength = value;
				foreach(Ampcor correction in m_ampcor)
				{
					correction.AlwaysReallocOnResize = m_forceCorrectLength;
				}
			}
			get
			{
				return m_forceCorrectLength;
			}
		}
	}
}
