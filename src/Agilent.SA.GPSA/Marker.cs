using System;
using Keysight.NativeMemory.Arrays;

namespace Agilent.SA.GPSA
{
	public class Marker
	{
		struct Config
		{
			public double X;
			public double Z;
			public MarkerMode Mode;
			public int MarkerNum;
			public int RefMarkerNum;
			public int XIndex;
			public int ZIndex;
			public int TraceNum;
			public double XBucket;
			public double ZSlot;
		};

		struct Result
		{
			public double Width;
			public double Y;
			public double YFromTrace;
		}

		private Config m_config;

		private Marker m_refMarker;

		private IXYData m_trace;
		private IXYZData m_plot;

		private Result m_result;

		private bool m_valid;

		// From UserTrace
		private bool m_isFreqDomain = true;

		public Marker(int markerNum)
		{
			m_config.MarkerNum = markerNum;
			m_config.XIndex = 0;
			m_config.ZIndex = 0;
			m_config.Z = Double.NaN;
			m_config.ZSlot = Double.NaN;
			m_config.Mode = MarkerMode.Off;
		}


		public double CalcYFromTrace()
		{
			if (m_trace == null)
			{
				m_valid = false;
				m_result.YFromTrace = Double.NaN;

				return m_result.YFromTrace;
			}

			// Lock the trace for the duration of this operation
			lock( m_trace )
			{
				int previousXIndex = m_config.XIndex;		// For inline logic below

				int xIndex = m_config.XIndex = m_trace.FindIFromVal(m_config.X);
				if (xIndex < 0)
				{
					m_valid = false;
					m_result.YFromTrace = Double.NaN;

					if (!Double.IsNaN(m_config.X))
					{
						m_config.XBucket = m_trace.FindBucket(m_config.X);
					}
				}
				else
				{
					m_valid = true;

					if (previousXIndex != xIndex)    // Must do this search only when this happens
					{
						m_config.XBucket = m_trace.FindBucket(m_config.X);
					}

					DoubleArray yArray = m_plot.FindYArrayFromZIndex(m_config.ZIndex);

					if (yArray == null)
					{
						m_valid = false;
						m_result.YFromTrace = Double.NaN;
					}
					else if (xIndex < yArray.Length)
					{
						m_result.YFromTrace = yArray[xIndex];
					}
					else
					{
						m_valid = false;
						m_result.YFromTrace = Double.NaN;
					}

					m_result.Y = m_result.YFromTrace;
				}
			}

			return m_result.YFromTrace;
		}

		private void CalculateX()
		{
			if (m_trace == null)
			{
				m_valid = false;
				return;
			}
			
			// Lock the trace for the duration of this operation
			lock( m_trace )
			{
				int previousXIndex = m_config.XIndex; // For inline logic below

				int xIndex = m_config.XIndex = m_trace.FindIFromVal(m_config.X);
				if (xIndex < 0)
				{
					m_valid = false;

					if (!Double.IsNaN(m_config.X))
					{
						m_config.XBucket = m_trace.FindBucket(m_config.X);
					}
				}
				else
				{
					m_valid = true;

					if (previousXIndex != xIndex)    // Must do this search only when this happens
					{
						m_config.XBucket = m_trace.FindBucket(m_config.X);
					}
				}

			}
		}

		public double DeltaX
		{
			get
			{
				if (m_refMarker == null) // Also checks m_refMarker.mode ^= OFF, since setter code
					// would be inaccessable otherwise
					return Double.NaN;

				return m_config.X - m_refMarker.X;
			}
		}

		public double DeltaY
		{
			get
			{
				if (m_refMarker == null) // Also checks m_refMarker.mode ^= OFF, since setter code
					// would be inaccessable otherwise
					return Double.NaN;

				return m_result.Y - m_refMarker.Y;
			}
		}

		public double DeltaZ
		{
			get
			{
				if (m_refMarker == null) // Also checks m_refMarker.mode ^= OFF, since setter code
					// would be inaccessable otherwise
					return Double.NaN;

				if ((Double.IsNaN(this.Z)) || (Double.IsNaN(m_refMarker.Z)))
					// return a NaN if either of the 2 is a NaN
					return Double.NaN;

				return this.Z - m_refMarker.Z;
			}
		}

