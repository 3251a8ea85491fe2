/*
 * Bundles the acquisition settings recorded with a spectrum into one serializable value type, read
 * and written through ISpectrum.MetaData.
 */
using System;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// As a struct, it is copied on assignment. Changing a copy taken from a property leaves the
	/// stored value unchanged until the copy is assigned back.
	/// </summary>
	[Serializable]
	public struct SpectrumMetaData
	{
		/// <summary>
		/// The fields are public. After default construction they hold zero, false or each enum's
		/// zero value.
		/// </summary>
		public double sweepTime;
		public double startFreq;
		public double stopFreq;
		public AverageType averType;
		public double rbw;
		public RbwShape rbwShape;
		public RbwFilterBw rbwFilterBW;
		public double vbw;

		public AcquisitionTech sweepType;
		public Detector detector;
		public ScaleType xscaleType;
		public double atten;
		public bool preampState;
		
		public PreampBand preampBand;
		public TriggerSource triggerSource;
		public double triggerDelay;
		public double triggerLevel;
		public Slope triggerSlope;
		public PhaseNoiseOpt phaseNoiseOpt;
		public LowHigh sweptIfGain; // analyzer
		public FftIfGainUI fftIfGain; // analyzer
		public InputCoupling inputCoupling;
		public double fftWidth;
		public double extRefFreq;
		public RFSignalInput signalInput;
		public double rflOffset;
		public double extAmpGain;
		public int averCountNoLimit;
		public double sweepTimeOffset;
		public bool forceTimeDomain;
		public FftWindow fftWindowType;
	}
}
