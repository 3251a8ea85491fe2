using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Text;

using Agilent.Common.MemoryManager;

using Agilent.SAPhysics.IQPairs;
using Agilent.SA.BackusDsp;
using Agilent.SA.Types;
using Agilent.Physics;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.MAC;
using biv = Agilent.SA.InstInterfaces;
using Agilent.SA.GPSA.Rules;

namespace Agilent.SA.GPSA
{
    public class FftDirective : IDisposable, IArrayManager
    {
        private const double MinChunkSpacing = 1000;
        protected double MaxChunkSpacing;
        private double MaxIFBW;
        private bool MediumIFAvailable;
        /// <summary>
        /// Input lengths below this trigger the automatic IFBW increase in CalculateSampleRate.
        /// </summary>
        private int MinInpLength = MinFftLength;
        private readonly bool _allowFftManualSweepTime;
        /*
         * If InpLength is too small the FFT will not be as good as it should be.
         * To fix it we increase the IFBW until we achieve an input point count
         * larger than MinInpLength.  But we don't have infinite resolution, so there
         * is a maximum IFBW that should not be exceeded.
        */
        protected const int MinFftLength = 32;
        public const int MaxInpLengthNormal = 1000000;
        public const int MaxInpLengthMinimal = 10000;
        public const int MaxInpLengthAuto = 280000;
        public const int SingleChunkSize = 4200000;
        public const int MultiChunkSize = 4200000;
        public const int AutoDynRangeChunkSize = 2100000;
        public const int AutoSpeedChunkSize = 2100000;
        public const int MinimalChunkSize = 64*1024;
        public int m_maxInpLength;
        // Peak sweeps FD-8641 PNA-565
        private const double MinPrefiltBwForSweeps = 5000;
        /// <summary>
        /// The IFBW is kept at least this many RBWs wide.
        /// </summary>
        protected double MinIfbwToRbwRatio = 16;
        protected const double NatBwToChunkSpacingRatio = 1.0;
        protected const double MaxAutoIncreasedIFBW = 7.99e6;
        private double m_hadsActualIFBW;
        private bool m_enableArbitrarySampling;

        // Bwin forced IF
        private bool _useForcedIf;
        private IFTypes _forcedIf = IFTypes.DIFB;
        private bool _allowAdjustedIf = true;

        // For caching — even though we always apply the window to the time
        // domain samples, we cache the frequency domain phase of the window fdom.
        private IFTypes m_lastIf;
        private double m_lastIFBW = -1;
        private double m_lastSpan = -1;
        private int m_lastVideoDec = -1;
        private double m_lastSampleRate = -1;
        private String m_lastSourceParam = "";
        private SweepSpec.DataSourceType m_lastSourceType = SweepSpec.DataSourceType.HadsSimulated;

        // Gaussian windows cache. Multiple slots so the chunk-1 config/calc
        // doesn't obliterate the window for the other chunks.
        internal class GaussianWindow
        {
            private double[] _window;
            private double[] _fdom;
            private double _gain;
            private double _windowAlpha;
            private double _winShapeFactor;


            /// <summary>
            /// Fdom has one extra point beyond the window length. The alpha starts at negative
            /// infinity, so a fresh slot never matches a finite alpha.
            /// </summary>
            public GaussianWindow(int size)
            {
                _window = new double[size];
                _fdom = new double[size + 1];
                _gain = double.NegativeInfinity;
                _windowAlpha = double.NegativeInfinity;
            }


            public double[] Data
            {
                get
                {
                    return _window;
                }
            }


            public double[] Fdom
            {
                get
                {
                    return _fdom;
                }
            }


            public double Alpha
            {
                get
                {
                    return _windowAlpha;
                }
                set
                {
                    _windowAlpha = value;
                }
            }


            public double Gain
            {
                get
                {
                    return _gain;
                }
                set
                {
                    _gain = value;
                }
            }


            public double WindowShapeFactor
            {
                get
                {
                    return _winShapeFactor;
                }
                set
                {
                    _winShapeFactor = value;
                }
            }
        }


        /*
         * Store the generated windows so that we keep them if a new alpha
         * comes along. For a small # of items, this cache class is
         * probably faster than a dictionary anyway...
         */
        internal class WindowCache
        {
            private List<GaussianWindow> _coll;
            private int _workingIndex;


            public WindowCache(int size)
            {
                _coll = new List<GaussianWindow>();
                for (int i = 0; i < size; i++)
                {
                    _coll.Add(new GaussianWindow(256));
                }

                _workingIndex = 0;
            }

            /// <summary>
            /// Returns true with the matching window on a hit. On a miss, it returns false with the
            /// next slot in round-robin order, which the caller must overwrite.
            /// </summary>
            public bool GetWindow(double alpha, out GaussianWindow window)
            {
                foreach (GaussianWindow w in _coll)
                {
                    if (w.Alpha == alpha)
                    {
                        window = w;
                        return true;
                    }
                }

                window = _coll[_workingIndex];
                _workingIndex++;
                if (_workingIndex >= _coll.Count)
                {
                    _workingIndex = 0;
                }

                return false;
            }
        }

        // Window caching. Points vary but alpha doesn't usually.
        WindowCache _windowCache;
        GaussianWindow _windowGauss;

        // Flat
        double[] m_windowFlat;
        double[] m_fdomFlat;

        // The Gaussian process can cause too large a window to be created for a
        // user-desired RBW. In this case, so check if we can widen the window
        // and try again. 0.99 to allow for rounding errors.
        protected const double InvalidWindowAlpha = -200223;

        // Diagnostics stuff
        static TraceSwitch m_debug = new Agilent.SA.Utils.DiagTraceSwitch("FftDirective", "FftDirective");
        /// <summary>
        /// Static, so these extremes are shared by all instances and accumulate across
        /// configurations.
        /// </summary>
        public static double DIAGMaxAlpha = -999;
        public static double DIAGMinAlpha = 999;
        public double m_winShapeFactorGaussNominal = 0;

        RbwShape m_rbwShape;

        double _wbdifMaxBw;
        bool _auxWbdifAvail;

        /* ---- score/scanserver data ---- */
        public float[] m_estimateBuffer = null;

        public ArraySegmentEx<float> m_bins;
        public ArraySegmentEx<float> m_bins2;
        public ArraySegmentEx<float> m_binsWorking;
        private ArraySegmentEx<float> m_binsForFftTimeInterp;

        /* More from FftSpec */
        protected FftSweepSpec m_spec;
        protected FftSegmentFactory m_segmentFactory;
        protected List<FftSweepSpec> m_specList;
        protected List<FilterSegment> m_segments;
        protected int m_totalChunks;
        private Agilent.SA.BackusDsp.DspVector m_dsp;
        protected SweepParms m_config;

        // More from FftStuff
        private PhysicsRequestFactory m_physics;
        private IQPairsRequest m_iqReq;
        private Agilent.SAPhysics.IQPairs.CompleteEventArgs m_iqData;
        private Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest m_emcReq;
        private Agilent.SAPhysics.EMCMonitorSpectrum.CompleteEventArgs m_emcData;
        private Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest m_tdsReq;
        private const string Name = "FftDirective";
        protected HwDataProvider m_hwData;
        private List<FilterSegment> m_noSegments;
        private bool m_previewOnly;
        private readonly FftConfigType m_cfg;
        private IArrayManagerObserverImpl m_arrManObserver;

