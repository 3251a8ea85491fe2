// Stand-in for the enums of Agilent.SAPhysics.RealTimeSA that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.RealTimeSA
{
    /// <summary>
    /// The results a real-time request produces. RtsaRules.cs names them by result kind (Histogram, Spectrum,
    /// HistogramPvt, TimeSeries), RtsaBucketProvider.cs by result (PersistenceSpace, RealtimeSpectrum, PowerVsTime,
    /// TimeCorrelatedPower): the two names of one result share its bit.
    /// </summary>
    [Flags]
    public enum ActiveResults
    {
        None = 0,
        PersistenceSpace = 1,
        Histogram = PersistenceSpace,
        RealtimeSpectrum = 2,
        Spectrum = RealtimeSpectrum,
        Spectrogram = 4,
        PowerVsTime = 8,
        HistogramPvt = PowerVsTime,
        TimeCorrelatedPower = 16,
        TimeSeries = TimeCorrelatedPower,
        StandardFft = 32,
        IQDataRaw = 64,
    }

    public enum FFTWindowType
    {
        BlackmanHarris4Term,
        FlatTop,
        Gaussian,
        Hamming4Term,
        Hanning,
        Uniform,
    }

    /// <summary>What the digital bus streams; None and Disabled both mean no streaming.</summary>
    public enum IQStreamingState
    {
        None = 0,
        Disabled = None,
        IQData = 1,
        IFData = 2,
    }

    /// <summary>Bits of the streaming marks that fired, as the engine ORs them into an int.</summary>
    [Flags]
    public enum RadarTriggerMarkBit
    {
        None = 0,
        StreamingMark1 = 1,
        StreamingMark2 = 2,
    }

    /// <summary>Index into RealTimeSARequest.ResultsUpdateRate.</summary>
    public enum StorageUpdateRate
    {
        Histogram = 0,
        Spectrogram = 1,
        Powergram = 2,
    }
}
