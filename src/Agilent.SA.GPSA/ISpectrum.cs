/*
 * Extends IXYData with the sweep settings attached to a trace: frequency layout, bandwidths,
 * detector, metadata, and copy and resize operations. Frequency can be set either as a start/stop
 * pair or as a center/span pair.
 */
using Agilent.SA.Types;
using System;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Spectrum interface to IXYData
	/// </summary>
	public interface ISpectrum : IXYData
	{
		bool IsFreqDomain { get; }
		bool AlwaysReallocOnResize { get; set; }
		/// <summary>
		/// Both Copy overloads take toAlternateY, which defaults to false. The second also takes a
		/// yAdjust value.
		/// </summary>
		void Copy(ISpectrum desTrace, int start, int end, bool toAlternateY = false);
		void Copy(ISpectrum desTrace, int start, int end, double yAdjust, bool toAlternateY = false);
		/// <summary>
		/// Resize and ForcedResize take a size directly, apart from the NumPoints property
		/// inherited from IXYData.
		/// </summary>
		void Resize(int xPos);
		void ForcedResize(int size);
		void SetStartStop(double start, double stop);
		void SetCFSpan(double cf, double span);
		double SweepTime { get; set; }
		double Span { get; set; }
		double CenterFreq { get; set; }
		double Rbw { get; set; }
		double Vbw { get; set; }
		RbwShape RbwShape { get; set; }
		AverageType AverageType { get; set; }
		Detector DetectorMode { get; set; }
		AcquisitionTech AcquisitionTech { get; set; }
		double[] Freq { get; }
		double[] Time { get; }
		bool FreqLogType { get; set; }
		double StartFreq { get; set; }
		double StopFreq { get; set; }
		SpectrumMetaData MetaData { get; set; }
		int MaxStorageWidth { get; set; }
		int Generation { get; set; }
		bool FreqInitialized { get; }
		long UTCAbsoluteStartTime { get; set; }

		/// <summary>
		/// Applies when the provider is storing an Alternate Y Array.
		/// </summary>
		double[] AlternateY { get; set; }

		/// <summary>
		/// PrepareResources and ReleaseResources form a pair with no arguments.
		/// </summary>
		void PrepareResources();
		void ReleaseResources();
	}
}