        /// <summary>
        /// Creates the directive, its physics requests and its buffers.
        /// </summary>
        public FftDirective(
            PhysicsRequestFactory phys,
            Hashtable platformConfig,
            IArrayManagerObserverImpl parentArrManObserver,
            FftConfigType cfg,
            AcquisitionTech tech = AcquisitionTech.Fft,
            bool allowFftManualSweepTime = false)
        {
            m_cfg = cfg;
            this.m_physics = phys;

            // These platform keys are cast directly from the Hashtable, so each must be present
            // with the cast type.
            MediumIFAvailable = (bool)platformConfig["DIFB40MAvailable"];
            MaxIFBW = MaxFftChunkSize(platformConfig);
            // 0.5% above the max IFBW. For example, 40 MHz gives a 40.2 MHz cap on chunk spacing.
            MaxChunkSpacing = (MaxIFBW / NatBwToChunkSpacingRatio) * 1.005; // Add fudge factor to help iqprovider quantization



            m_specList = new List<FftSweepSpec>();
            m_segments = new List<FilterSegment>();
            m_noSegments = new List<FilterSegment>();
            m_segmentFactory = new FftSegmentFactory();
            // Without a parent observer, the directive is preview-only. The bins stay null and are
            // never allocated, and OnAllocateArraySegments runs immediately below.
            if (null != parentArrManObserver)
            {
                // Use this for regular ops
                m_bins = new ArraySegmentEx<float>();
                m_bins2 = new ArraySegmentEx<float>();
                m_binsWorking = new ArraySegmentEx<float>();
                m_binsForFftTimeInterp = new ArraySegmentEx<float>();
                m_previewOnly = false;
            }
            else
            {
                // Functions like sweep TW, support back-door apart from the normal array management system
                m_estimateBuffer = new float[32768];
                m_previewOnly = true;
            }
            m_spec = new FftSweepSpec();
            // ... let spec see shared memory
            m_spec.SetBuffers(m_bins, m_bins2, m_binsWorking, m_binsForFftTimeInterp);

            m_specList.Add(m_spec);

            m_hwData = new HwDataProvider(m_physics);

            m_dsp = new Agilent.SA.BackusDsp.DspVector();

            _windowCache = new WindowCache(4);
            m_windowFlat = new double[256];
            m_fdomFlat = new double[256 + 1];

            if (null != m_physics)
            {
                m_iqReq = (IQPairsRequest)m_physics.ConstructRequest("IQPairs");
                m_iqReq.DataFormat = DataFormat.Complex32;
                m_iqReq.TimeCorrections = OnOff.ON;
                m_iqReq.FilterShape = RBWType.FFT;
                m_iqReq.VideoDecimationMode = AutoManual.MANUAL;
                if (tech == AcquisitionTech.Emc)
                {
                    m_emcReq = (Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)m_physics.ConstructRequest("EMCMonitorSpectrum");
                    m_emcReq.DataFormat = DataFormat.Complex32;
                    m_emcReq.TimeCorrections = OnOff.ON;
                    m_emcReq.FilterShape = RBWType.FFT;
                    m_emcReq.VideoDecimationMode = AutoManual.MANUAL;
                }
                else if (tech == AcquisitionTech.Tds)
                {
                    m_tdsReq = (Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)m_physics.ConstructRequest("EMCTimeDomain");
                    m_tdsReq.DataFormat = DataFormat.Complex32;
                    m_tdsReq.TimeCorrections = OnOff.ON;
                    m_tdsReq.FilterShape = RBWType.FFT;
                    m_tdsReq.VideoDecimationMode = AutoManual.MANUAL;
                }
            }

            _allowFftManualSweepTime = allowFftManualSweepTime;

            _wbdifMaxBw = (double)platformConfig["WBDIFMaxIFBw"];
            _auxWbdifAvail = (bool)platformConfig["AuxWBDIFAvailable"];
			if (null != parentArrManObserver) {
				// Talk to the array manager
				m_arrManObserver = new ArrayManagerObserver();
				m_arrManObserver.AllocateArraySegments += OnAllocateArraySegments;
				m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
			}
			else {
				// No array manager, assume that e.g. Initiate will have locked it down
				OnAllocateArraySegments(this, EventArgs.Empty);
			}
        }
        private void OnAllocateArraySegments(Object sender, EventArgs args) {
            int bufferSize;
            int binsSize;
            int bins2Size;
            // The config type sets both the buffer sizes and m_maxInpLength. The input-length
            // limit is what drives chunk splitting in ConfigureSegment.
            switch (m_cfg) {
                case FftConfigType.Minimal:
                {
                    binsSize = bins2Size = bufferSize = MinimalChunkSize;
                    m_maxInpLength = MaxInpLengthMinimal;
                    break;
                }
                case FftConfigType.Normal:{
                    binsSize = bufferSize = MultiChunkSize;
                    bins2Size = 0;
                    m_maxInpLength = MaxInpLengthNormal;
                    break;
                }
                case FftConfigType.TdSweepAutoMRAD: {
                    binsSize = bins2Size = bufferSize = AutoDynRangeChunkSize;
                    m_maxInpLength = MaxInpLengthAuto;
                    break;
                }
                case FftConfigType.TdSweepAutoSpeed: {
                    binsSize = bins2Size = bufferSize = AutoSpeedChunkSize;
                    m_maxInpLength = MaxInpLengthAuto;
                    break;
                }
                default: {
                    binsSize = bins2Size = bufferSize = MultiChunkSize;
                    m_maxInpLength = MaxInpLengthNormal;
                    break;
                }
            }
            if (!m_previewOnly) {
                // preview segments don't need bins and windows, and can't get the memory for them because we're not on the initiate thread
                if (null == m_spec.freqDomainWindow || m_spec.freqDomainWindow.Length < bufferSize) {
                    m_spec.freqDomainWindow = new float[bufferSize];
                }
                AllocSegment(m_bins, binsSize);
                AllocSegment(m_binsWorking, binsSize);
                if (bins2Size > 0) {
                    AllocSegment(m_bins2, bins2Size);
                }
                else {
                    // Normal mode has no second bin buffer, so the spec receives null for it.
                    m_bins2 = null;
                }
            }
            m_estimateBuffer = new float[32768];

            if (m_cfg == FftConfigType.Normal) {
                if (null == m_spec) {
                    FftSweepSpec spec = new FftSweepSpec();
                    m_specList.Add(spec);
                    m_spec = spec;
                }
                m_spec.doREBleedthru = false;
                m_spec.doLEBleedthru = false;
            }
            if (FftManualSweepTimeEnabled && !m_previewOnly) {
                AllocSegment(m_binsForFftTimeInterp, 16800000);
            }
            if (null != m_spec) {
                m_spec.SetBuffers(m_bins, m_bins2, m_binsWorking, m_binsForFftTimeInterp);
                // The nominal Gaussian shape factor is captured here. ConfigureSegment restores it
                // before every reconfiguration.
                GenerateFdomWindows();
                m_winShapeFactorGaussNominal = m_spec.winShapeFactorGauss;
            }
        }




        /*
         * Dtor
         */
        public void Dispose()
        {
            if (null != m_iqReq)
            {
                m_iqReq.Dispose();
            }

            if (null != m_emcReq)
            {
                m_emcReq.Dispose();
            }

            if (null != m_tdsReq)
            {
                m_tdsReq.Dispose();
            }

            if (m_dsp != null)
            {
                m_dsp.Dispose();
            }

            m_iqReq = null;
            m_emcReq = null;
            m_tdsReq = null;
            m_iqData = null;
            m_emcData = null;
            m_hwData = null;
            m_dsp = null;
            m_spec = null;
        }

        /// <summary>
        /// Frees all large memory resources. To rebuild the data structures,
        /// configure the sweep again.
        /// </summary>
        public void Compact()
        {
            if (m_spec != null)
            {
                // Setting the length to zero makes the next GenerateRbwWindow miss its check and
                // reallocate.
                m_spec.freqDomainWindow = new float[0];
                m_spec.freqDomainWindowLength = 0;
            }
        }

        public void Preallocate()
        {
        }

