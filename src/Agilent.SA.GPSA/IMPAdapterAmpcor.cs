/*
 * Declares one correction table for a multiport adapter port. It holds frequency layout
 * properties, eight RFIO device slots, XY point data, and methods that build the table and apply
 * it to a trace.
 */
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	public interface IMPAdapterAmpcor
	{
		double CenterFreq { get; set; }
		double Span { get; set; }
		double MinFreqUpper { get; set; }
		double MaxFreqLower { get; set; }
		double SweepTime { get; set; }
		int NumPoints { get; set; }
		bool Changed { get; set; }
		bool LogAmpl { get; set; }
		bool LogFreq { get; set; }
		/// <summary>
		/// Only this port flag has a getter alone; On can be set.
		/// </summary>
		bool AppliedToPort { get; }
		bool On { get; set; }
		RfInputPort RfInputPort { get; set; }
		MPAdapterRfCorrectionPort RfPort { get; set; }
		MultiportAdapterInputPort MPAdapterRfInputPort { get; set; }
		RfCorrectionRFIODevice RFIO0 { get; set; }
		RfCorrectionRFIODevice RFIO1 { get; set; }
		RfCorrectionRFIODevice RFIO2 { get; set; }
		RfCorrectionRFIODevice RFIO3 { get; set; }
		RfCorrectionRFIODevice RFIO4 { get; set; }
		RfCorrectionRFIODevice RFIO5 { get; set; }
		RfCorrectionRFIODevice RFIO6 { get; set; }
		RfCorrectionRFIODevice RFIO7 { get; set; }
		ISpectrum Spectrum { get; }
		/// <summary>
		/// XOffset, XY and YOffset hold the point list. BuildFromXY takes no arguments, so it works
		/// from the values already set here.
		/// </summary>
		double XOffset { get; set; }
		XYList XY { get; set; }
		double YOffset { get; set; }
		/// <summary>
		/// The correction covers only the index range from..to of the given trace.
		/// </summary>
		void ApplyCorrection(ISpectrum trace, int from, int to);
		void BuildFromXY();
		bool AlwaysReallocOnResize { get; set; }
	}
}
