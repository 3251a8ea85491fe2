/*
 * Declares the legacy-emulation operations on user traces: argument-free trace-math actions,
 * peak-search trace updates, and the display scale and level properties they use.
 */
using System;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Methods used to manage Legacy Emulation Mode of all IUserTraces
	/// </summary>
	public interface ILegacyUserTraces
	{
		void ExecuteAplusB();
		void ExecuteBminusDL();
		void SwapAB();
		void CopyAtoC();
		void ExecuteBCopyToC();
		void ExecuteBxC();
		/// <summary>
		/// Unlike the other Execute calls, this one returns a String.
		/// </summary>
		String ExecuteTrstat();
		double ExecuteDr(int traceNum, int inc);
		/// <summary>
		/// One overload supplies the data array; the other takes only the trace number.
		/// </summary>
		void UpdatePeakSearchTrace(int traceNum, double[] inputArray);
		void UpdatePeakSearchTrace(int traceNum);
		double ScalePerDiv { get; set; }
		double RefLevel { get; set; }
		/// <summary>
		/// Span, StartFrequency and EmulatedModel can be set but not read back through this
		/// interface.
		/// </summary>
		double Span { set; }
		double StartFrequency { set; }
		double DisplayLineLevel { get; set; }
		double YThreshold { get; set; }
		double NormalizeReferenceLevel { get; set; }
		double NormalizeReferencePosition { get; set; }
		bool EnableTraceClipping { get; set; }
		bool EnableTraceThreshold { get; set; }
		ScaleType LogLinMode { get; set; }
		LegacyTraceMathMode LegacyMathMode { get; set; }
		LegacyEmulationMode EmulatedModel { set; }
	}
}