        #region Configure
        public void Configure(SweepParms dspec, double minAcqTime, double minIFBW)
        {
            double cf = dspec.CenterFrequency, span = dspec.Span;

            m_rbwShape = dspec.RbwShape;

            // Empty the segments first
            List<FilterSegment> noSegments = m_noSegments;
            // The segment list is rebuilt from an always-empty input list.
            FftSegmentFactory.CalculateSegments(noSegments, cf, span, m_segments);
            // setup fft sweep spec chunks, configure.
            double maxWidth = dspec.FftWidth;
            // A width of zero means automatic, which is treated as 25 MHz. The smallest segment
            // limit then applies.
            if (maxWidth == 0)
            {
                // The user selected "optimal"; use 25 MHz.
                maxWidth = 25e6;
            }
            foreach (FilterSegment seg in m_segments)
            {
                // Use the smallest max width over all the segments
                maxWidth = Math.Min(maxWidth, seg.MaxWidth);
            }

            dspec.FftWidth = maxWidth;
            ConfigureSegment(dspec, minAcqTime, minIFBW);

            // Chunk count exposed through FftPerSpan, taken from the single configured spec.
            m_totalChunks = m_spec.fftPerSpan;

            // Preserve the UI setting for peak tracking. Config always sets the default (orig firmware) behavior
            m_spec.doLEBleedthru = m_spec.doPeakOverwrite = m_spec.doREBleedthru = dspec.FftPeakFixes;

            // Compute other segment windows, but get the active segment ready
            SetActiveSegment(0);
        }


        /*
         * Configure this one segment, based on the supplied spec.
         */
        public void ConfigureSegment(SweepParms dspec, double minAcqTime, double minIFBW)
        {
            // At least 1, so that a single data point does not divide by zero. For example, 1001
            // points give 1000 buckets.
            double nbucket = Math.Max(1, dspec.DataAmount - 1);

            m_spec.uncal = false;

            // Just for CalcGaussianRBWWidth...
            m_spec.winShapeFactorGauss = m_winShapeFactorGaussNominal;

            this.m_config = dspec;
            m_spec.cf = dspec.CenterFrequency;
            m_spec.rbw = dspec.ResolutionBW;
            m_spec.span = dspec.Span;
            m_spec.nbuckets = dspec.DataAmount;
            m_spec.requestedWidth = dspec.FftWidth;
            m_spec.useNewMath = dspec.UseNewMath;

            // Firmw: if_score.cpp:if_rangeInit
            // The IFType depends on the span, the InfoBW, rbw, etc Use this
            // only to limit what IF we select.
            m_spec.selectedIf = WhichIf(m_spec);

            // Init windows early so we can calc parms
            if (dspec.RbwShape == RbwShape.Flat)
            {
                m_spec.winShapeFactor3dB = m_spec.winShapeFactorFlat;
            }
            else
            {
                m_spec.windowAlphaGauss = 3.5;
                GenerateFdomWindows();
                m_spec.winShapeFactor3dB = m_spec.winShapeFactorGauss;
            }

            // The actual bandwidth of a bucket
            m_spec.bucketWidth = dspec.Span / nbucket;

            // One more bucket than the span, to cover the outermost buckets. For example, span 10
            // MHz with 1001 points gives 10.01 MHz.
            m_spec.coverageSpan = m_spec.bucketWidth * dspec.DataAmount;

            int fftPerSpan = dspec.FftPerSpan;

            // Each pass sets the chunk count, recomputes the sample rate and input length, and
            // stops once inpLength fits m_maxInpLength. Otherwise it raises fftPerSpan and tries
            // again.
            while (true)
            {
                m_spec.fftPerSpan = fftPerSpan;
                double reqWidth = dspec.FftWidth;
                // For spans above 100 MHz where the requested width equals the span, the width is
                // widened to coverageSpan. Otherwise the extra bucket would force another chunk.
                // For example, span 200 MHz with 1001 points gives coverage 200.2 MHz, and 1 × 200
                // MHz < 200.2 MHz would add a second chunk.
                if (m_spec.span > 100.0e6 && m_spec.span == dspec.FftWidth)
                {
                    reqWidth = m_spec.coverageSpan;
                }
                bool offendNatBwRange = LimitFFTsPerSpan(ref m_spec.fftPerSpan, m_spec.coverageSpan, dspec.ResolutionBW, reqWidth);

                // Compute the sample rate and input length for this number of chunks.
                CalculateSampleRate(dspec, minIFBW);

                // Increase the number of chunks when the input length exceeds the driver limit.
                int inpMarginFromLimit = m_spec.inpLength - m_maxInpLength;
                if (inpMarginFromLimit <= 0)
                {
                    break;
                }
                // This is the loop's other exit. It applies when LimitFFTsPerSpan already had to
                // change the count and adding chunks would make them narrower than
                // MinChunkSpacing. The input length is then clamped to the limit and the result is
                // marked uncal rather than looping further.
                if (offendNatBwRange && m_spec.fftPerSpan * MinChunkSpacing > m_spec.coverageSpan)
                {
                    // The chunk count is already limited; more chunks would be narrower than
                    // the minimum chunk spacing, so clamp the input length and flag uncal.
                    m_spec.uncal = true;
                    m_spec.inpLength = m_maxInpLength;
                    break;
                }
                // Each whole multiple of the driver limit exceeded adds one chunk, rounded up. For
                // example, inpLength 1,300,000 against a limit of 1,000,000 gives a margin of
                // 300,000, ceil(0.3) = 1, so one chunk is added before the next pass.
                int designation = (int)Math.Ceiling((inpMarginFromLimit / (double)m_maxInpLength));
                fftPerSpan = m_spec.fftPerSpan + designation;

            } // while forever

            // compute the actual windowtime from the sample rate and input size, and check if it's odd so we
            // can generate the fdom window
            double windowTime = m_spec.inpLength / m_spec.sampleRate;
            // The ratio of actual to planned window time. inpLength was rounded up and the sample
            // rate is quantized, so it is rarely exactly 1. Only deviations beyond ±0.2% change
            // the window.
            double windowFdiff = windowTime / m_spec.windowTime;
            if (windowFdiff > 1.002 || windowFdiff < 0.998)
            {
                // Adjust the Gaussian window alpha to the actual window time; the flat window is left as is.
                if (dspec.RbwShape != RbwShape.Flat)
                {
                    // The Gaussian alpha is shifted to follow the changed width. For example, a
                    // shape factor of 2.0 with windowFdiff 1.01 gives bw 2.02, a difference of
                    // 0.02, and an alpha increase of 0.02 / 0.243 ≈ 0.082.
                    double bw = m_spec.winShapeFactor3dB * windowFdiff;
                    double bwDiff = bw - m_spec.winShapeFactor3dB;
                    double alphaDiff = bwDiff / 0.243;
                    m_spec.windowAlphaGauss = m_spec.windowAlphaGauss + alphaDiff;
                }
            }

            DIAGMaxAlpha = Math.Max(DIAGMaxAlpha, m_spec.windowAlphaGauss);
            DIAGMinAlpha = Math.Min(DIAGMinAlpha, m_spec.windowAlphaGauss);
            GenerateFdomWindows();

            int fftLength = m_spec.inpLength;
            if (!m_spec.useNewMath) {
                fftLength *= 2;
            }
            // Smallest power of two that is at least fftLength and at least MinFftLength. For
            // example, inpLength 1000 gives 1024 with the new math, or 2048 when old math doubles
            // it to 2000.
            int scoreFftLength = 2;
            while (scoreFftLength < fftLength || scoreFftLength < MinFftLength) {
                // Min FFT size for TD-sweep.
                scoreFftLength *= 2;
            }

            m_spec.fftLength = scoreFftLength;
            m_spec.binWidth = m_spec.sampleRate / m_spec.fftLength;

            // For the Oper bin-length guard-rail conversion
            m_spec.chunkWidth = m_spec.chunkSpacing + (2.0 * m_spec.binWidth);

            double ibw = m_spec.chunkWidth;
            double ibins = ibw / m_spec.binWidth;
            // The usable output bins are the whole FFT for IQ capture and half of it otherwise.
            // outPoints covers the chunk width plus one point.
            double maxBins = m_spec.iqCapture ? m_spec.fftLength : m_spec.fftLength / 2;
            int outPoints = 1 + (int)Math.Ceiling(ibins);
            int outMax = (int)maxBins;

            // For ODD points var
            if ((outPoints % 2) == 0) outPoints += 1;
            if ((outMax % 2) == 0) outMax -= 1;

            if (outPoints > outMax)
            {
                Trace.WriteLineIf(m_debug.TraceWarning, "WARNING outPoints being limited to max", Name);
                outPoints = outMax;
            }

            m_spec.outSpanPerFft = m_spec.binWidth * Math.Max(1, outPoints - 1);
            m_spec.outBinsPerFft = outPoints;

            m_spec.binsPerWinBin = (double)m_spec.fftLength / (double)m_spec.inpLength;

            if (m_previewOnly == false) {
                // No bins when we're using the mgmt system and not (yet) on the initiate thread
                GenerateRbwWindow(dspec.RbwShape);
            }

            // imid uses the fftLength
            m_spec.imid = m_spec.fftLength / 2.0;

            // Score unwrapped this inline. In firmwPort/auto_scoreDoFft
            double outBW = m_spec.span * m_spec.nbuckets / (m_spec.fftPerSpan * nbucket * m_spec.binWidth * 2);
            m_spec.ilower = m_spec.imid - outBW;
            m_spec.iupper = m_spec.imid + outBW;

            m_spec.binsPerBucket = m_spec.bucketWidth / m_spec.binWidth;

            if (m_config.AcquisitionTech != AcquisitionTech.Tds) {
                Agilent.SA.Utils.AssertUtil.DebugAssert("Physics returned a sample rate which cannot achieve the requested IFBW",
                    m_spec.ilower >= 1);
            }

            double windowNeeds;
            if (m_config.GateLengthFftForced && m_config.GateState) {
                windowNeeds = m_config.GateLength;
            }
            else {
                windowNeeds = 0.0f;
            }
            m_spec.numVbwAvgsBeforeDetector = (int)m_hwData.CalcNavg(m_config.ResolutionBW, m_config.VideoBW1);
            double navgWindows;
            if (m_spec.numVbwAvgsBeforeDetector > 1) {
                navgWindows = m_spec.numVbwAvgsBeforeDetector * windowTime;
            }
            else {
                navgWindows = 0.0f;
            }
            double sweepTimeNeeds;
            if (FftManualSweepTimeEnabled && m_config.AcquisitionTech == AcquisitionTech.Fft) {
                sweepTimeNeeds = m_config.SweepTime * Math.Min(1.0, (m_config.ResolutionBW / m_config.Span));
            }
            else {
                sweepTimeNeeds = 0.0f;
            }
            // The acquisition must cover the longest of the window itself, a forced gate length,
            // the VBW averages before the detector, and the manual sweep time share for this
            // RBW/span ratio.
            double acqTime = Math.Max(Math.Max(Math.Max(windowTime, windowNeeds), navgWindows), sweepTimeNeeds);

            // Overlap is used only when manual FFT sweep time stretches the acquisition with at
            // most one detector. Averaging-type detectors also drop overlap when VBW averaging
            // happens before the detector.
            if (acqTime > windowTime && FftManualSweepTimeEnabled
                && m_config.AcquisitionTech == AcquisitionTech.Fft
                && m_config.NumDetectors <= 1) {
                if (m_config.Detector1 == Detector.AVERage || m_config.Detector1 == Detector.NormalMin || m_config.Detector1 == Detector.NormalMax) {
                    // No overlap when VBW averaging is done before the detector
                    if (m_spec.numVbwAvgsBeforeDetector > 1) {
                        m_spec.actualFftOverlapRatio = 0.0f;
                    }
                    else {
                        m_spec.actualFftOverlapRatio = m_config.FftOverlapRatio;
                    }
                }
                else {
                    m_spec.actualFftOverlapRatio = m_config.FftOverlapRatio;
                }
            }
            else {
                m_spec.actualFftOverlapRatio = 0.0f;
            }
            // Overlap shortens the step between windows. averagePasses is 1 when acqTime equals
            // windowTime. For example, acqTime 10 ms, windowTime 1 ms and overlap 0.5 give a 0.5
            // ms step and 1 + ceil(9 / 0.5) = 19 passes.
            double passTime = (1.0 - m_spec.actualFftOverlapRatio) * windowTime;
            m_spec.averagePasses = (1 + (int)Math.Ceiling((acqTime - windowTime) / passTime));

            Agilent.SA.Utils.AssertUtil.DebugAssert(this.GetType().Name + ".ConfigureSegment",
                m_spec.averagePasses >= m_spec.numVbwAvgsBeforeDetector,
                "averagePasses(" + m_spec.averagePasses + ") should be >= numVbwAvgsBeforeDetector("
                + m_spec.numVbwAvgsBeforeDetector + ")");
            // The acquisition time is never below the caller's minAcqTime.
            m_spec.acquisitionTime = Math.Max(acqTime, minAcqTime);
        }


