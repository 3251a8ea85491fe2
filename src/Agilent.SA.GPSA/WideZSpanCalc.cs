using Agilent.Physics;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.RealTimeSA;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TriggerSource = Agilent.SA.Types.TriggerSource;

namespace Agilent.SA.GPSA
{
    public class WideZSpanCalc : DisposableBase
    {
        #region Variables

        private const double MinBinsPerBucket = 1.0;       // Minimum number of bins per bucket, exact AT
        const double SlicePoints = 1024;                   // Size of a RTSA slice
        const double FallbackAcqTime = 0.00025;            // Last special rule, value half of within min spec

        private RealTimeSARequest _acq;
        private List<Tuple<double, double>> _minAcqTimes;

        private bool _extendedIfbwAvail;
        private double _maxNormalIfbw;

        #endregion

        #region Properties and Events

        public AcqConfig Settings
        {
            get { return _settings; }
        }
        private AcqConfig _settings = new AcqConfig();

        public class AcqConfig
        {
            public double AcqTime;
            public int NumSlices;
            public int BinsPerBucket;
        }

        #endregion

        #region Constructor/Destructor

        public WideZSpanCalc(PhysicsRequestFactory physics, Hashtable pdb)
        {
            if (physics != null)
            {
                _acq = (RealTimeSARequest)physics.ConstructRequest("RealTimeSA");
            }

            // Without this table the list stays empty, and the WBDIF fields keep false and 0
            // because the return comes first.
            var acqTimesTable = pdb["MinRTSAAcquisitionTimes"] as ArrayList;
            _minAcqTimes = new List<Tuple<double, double>>();

            // Find the RTSA set of numbers in the overall database
            if (acqTimesTable == null)
            {
                return;
            }

            foreach (Hashtable ht in acqTimesTable)
            {
                // These might theoretically be FFT as far as config tables are concerned, but they are
                // minima of the time from when the bits are ready
                if ((ActiveResults)(ht["ActiveResults"]) == ActiveResults.StandardFft)
                {
                    // Both values must be boxed doubles, since a boxed int makes this unboxing
                    // cast throw.
                    _minAcqTimes.Add(new Tuple<double, double>((double)ht["MaxIFBWSupported"],
                                                                  (double)ht["MinAcquisitionTime"]));
                }
            }

            // Sort by ascending IFBW so the first match is the smallest one that fits
            _minAcqTimes.Sort((t1, t2) => t1.Item1 > t2.Item1 ? 1 : -1);

            _extendedIfbwAvail = (bool)pdb["WBDIF_ExtendedAvailable"];
            _maxNormalIfbw = PlatformUtils.GetWBDIF_MaxIFBw(pdb);
        }

        public override string ToString()
        {
            return string.Format("Slices:{0} Time:{1} BpB:{2}", _settings.NumSlices, _settings.AcqTime, _settings.BinsPerBucket);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_acq != null)
                {
                    _acq.Dispose();
                    // Nulling the request makes a second Dispose(true) skip it.
                    _acq = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Calculations

        // Calculate the number of samples per bin and slices to get close to desired rate
        public void Calc(double sweepTime, double rbw, int points, double updateInterval)
        {
            // Example: sweepTime 1 s, 1000 points, updateInterval 0.1 s and minimum 0.25 ms give
            // minSlices 1, producedSlices 10, acqTime 0.1 s, 10 slices and 10 bins per bucket.
            // That makes bucketTime 0.1 ms and slice time 1024 × 0.1 ms = 0.1024 s.
            var minAcq = MinAcqTime(rbw);

            // Total bins we need, scaling up
            var totpoints = (int)Math.Ceiling(MinBinsPerBucket * points);

            var timePerBucket = sweepTime / points;
            var minSlices = (int)Math.Ceiling(totpoints / SlicePoints);
            // Aims for one slice per update interval, but no more slices than points and no fewer
            // than needed to hold all points.
            var producedSlices = Math.Max(minSlices, (int)Math.Min(points, Math.Ceiling(sweepTime / updateInterval)));

            // The table minimum beats the requested rate, so a short sweep gets fewer, longer
            // slices.
            var acqTime = Math.Max(minAcq, sweepTime / producedSlices);
            var rtsaslices = (int)Math.Ceiling(sweepTime / acqTime);
            // Flooring 10240 / 1000 = 10.24 to 10 makes a slice span 10.24 buckets, so the stored
            // slice time exceeds sweepTime / slices by 2.4%.
            var binsPerBucket = Math.Max(1, (int)Math.Floor((rtsaslices * SlicePoints) / points));
            var bucketTime = timePerBucket / binsPerBucket;
            var realSliceTime = SlicePoints * bucketTime;

            _settings.BinsPerBucket = binsPerBucket;
            _settings.AcqTime = realSliceTime;
            _settings.NumSlices = rtsaslices;
        }

        internal double MinAcqTime(double rbw)
        {
            // Look for port configuration
            if (_minAcqTimes == null || _minAcqTimes.Count == 0)
            {
                return FallbackAcqTime;
            }

            // Iterate until we find one that is big enough
            return _minAcqTimes.First(tuple => tuple.Item1 >= rbw).Item2;
        }

        public double MinSweepTime(double rbw, double points)
        {
            // Based on min acquisition time for this RBW generate overall sweep time for given number of points
            var acqTime = MinAcqTime(rbw);
            var totpoints = 1 * points;
            // 1000 points take one slice and 1025 take two, each at the minimum time.
            var slices = Math.Ceiling(totpoints / SlicePoints);
            var sweepTime = slices * acqTime;
            return sweepTime;
        }

        public double Quantize(double cf, double rbw, double desiredTime, int points, TriggerSource trigSource, double updateInterval)
        {
            Calc(desiredTime, rbw, points, updateInterval);
            // Requires a non-null factory at construction, because _acq is only created there.
            _acq.ActiveResults = ActiveResults.StandardFft;
            _acq.CenterFrequency = cf;
            // Extended IF flatness is set only when available and rbw exceeds the normal maximum
            // IFBW.
            _acq.ExtendIfFlatness = _extendedIfbwAvail && (rbw > _maxNormalIfbw);
            _acq.IFBW = rbw;
            _acq.IFType = IFTypes.Fft16k;        // Streaming IFBW gives us rational numbers that need tweaking
            _acq.FFTOverlapEnabled = true;
            _acq.ResultsUpdateRate[0] = Settings.AcqTime;
            _acq.ResultsUpdateRate[1] = _acq.ResultsUpdateRate[2] = Settings.AcqTime;   // Don't care about these, still need to preview
            _acq.TriggerSource = PhysicsTypeRules.ToPhysics(trigSource);

            // Let Phys decide the accurate time
            var prevSettings = _acq.PreviewSettings();
            var pvtUpdateRate = prevSettings.ActualResultsUpdateRate;
            // The previewed rate replaces the time Calc chose and can differ from it.
            Settings.AcqTime = pvtUpdateRate;

            // Only place we can find the actual result of the calculations, 
            // end up with slightly shorter sweeps compared to send time.
            var totnominal = (Settings.NumSlices * SlicePoints) / Settings.BinsPerBucket;
            // totnominal counts the buckets covered. With 10 slices and 10 bins per bucket that is
            // 1024, so 1000 points give 0.1024 s × 10 × 1000 / 1024 ≈ 1.0 s.
            var sweepTime = pvtUpdateRate * Settings.NumSlices * (points / totnominal);
            return sweepTime;
        }

        #endregion
    }
}
