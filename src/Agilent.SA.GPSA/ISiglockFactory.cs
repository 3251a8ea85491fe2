using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Responsible for generator siglocks (fixed frequency/amplitude points)
	/// in trace data that are the result of signals faster than the
	/// sampling rate.
	/// </summary>
	public interface ISiglockFactory
	{
		void GenerateSiglocks(ArraySegmentEx<float> bins, FftSweepSpec spec, List<Tuple<float, float>> dest);
		/// <summary>
		/// Results go into the caller-supplied dest list rather than a return value; this overload
		/// takes a raw array with an explicit offset.
		/// </summary>
		void GenerateSiglocks(float[] bins, int offset, FftSweepSpec spec, List<Tuple<float, float>> dest); 
	}
}
