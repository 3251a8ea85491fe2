// Stand-in for the physics server's real-time spectrum analyzer request (digital IF with gap-free FFTs).
// Process() starts a stream on the worker thread that runs until Abort, or until HistogramCount slices are done
// (then Complete). Every slice (ResultsUpdateRate[Histogram] seconds, rounded to whole samples per PvT bin) it
// computes from the simulated RF input, for the main IF and the auxiliary IF if set, the results its
// ActiveResults ask for:
// - RealtimeSpectrum: peak/pit/average/sample traces over HistogramFrequencyBins bins across
//   CenterFrequency +- IFBW/2, each bin the input power a detector sees through the FFT's RBW;
// - PersistenceSpace: the density histogram of the slice's FFTs (HistogramMagnitudeBins amplitude rows from
//   AmplitudeOffset down 10 * AmplitudeScale dB, or linear in volts) x the frequency bins;
// - Spectrogram: one line (the DetectorMode trace) into the capture memory;
// - PowerVsTime (and IQDataRaw, whose raw I/Q the zero-span client reads as PvT): one slice of PvtBins bins of
//   the power at the centre through the IF bandwidth into the capture memory;
// - TimeCorrelatedPower: that PvT slice at once (real-time PvT).
// Stored scans are handed out in Spectrogram/Powergram update-rate steps, the client choosing the next scans
// through the event arguments. A trigger source other than free run arms and fires at once (then waits
// TriggerDelay), again after every UpdatesPerTrigger slices.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.FrequencyMaskTrigger;
using Keysight.SAPhysics.RealTimeSA;

namespace Agilent.SAPhysics.RealTimeSA
{
    public class RealTimeSARequest : Agilent.SAPhysics.IQPairs.IQRequestBase
    {
        /// <summary>Bins of one power-vs-time slice.</summary>
        public const int PvtBins = 1024;

        /// <summary>Sample rate of the digital IF relative to its bandwidth.</summary>
        private const double SampleRatePerIfbw = 1.25;

        /// <summary>FFTs of a slice drawn one by one for the density histogram; the others are counted with them.</summary>
        private const int HistogramDraws = 16;

        /// <summary>Input power (dBm) that fills the ADC with no attenuation and no IF gain.</summary>
        private const double AdcFullScaleDbm = 0;

        private const double StreamingFullScaleCounts = 32768;

        #region Events

        public event BaseCompleteEventHandler BaseComplete;
        public event CompleteEventHandler Complete;
        public event EventHandler Triggered;
        public event StreamingEventHandler Streaming;
        public event NewPersistenceDataEventHandler NewPersistenceData;
        public event NewSpectrumDataEventHandler NewSpectrumData;
        public event NewSpectrogramDataEventHandler NewSpectrogramData;
        public event NewPowerVsTimeDataEventHandler NewPowerVsTimeData;
        public event NewRealTimePowerVsTimeDataEventHandler NewRealTimePowerVsTimeData;

        #endregion

        #region Real-time settings

        public ActiveResults ActiveResults { get; set; }

        /// <summary>The second IF's settings, or null when it is not used.</summary>
        public AuxiliaryRealTimeSASetup AuxiliaryRealTimeSA { get; set; }

        /// <summary>Capture memory the stored scans go to.</summary>
        public Guid CaptureID { get; set; }

        public double PreFilterBW { get; set; }

        public double IFGain { get; set; }

        public bool ExtendIfFlatness { get; set; }

        public FFTWindowType FFTWindow { get; set; }

        public int FFTWindowLength { get; set; } = 1024;

        public bool FFTOverlapEnabled { get; set; }

        /// <summary>Detector of the spectrogram lines.</summary>
        public DetectorMode DetectorMode { get; set; }

        /// <summary>Detector of the PvT bins.</summary>
        public DetectorMode PowerTraceDetectorMode { get; set; }

        /// <summary>Top of the histogram's amplitude range (dBm).</summary>
        public double AmplitudeOffset { get; set; }

        /// <summary>dB per division of the histogram's 10-division amplitude range.</summary>
        public double AmplitudeScale { get; set; } = 10;

