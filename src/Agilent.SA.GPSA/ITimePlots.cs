/*
 * Combines the spectrum and spectrogram views into one trace type. Each of its slots has a start
 * time and a stop time, and its copy operations take a slot number.
 */
namespace Agilent.SA.GPSA
{
	/// <summary>
	/// ISpectrum and IXYZData already extend IXYData and IZData, so listing those two again adds no
	/// members.
	/// </summary>
	public interface ITimePlots : ISpectrum, IXYData, IXYZData, IZData
	{
		int SlotNumber { get; set; }
		double StartTimeForSlot(int indexOfSlot);
		double StopTimeForSlot(int indexOfSlot);
		void Copy(int slotNum, ISpectrum desTrace, int start, int end, bool toAlternateY = false);
		void Copy(int slotNum, ISpectrum desTrace, int start, int end, double yAdjust, bool toAlternateY = false);
		void LoadBlockOfArrays(long startIndex, long stopIndex);
		bool DirectAccessStorage { get; set; }
	}
}
