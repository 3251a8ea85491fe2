/*
 * Two adapters expose spectrogram and power-versus-time event data through the IScanArgs interface
 * by forwarding each member to the wrapped event-args object held in DataArgs. They differ only in
 * which data array and offset back Data and DataOffset. DataArgs must be assigned before any other
 * member is used, since each member dereferences it.
 */
using Agilent.SAPhysics.RealTimeSA;
using Agilent.Physics;
using Keysight.SAPhysics.RealTimeSA;

namespace Agilent.SA.GPSA
{
	public class SpectrogramScanArgs : IScanArgs
	{
		/// <summary>
		/// Stays null until DataArgs is set; every getter and setter below reads through it.
		/// </summary>
		protected NewSpectrogramDataEventArgs _data;

		public NewSpectrogramDataEventArgs DataArgs
		{
			get { return _data; } 
			set { _data = value; }
		}

		public bool ADCOverRange
		{
			get { return _data.ADCOverRange; }
		}

		public double[] Data
		{
			get { return _data.SpectrogramData; }
		}

		public int DataOffset
		{
			get { return _data.SpectrogramDataOffset; }
		}

		public IMarkBitEventArgs DataMarkBitEventArgs
		{
			// Casts the wrapped args, so this throws InvalidCastException if that object does not
			// implement IMarkBitEventArgs.
			get { return (IMarkBitEventArgs)_data; }
		}

		public long MaxScanNumber
		{
			get { return _data.MaxScanNumber; }
		}

		public long MinScanNumber
		{
			get { return _data.MinScanNumber; }
		}

		public int NumberOfScanLines
		{
			get { return _data.NumberOfScanLines; }
		}

		public PhysicsInformation[] ResultInformation
		{
			// Also a cast, here to PhysicsResultEventArgs, with the same failure if the wrapped
			// object is not one.
			get { return ((PhysicsResultEventArgs)_data).ResultInformation; }
		}

		public long ScanNumber
		{
			get { return _data.ScanNumber; }
		}

		public int SliceTimeOffset
		{
			get { return _data.SliceTimeOffset; }
		}

		public long[] SliceTimes
		{
			get { return _data.SliceTimes; }
		}

		public bool StreamingMarkBit1Fired
		{
			get { return _data.StreamingMarkBit1Fired; }
		}

		public bool StreamingMarkBit2Fired
		{
			get { return _data.StreamingMarkBit2Fired; }
		}

		public void setNextScanNumber(long arg)
		{
			// Changes the wrapped args themselves, so any other holder of the same object sees the
			// new scan number.
			_data.setNextScanNumber(arg);
		}

		public void setNumberOfScanLines(int arg)
		{
			_data.setNumberOfScanLines(arg);
		}

		public bool IsAuxiliaryData
		{
			get { return _data.IsAuxiliaryData; }
		}
	}

	public class PowergramScanArgs : IScanArgs
	{
		protected NewPowerVsTimeDataEventArgs _data;

		public NewPowerVsTimeDataEventArgs DataArgs
		{
			get { return _data; } 
			set { _data = value; }
		}

		public bool ADCOverRange
		{
			get { return _data.ADCOverRange; }
		}

		public double[] Data
		{
			// Power-versus-time data replaces the spectrogram array here and in DataOffset; the
			// other members match SpectrogramScanArgs.
			get { return _data.PvTData; }
		}

		public int DataOffset
		{
			get { return _data.PvTDataOffset; }
		}

		public IMarkBitEventArgs DataMarkBitEventArgs
		{
			get { return (IMarkBitEventArgs)_data; }
		}

		public long MaxScanNumber
		{
			get { return _data.MaxScanNumber; }
		}

		public long MinScanNumber
		{
			get { return _data.MinScanNumber; }
		}

		public int NumberOfScanLines
		{
			get { return _data.NumberOfScanLines; }
		}

		public PhysicsInformation[] ResultInformation
		{
			get { return ((PhysicsResultEventArgs)_data).ResultInformation; }
		}

		public long ScanNumber
		{
			get { return _data.ScanNumber; }
		}

		public int SliceTimeOffset
		{
			get { return _data.SliceTimeOffset; }
		}

		public long[] SliceTimes
		{
			get { return _data.SliceTimes; }
		}

		public bool StreamingMarkBit1Fired
		{
			get { return _data.StreamingMarkBit1Fired; }
		}

		public bool StreamingMarkBit2Fired
		{
			get { return _data.StreamingMarkBit2Fired; }
		}

		public void setNextScanNumber(long arg)
		{
			_data.setNextScanNumber(arg);
		}

		public void setNumberOfScanLines(int arg)
		{
			_data.setNumberOfScanLines(arg);
		}

		public bool IsAuxiliaryData
		{
			get { return _data.IsAuxiliaryData; }
		}
	}
}
