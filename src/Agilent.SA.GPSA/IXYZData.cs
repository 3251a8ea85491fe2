using Keysight.NativeMemory.Arrays;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Spectrogram interface;
	/// Z;	Slot data;
	/// XYZ;	Spectrogram data - (Spectrum)[]
	/// </summary>
	public interface IXYZData : IXYData, IZData
	{
		/// <summary>
		/// Lookups take zValue as float but return Z values as double.
		/// </summary>
		int FindYArrayIndexFromZValue(float zValue);
		double FindZValueFromYArrayIndex(int zIndex);
		double FindZValueFromXIndexZIndex(int xIndex, int zIndex);
		/// <summary>
		/// These return DoubleArray from Keysight.NativeMemory.Arrays, not a managed double[].
		/// </summary>
		DoubleArray FindYArrayFromZValue(float zValue);
		DoubleArray FindYArrayFromZIndex(int zIndex);
		double FindZ(double dataValue);
		int FindIndexOfZ(double dataValue);
	}
}
