/*
 * Declares peak and minimum searches over a trace. The Calc methods take no trace, so they work on
 * state set beforehand through TargetTrace and the threshold and excursion options. Each returns a
 * bool rather than a position.
 */
using System.Collections.Generic;

namespace Agilent.SA.GPSA
{
	public interface IPeakSearch
	{
		bool CalcMin();
		bool CalcMinNextMin();
		bool CalcMinNextLeft();
		bool CalcMinNextRight();
		bool CalcMinNextLeftHigher();
		bool CalcMinNextRightHigher();
		XYPair Results { get; }
		bool CalcMax();
		bool CalcMaxAll();
		/// <summary>
		/// These overloads take the threshold as an argument, alongside the Threshold property.
		/// </summary>
		bool CalcMax(double threshold);
		bool CalcMaxAll(double threshold);
		bool CalcNextLower();
		bool CalcNextHigher();
		bool CalcNextLeft();
		bool CalcNextLeftLower();
		bool CalcNextRight();
		bool CalcNextRightLower();
		bool CalcMaxPeak();
		bool CalcMaxPeakAll();
		/// <summary>
		/// Unlike the Calc methods, PkToPk takes its trace as a parameter and returns both extremes
		/// through out parameters.
		/// </summary>
		bool PkToPk(out double minX, out double minY, out double maxX, out double maxY, IXYZData trace);
		void GetPeaksXYList(List<XYPair> peaks);
		/// <summary>
		/// Both list methods fill lists the caller supplies rather than returning new ones.
		/// </summary>
		void GetPeaksXYDeltaList(List<XYPair> peaks, List<XYPair> deltas, Limit limit);

		bool EnableLoExclude {get; set;}
		double LOFreq { get; }
		IXYZData TargetTrace { set; }
		double CurrentPosX { get; set; }
		double CurrentPosY { get; set; }
		int CurrentPosZIndex { get; set; }
		double Threshold { get; set; }
		double Excursion { get; set; }
		bool UseExcursion { get; set; }
		bool UseThreshold { get; set; }
		double RLOffset { get; set; }
		double ExtGain { get; set; }
		/// <summary>
		/// The shorter overload below omits the x and y tolerances.
		/// </summary>
		int FindSignal(double xTol, double yTol, double xRef, double yRef);
		int FindSignal(double xRef, double yRef);
	}
}