        #endregion
        #region Segment activation
        public void SetActiveSegment(int segmentNumber)
        {
            if (segmentNumber >= m_segments.Count || segmentNumber < 0)
            {
                throw new ArgumentOutOfRangeException("segmentNumber");
            }
            FftSweepSpec newspec = m_specList[segmentNumber];
            // Windows are regenerated only when the active spec actually changes.
            if (m_spec != newspec)
            {
                m_spec = newspec;
                GenerateFdomWindows();
                GenerateRbwWindow(m_rbwShape);
            } // Otherwise nothing needs to be done.
        }
        #endregion
        #region Pre-Configure
        /// <summary>
        /// Calculate an IFBW so that there will be sufficient points to fill at least 1 bin width.
        /// </summary>
        /// <param name="dspec">The desired spec</param>
        /// <param name="minIFBW">The lowest IFBW to use</param>
        protected virtual void CalculateSampleRate(SweepParms dspec, double minIFBW)
        {
            // Iterates up to five times until the sample rate and IFBW settle, adding chunks when
            // the input length exceeds the driver limit.
            double requestedIFBW = minIFBW;
            int chances = 5;
            double nbucket = Math.Max(1, dspec.DataAmount - 1);

            // Setup loop start conditions.
            while (chances > 0)
            {
                // chunkSpacing uses the full coverage (DataAmount buckets), not the span. For
                // example, span 10 MHz, 1001 points and 2 chunks give 10e6 × 1001/1000 / 2 = 5.005
                // MHz.
                m_spec.chunkSpacing =
                    m_spec.span * (dspec.DataAmount / nbucket) / (double)m_spec.fftPerSpan;

                m_spec.spanPerChunk = m_spec.span / (double)m_spec.fftPerSpan;
                m_spec.bucketsPerFft = (double)dspec.DataAmount / (double)m_spec.fftPerSpan;

                // The natural bandwidth follows the chunk spacing.
                requestedIFBW = NatBwToChunkSpacingRatio * m_spec.chunkSpacing;

                // Make sure the IFBW is at least MinIfbwToRbwRatio times the RBW.
                requestedIFBW = Math.Max(requestedIFBW, m_spec.rbw * MinIfbwToRbwRatio);

                // 500 Hz = min HADS BW.
                if (requestedIFBW < 500)
                {
                    requestedIFBW = 500;
                }

                // Limit to the max chunk spacing
                if (requestedIFBW > MaxChunkSpacing)
                {
                    requestedIFBW = MaxChunkSpacing;
                }

                // Incorporate the min IFBW for auto-create-timedom-trace
                requestedIFBW = Math.Max(requestedIFBW, minIFBW);

                m_spec.ifBw = requestedIFBW;
                m_spec.iqCapture = true; // PNA-565
                // The prefilter is 25% wider than the IFBW, and never below MinPrefiltBwForSweeps.
                // For example, an IFBW of 2 kHz gives 2.5 kHz, which is raised to 5 kHz.
                m_spec.prefiltBw = m_spec.ifBw * 1.25;

                // Peak sweeps FD-8641 PNA-565
                if (m_spec.prefiltBw < MinPrefiltBwForSweeps)
                    m_spec.prefiltBw = MinPrefiltBwForSweeps;
                // Need a video (sample) rate for minimum window length. 2048 chosen as a pure-guess starting point.
                bool keepActualIFBW = SetupIfBwDependents();

                // Got output rate. There are 3 criteria:
                //   inpLength ~> minInpLength (passband needs enough info)
                //   inpLength <= maxInpLength (driver limit)
                //   ifbw ~> minimumIFBW       (don't do too-slow of a sweep)
                if (!keepActualIFBW && !m_spec.forceSingleChunk)
                {
                    // inpLength <= maxInpLength is not satisfied, but backoff doesn't work if in "forceSingleChunk"
                    // cause it would reuslt in a ATHP/Store error due to a too big sweep buffer.
                    int inpMarginFromLimit = (int)Math.Max(m_spec.inpLength / m_maxInpLength, 1);
                    m_spec.fftPerSpan += inpMarginFromLimit;
                    chances--;
                }
                else
                {
                    //Output rates here
                    double tempSampleRate;
                    double tempIFBW;
                    if (m_config.AcquisitionTech != AcquisitionTech.Emc) {
                        tempSampleRate = GetSampleRate(m_spec.inpLength, out tempIFBW);
                    }
                    else {
                        tempSampleRate = GetSampleRateEMC(m_spec.inpLength, out tempIFBW);
                    }
                    // Too few input points for a usable FFT. The IFBW is scaled up in proportion,
                    // capped at MaxAutoIncreasedIFBW. For example, IFBW 1 MHz with 16 points needs
                    // 2 MHz. minIFBW carries the raise into the next pass, where requestedIFBW is
                    // rebuilt from scratch.
                    if (m_spec.inpLength < MinInpLength && m_spec.rbw <= m_spec.span && tempIFBW < MaxAutoIncreasedIFBW)
                    {
                        tempIFBW = m_spec.ifBw * MinInpLength / m_spec.inpLength;
                        tempIFBW = Math.Min(MaxAutoIncreasedIFBW, tempIFBW);
                        minIFBW = tempIFBW;                        
                    }

                    // Pretty sure the OVLD check will choke if the sample rate is different in any way.
                    if ((tempSampleRate == m_spec.sampleRate) && (tempIFBW == m_spec.ifBw))
                    {
                        break;
                    }
                    m_spec.sampleRate = tempSampleRate;
                    m_spec.ifBw = tempIFBW;

                    chances--;
                    // loop again.
                }
            }//end of while loop.

            // requestedIFBW is the value from the last pass, before any physics adjustment.
            Agilent.SA.Utils.AssertUtil.DebugAssert("Couldn't achieve requested IFBW with physics", m_spec.ifBw >= requestedIFBW);
        }



