/*
 * Declares a two-operand trace math step that writes into a third spectrum over an index range,
 * using a constant and an offset correction.
 */
namespace Agilent.SA.GPSA
{
	public interface IMathTransformer
	{
		void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest,
			int startIndex, int endIndex, double constant, double offsetCorrection);
		double MaxTraceValue { set; }
		double MinTraceValue { set; }
	}
}
