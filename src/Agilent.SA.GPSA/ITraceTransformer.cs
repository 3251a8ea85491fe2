/*
 * Declares one transform that reads a source spectrum range and writes it to a destination, given
 * K and a Y adjustment.
 */
namespace Agilent.SA.GPSA
{
	public interface ITraceTransformer
	{
		void Transform(ISpectrum src, int startIndex, int endIndex, ISpectrum dest,
			int K, double YAdjust, bool toAlternateY = false);
		void InitializeTransform();
		bool DependsUponK { get; }
	    bool RunBeforeNfe { get; }
	}
}