        public int HistogramMagnitudeBins { get; set; }

        public int HistogramFrequencyBins { get; set; }

        /// <summary>Slices to acquire before Complete; 0 runs until Abort.</summary>
        public int HistogramCount { get; set; }

        public bool HistogramLinearMagnitudeMode { get; set; }

        /// <summary>Seconds per slice (Histogram) and per handing-out of stored scans (Spectrogram, Powergram).</summary>
        public double[] ResultsUpdateRate { get; } = { 0.03, 0.03, 0.03 };

        /// <summary>Number the first spectrogram line of the next acquisition gets.</summary>
        public uint SpectrogramOffset { get; set; }

        /// <summary>Number the first PvT slice of the next acquisition gets.</summary>
        public uint PowerVsTimeOffset { get; set; }

        public uint UpdatesPerTrigger { get; set; }

        /// <summary>Attenuation (dB) ahead of the input; results are referred to before it.</summary>
        public double ExternalAtten { get; set; }

        public string[] ExtAmpCorIDs { get; set; }

        public double InputImpendance { get; set; } = 50;

        public IQStreamingState IQStreaming { get; set; }

        public TriggerSource StreamingMark1 { get; set; }

        public TriggerSource StreamingMark2 { get; set; }

        public double StreamingMarkLevel1 { get; set; }

        public double StreamingMarkLevel2 { get; set; }

        public TriggerSlope StreamingMarkSlope1 { get; set; }

        public TriggerSlope StreamingMarkSlope2 { get; set; }

        public TriggerTimeQualificationCriteria TriggerTimeQualificationCriterion { get; set; }

        public double TriggerTimeQualifyDuration1 { get; set; }

        public double TriggerTimeQualifyDuration2 { get; set; }

        #endregion

        /// <summary>The slice time the hardware will use for the current settings.</summary>
        public CompleteEventArgs PreviewSettings()
        {
            return new CompleteEventArgs { RequestID = RequestID, ActualResultsUpdateRate = SliceTime() };
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            double sliceTime = SliceTime();
            List<Channel> channels = new List<Channel>();
            Channel main = new Channel(requestId, false, ActiveResults, IFBW, DetectorMode, PowerTraceDetectorMode);
            OpenStreams(main, CaptureID, SpectrogramOffset, PowerVsTimeOffset, sliceTime);
            channels.Add(main);
            AuxiliaryRealTimeSASetup aux = AuxiliaryRealTimeSA;
            if (aux != null)
            {
                Channel second = new Channel(requestId, true, aux.ActiveResults, aux.IFBW, aux.DetectorMode, aux.PowerTraceDetectorMode);
                OpenStreams(second, aux.CaptureID, aux.SpectrogramOffset, aux.PowerVsTimeOffset, sliceTime);
                channels.Add(second);
            }

            if (IQStreaming != IQStreamingState.None)
            {
                Streaming?.Invoke(this, new StreamingEventArgs { RequestID = requestId, VoltsPerCount = VoltsPerCount() });
            }

            bool triggered = TriggerSource != TriggerSource.FreeRun && TriggerSource != TriggerSource.Immediate;
            Stopwatch clock = Stopwatch.StartNew();
            double due = 0;
            int slice = 0;
            uint sinceTrigger = 0;
            while (true)
            {
                if (triggered && (slice == 0 || (UpdatesPerTrigger > 0 && sinceTrigger == UpdatesPerTrigger)))
                {
                    RaiseWaitForTrigger(requestId, true);
                    Triggered?.Invoke(this, new PhysicsResultEventArgs { RequestID = requestId });
                    due = Math.Max(due, clock.Elapsed.TotalSeconds) + TriggerDelay;
                    sinceTrigger = 0;
                }
                due = Math.Max(due, clock.Elapsed.TotalSeconds) + sliceTime;
                if (!WaitUntil(clock, due, cancel))
                {
                    return;
                }

                long time = DateTime.Now.Ticks;
                foreach (Channel channel in channels)
                {
                    AcquireSlice(channel, time, sliceTime);
                }
                slice++;
                sinceTrigger++;

                if (HistogramCount > 0 && slice >= HistogramCount)
                {
                    foreach (Channel channel in channels)
                    {
                        Flush(channel, channel.Spectrogram);
                        Flush(channel, channel.PowerVsTime);
                    }
                    Complete?.Invoke(this, new CompleteEventArgs { RequestID = requestId, ActualResultsUpdateRate = sliceTime });
                    BaseComplete?.Invoke(this, new PhysicsResultEventArgs { RequestID = requestId });
                    return;
                }
            }
        }

