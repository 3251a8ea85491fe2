// Stand-in for the enums of Agilent.SAPhysics.RealTimeSA that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.RealTimeSA
{
    public enum ActiveResults
    {
        Histogram,
        HistogramPvt,
        IQDataRaw,
        None,
        PersistenceSpace,
        PowerVsTime,
        RealtimeSpectrum,
        Spectrogram,
        Spectrum,
        StandardFft,
        TimeCorrelatedPower,
        TimeSeries,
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

    public enum IQStreamingState
    {
        Disabled,
        IFData,
        IQData,
        None,
    }

    public enum RadarTriggerMarkBit
    {
        None,
        StreamingMark1,
        StreamingMark2,
    }

    public enum StorageUpdateRate
    {
        Histogram,
        Powergram,
        Spectrogram,
    }
}
