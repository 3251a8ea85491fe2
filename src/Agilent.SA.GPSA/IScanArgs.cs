/*
 * Declares a read-only view of one block of scan data. Its only setters are methods for the next
 * scan number and the scan line count.
 */
using Agilent.Physics;
using Keysight.SAPhysics.RealTimeSA;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Interface to ScanArgs
	/// </summary>
	public interface IScanArgs
	{
		bool ADCOverRange { get; }
		/// <summary>
		/// Data, and the SliceTimes array below, are exposed with separate offset properties.
		/// </summary>
		double[] Data { get; }
		int DataOffset { get; }
		IMarkBitEventArgs DataMarkBitEventArgs { get; }
		long MaxScanNumber { get; }
		long MinScanNumber { get; }
		int NumberOfScanLines { get; }
		PhysicsInformation[] ResultInformation { get; }
		long ScanNumber { get; }		
		int SliceTimeOffset { get; }
		long[] SliceTimes { get; }
		bool StreamingMarkBit1Fired { get; }
		bool StreamingMarkBit2Fired { get; }
		void setNextScanNumber(long arg);
		void setNumberOfScanLines(int arg);
        bool IsAuxiliaryData { get; }
	}
}