        private static bool WaitUntil(Stopwatch clock, double due, CancellationToken cancel)
        {
            double wait = due - clock.Elapsed.TotalSeconds;
            if (wait > 0.001)
            {
                return !cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
            }
            return !cancel.IsCancellationRequested;
        }

        /// <summary>Requested slice time rounded to a whole number of samples per PvT bin.</summary>
        private double SliceTime()
        {
            double sampleRate = SampleRatePerIfbw * IFBW;
            double samplesPerBin = Math.Max(1, Math.Round(ResultsUpdateRate[(int)StorageUpdateRate.Histogram] * sampleRate / PvtBins));
            return samplesPerBin * PvtBins / sampleRate;
        }

        private void OpenStreams(Channel channel, Guid captureId, uint spectrogramOffset, uint pvtOffset, double sliceTime)
        {
            if (channel.Results.HasFlag(ActiveResults.Spectrogram))
            {
                channel.Spectrogram = new GramStream(ScanHistory.Open(captureId, 0, HistogramFrequencyBins, spectrogramOffset),
                    false, SlicesPer(StorageUpdateRate.Spectrogram, sliceTime));
            }
            if ((channel.Results & (ActiveResults.PowerVsTime | ActiveResults.IQDataRaw)) != 0)
            {
                channel.PowerVsTime = new GramStream(ScanHistory.Open(captureId, 1, PvtBins, pvtOffset),
                    true, SlicesPer(StorageUpdateRate.Powergram, sliceTime));
            }
        }

        private int SlicesPer(StorageUpdateRate rate, double sliceTime)
        {
            return Math.Max(1, (int)Math.Round(ResultsUpdateRate[(int)rate] / sliceTime));
        }

        #region One slice

