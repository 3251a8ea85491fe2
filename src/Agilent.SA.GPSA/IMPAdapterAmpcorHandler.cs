using Agilent.SA.MAC;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Handles all ampcor from a GPSA Engine.  The NumberOfPorts
	/// ampcor associated with all switch ports.
	/// </summary>
	public interface IMPAdapterAmpcorHandler
	{
		int Length { get; }
		bool ApplyCorrections { get; set; }
		IMPAdapterAmpcor this[int i] { get; }
		IAmpcorInfoForPowerRange[] AmpcorForInputRange { get; }
		void Execute(ISpectrum trace, int from, int to);
		/// <summary>
		/// The parameter name marks the argument as the destination, so the call runs from this
		/// handler into ampcorHandlerDest.
		/// </summary>
		void SetTo(IMPAdapterAmpcorHandler ampcorHandlerDest);
		void SetCenterFreqAll(double centerFreq);
		void SetSpanAll(double span);
		void SetNumPointsAll(int numPoints);
		bool AlwaysReallocOnResize { get; set; }
		double GetCorrectionValue(double frequency);
	}
}