        #endregion

        public virtual void Configure(SweepParms dspec)
        {
            Configure(dspec, 0.0, 0.0); // Compute acqTime as analog
        }

        /// <summary>
        /// Calculates properties necessary for window generation.
        /// </summary>
        protected bool SetupIfBwDependents()
        {
            // get actual sample rate for this guess of ifBW.
            double actualIFBW;
            if (m_config.AcquisitionTech != AcquisitionTech.Emc) {
                m_spec.sampleRate = GetSampleRate(2048, out actualIFBW);
            }
            else {
                m_spec.sampleRate = GetSampleRateEMC(2048, out actualIFBW);
            }

            // Compute length.
            m_spec.windowTime = m_spec.winShapeFactor3dB / m_config.ResolutionBW;

            // Always round inp length up, and don't apply extra overlap.
            double len = (m_spec.windowTime * (double)m_spec.sampleRate);
            m_spec.inpLength = (int) Math.Ceiling(len);

            // Ensure the inpLength won't exceed driver max for ridiculously narrow rbw (23100)
            if (m_spec.forceSingleChunk)
            {
                double lenRbw = m_config.ResolutionBW;
                // With a single forced chunk, no chunks can be added. Each doubling of the RBW
                // halves the window, so the loop always ends. The result is marked uncal because
                // the RBW is no longer the user's.
                while (m_spec.inpLength > m_maxInpLength)
                {
                    lenRbw *= 2;
                    m_spec.windowTime = m_spec.winShapeFactor3dB / lenRbw;
                    len = (m_spec.windowTime * (double)m_spec.sampleRate);
                    m_spec.inpLength = (int) Math.Ceiling(len);
                    m_spec.uncal = true;
                }
            }
            return m_spec.inpLength <= m_maxInpLength;
        }


        /*
         * Given the desired # of FFTs in the span, and some properties of
         * that number of FFTs, compute how many FFTs we need to satisfy them.
         * The adjusted count is an output.
         */
        protected bool LimitFFTsPerSpan(ref int fftPerSpan, double covspan,
            double resBw, double fftWidth)
        {
            // Returns true if the chunk count had to be changed to meet the
            // chunk spacing or memory limits.

            bool offendNatBwRange = false;
            int idealFPS = fftPerSpan;
            // The lower bound is set by MaxChunkSpacing and rounded up. The upper bound is set by
            // MinChunkSpacing, rounded down and at least 1. For example, 100 MHz coverage with 1
            // kHz minimum spacing allows at most 100,000 chunks.
            int maxChunksFromChunkSpacing = (int)Math.Ceiling(covspan / MaxChunkSpacing);
            int maxChunksFromChunkSpacing2 = (int)Math.Floor(covspan / MinChunkSpacing);
            if (maxChunksFromChunkSpacing2 < 1) {
                maxChunksFromChunkSpacing2 = 1;
            }

            if (idealFPS < maxChunksFromChunkSpacing) {
                // Must have enough segments to achieve the required chunkSpacing.
                idealFPS = maxChunksFromChunkSpacing;
                offendNatBwRange = true;
            }

            if (!m_spec.useNewMath && !m_spec.forceSingleChunk)
            {
                const double optimalPtsPerRbw = 51.0;

                // The old math needs enough chunks that each covers at most 51,000 RBWs. For
                // example, 100 MHz at a 1 kHz RBW needs ceil(100e6 / 51e6) = 2.
                int maxChunksForMemory = (int)Math.Ceiling(covspan / (resBw * optimalPtsPerRbw * 1000.0));

                if (idealFPS < maxChunksForMemory)
                {
                    // Not enough chunks to span the equation? Set it equal so
                    // no step in points per RBW between chunks.
                    idealFPS = maxChunksForMemory;
                    offendNatBwRange = true;
                }
            }

            // This cap is applied after both minimums, so it wins over them.
            if (idealFPS > maxChunksFromChunkSpacing2)
            {
                // Chunks must not be narrower than the minimum chunk spacing.
                idealFPS = maxChunksFromChunkSpacing2;
                offendNatBwRange = true;
            }

            //The total number of segments to span the entire fft span is based on fft width.

            if (fftWidth > 0.0 && !m_spec.forceSingleChunk)
                {
                    // Add segments until the FFT width covers the span.
                    while (idealFPS * fftWidth < covspan)
                    {
                        idealFPS++;
                    }
                }

            // Send the new information back out through the variable
            fftPerSpan = idealFPS;
            return offendNatBwRange;
        }

        #region Window-related functions