        private void AcquireSlice(Channel channel, long time, double sliceTime)
        {
            double sampleRate = SampleRatePerIfbw * channel.Ifbw;
            channel.Overload = InputPowerDbm(sampleRate) > AdcFullScale();

            bool streaming = IQStreaming != IQStreamingState.None;
            double[] pvt = null;
            if (streaming || (channel.Results & (ActiveResults.PowerVsTime | ActiveResults.IQDataRaw | ActiveResults.TimeCorrelatedPower)) != 0)
            {
                pvt = PowerVsTimeLine(channel);
            }
            channel.Mark1 = streaming && Crossed(channel.LastPvt, pvt, StreamingMark1, StreamingMarkLevel1, StreamingMarkSlope1);
            channel.Mark2 = streaming && Crossed(channel.LastPvt, pvt, StreamingMark2, StreamingMarkLevel2, StreamingMarkSlope2);
            channel.LastPvt = pvt == null ? double.NaN : pvt[PvtBins - 1];

            int fftLength = FFTWindowLength;
            double rbw = WindowBandwidthBins(FFTWindow) * sampleRate / fftLength;
            int hop = FFTOverlapEnabled ? fftLength / 2 : fftLength;
            int fftCount = Math.Max(1, (int)(sliceTime * sampleRate / hop));

            double[] lineTrace = null;
            if (channel.Results.HasFlag(ActiveResults.RealtimeSpectrum))
            {
                NewSpectrumDataEventArgs args = Stamp(channel, new NewSpectrumDataEventArgs
                {
                    FrequencyBins = HistogramFrequencyBins,
                    AccumulatedCounts = fftCount,
                    PeakDetectorTrace = Trace(channel, rbw, SimulatedInput.BucketDetector.Peak),
                    PitDetectorTrace = Trace(channel, rbw, SimulatedInput.BucketDetector.Negative),
                    AverageDetectorTrace = Trace(channel, rbw, SimulatedInput.BucketDetector.Average),
                    SampleDetectorTrace = Trace(channel, rbw, SimulatedInput.BucketDetector.Sample),
                });
                switch (SimulatedInput.ToBucketDetector(channel.Detector))
                {
                    case SimulatedInput.BucketDetector.Negative:
                        lineTrace = args.PitDetectorTrace;
                        break;
                    case SimulatedInput.BucketDetector.Average:
                        lineTrace = args.AverageDetectorTrace;
                        break;
                    case SimulatedInput.BucketDetector.Sample:
                        lineTrace = args.SampleDetectorTrace;
                        break;
                    default:
                        lineTrace = args.PeakDetectorTrace;
                        break;
                }
                NewSpectrumData?.Invoke(this, args);
            }

            if (channel.Results.HasFlag(ActiveResults.PersistenceSpace))
            {
                NewPersistenceData?.Invoke(this, Stamp(channel, new NewPersistenceDataEventArgs
                {
                    AcquisitionPoints = (int)(sliceTime * sampleRate),
                    Histogram = DensityHistogram(channel, rbw, fftCount),
                    FrequencyBins = HistogramFrequencyBins,
                    AmplitudeBins = HistogramMagnitudeBins,
                    FFTCount = fftCount,
                }));
            }

            if (channel.Spectrogram != null)
            {
                channel.Spectrogram.History.Add(lineTrace ?? Trace(channel, rbw, SimulatedInput.ToBucketDetector(channel.Detector)), time);
                Tick(channel, channel.Spectrogram);
            }

            if (channel.PowerVsTime != null)
            {
                channel.PowerVsTime.History.Add(pvt, time);
                Tick(channel, channel.PowerVsTime);
            }

            if (channel.Results.HasFlag(ActiveResults.TimeCorrelatedPower))
            {
                NewRealTimePowerVsTimeData?.Invoke(this, Stamp(channel, new NewRealTimePowerVsTimeDataEventArgs { PvTData = pvt }));
            }
        }

        private T Stamp<T>(Channel channel, T args) where T : MarkBitEventArgs
        {
            args.RequestID = channel.RequestId;
            args.ADCOverRange = channel.Overload;
            args.IsAuxiliaryData = channel.Auxiliary;
            args.StreamingMarkBit1Fired = channel.Mark1;
            args.StreamingMarkBit2Fired = channel.Mark2;
            return args;
        }

        /// <summary>Power a detector sees in each frequency bin across CenterFrequency +- IFBW/2.</summary>
        private double[] Trace(Channel channel, double rbw, SimulatedInput.BucketDetector detector)
        {
            int bins = HistogramFrequencyBins;
            double binWidth = channel.Ifbw / bins;
            double start = CenterFrequency - channel.Ifbw / 2;
            double[] trace = new double[bins];
            for (int i = 0; i < bins; i++)
            {
                double low = start + i * binWidth;
                trace[i] = Input.BucketPowerDbm(low, low + binWidth, rbw, detector) + ExternalAtten;
            }
            return trace;
        }

        /// <summary>
        /// Counts, per frequency bin and amplitude row, the FFTs of the slice whose bin value fell in the row:
        /// HistogramDraws FFTs are drawn, each standing for its share of the fftCount.
        /// </summary>
        private int[] DensityHistogram(Channel channel, double rbw, int fftCount)
        {
            int bins = HistogramFrequencyBins;
            int rows = HistogramMagnitudeBins;
            double binWidth = channel.Ifbw / bins;
            double start = CenterFrequency - channel.Ifbw / 2;
            int[] histogram = new int[rows * bins];
            int draws = Math.Min(fftCount, HistogramDraws);
            for (int d = 0; d < draws; d++)
            {
                int weight = (int)((long)fftCount * (d + 1) / draws - (long)fftCount * d / draws);
                for (int i = 0; i < bins; i++)
                {
                    double low = start + i * binWidth;
                    double power = Input.BucketPowerDbm(low, low + binWidth, rbw, SimulatedInput.BucketDetector.Sample) + ExternalAtten;
                    int row = AmplitudeRow(power, rows);
                    if (row >= 0)
                    {
                        histogram[row * bins + i] += weight;
                    }
                }
            }
            return histogram;
        }

