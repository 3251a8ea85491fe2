/*
 * Turns blocks of captured samples into dB spectrum bins with a windowed FFT, combines those bins
 * over the repeated passes of a chunk, and writes the interpolated result into each trace. Setup
 * binds the spec's buffers and the DSP engine. Each Execute then runs SamplesToBins and one of
 * VBWAverage, PickupMiddleResult or PeakHeldAccumulate. On the last pass of a chunk it also runs
 * siglock detection, interpolation, peak overwrite and edge bleedthru removal. The bin buffers,
 * siglock lists and pass counters carry over between calls, so Setup must run before a sweep's
 * first Execute and passes are expected to arrive as 1..averagePasses. A pass that throws can be
 * serialized into a FailureReport, which BuildFromDump loads again for replay.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

using Agilent.SA.Utils;
using Agilent.SA.Types;

using Agilent.SA.BackusDsp;
using Agilent.SA.MAC;
using Agilent.SA.RathMath;
using Agilent.SA.GPSA.Rules;

using Agilent.Common.MemoryManager;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Serializable so a whole processor, with its buffers and spec, can be written into a
    /// FailureReport. The DSP vectors and trace switch are NonSerialized and must be recreated
    /// after loading.
    /// </summary>
    [Serializable]
    public class FftSweepProcessor :
        Agilent.SA.Instrument.Shared.DisposableBase,
        IArrayManager
    {
        /// <summary>
        /// Used as both the name and the description of the trace switch that controls the failure
        /// dump in Execute.
        /// </summary>
        public static readonly string m_name = "FftSweepProcessor";
        private bool m_disposed = false;
        /// <summary>
        /// Output point count returned by the last trace's Interpolate on the previous completed
        /// chunk; Setup resets it to 0.
        /// </summary>
        int m_totalProcessed;
        /// <summary>
        /// Copy of m_totalProcessed taken at the start of each pass, so NumValidPoints reports the
        /// count from before this chunk's interpolation.
        /// </summary>
        int m_lastChunkValid;
        /// <summary>
        /// Siglocks of the current chunk and of the previous one. After each completed chunk the
        /// two lists are swapped, so right-edge bleedthru can use the prior chunk's locks without a
        /// new allocation.
        /// </summary>
        List<Tuple<float, float>> m_siglocks, m_lastSiglocks;
        /// <summary>
        /// One interpolator per trace. Setup indexes this array by trace, so at most three traces
        /// are supported.
        /// </summary>
        FftInterpolator[] m_interp;
        readonly bool _allowFftManualSweepTime;

        /// <summary>
        /// Snapshot written by Execute when a pass throws at Warning level or above: the processor
        /// state, the raw input, and the chunk and pass numbers needed to replay it.
        /// </summary>
        [Serializable]
        public class FailureReport
        {
            public FftSweepProcessor processor;
            public float[] newBins;
            public int chunk;
            public int averageNum;
        }

        FftSweepSpec m_spec;
        FftPeakFix m_peakFixer;
        FftBleedthru m_bleedthru;
        ISiglockFactory m_siglockFactory;
        Spectrum[] m_traces;
        /// <summary>
        /// Chunk number of the current pass. A value of 1 turns off both edge bleedthru steps.
        /// </summary>
        int m_chunkM = 1;
        /// <summary>
        /// Buffer that the FFT writes into when the spec supplies one. When it is null, m_bins is
        /// used directly and no accumulation runs. VBWAverage may swap it with m_bins.
        /// </summary>
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_incBins;
        /// <summary>
        /// Accumulated bins that feed interpolation and siglock detection at the end of a chunk.
        /// </summary>
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_bins;
        /// <summary>
        /// Pass number within the chunk, starting at 1. Output is produced only when it equals
        /// m_NAvg.
        /// </summary>
        int m_curAvg = 1;
        int m_NAvg = 1;
        /// <summary>
        /// Holds the running VBW average of the current run in PeakHeldAccumulate until the run is
        /// peak-held.
        /// </summary>
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_binsWorking;
        /// <summary>
        /// 1024-float scratch segments given to the RathDspVector in Setup, allocated in
        /// OnAllocateArraySegments.
        /// </summary>
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_1k1 = new Agilent.Common.MemoryManager.ArraySegmentEx<float>();
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_1k2 = new Agilent.Common.MemoryManager.ArraySegmentEx<float>();
        const bool m_enableFftTimeInterp = true;
        /// <summary>
        /// Row-major store of saved FFT results, one fftLength row per pass, which ExecutePeakHold
        /// reduces into m_bins.
        /// </summary>
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_binsForFftTimeInterp;
        const int m_maxNumFftsForTimeInterp = 1000;
        int m_capacityNumFftsForTimeInterp;
        int m_numFftsSavedForTimeInterp;
        /// <summary>
        /// Upsampling factor for the time spline; the fine x axis steps by 1/5 = 0.2.
        /// </summary>
        const int m_interpUpsample = 5;
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_timeInterpX = new Agilent.Common.MemoryManager.ArraySegmentEx<float>();
        Agilent.Common.MemoryManager.ArraySegmentEx<float> m_timeInterpXUpsampled = new Agilent.Common.MemoryManager.ArraySegmentEx<float>();
        /// <summary>
        /// Last windowed samples when doWindowedIqCopy is set. It starts as a one-element array so
        /// DIAGWindowedIq is never null before a capture.
        /// </summary>
        float[] m_windowedCopy;
        /// <summary>
        /// These fields come back null after deserialization; BuildFromDump recreates m_dsp and
        /// m_debug.
        /// </summary>
        [NonSerialized]
        DspVector m_dsp;
        [NonSerialized]
        DspVector m_dsp2;
        [NonSerialized]
        System.Diagnostics.TraceSwitch m_debug;
        /// <summary>
        /// True when m_dsp is a RathDspVector. It selects the dB path in SamplesToBins and lets
        /// Setup reuse the existing vector.
        /// </summary>
        bool m_dspIsRath = false;
        /// <summary>
        /// Owns the segment allocations for this processor and raises AllocateArraySegments; the
        /// interpolators are built on the same observer.
        /// </summary>
        IArrayManagerObserverImpl m_arrManObserver;

        public FftSweepProcessor(IArrayManagerObserverImpl parentArrManObserver, bool allowFftManualSweepTime = false)
        {
            m_arrManObserver = new ArrayManagerObserver();
            m_arrManObserver.AllocateArraySegments += new EventHandler(OnAllocateArraySegments);
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
            _allowFftManualSweepTime = allowFftManualSweepTime;

            // Three interpolators, each sharing this processor's allocation observer.
            m_interp = new FftInterpolator[3];
            for (int i = 0; i < m_interp.Length; i++)
                m_interp[i] = new FftInterpolator(m_arrManObserver);
            m_siglocks = new List<Tuple<float, float>>();
            m_lastSiglocks = new List<Tuple<float, float>>();
            // Since these are non-serializable they'll get deserialized null
            m_dsp = new DspVector();
            m_dsp2 = new DspVector();

            m_peakFixer = new FftPeakFix();
            m_bleedthru = new FftBleedthru();
            m_siglockFactory = new SiglockFactory();
            m_dspIsRath = false;
            m_windowedCopy = new float[1];
            m_debug = new System.Diagnostics.TraceSwitch(m_name, m_name);
        }

        /// <summary>
        /// Allocates the two Rath scratch segments. When manual FFT sweep time is enabled it also
        /// fills fixed time axes: m_timeInterpX holds 0,1,...,999, and m_timeInterpXUpsampled holds
        /// (1000-1)*5+1 = 4996 points 0, 0.2, ..., 999.0. Any prefix of either is then a valid axis
        /// for ExecutePeakHold.
        /// </summary>
        void OnAllocateArraySegments(object sender, EventArgs args)
        {
            AllocSegment(m_1k1, 1024);
            AllocSegment(m_1k2, 1024);
            if (FftManualSweepTimeEnabled)
            {
                AllocSegment(m_timeInterpX, FftSweepProcessor.m_maxNumFftsForTimeInterp);
                // Grown to full capacity so the loop fills every slot; ExecutePeakHold later
                // shrinks it to the number of saved rows.
                m_timeInterpX.Resize(m_timeInterpX.MaxLength);
                for (int i = 0; i < m_timeInterpX.Length; i++)
                    m_timeInterpX[i] = (float)i;
                AllocSegment(m_timeInterpXUpsampled, (FftSweepProcessor.m_maxNumFftsForTimeInterp - 1) * m_interpUpsample + 1);
                m_timeInterpXUpsampled.Resize(m_timeInterpXUpsampled.MaxLength);
                for (int i = 0; i < m_timeInterpXUpsampled.Length; i++)
                    m_timeInterpXUpsampled[i] = (float)i * (0.20f);
            }
        }

        /// <summary>
        /// Siglocks of the most recent completed chunk, after the swap in InternalExecute.
        /// </summary>
        public List<Tuple<float, float>> DIAGSiglocks
        {
            get { return m_lastSiglocks; }
        }

        public float[] DIAGBins
        {
            get { return m_bins.ToArray(); }
        }

        public float[] DIAGWindowedIq
        {
            get { return m_windowedCopy; }
        }

        /// <summary>
        /// Binds the spec's buffers and the traces, and resets the counters and helper objects for
        /// a new sweep. Both bin buffers are sized to 2*fftLength floats, e.g. 2048 for a
        /// 1024-point FFT, enough for complex data before the magnitude step. With useNewMath the
        /// engine becomes a RathDspVector, reusing the current one if it is already Rath; otherwise
        /// it returns to a plain DspVector. m_1k1 and m_1k2 must already be allocated.
        /// </summary>
        public void Setup(FftSweepSpec spec, Spectrum[] traces)
        {
            m_spec = spec;
            m_bins = spec.bins;
            m_incBins = spec.bins2;
            m_binsWorking = spec.binsWorking;
            
            m_traces = traces;

            m_NAvg = m_spec.averagePasses;
            m_totalProcessed = 0;
            m_lastChunkValid = 0;
            m_peakFixer.NewSweepSetup(spec, traces.Length);

            // m_interp has three entries, so more than three traces would index past its end.
            for (int i = 0; i < traces.Length; i++)
                m_interp[i].NewSweepSetup(spec);
            m_bleedthru.Configure(spec);

            int resultLength = spec.fftLength * 2;
            m_bins.Resize(resultLength);
            if (m_incBins != null)
                m_incBins.Resize(resultLength);

            m_binsForFftTimeInterp = spec.binsForFftTimeInterp;

            if (spec.useNewMath == true)
            {
                if (m_dspIsRath == false)
                {
                    RathDspVector rdsp = new RathDspVector();
                    rdsp.SetArraySegments(m_1k1, m_1k2);
                    m_dsp = rdsp;
                }
                else
                {
                    RathDspVector rdsp = (RathDspVector)m_dsp;
                    rdsp.SetArraySegments(m_1k1, m_1k2);
                }
            }
            else
            {
                if (m_dspIsRath == true)
                {
                    m_dsp = new DspVector();
                }
            }
            m_dspIsRath = spec.useNewMath;
        }

        /// <summary>
        /// Wraps InternalExecute, and on an exception acts on the trace switch level. At Warning or
        /// higher it serializes a FailureReport and returns true. At Error it swallows the
        /// exception and returns true. At Off it rethrows. It returns false only when
        /// InternalExecute reports that the spectrum stayed below stopThreshold.
        /// </summary>
        public bool Execute(float[] iq, int offset, int length, int chunk, int avgNum, double stopThreshold)
        {
            bool ret = true;
            try
            {
                ret = InternalExecute(iq, offset, length, chunk, avgNum, stopThreshold);
            }
            catch (Exception)
            {
                if (m_debug.Level >= TraceLevel.Warning)
                {
                    Stream s = File.Open(@"C:\FFTProcessorState.debugstate", FileMode.Create);
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter sb = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    FailureReport fr = new FailureReport();
                    fr.processor = this;
                    fr.newBins = iq;
                    fr.chunk = chunk;
                    fr.averageNum = avgNum;
                    sb.Serialize(s, fr);
                    s.Close();
                }
                else if (m_debug.Level < TraceLevel.Error)
                    throw;
            }
            return ret;
        }

        /// <summary>
        /// Processes the whole array starting at offset 0.
        /// </summary>
        public bool Execute(float[] iq, int chunk, int avgNum, double stopThreshold)
        {
            return Execute(iq, 0, iq.Length, chunk, avgNum, stopThreshold);
        }

        /// <summary>
        /// Loads a FailureReport written by Execute. NonSerialized fields arrive null, so the DSP
        /// vector and the trace switch are rebuilt here. Setting the switch to Verbose means a new
        /// failure during replay also goes down the dump path. The stream is closed even if
        /// deserialization throws.
        /// </summary>
        public static FailureReport BuildFromDump(string file)
        {
            Stream s = null;
            FailureReport ret;
            try
            {
                s = File.OpenRead(file);

                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter sb = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                ret = (FailureReport)sb.Deserialize(s);
                ret.processor.m_dsp = new DspVector(); // lost in deserialize
                ret.processor.m_debug = new System.Diagnostics.TraceSwitch(m_name, m_name);
                ret.processor.m_debug.Level = System.Diagnostics.TraceLevel.Verbose;
            }
            finally
            {
                if (s != null)
                    s.Close();
            }
            return ret;
        }

        /// <summary>
        /// Runs one pass: FFT into bins, an optional early stop, accumulation for this pass, and
        /// trace output on the last pass. A stopThreshold of double.MinValue skips the check. For
        /// example, with a threshold of -80 and a maximum of -85 over the first fftLength bins, it
        /// returns false before any accumulation, so m_bins keeps its earlier content.
        /// </summary>
        protected bool InternalExecute(float[] iq, int offset, int length, int chunk, int avgNum, double stopThreshold)
        {
            int numTraces = m_traces.Length;
            m_curAvg = avgNum;
            m_chunkM = chunk;
            m_lastChunkValid = m_totalProcessed;
            SamplesToBins(iq, offset, length);
            // The buffer SamplesToBins just filled: m_incBins when present, otherwise m_bins.
            Agilent.Common.MemoryManager.ArraySegmentEx<float> realbins = m_incBins ?? m_bins;

            if (stopThreshold != double.MinValue)
            {
                float maxSweep = float.MinValue;
                for (int i = 0; i < m_spec.fftLength; i++)
                {
                    float val = realbins[i];
                    maxSweep = Math.Max(maxSweep, val);
                }
                if (maxSweep < stopThreshold)
                    return false;
            }
            // With two or more passes in manual sweep-time mode, the first trace's detector
            // chooses the accumulation. Sample keeps the average of the middle passes, the peak
            // detectors hold extremes, and the rest fall back to VBW averaging.
            if (FftManualSweepTimeEnabled && 2 <= m_spec.averagePasses)
            {
                if (m_traces[0].DetectorMode == Detector.Sample)
                {
                    PickupMiddleResult();
                }
                else if (m_traces[0].DetectorMode == Detector.PosPeak || m_traces[0].DetectorMode == Detector.NegPeak)
                {
                    PeakHeldAccumulate();
                }
                else
                {
                    // いったんassert failするようにする。他にもdetectorがSample, PosPeak, NegPeak以外でも動くのかが不明なため。
                    AssertUtil.DebugAssert(System.Reflection.MethodBase.GetCurrentMethod().ToString(),
                        m_traces[0].DetectorMode == Detector.Normal || m_traces[0].DetectorMode == Detector.Average,
                        m_traces[0].DetectorMode + " is not supported when performing multiple FFTs for a chunk.");
                    VBWAverage();
                }
            }
            else
            {
                VBWAverage();
            }
            // Earlier passes only accumulate; only the last pass produces trace output.
            if (m_curAvg == m_NAvg)
            {
                // Each trace overwrites this, so m_totalProcessed ends up with the last trace's
                // count.
                int outputpointsSoFar = 0; // needs to be persistently stored
                FindSiglocks();
                for (int traceindex = 0; traceindex < numTraces; traceindex++)
                {
                    // interpolate the data to desired output spacing.
                    outputpointsSoFar = m_interp[traceindex].Interpolate(m_bins, m_traces[traceindex].Y, m_traces[traceindex].NumPoints, m_traces[traceindex].DetectorMode, m_chunkM, m_traces[traceindex].AverageType, 0);
                    // Order matters. Interpolation fills the trace first. Right-edge removal then
                    // uses the previous chunk's siglocks, while peak overwrite and left-edge
                    // removal use the current ones.
                    RightEdgeBleedthru(m_traces[traceindex]);
                    ApplyPeaks(m_traces[traceindex], traceindex);
                    LeftEdgeBleedthru(m_traces[traceindex]);
                    m_traces[traceindex].NumValidPoints = m_lastChunkValid;
                }
                m_totalProcessed = outputpointsSoFar;
                // Save these siglocks in case we need to remove the bleedthru on the next chunk...
                List<Tuple<float, float>> tmpSiglocks = m_lastSiglocks;
                // Swapping instead of copying makes the older list the one FindSiglocks writes
                // into on the next chunk.
                m_lastSiglocks = m_siglocks;
                m_siglocks = tmpSiglocks;
            }
            return true;
        }

        /// <summary>
        /// Converts one block of samples to dB bins in place. It copies at most inpLength*2 floats
        /// from iq, then windows, zero-pads on the right up to fftLength, and runs a forward FFT.
        /// The magnitudes are then scaled by 1/scale, taken to decibels with factor 10, and offset
        /// by 10. The scale is the window's coherent gain, halved for real input. For example, a
        /// gain of 0.5 with real data gives a scale of 0.25, so power is multiplied by 4 before the
        /// log.
        /// </summary>
        void SamplesToBins(float[] iq, int offset, int length)
        {
            double scale = 1.0;
            int dataLength = m_spec.inpLength * 2;
            Agilent.Common.MemoryManager.ArraySegmentEx<float> realbins = m_incBins ?? m_bins;
            int toCopy = Math.Min(dataLength, length);
            float[] innerArray = realbins.InnerArray();
            int innerLowerBound = realbins.InnerLowerBound;
            System.Array.Copy(iq, offset, innerArray, innerLowerBound, toCopy);
            // A short block is filled out to dataLength with +100.0 so the window and FFT still
            // see inpLength points.
            for (int i = toCopy; i < dataLength; i++) realbins[i] = +100.0f;
            // Copy data into DSP, will be complex f32 internally
            m_dsp.SetData(realbins);
            m_dsp.IsComplex = m_spec.iqCapture;
            m_dsp.Delta = 1.0 / m_spec.sampleRate;
            m_dsp.Points = m_spec.inpLength;

            // The window's coherent gain enters the scale, so its amplitude loss is divided out in
            // the dB step.
            m_spec.ApplyRbwWindow(m_dsp, true);
            scale *= m_spec.coherentGain;
            // This copy is taken after windowing but before zero-padding and the FFT.
            if (m_spec.doWindowedIqCopy == true)
                m_windowedCopy = realbins.ToArray();

            // Zero stuff if necessary
            if (m_spec.fftLength > m_spec.inpLength)
                m_dsp.Inplace_ZeroPad2(m_spec.fftLength, ZeroPadType.Right);

            // Take two sided FFT since we want to preserve all the signal bandwidth
            if (m_spec.iqCapture == false)
                scale *= 0.5;   // only 0.5 of power because of only one side of FFT
            m_dsp.Inplace_FFT(DirectionType.Forward);

            // If we're using the new math path we don't need to 'swap halves' anymore (assuming the fast dsp
            // does it for us)
            if (m_dspIsRath == true)
            {
                RathDspVector rdsp = (RathDspVector)m_dsp;
                rdsp.Inplace_MagnitudeSquared(true);
                rdsp.Inplace_Decibels(10, 1.0 / scale, 10.0);
            }
            else
            {
                m_dsp.Inplace_SwapHalves();
                m_dsp.Inplace_MagnitudeSquared();
                m_dsp.Inplace_Scale(1.0 / scale);
                m_dsp.Inplace_Decibels(10);
                m_dsp.Inplace_Offset(10.0);
            }
        }
        /// <summary>
        /// Averages each pass's bins into m_bins. With a single pass it swaps the two buffers
        /// instead of copying, so they trade roles every chunk and SamplesToBins next writes into
        /// the former output buffer. For Log or Voltage averaging the mean is kept in linear units
        /// and turned back into dB on the last pass.
        /// </summary>
        void VBWAverage()
        {
            if (m_incBins == null)
                return;

            if (m_NAvg == 1 && m_curAvg == 1)
            {
                // Since, this is the first pass and no averaging is required, reuse the memory
                // instead of copy the memory to save time.
                Agilent.Common.MemoryManager.ArraySegmentEx<float> temp;
                temp = m_bins;
                m_bins = m_incBins;
                m_incBins = temp;
                return;
            }

            // The first trace's averaging type is applied to all traces.
            AverageType avgTypeThis = m_traces[0].AverageType;
            VbwAverageCore(m_incBins, m_bins, m_spec.fftLength, m_curAvg, avgTypeThis);
            if (m_curAvg == m_NAvg && avgTypeThis != AverageType.Power)
            {
                // Log type averaging needs an extra dB operation
                m_dsp.SetData(m_bins);
                m_dsp.Points = m_spec.fftLength;
                m_dsp.Inplace_Decibels(AverageToScale(avgTypeThis));
            }
        }

        /// <summary>
        /// Get scale in dB from average type
        /// </summary>
        private static double AverageToScale(Agilent.SA.Types.AverageType avgType)
        {
            double dbScale = 0.0;
            // Power and any other type return 0, which VbwAverageCore treats as averaging the
            // values without conversion.
            if (avgType == AverageType.Log)
                dbScale = 10.0;
            else if (avgType == AverageType.Voltage)
                dbScale = 20.0;
            return dbScale;
        }

        /// <summary>
        /// Running mean of srcSeg into destSeg over amount points, where K is this sample's 1-based
        /// position in the average. For a nonzero dbScale the source is first made linear in place
        /// as 10^(x/dbScale): with Log, -30 becomes 0.001; with Voltage, -30 becomes about 0.0316.
        /// K = 1 starts a new average by copying. Otherwise, for example, dest 4 and src 6 with K 2
        /// give 5. srcSeg loses its dB values.
        /// </summary>
        private void VbwAverageCore(Agilent.Common.MemoryManager.ArraySegmentEx<float> srcSeg, Agilent.Common.MemoryManager.ArraySegmentEx<float> destSeg, int amount, int K, Agilent.SA.Types.AverageType avgType)
        {
            double dbScale = AverageToScale(avgType);
            m_dsp.SetData(srcSeg);
            m_dsp.Points = amount;
            m_dsp.IsComplex = false;

            m_dsp2.SetData(destSeg);
            m_dsp2.Points = amount;
            m_dsp2.IsComplex = false;

            if (dbScale != 0.0)
            {
                m_dsp.Inplace_Scale(1.0 / dbScale);
                m_dsp.Inplace_Exp10();
            }
            if (K == 1)
            {
                m_dsp2.Misc_Copy(m_dsp);
            }
            else
            {
                // avgpts_ = avgpts_ + (incomingBin - avgpts_) / K
                m_dsp2.Binary_AverageAdd(m_dsp, m_dsp2, 1.0 / K);
            }
        }

        // チャンクの最初のFFTと、中央でFFTのfftLengthとbinsを一致させる：前半チャンクのプリセレクタのスプリアスによる問題点
        private void PickupMiddleResult()
        {
            // Averages only the numVbwAvgsBeforeDetector passes centred on the middle of the
            // chunk. For example, 7 passes with 3 averages give a centre of (7+1)/2 = 4, so passes
            // 3..5 are used with K 1..3 and the dB step runs on pass 5. The window is clamped at
            // the edges: 4 passes with 3 averages give passes 1..3. Passes outside the window
            // leave m_bins untouched.
            if (m_incBins == null)
                return;

            // With one pass there is nothing to select, so the new bins are copied directly.
            if (m_curAvg == 1 && m_NAvg == 1)
            {
                m_bins.CopyFrom(m_incBins);
                return;
            }
            int centerFrontNAvg = Math.Max((m_NAvg + 1) / 2 - (m_spec.numVbwAvgsBeforeDetector - 1) / 2, 1);
            int centerBackNAvg = Math.Min((m_NAvg + 1) / 2 + (m_spec.numVbwAvgsBeforeDetector - 1) / 2, m_NAvg);
            int centerRelativeNAvg = m_curAvg - centerFrontNAvg + 1; // 1..Nに
            int centerRelativeNAvgEnd = centerBackNAvg - centerFrontNAvg + 1; // 1..Nに
            AverageType avgTypeThis = m_traces[0].AverageType;
            if (1 <= centerRelativeNAvg && centerRelativeNAvg <= centerRelativeNAvgEnd)
            {
                VbwAverageCore(m_incBins, m_bins, m_spec.fftLength, centerRelativeNAvg, avgTypeThis);
            }
            // True once, on the last pass inside the window, where a Log or Voltage mean goes back
            // to dB.
            if (centerRelativeNAvg == centerRelativeNAvgEnd && avgTypeThis != AverageType.Power)
            {
                // Log type averaging needs an extra dB operation
                m_dsp.SetData(m_bins);
                m_dsp.Points = m_spec.fftLength;
                m_dsp.Inplace_Decibels(AverageToScale(avgTypeThis));
            }
        }

        /// <summary>
        /// Splits passes into runs of numVbwAvgsBeforeDetector, VBW-averages each run in
        /// m_binsWorking, and peak-holds each finished run into m_bins through ExecutePeakHold.
        /// With one average per run, every pass is held directly. For example, with 3 per run,
        /// passes 1..3 average with K 1,2,3, and pass 3 converts to dB, seeds m_bins and is held;
        /// pass 4 starts over with K 1.
        /// </summary>
        private void PeakHeldAccumulate()
        {
            if (m_incBins == null)
                return;

            if (m_curAvg == 1 && m_NAvg == 1)
            {
                m_bins.CopyFrom(m_incBins);
                return;
            }
            // The chunk's first pass resets the peak-hold store. With single averages its bins
            // also seed m_bins before being held.
            if (m_curAvg == 1)
            {
                SetupPeakHold();
                if (1 < m_spec.numVbwAvgsBeforeDetector)
                {
                    AverageType avgTypeThis = m_traces[0].AverageType;
                    // Position within the current run; for example, pass 5 with 3 per run gives
                    // ((5-1)%3)+1 = 2.
                    int centerRelativeNAvg = ((m_curAvg - 1) % m_spec.numVbwAvgsBeforeDetector) + 1; // 1..Nに
                    VbwAverageCore(m_incBins, m_binsWorking, m_spec.fftLength, centerRelativeNAvg, avgTypeThis);
                }
                else
                {
                    m_bins.CopyFrom(m_incBins);
                    ExecutePeakHold(m_incBins);
                }
            }
            else
            {
                if (1 < m_spec.numVbwAvgsBeforeDetector)
                {
                    AverageType avgTypeThis = m_traces[0].AverageType;
                    int centerRelativeNAvg = ((m_curAvg - 1) % m_spec.numVbwAvgsBeforeDetector) + 1; // 1..Nに
                    VbwAverageCore(m_incBins, m_binsWorking, m_spec.fftLength, centerRelativeNAvg, avgTypeThis);
                    // A run ends when it reaches full size or when the chunk's last pass arrives,
                    // whichever comes first, so a short final run is still held.
                    if (centerRelativeNAvg >= m_spec.numVbwAvgsBeforeDetector || m_curAvg >= m_NAvg)
                    {
                        if (avgTypeThis != AverageType.Power)
                        {
                            // Log type averaging needs an extra dB operation
                            m_dsp.SetData(m_binsWorking);
                            m_dsp.Points = m_spec.fftLength;
                            m_dsp.Inplace_Decibels(AverageToScale(avgTypeThis));
                        }
                        // Only the first full run seeds m_bins; later runs change it only through
                        // the peak hold.
                        if (m_curAvg == m_spec.numVbwAvgsBeforeDetector)
                        {
                            m_bins.CopyFrom(m_binsWorking);
                        }
                        ExecutePeakHold(m_binsWorking);
                    }
                }
                else
                {
                    ExecutePeakHold(m_incBins);
                }
            }
        }

        /// <summary>
        /// Sizes the store to as many fftLength rows as fit, capped at 1000. For example, a
        /// 65536-float segment with fftLength 1024 gives 64 rows. At least 4 rows are expected so
        /// the spline path can run. Resets the saved-row count.
        /// </summary>
        void SetupPeakHold()
        {
            m_capacityNumFftsForTimeInterp = Math.Min(FftSweepProcessor.m_maxNumFftsForTimeInterp, m_binsForFftTimeInterp.MaxLength / m_spec.fftLength);
            AssertUtil.DebugAssert(GetType().Name, m_capacityNumFftsForTimeInterp >= 4,
                String.Format("m_capacityNumFftsForTimeInterp({0}) must be >= {1}", m_capacityNumFftsForTimeInterp, 4));
            m_binsForFftTimeInterp.Resize(m_capacityNumFftsForTimeInterp * m_spec.fftLength);
            m_numFftsSavedForTimeInterp = 0;
        }

        /// <summary>
        /// Appends srcBin as the next row. When the store is full or the chunk's last pass arrives,
        /// it reduces all saved rows into m_bins bin by bin. Positive peak with at least 4 rows
        /// fits a natural cubic spline over the row index and takes the maximum of the curve
        /// sampled 5 times finer, so the result can exceed every saved sample. With fewer rows it
        /// takes the plain maximum. Negative peak takes the plain minimum.
        /// </summary>
        void ExecutePeakHold(Agilent.Common.MemoryManager.ArraySegmentEx<float> srcBin)
        {
            m_binsForFftTimeInterp.CopyFrom(srcBin, 0, m_numFftsSavedForTimeInterp * m_spec.fftLength, m_spec.fftLength);
            m_numFftsSavedForTimeInterp++;
            if (m_numFftsSavedForTimeInterp >= m_capacityNumFftsForTimeInterp || m_curAvg >= m_NAvg)
            {
                if (m_traces[0].DetectorMode == Detector.PosPeak && m_numFftsSavedForTimeInterp >= 4)
                {
                    m_timeInterpX.Resize(m_numFftsSavedForTimeInterp);
                    DspVector timeInterpXDsp = new DspVector(m_timeInterpX);

                    DspVector timeInterpY = new DspVector(new float[m_numFftsSavedForTimeInterp]);
                    DspVector timeInterpY2d = new DspVector(new float[m_numFftsSavedForTimeInterp]);

                    // For example, 4 saved rows give (4-1)*5+1 = 16 points at 0, 0.2, ..., 3.0, a
                    // prefix of the axis built at allocation.
                    int timeInterpXUpsampledCount = (m_numFftsSavedForTimeInterp - 1) * m_interpUpsample + 1;
                    m_timeInterpXUpsampled.Resize(timeInterpXUpsampledCount);
                    DspVector timeInterpXUpsampledDsp = new DspVector(m_timeInterpXUpsampled);
                    DspVector timeInterpYUpsampled = new DspVector(new float[timeInterpXUpsampledCount]);

                    DspVector timeInterpYMax = new DspVector(new float[1]);

                    // For each bin, gathers that bin's values over time into timeInterpY, fits
                    // second derivatives, evaluates the curve on the fine axis and takes its
                    // maximum.
                    for (int i = 0; i < m_spec.fftLength; i++)
                    {
                        for (int j = 0; j < m_numFftsSavedForTimeInterp; j++)
                            ((float[])timeInterpY.Data)[j] = m_binsForFftTimeInterp[j * m_spec.fftLength + i];
                        timeInterpY2d.Binary_CubicSpline2D(timeInterpXDsp, timeInterpY, 0, 0, CubicSplineType.NaturalBC, CubicSplineType.NaturalBC);
                        timeInterpYUpsampled.Misc_Interpolate(timeInterpXUpsampledDsp, timeInterpXDsp, timeInterpY, timeInterpY2d, InterpType.Cubic);
                        timeInterpYMax.Stat_Max(timeInterpYUpsampled);
                        float timeInterpYUpsampledMax = ((float[])timeInterpYMax.Data)[0];

                        // Only raises m_bins, so a seeded value or a higher result from an earlier
                        // batch is kept.
                        if (m_bins[i] < timeInterpYUpsampledMax)
                            m_bins[i] = timeInterpYUpsampledMax;

                        // 5db以上の差がある時(短い時間にピークがある時)はファイル出しして調査する。
                        InterpolationDebug(m_curAvg, i, timeInterpXDsp, timeInterpY, timeInterpY2d, timeInterpXUpsampledDsp, timeInterpYUpsampled, timeInterpYMax);
                    }
                    // The temporary vectors are disposed once all bins are done.
                    timeInterpXDsp.Dispose();
                    timeInterpY.Dispose();
                    timeInterpY2d.Dispose();
                    timeInterpXUpsampledDsp.Dispose();
                    timeInterpYUpsampled.Dispose();
                    timeInterpYMax.Dispose();
                    timeInterpXDsp = null;
                    timeInterpY = null;
                    timeInterpY2d = null;
                    timeInterpXUpsampledDsp = null;
                    timeInterpYUpsampled = null;
                    timeInterpYMax = null;
                }
                else if (m_traces[0].DetectorMode == Detector.PosPeak)
                {
                    for (int i = 0; i < m_spec.fftLength; i++)
                    {
                        float max = float.MinValue;
                        for (int j = 0; j < m_numFftsSavedForTimeInterp; j++)
                        {
                            if (max < m_binsForFftTimeInterp[j * m_spec.fftLength + i])
                                max = m_binsForFftTimeInterp[j * m_spec.fftLength + i];
                        }
                        if (m_bins[i] < max)
                            m_bins[i] = max;
                    }
                }
                else if (m_traces[0].DetectorMode == Detector.NegPeak)
                {
                    for (int i = 0; i < m_spec.fftLength; i++)
                    {
                        float min = float.MaxValue;
                        for (int j = 0; j < m_numFftsSavedForTimeInterp; j++)
                        {
                            if (min > m_binsForFftTimeInterp[j * m_spec.fftLength + i])
                                min = m_binsForFftTimeInterp[j * m_spec.fftLength + i];
                        }
                        if (m_bins[i] > min)
                            m_bins[i] = min;
                    }
                }
                // Carries the last row over as row 0 of the next batch, so the next batch's curve
                // is also fitted through the most recent FFT.
                m_binsForFftTimeInterp.CopyFrom(m_binsForFftTimeInterp, (m_numFftsSavedForTimeInterp - 1) * m_spec.fftLength, 0, m_spec.fftLength);
                m_numFftsSavedForTimeInterp = 1;
            }
        }

        /// <summary>
        /// Calls to this method compile only in DEBUG builds. When the spline maximum exceeds the
        /// largest raw sample by more than 5, it writes a plot script, overwriting the same path
        /// each time.
        /// </summary>
        [Conditional("DEBUG")]
        void InterpolationDebug(int curAvg, int binIndex, DspVector x, DspVector y, DspVector y2d, DspVector xUpsampled, DspVector yUpsampled, DspVector yUpsampledMax)
        {
            DspVector maxVec = new DspVector(new float[1]);
            maxVec.Stat_Max(y);
            float sweepYMax = ((float[])maxVec.Data)[0];
            float upsampledYMax = ((float[])yUpsampledMax.Data)[0];
            // Debug情報の出力
            if (upsampledYMax > sweepYMax + 5f)
            {
                StringBuilder sb = new StringBuilder();
                string bin = null;
                sb.Append("curAvg=").Append(curAvg).Append(";").Append(Environment.NewLine);
                sb.Append("binIndex=").Append(binIndex).Append(";").Append(Environment.NewLine);
                sb.Append("x=").Append(bin).Append(";").Append(Environment.NewLine);
                sb.Append("y=").Append(bin).Append(";").Append(Environment.NewLine);
                sb.Append("y2d=").Append(bin).Append(";").Append(Environment.NewLine);
                sb.Append("xUpsampled=").Append(bin).Append(";").Append(Environment.NewLine);
                sb.Append("yUpsampled=").Append(bin).Append(";").Append(Environment.NewLine);
                sb.Append("yUpsampledMax=").Append(bin).Append(";").Append(Environment.NewLine);
                sb.Append("plot(x, y, 'o green', xUpsampled, yUpsampled, 'blue');").Append(Environment.NewLine);
                sb.Append("grid on;").Append(Environment.NewLine);
                using (StreamWriter sw = new StreamWriter(@"C:\temp\FFT_time_wise_peak_interp.m", false))
                {
                    sw.WriteLine(sb.ToString());
                }
            }

        }
        /// <summary>
        /// DEBUG-only helper that formats a vector as a bracketed, comma-separated list such as
        /// [1,2.5,3]. It reads from the float segment when present and from the raw data array
        /// otherwise.
        /// </summary>
        [Conditional("DEBUG")]
        void DspVectorToMatlabString(DspVector v, ref string s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < v.Count; i++)
            {
                if (i > 0)
                    sb.Append(",");
                if (v.ArraySegmentFloat != null)
                    sb.Append(v.ArraySegmentFloat[i].ToString());
                else
                    sb.Append(((float[])(object)v.Data)[i].ToString());
            }
            sb.Append("]");
            s = sb.ToString();
        }

        /// <summary>
        /// Peak overwrite and both bleedthru steps also require a Gaussian RBW. In the other cases,
        /// clearing the list keeps locks from an earlier chunk out of those later steps.
        /// </summary>
        void FindSiglocks()
        {
            bool dolocks = m_spec.doLEBleedthru | m_spec.doPeakOverwrite | m_spec.doREBleedthru;
            // no point in running the siglock find if no functions need the data...
            if (dolocks == false || (m_spec.rbwShape != RbwShape.Gaussian))
            {
                m_siglocks.Clear();
                return;
            }
            m_siglockFactory.GenerateSiglocks(m_bins, m_spec, m_siglocks);
        }

        /// <summary>
        /// Passes the accumulated bins and the current siglocks to the peak fixer, together with
        /// the trace that interpolation already filled.
        /// </summary>
        void ApplyPeaks(Spectrum dest, int traceIndex)
        {
            if (m_spec.doPeakOverwrite == false)
                return; // feature off, just return
            if (m_spec.rbwShape != RbwShape.Gaussian)
                return;  // our parameter estimation is Gaussian only.
            m_peakFixer.Execute(m_bins, dest.Y, dest.NumPoints, dest.DetectorMode, m_siglocks, m_chunkM, traceIndex);
        }

        /// <summary>
        /// Uses this chunk's siglocks and runs only when all three conditions hold.
        /// </summary>
        void LeftEdgeBleedthru(Spectrum dest)
        {
            if (m_spec.rbwShape != RbwShape.Gaussian)
                return;
            if (m_chunkM == 1)
                return;     // This only applies to chunks, not full sweeps!!
            if (m_spec.doLEBleedthru == false)
                return;
            m_bleedthru.LeftEdge(m_siglocks, dest.Y, dest.NumPoints, dest.DetectorMode, m_chunkM);
        }

        /// <summary>
        /// Unlike LeftEdgeBleedthru, this uses m_lastSiglocks, the locks of the previous completed
        /// chunk.
        /// </summary>
        void RightEdgeBleedthru(Spectrum dest)
        {
            if (m_spec.rbwShape != RbwShape.Gaussian)
                return;
            if (m_chunkM == 1)
                return;     // This only applies to chunks, not full sweeps!!
            if (m_spec.doREBleedthru == false)
                return;
            m_bleedthru.RightEdge(m_lastSiglocks, dest.Y, dest.NumPoints, dest.DetectorMode, m_chunkM);
        }

        bool FftManualSweepTimeEnabled
        {
            get
            {
                // True when either the global sweep-time rule or the constructor flag enables it;
                // the rule is queried on every read.
                return SweepTimeRule.FftManualSweepTimeEnabled() || _allowFftManualSweepTime;
            }
        }

        /// <summary>
        /// Helper to make allocations convenient and consistent.
        /// </summary>
        protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return m_arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
        }

        #region "IArrayManager
        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }
        #endregion

        #region "Dispose Implementation"
        /// <summary>
        /// Runs only once. The disposing branch unhooks the allocation handler and disposes owned
        /// objects. References are dropped on both paths before the base class runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_arrManObserver != null)
                {
                    // Removing a new delegate instance works because delegate equality compares
                    // target and method.
                    m_arrManObserver.AllocateArraySegments -= new EventHandler(OnAllocateArraySegments);
                    m_arrManObserver.Dispose();
                }
                if (m_dsp != null)
                {
                    m_dsp.Dispose();
                }
                if (m_dsp2 != null)
                {
                    m_dsp2.Dispose();
                }
            }
            m_arrManObserver = null;
            m_interp = null;
            m_siglocks = null;
            m_lastSiglocks = null;
            m_dsp = null;
            m_dsp2 = null;
            m_peakFixer = null;
            m_bleedthru = null;
            m_siglockFactory = null;
            m_windowedCopy = null;
            m_debug = null;

            base.Dispose(disposing);

            m_disposed = true;
        }
        #endregion

    }
}