        /*
         * Generate a window used for "measurements", and for calculating
         * output FFT parameters.  The window passed in is the IQ time
         * domain window (generated in CalcWindowTime()).  The fdom
         * window generated is returned.
         */
        protected void GenerateFdomWindows()
        {
            // Caching at this time is still a bit stupid. We'll avoid
            // the main copies when the alpha is the same, but strange
            // cross-product wherein the cache is thrashed by alternating
            // segments slows everything down.
            if (_windowGauss != null && _windowGauss.Alpha == (m_spec.windowAlphaGauss))
            {
                return;
            }

            GaussianWindow window;
            // On a miss, the returned slot is the next round-robin victim and still holds old
            // data. It is filled below, and its Alpha is set only after the data is complete.
            bool found = _windowCache.GetWindow(m_spec.windowAlphaGauss, out window);
            if (found)
            {
                _windowGauss = window;
                m_spec.coherentGainGauss = window.Gain;
                m_spec.winShapeFactorGauss = window.WindowShapeFactor;
                return;
            }

            double[] winData = window.Data;
            m_dsp.SetData(winData);
            m_dsp.Points = winData.Length;
            m_dsp.Delta = 1.0;
            m_dsp.IsComplex = false;
            m_dsp.Create_Line(0, 1);
            m_dsp.Inplace_WindowKaiser(m_spec.windowAlphaGauss * Math.PI,
                WindowCorrType.Denominator);

            // Get the scale factor.
            Agilent.SA.BackusDsp.DspVector mean =
                new Agilent.SA.BackusDsp.DspVector();
            mean.Stat_Mean(m_dsp);
            window.Gain = m_spec.coherentGainGauss = (double)mean.Data.GetValue(0);

            // calc windowShapeFactor3dB
            EstimateBwNdB(winData, 3.0, out m_spec.winShapeFactorGauss, window.Fdom);
            window.WindowShapeFactor = m_spec.winShapeFactorGauss;
            window.Alpha = m_spec.windowAlphaGauss;
            _windowGauss = window;

            // The flat window is only computed once.
            if (m_spec.coherentGainFlat == 0) {
                m_dsp.SetData(m_windowFlat);
                m_dsp.Points = m_windowFlat.Length;
                m_dsp.Delta = 1.0;
                m_dsp.IsComplex = false;
                m_dsp.Create_Line(0, 1);
                m_dsp.Inplace_Window(WindowType.Flat, WindowCorrType.Denominator);
                mean.Stat_Mean(m_dsp);
                m_spec.coherentGainFlat = (double)mean.Data.GetValue(0);
                // calc windowShapeFactor from fdom calc.
                EstimateBwNdB(m_windowFlat, 3.0, out m_spec.winShapeFactorFlat, m_fdomFlat);
            }

            mean.Dispose();
        }

        #endregion

        #region GetSampleRate

        /*
         * Use this function to determine what the sample rate for the acquisition
         * would be, using the current environment.  By environment, I mean all
         * the member variables in this class deriving the sample rate.
         */
        protected virtual double GetSampleRate(int guessPoints, out double actualIFBW)

        {
            // Without physics, the sample rate is taken as 2.5 × IFBW and the IFBW is reported
            // unchanged.
            if (m_physics == null)
            {
                actualIFBW = m_spec.ifBw;
                return m_spec.ifBw * 2.5;
            }

            // A cache hit requires the same IFBW, video decimation, IF and data source, and that
            // the hardware allows the range to be set. The cached rate is then returned without a
            // physics preview.
            if (m_spec.ifBw == m_lastIFBW &&
                m_spec.videoDec == m_lastVideoDec &&
                m_lastIf == m_spec.selectedIf &&
                m_lastSourceParam == m_config.DataSourceParam &&
                m_lastSourceType == m_config.DataSourceType &&
                Agilent.SA.Utils.IoUtils.HwRxCFreqAndPwrRangeSettable() == true)
            {
                actualIFBW = m_spec.ifBw;
                return m_lastSampleRate;
            }

            m_iqData = null;
            m_iqReq.CenterFrequency = m_spec.cf;

            m_iqReq.ArbitrarySampleRate = m_enableArbitrarySampling;
            m_iqReq.AcquisitionPoints = guessPoints;
            m_iqReq.IFBW = m_spec.ifBw;
            m_iqReq.PreFilterBW = m_spec.prefiltBw;
            m_iqReq.VideoDecimation = m_spec.videoDec;
            m_iqReq.IFType = m_spec.selectedIf;
            // Wide IF mode is requested only above 140 MHz IFBW.
            m_iqReq.IFWideMax = m_spec.ifBw > 140e6;

            if (m_enableArbitrarySampling && Agilent.SA.Utils.IoUtils.IsArbitrarySampleRateSupported)
            {
                m_iqReq.SampleTime = 0;
            }


            switch (m_config.DataSourceType)
            {
                case SweepSpec.DataSourceType.HadsSimulated:
                    m_iqReq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.SIMULATION;
                    m_iqReq.DataSourceSimulationType = Agilent.Physics.DataSource.SimulationType.SAID;
                    break;
                case SweepSpec.DataSourceType.HadsDirect:
                    m_iqReq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.LOCAL_PCIE;
                    break;
                case SweepSpec.DataSourceType.HadsViLan:
                    m_iqReq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.REMOTE_VILAN;
                    m_iqReq.DataSourceLocation = m_config.DataSourceParam;
                    break;
            }

            m_iqData = m_iqReq.PreviewSettings();
            // A zero sample interval is asserted with the physics messages attached.
            if (m_iqData.SampleInterval == 0)
            {
                Agilent.Physics.PhysicsInformation[] info = m_iqData.ResultInformation;
                StringBuilder sb = new StringBuilder();
                foreach (PhysicsInformation pi in info)
                {
                    sb.AppendLine(pi.Number + " " + pi.Text);
                }
                Agilent.SA.Utils.AssertUtil.DebugAssert("FftDirective.GetSampleRate",
                    m_iqData.SampleInterval != 0.0,
                    "IQ preview settings returned a sample interval of zero", sb.ToString());
            }

            double samplingRate = 1.0 / m_iqData.SampleInterval;

            // Cache output so when we add other acquisition methods like EMC the IQ cache is maintained.
            m_lastIFBW = m_spec.ifBw;
            m_lastVideoDec = m_spec.videoDec;
            m_lastSampleRate = samplingRate;
            m_lastSourceParam = m_config.DataSourceParam;
            m_lastSourceType = m_config.DataSourceType;
            m_lastIf = m_spec.selectedIf;
            //For assert about actual ifbw, because the sample rate can be too low to achieve the required ifbw
            actualIFBW = m_iqData.ActualIFBW;
            m_hadsActualIFBW = m_iqData.ActualIFBW;

            return samplingRate;
        }