        /// <summary>Histogram row of a power (row 0 at the bottom of the range), or -1 outside it.</summary>
        private int AmplitudeRow(double powerDbm, int rows)
        {
            double fraction;
            if (HistogramLinearMagnitudeMode)
            {
                fraction = Math.Sqrt(SimulatedInput.DbmToMw(powerDbm) / SimulatedInput.DbmToMw(AmplitudeOffset));
            }
            else
            {
                double range = 10 * AmplitudeScale;
                fraction = (powerDbm - (AmplitudeOffset - range)) / range;
            }
            double row = Math.Floor(fraction * rows);
            return row >= 0 && row < rows ? (int)row : -1;
        }

        /// <summary>One slice of the power at the centre frequency through the IF bandwidth, PvtBins bins.</summary>
        private double[] PowerVsTimeLine(Channel channel)
        {
            SimulatedInput.BucketDetector detector = SimulatedInput.ToBucketDetector(channel.PowerDetector);
            double[] line = new double[PvtBins];
            for (int i = 0; i < PvtBins; i++)
            {
                line[i] = Input.BucketPowerDbm(CenterFrequency, CenterFrequency, channel.Ifbw, detector) + ExternalAtten;
            }
            return line;
        }

        /// <summary>3 dB bandwidth of an FFT window, in FFT bins.</summary>
        private static double WindowBandwidthBins(FFTWindowType window)
        {
            switch (window)
            {
                case FFTWindowType.Uniform:
                    return 0.89;
                case FFTWindowType.Hanning:
                    return 1.44;
                case FFTWindowType.Hamming4Term:
                    return 1.30;
                case FFTWindowType.BlackmanHarris4Term:
                    return 1.90;
                case FFTWindowType.FlatTop:
                    return 3.72;
                default:
                    return 2.0;
            }
        }

        /// <summary>Total input power (dBm) inside the digitized band.</summary>
        private double InputPowerDbm(double sampleRate)
        {
            double mw = Input.NoisePowerMw(sampleRate);
            foreach (SimulatedInput.Tone tone in Input.Tones)
            {
                if (Math.Abs(tone.Frequency - CenterFrequency) <= sampleRate / 2)
                {
                    mw += SimulatedInput.DbmToMw(tone.PowerDbm);
                }
            }
            return SimulatedInput.MwToDbm(mw);
        }

        /// <summary>Input power (dBm) that fills the ADC with the current attenuation and IF gain.</summary>
        private double AdcFullScale()
        {
            return AdcFullScaleDbm + InputAttenuation - IFGain;
        }

        /// <summary>Input volts per count of the streamed data: the ADC's full-scale peak voltage over 16 bits.</summary>
        private double VoltsPerCount()
        {
            double fullScaleWatts = SimulatedInput.DbmToMw(AdcFullScale()) / 1000;
            return Math.Sqrt(2 * InputImpendance * fullScaleWatts) / StreamingFullScaleCounts;
        }

        /// <summary>Whether a level mark source sees the power cross its level on the slope during the slice.</summary>
        private static bool Crossed(double previous, double[] line, TriggerSource source, double level, TriggerSlope slope)
        {
            switch (source)
            {
                case TriggerSource.RfBurst:
                case TriggerSource.RfBurstWideband:
                case TriggerSource.Video:
                case TriggerSource.IF:
                case TriggerSource.WideBandIF:
                    break;
                default:
                    return false;
            }
            double before = previous;
            foreach (double power in line)
            {
                bool crossed = slope == TriggerSlope.Positive ? before < level && power >= level : before > level && power <= level;
                if (crossed)
                {
                    return true;
                }
                before = power;
            }
            return false;
        }

