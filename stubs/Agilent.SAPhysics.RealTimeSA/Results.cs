// Stand-in for the result side of the physics server's real-time SA request: the event arguments and handler
// delegates of its results, the shims that wrap the client's handlers, the auxiliary-IF setup and the buffer
// that spectrogram playback fills. The request (RealTimeSARequest.cs) computes and raises them.
using System;
using Agilent.Physics;
using Keysight.SAPhysics.RealTimeSA;

namespace Agilent.SAPhysics.RealTimeSA
{
    public delegate void CompleteEventHandler(object sender, object outputs);
    public delegate void NewPersistenceDataEventHandler(object sender, object args);
    public delegate void NewSpectrumDataEventHandler(object sender, object args);
    public delegate void NewRealTimePowerVsTimeDataEventHandler(object sender, object args);

    /// <summary>The client answers through args which scans it wants next, so the arguments travel by ref.</summary>
    public delegate void NewSpectrogramDataEventHandler(object sender, ref object args);
    public delegate void NewPowerVsTimeDataEventHandler(object sender, ref object args);

    /// <summary>Wraps a client's handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }

        public static NewPowerVsTimeDataEventHandler Create(NewPowerVsTimeDataEventHandler handler)
        {
            return handler;
        }

        public static T Create<T>(T handler) where T : Delegate
        {
            return handler;
        }
    }

    public static class EventShim1
    {
        public static StreamingEventHandler Create(StreamingEventHandler handler)
        {
            return handler;
        }
    }

    /// <summary>End of an acquisition, and the settings the hardware will really use (PreviewSettings).</summary>
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Duration of one acquisition slice (the histogram/spectrum update), in seconds.</summary>
        public double ActualResultsUpdateRate { get; set; }
    }

    [Serializable]
    public class StreamingEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Volts at the input per count of the streamed 16-bit data.</summary>
        public double VoltsPerCount { get; set; }
    }

    /// <summary>One update of the real-time spectrum: a trace per detector over FrequencyBins bins.</summary>
    [Serializable]
    public class NewSpectrumDataEventArgs : MarkBitEventArgs
    {
        public int FrequencyBins { get; set; }

        /// <summary>Number of FFTs the traces reduce.</summary>
        public int AccumulatedCounts { get; set; }

        public double[] PeakDetectorTrace { get; set; }

        public int PeakDetectorOffset { get; set; }

        public double[] PitDetectorTrace { get; set; }

        public int PitDetectorOffset { get; set; }

        public double[] AverageDetectorTrace { get; set; }

        public int AverageDetectorOffset { get; set; }

        public double[] SampleDetectorTrace { get; set; }

        public int SampleDetectorOffset { get; set; }
    }

    /// <summary>The power-vs-time line of the latest slice.</summary>
    [Serializable]
    public class NewRealTimePowerVsTimeDataEventArgs : MarkBitEventArgs
    {
        public double[] PvTData { get; set; }

        public int PvTDataOffset { get; set; }
    }

    /// <summary>
    /// Scans ScanNumber .. ScanNumber + NumberOfScanLines - 1 of a stored result (spectrogram or PvT), in time
    /// order, out of the MinScanNumber .. MaxScanNumber the hardware holds. The client tells with
    /// setNextScanNumber/setNumberOfScanLines which scans it wants in the next event (0 lines: no more).
    /// </summary>
    [Serializable]
    public class ScanDataEventArgs : MarkBitEventArgs
    {
        public long ScanNumber { get; set; }

        public int NumberOfScanLines { get; set; }

        public long MinScanNumber { get; set; }

        public long MaxScanNumber { get; set; }

        /// <summary>Time of each scan, in 100 ns ticks (DateTime ticks).</summary>
        public long[] SliceTimes { get; set; }

        public int SliceTimeOffset { get; set; }

        internal long NextScanNumber { get; private set; }

        internal int NextNumberOfScanLines { get; private set; }

        public void setNextScanNumber(long scanNumber)
        {
            NextScanNumber = scanNumber;
        }

        public void setNumberOfScanLines(int lines)
        {
            NextNumberOfScanLines = lines;
        }
    }

    [Serializable]
    public class NewSpectrogramDataEventArgs : ScanDataEventArgs
    {
        /// <summary>NumberOfScanLines scans of FrequencyBins values each.</summary>
        public double[] SpectrogramData { get; set; }

        public int SpectrogramDataOffset { get; set; }
    }

    [Serializable]
    public class NewPowerVsTimeDataEventArgs : ScanDataEventArgs
    {
        /// <summary>NumberOfScanLines slices of RealTimeSARequest.PvtBins values each.</summary>
        public double[] PvTData { get; set; }

        public int PvTDataOffset { get; set; }

        /// <summary>Bin of the first slice at which the trigger occurred.</summary>
        public int PvTPreTriggerBin { get; set; }
    }

    /// <summary>Settings of the second (auxiliary) digital IF that runs beside the main one.</summary>
    public class AuxiliaryRealTimeSASetup
    {
        public ActiveResults ActiveResults { get; set; }

        public Guid CaptureID { get; set; }

        public double IFBW { get; set; }

        public DetectorMode DetectorMode { get; set; }

        public DetectorMode PowerTraceDetectorMode { get; set; }

        public uint SpectrogramOffset { get; set; }

        public uint PowerVsTimeOffset { get; set; }
    }

    /// <summary>Client memory that a playback of stored scans fills: scan data and scan times.</summary>
    public class SpectrogramPlaybackBuffer
    {
        public double[] SliceData { get; set; }

        public ulong[] SliceTimes { get; set; }
    }
}