        protected virtual double GetSampleRateEMC(int guessPoints, out double actualIFBW)
        {
            if (m_physics == null)
            {
                actualIFBW = m_spec.ifBw;
                return m_spec.ifBw * 2.5;
            }

            // This shares the last-value fields with GetSampleRate, but stores MeterRBW in
            // m_lastIFBW. Alternating between the two methods therefore usually forces a fresh
            // preview.
            if (m_config.MeterRBW == m_lastIFBW &&
                m_config.Span == m_lastSpan &&
                m_spec.videoDec == m_lastVideoDec &&
                m_lastIf == m_spec.selectedIf &&
                m_lastSourceParam == m_config.DataSourceParam &&
                m_lastSourceType == m_config.DataSourceType)
            {
                actualIFBW = m_spec.ifBw;
                return m_lastSampleRate;
            }
            m_emcData = null;
            m_emcReq.AcquisitionPoints = guessPoints;

            m_emcReq.IFBW = 0;
            m_emcReq.IFType = IFTypes.DirectConversion;

            // Four bins per RBW. For example, MeterRBW 9 kHz and span 50 kHz give 2250 Hz bins.
            // The span is raised to 10 × RBW = 90 kHz and then to 112.5 kHz with padding, which is
            // 50 bins, so the FFT size is 64.
            int binsPerRBW = 4;
            double binSpacing = m_config.MeterRBW / (double)binsPerRBW;

            m_emcReq.RBW = m_config.MeterRBW;
            m_emcReq.NumberOfBinsPerRBW = binsPerRBW;
            m_emcReq.PercentOverlap = 87.5;

            // FFT length is bins / span.
            const double resBWLSLSpan = 10.0;
            const double natBWPadding = 1.25;
            double betterLookingSpan = Math.Max(m_config.Span, resBWLSLSpan * m_config.MeterRBW);
            double noMoreThanSpan = betterLookingSpan * natBWPadding;
            double nBins = noMoreThanSpan / binSpacing;
            m_emcReq.FFTSize = MinPowerOfTwo(nBins);

            m_emcReq.PreFilterBW = m_spec.prefiltBw;
            m_emcReq.VideoDecimation = m_spec.videoDec;
            m_emcReq.IFType = m_spec.selectedIf;
            m_emcReq.CenterFrequency = m_spec.cf;

            switch (m_config.DataSourceType)
            {
                case SweepSpec.DataSourceType.HadsSimulated:
                    m_emcReq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.SIMULATION;
                    m_emcReq.DataSourceSimulationType = Agilent.Physics.DataSource.SimulationType.SAID;
                    break;
                case SweepSpec.DataSourceType.HadsDirect:
                    m_emcReq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.LOCAL_PCIE;
                    break;
                case SweepSpec.DataSourceType.HadsViLan:
                    m_emcReq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.REMOTE_VILAN;
                    m_emcReq.DataSourceLocation = m_config.DataSourceParam;
                    break;
            }

            m_emcData = m_emcReq.PreviewSettings();
            if (m_emcData.SampleInterval == 0)
            {
                Agilent.Physics.PhysicsInformation[] info = m_emcData.ResultInformation;
                StringBuilder sb = new StringBuilder();
                foreach (PhysicsInformation pi in info)
                {
                    sb.AppendLine(pi.Number + " " + pi.Text);
                }
                Agilent.SA.Utils.AssertUtil.DebugAssert("FftDirective.GetSampleRate",
                    m_emcData.SampleInterval != 0.0,
                    "IQ preview settings returned a sample interval of zero", sb.ToString());
            }

            double samplingRate = 1.0 / m_emcData.SampleInterval;
            // Cache output so when we add other acquisition methods like EMC the IQ cache is maintained.
            m_lastIFBW = m_config.MeterRBW;
            m_lastSpan = m_config.Span;
            m_lastVideoDec = m_spec.videoDec;
            m_lastSampleRate = samplingRate;
            m_lastSourceParam = m_config.DataSourceParam;
            m_lastSourceType = m_config.DataSourceType;
            m_lastIf = m_spec.selectedIf;
            //For assert about actual ifbw, because the sample rate can be too low to achieve the required ifbw
            actualIFBW = m_emcData.ActualIFBW;

            return samplingRate;
        }
        #endregion
        #region Acquisition related functions
        public virtual int OptimalFftSize(double availableBw, double binSpacing)
        {
            // The smallest power of two covering 1.25 × bandwidth, capped at 1024. For example, 1
            // MHz at 10 kHz spacing gives 125, so 128.
            double ffkmax = Math.Log((1.25 * availableBw) / binSpacing, 2);
            int l2 = (int)Math.Pow(2, Math.Ceiling(ffkmax));
            //make sure not to exceed max possible runtime constraint
            return l2 <= 1024 ? l2 : 1024;
        }

        public virtual int MaxFftSize(double feldsparRate, double oversamplingRate, double availableBw, double binSpacing)
        {
            // Rounds down instead, so the FFT never exceeds the rate divided by oversampling and
            // spacing. It is capped at 1024.
            double ffkmax = Math.Log(feldsparRate / (oversamplingRate * binSpacing), 2);
            int l2 = (int)Math.Pow(2, Math.Floor(ffkmax));
            //make sure not to exceed max possible runtime constraint
            return l2 <= 1024 ? l2 : 1024;
        }

        public virtual int MinPowerOfTwo(double target)
        {
            int aReturn; //MinFftLength seems to have to be the min to avoid issues in FPGA
            // Starts at 32 and doubles until the target is reached, capped at 1024. For example,
            // 50 gives 64, any target up to 32 gives 32, and 3000 gives 1024.
            aReturn = MinFftLength;

            while (aReturn < target)
            {
                aReturn <<= 1;
            }

            return aReturn > 1024 ? 1024 : aReturn;
        }
        #endregion
        #region IF selection

        /*
         * Calculates the IF.
         */
        public IFTypes WhichIf(FftSweepSpec spec)
        {
            // A forced IF bypasses all the rules below.
            if (_useForcedIf) {
                return _forcedIf;
            }

            double width = spec.requestedWidth;
            if (width > 40e6)
            {
                // A wide request over a narrow span may still use the medium IF when the span/RBW
                // ratio is small. For example, 30 MHz at 10 kHz gives 3000 < 8333, so DIFB.
                if (spec.span <= 40e6 && _allowAdjustedIf && MediumIFAvailable)
                {
                    double rbwFactor = spec.span / spec.rbw;
                    if (rbwFactor < 8333.0)
                    {
                        // This checks for the skinny RBW situation FD-8549
                        // This also allows for narrowed chunks.
                        return IFTypes.DIFB;
                    }
                }

                if (width > _wbdifMaxBw)
                {
                    // Above the WBDIF limit, WBDIF is still used if the span fits within it, or if
                    // the span is under 40 MHz. Otherwise the aux WBDIF is used.
                    if ((spec.span <= _wbdifMaxBw && _allowAdjustedIf) || spec.span < 40e6)
                    {
                        return IFTypes.WBDIF;
                    }
                    else
                    {
                        // aux is not using adjusted IF
                        Agilent.SA.Utils.AssertUtil.DebugAssert("AuxWBDIF not available", _auxWbdifAvail);
                        return IFTypes.AuxWBDIF;
                    }
                }
                else
                {
                    return IFTypes.WBDIF;
                }
            }
            else if (width > 25e6)
            {
                if (MediumIFAvailable)
                {
                    return IFTypes.DIFB;
                }
                return IFTypes.WBDIF;
            }
            return IFTypes.DIFA;
        }
        #endregion
        #region Window EstimateBwNdB Firmware port Functions

        /*
         * Port of firmware code (estimateBwNdB --  estBw.c). EstimateBwNdB
         * computes the width of the window specified. In order to do this
         * it calculates the frequency domain phase of the window by taking
         * an FFT.
         */
        private void EstimateBwNdB(double[] win, double ndB, out double bwInWindowBins, double[] shapeVec)
        {
            int inPts = win.Length;
            // Power ratio for the level. 3 dB gives 10^-0.3 ≈ 0.501.
            double magsquLev = Math.Pow(10.0, (ndB / -10.0));
            const int FFTOUT = 16384; //FFTOUTPOINTS

            // The window is zero-padded to 16384 points, so each output bin is inPts/16384 window
            // bins. That is 1/64 for a 256-point window.
            double outQResln = ((double)inPts) / ((double)FFTOUT);

            // Set our own buffer
            m_dsp.SetData(m_estimateBuffer);
            m_dsp.IsComplex = false;
            m_dsp.Points = win.Length;
            for (int i = 0; i < win.Length; i++)
                m_estimateBuffer[i] = (float)win[i];

            m_dsp.Inplace_RealToComplex();
            m_dsp.Inplace_ZeroPad2(FFTOUT, ZeroPadType.Right);
            m_dsp.Inplace_FFT(DirectionType.Forward);
            m_dsp.Inplace_MagnitudeSquared();

            // If we don't normalize, the statistics can all be overwritten if -99.5 dB is compared
            NormalizeToPeak(m_dsp);

            int bwInOutputBins = 0;
            // Finds the first bin below the level on the positive side. The crossing is linearly
            // interpolated between that bin and the one before it.
            for (int i = 0; i < FFTOUT; i++)
            {
                if (m_estimateBuffer[i] < magsquLev)
                {
                    bwInOutputBins = i;
                    break;
                }
            }
            // If no bin falls below the level, or the first bin already does, this throws.
            if (bwInOutputBins != 0)
            {
                double estMagsLo = m_estimateBuffer[bwInOutputBins - 1];
                double estMagsHi = m_estimateBuffer[bwInOutputBins];
                double mildCompressionSlope = ((estMagsLo - magsquLev) / (estMagsLo - estMagsHi));
                double estMagsLowBin = (double)(bwInOutputBins - 1);
                double estMagsHighBin = (double)(bwInOutputBins);
                double m = estMagsLowBin + (estMagsHighBin - estMagsLowBin) * mildCompressionSlope;
                // The factor 2 makes the width two-sided. For example, a crossing at output bin
                // 64.5 of a 256-point window gives (1/64) × 2 × 64.5 ≈ 2.02 window bins.
                bwInWindowBins = outQResln * 2 * m;
            }
            else
            {
                bwInWindowBins = 0.0;
                throw new ApplicationException("estBw() ERROR, cannot find magsquLev");
            }
            if (shapeVec != null)
            {
                int fdomOutN;

                // Scale the output so that the shape vector is normalized with the first point = 1
                if (m_estimateBuffer[0] != 1.0)
                {
                    double k = (1.0 / m_estimateBuffer[0]);
                    m_dsp.Inplace_Scale(k);
                }

                fdomOutN = shapeVec.Length;
                if (fdomOutN <= FFTOUT)
                {
                    for (int i = 0; i < fdomOutN; i++)
                    {
                        shapeVec[i] = m_estimateBuffer[i];
                    }
                }
            }
        }