        #endregion

        #region Stored scans

        private void Tick(Channel channel, GramStream stream)
        {
            stream.SinceDelivery++;
            if (stream.SinceDelivery >= stream.SlicesPerDelivery)
            {
                stream.SinceDelivery = 0;
                Deliver(channel, stream);
            }
        }

        private void Flush(Channel channel, GramStream stream)
        {
            if (stream != null)
            {
                while (Deliver(channel, stream))
                {
                }
            }
        }

        /// <summary>
        /// Hands out the scans the client asked for that are stored (those that fell out of the memory are
        /// skipped: the event then has none), and takes its next request from the arguments. Returns whether the
        /// request moved on.
        /// </summary>
        private bool Deliver(Channel channel, GramStream stream)
        {
            ScanHistory history = stream.History;
            long newest = history.NextScan - 1;
            if (stream.Lines <= 0 || stream.Next > newest)
            {
                return false;
            }
            int lines = stream.Next < history.FirstScan ? 0 : (int)Math.Min(stream.Lines, newest - stream.Next + 1);
            double[] data = new double[lines * history.Width];
            long[] times = new long[lines];
            history.Copy(stream.Next, lines, data, 0, times);

            ScanDataEventArgs args;
            if (stream.IsPowerVsTime)
            {
                args = new NewPowerVsTimeDataEventArgs { PvTData = data };
            }
            else
            {
                args = new NewSpectrogramDataEventArgs { SpectrogramData = data };
            }
            Stamp(channel, args);
            args.ScanNumber = stream.Next;
            args.NumberOfScanLines = lines;
            args.MinScanNumber = history.FirstScan;
            args.MaxScanNumber = newest;
            args.SliceTimes = times;
            args.setNextScanNumber(stream.Next + lines);
            args.setNumberOfScanLines(stream.Lines);

            object boxed = args;
            if (stream.IsPowerVsTime)
            {
                NewPowerVsTimeData?.Invoke(this, ref boxed);
            }
            else
            {
                NewSpectrogramData?.Invoke(this, ref boxed);
            }
            args = (ScanDataEventArgs)boxed;

            long previous = stream.Next;
            stream.Next = args.NextScanNumber;
            stream.Lines = args.NextNumberOfScanLines;
            return stream.Next > previous;
        }

        #endregion

        /// <summary>One digital IF (main or auxiliary): its settings for this acquisition and its state.</summary>
        private sealed class Channel
        {
            public Channel(Guid requestId, bool auxiliary, ActiveResults results, double ifbw, DetectorMode detector, DetectorMode powerDetector)
            {
                RequestId = requestId;
                Auxiliary = auxiliary;
                Results = results;
                Ifbw = ifbw;
                Detector = detector;
                PowerDetector = powerDetector;
                LastPvt = double.NaN;
            }

            public Guid RequestId { get; }

            public bool Auxiliary { get; }

            public ActiveResults Results { get; }

            public double Ifbw { get; }

            public DetectorMode Detector { get; }

            public DetectorMode PowerDetector { get; }

            public GramStream Spectrogram { get; set; }

            public GramStream PowerVsTime { get; set; }

            public bool Overload { get; set; }

            public bool Mark1 { get; set; }

            public bool Mark2 { get; set; }

            /// <summary>Last PvT bin of the previous slice (NaN: none).</summary>
            public double LastPvt { get; set; }
        }

        /// <summary>Stored scans of one kind and what the client asked for next.</summary>
        private sealed class GramStream
        {
            public GramStream(ScanHistory history, bool isPowerVsTime, int slicesPerDelivery)
            {
                History = history;
                IsPowerVsTime = isPowerVsTime;
                SlicesPerDelivery = slicesPerDelivery;
                Next = history.NextScan;
                Lines = slicesPerDelivery;
            }

            public ScanHistory History { get; }

            public bool IsPowerVsTime { get; }

            public int SlicesPerDelivery { get; }

            public int SinceDelivery { get; set; }

            public long Next { get; set; }

            public int Lines { get; set; }
        }
    }
}