		public void Execute(bool modifyMarker)
		{
			if (this.Mode != MarkerMode.Fixed)
			{
				m_result.Y = CalcYFromTrace(); // Must come last in case using Y search
				return;
			}
		
			if (modifyMarker==true)
			CalculateX();
		}

		public int MarkerNum
		{
			get
			{
				return m_config.MarkerNum;
			}
		}

		public MarkerMode Mode
		{
			get
			{
				return m_config.Mode;
			}
			set
			{
				m_config.Mode = value;
			}
		}

		public Marker RefMarker
		{
			get
			{
				return m_refMarker;
			}
			set
			{
				m_refMarker = value;
				if (value != null)
				{
					m_config.RefMarkerNum = m_refMarker.MarkerNum;

					if (m_refMarker.Mode == MarkerMode.Off)
					{
						// Make reference marker into fixed marker

						m_refMarker.Plot        = m_plot;
						m_refMarker.X           = m_config.X;
						m_refMarker.Y           = m_result.Y;
						m_refMarker.ZIndex      = m_config.ZIndex;
						m_refMarker.CalcYFromTrace();  // Work around setting the Y property all the time
						m_refMarker.Mode        = MarkerMode.Fixed;
					}
				}
			}
		}

		public int RefMarkerNum
		{
			get
			{
				return m_config.RefMarkerNum;
			}
			set
			{
				m_config.RefMarkerNum = value;
			}
		}

		public IXYData Trace
		{
			get
			{
				return m_trace;
			}
		}

		public IXYZData Plot
		{
			get
			{
				return m_plot;
			}
			set
			{
				m_plot  = value;
				m_trace = (IXYData) m_plot;
			}
		}

		public int TraceNum
		{
			get
			{
				return m_config.TraceNum;
			}
			set
			{
				m_config.TraceNum = value;
			}
		}

		// Called when the domain of the marker's associated trace has changed, so X needs to be adjusted accordingly
		public void UpdateXUponDomainChange()
		{
			if (m_valid)
				this.XBucket = m_config.XBucket;
		}

		public double Width
		{
			get
			{
				return m_result.Width;
			}
			set
			{
				m_result.Width = value;
			}
		}

		public double X
		{
			get
			{
				return m_config.X;
			}
			set
			{
				m_config.X = value;
				m_config.XIndex = m_trace.FindIFromVal(m_config.X);
				m_config.XBucket = m_trace.FindBucket(m_config.X);

				if (this.Mode != MarkerMode.Fixed)
					CalcYFromTrace();

				CalculateZ();
			}
		}

		public double Y	
		{
			get
			{
				return m_result.Y;
			}
			set
			{
				m_result.Y = value;
			}
		}
	
		public double Z	
		{
			get
			{
				CalculateZ();
				return m_config.Z;
			}
		}

		public double YFromTrace
		{
			get
			{
				return m_result.YFromTrace;
			}
		}

		public bool Valid
		{
			get
			{
				return m_valid;
			}
		}

		public int XIndex
		{
			get
			{
				return m_config.XIndex;
			}
		}

		public int ZIndex
		{
			get
			{
				return m_config.ZIndex;
			}
			set
			{
				m_config.ZIndex = value;
				CalculateZ();
			}

		}

		protected void CalculateZ()
		{
			m_config.Z      = m_plot.FindZValueFromXIndexZIndex(m_config.XIndex, m_config.ZIndex);
			m_config.ZSlot  = m_plot.FindZValueFromYArrayIndex(m_config.ZIndex);
		}

		public double XBucket
		{
			get
			{
				return m_config.XBucket;
			}
			set
			{
				m_config.XBucket = value;
				m_config.X = m_trace.FindX(m_config.XBucket);
				m_config.XIndex = m_trace.FindIFromVal(m_config.X);
			}
		}

		public double ZSlot
		{
			get
			{
				CalculateZ();
				return m_config.ZSlot;
			}
		}

		public bool IsFreqDomain												// From UserTrace
		{
			get
			{
				return m_isFreqDomain;
			}
			set
			{
				m_isFreqDomain = value;
			}
		}
	}
}