        protected void GenerateRbwWindow(RbwShape newShape)
        {
            // Just in case.
            int newWindowLength = m_spec.fftLength * 2;
            // Regeneration is skipped only when both the length and the shape match the cached
            // ones.
            if (m_spec.freqDomainWindowLength == newWindowLength && newShape == m_spec.rbwShape)
            {
                return;
            }

            if (m_spec.freqDomainWindow.Length < newWindowLength) {
                m_spec.freqDomainWindow = new float[newWindowLength];
            }

            m_spec.freqDomainWindowLength = newWindowLength;
            m_dsp.SetData(m_spec.freqDomainWindow);
            m_dsp.IsComplex = false;
            m_dsp.Points = newWindowLength / 2;
            m_dsp.Create_Line(0, 1);
            m_spec.coherentGain = (newShape == RbwShape.Flat) ? m_spec.coherentGainFlat : m_spec.coherentGainGauss;
            m_spec.rbwShape = newShape;
            // Gauss3dB is treated as Gaussian for the window itself.
            if (m_spec.rbwShape == RbwShape.Gauss3dB) {
                m_spec.rbwShape = RbwShape.Gaussian;
            }
            m_spec.ApplyRbwWindow(m_dsp, false);
            m_dsp.Inplace_RealToComplex();
            m_dsp.Inplace_FFT(DirectionType.Forward);
            m_dsp.Inplace_MagnitudeSquared();
        }

        /*
         * normalize the input vector to the highest peak = 0 dBV
         */
        private static void NormalizeToPeak(Agilent.SA.BackusDsp.DspVector dsp)
        {
            Agilent.SA.BackusDsp.DspVector copy =
                new Agilent.SA.BackusDsp.DspVector();

            // On the SG and LSy the dsp array may not exist when the exception first comes up
            if (dsp.Data != null) {
                if (dsp.Data.GetType() == typeof(double[]))
                    copy.SetData(new double[1]);
                if (dsp.Data.GetType() == typeof(float[]))
                    copy.SetData(new float[1]);
            }
            copy.Stat_Max(dsp);
            double peak = Convert.ToDouble(copy.Data.GetValue(0));

            // Scaled so the peak becomes 1. EstimateBwNdB compares against absolute power levels,
            // so this must happen first.
            if (peak != 1.0) {
                double scaleFactor = 1.0 / peak;
                dsp.Inplace_Scale(scaleFactor);
            }
            copy.Dispose();
            copy = null;
        }

        #endregion

        #region Static helpers
        /// <summary>
        /// Reads the largest info bandwidth allowed for an FFT sweep from the platform database.
        /// </summary>
        /// <param name="platformDb">The platform database</param>
        /// <returns>The max info bandwidth for FFT sweeps</returns>
        public static double MaxFftChunkSize(Hashtable platformDb)
        {
            double maxBw = platformDb.SafeGet<double>("MaxInfoBWForFftSweep");
            return maxBw;
        }
        #endregion

        #region Accessors / Small arbitration
        public int FftPerSpan
        {
            get
            {
                return m_totalChunks;
            }
        }

        /// <summary>
        /// Applies only to the currently active spec.
        /// </summary>
        public bool ForceSingleChunk
        {
            get
            {
                return m_spec.forceSingleChunk;
            }
            set
            {
                m_spec.forceSingleChunk = value;
            }
        }

        public double SampleRate
        {
            get
            {
                return m_spec.sampleRate;
            }
        }

        public double PrefiltBW
        {
            get
            {
                return m_spec.prefiltBw;
            }
        }

        public double IFBW
        {
            get
            {
                return m_spec.ifBw;
            }
        }

        public bool EnableArbitrarySampling
        {
            get
            {
                return m_enableArbitrarySampling;
            }
            set
            {
                m_enableArbitrarySampling = value;
            }
        }

        public bool AllowAdjustedIF
        {
            get
            {
                return _allowAdjustedIf;
            }
            set
            {
                _allowAdjustedIf = value;
            }
        }

        public double HadsActualIFBW
        {
            get
            {
                return m_hadsActualIFBW;
            }
        }

        public IFTypes SelectedIF
        {
            get
            {
                return m_spec.selectedIf;
            }
        }

        public int VideoDec
        {
            get
            {
                return m_spec.videoDec;
            }
            set
            {
                m_spec.videoDec = value;
                // Assigning a decimation always puts the IQ request back into manual mode.
                if (m_iqReq != null)
                {
                    m_iqReq.VideoDecimationMode = AutoManual.MANUAL;
                }
            }
        }

        public int InpLength
        {
            get
            {
                return m_spec.inpLength;
            }
        }

        public double Acqtime
        {
            get
            {
                return m_spec.acquisitionTime;
            }
        }

        public bool Uncal
        {
            get
            {
                return m_spec.uncal;
            }
        }

        public FftSweepSpec Spec
        {
            get
            {
                return m_spec;
            }
            set
            {
                m_spec = value;
            }
        }

        public int NumSegments
        {
            get
            {
                return m_specList.Count;
            }
        }

        public bool DoLEBleedthru
        {
            get
            {
                return m_spec.doLEBleedthru;
            }
            set
            {
                m_spec.doLEBleedthru = value;
            }
        }

        public bool DoREBleedthru
        {
            get
            {
                return m_spec.doREBleedthru;
            }
            set
            {
                m_spec.doREBleedthru = value;
            }
        }

        public bool DoPeakOverwrite
        {
            get
            {
                return m_spec.doPeakOverwrite;
            }
            set
            {
                m_spec.doPeakOverwrite = value;
            }
        }

        public bool DoWindowedIqCopy
        {
            get
            {
                return m_spec.doWindowedIqCopy;
            }
            set
            {
                m_spec.doWindowedIqCopy = value;
            }
        }

        public double MaxChunkSize
        {
            get
            {
                return MaxIFBW;
            }
        }

        private bool FftManualSweepTimeEnabled
        {
            get
            {
                return SweepTimeRule.FftManualSweepTimeEnabled() || _allowFftManualSweepTime;
            }
        }

        #endregion
        /// <summary>
        /// Only valid when constructed with a parent observer, because m_arrManObserver is created
        /// only then.
        /// </summary>
        protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength) {
            return m_arrManObserver.AllocSegment(segmentToAllocate, maxLength);
        }

        // Part of IArrayManager
		public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
		{
			m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
		}

        // Part of IArrayManager
        public void RemoveParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            m_arrManObserver.RemoveParentArrayManagerObserver(parentArrManObserver);
        }
    }
}
