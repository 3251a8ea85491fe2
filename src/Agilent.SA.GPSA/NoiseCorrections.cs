/*
 * Predicts the noise floor for the current sweep settings and removes its contribution from
 * measured spectra. Update compares the sweep parameters with those last pushed to the DANLBuckets
 * physics request. It recomputes only when something changed, when a reallocation marked the data
 * dirty, or when forced: it copies the returned per-trace noise into _predictedNoise and
 * recomputes per-detector excursions through AutoPeakCriteria. Apply then chooses a correction
 * curve from detector, averaging type and the EMIMS, noise-figure and adaptive flags, and rewrites
 * Y values in place, sometimes writing a per-bucket noiseFactor as well. Apply depends on _parms,
 * _valid and the noise cached by an earlier Update; with no physics factory the object simulates a
 * flat noise floor.
 */
using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.DANLBuckets;
using Agilent.Physics;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Holds the predicted-noise segments (up to three traces plus one shared noiseFactor segment)
    /// whose storage is handed out by an array-manager observer, so the segments stay empty until
    /// that observer raises its allocation event.
    /// </summary>
    public class NoiseCorrections : IArrayManager
    {
        /// <summary>
        /// The log and linear compensation curves share the form correction = -a·10^(b·x), where x
        /// is dB of reading above predicted noise. At x = 0 the magnitude is a, and it decays
        /// toward 0 as x grows because b is negative; e.g. log at x = 3 gives 10.42·10^(-0.999) ≈
        /// 1.04 dB.
        /// </summary>
        const double _alin = 10.22;
        const double _blin = -0.145;

        const double _alog = 10.42;
        const double _blog = -0.333;

        const double _aDepthFact = 0.5;

        // These are the best values.
        const double _mFullP = 12.0;
        /// <summary>
        /// Together with _mFullP these set the full correction depth in dB for the power, log and
        /// linear curves; the corner values below are derived from them.
        /// </summary>
        const double _mFullL = 10.0;
        const double _mFullV = 10.0;

        /// <summary>
        /// Each is the x at which the matching compensation function equals minus its full depth.
        /// They depend only on constants, so every constructor call writes the same values.
        /// </summary>
        private static double _cP;
        private static double _cL;
        private static double _cV;

        /// <summary>
        /// Exact power subtraction in dB: a reading p dB above noise keeps 10·log10(10^(p/10) - 1)
        /// dB after the noise power is removed, and the correction is that minus p. E.g. p = 3
        /// gives about -3.02 dB and p = 10 gives about -0.46 dB; for p ≤ 0 the log argument is not
        /// positive, so callers must pass p &gt; 0.
        /// </summary>
        private static Func<double, double> _compFuncPow = p => 10*Math.Log10(Math.Pow(10, p / 10) - 1) - p;
        /// <summary>
        /// Decreasing-magnitude curves used for log and voltage averaging; both tend to 0 as p
        /// grows and equal -a at p = 0.
        /// </summary>
        private static Func<double, double> _compFuncLog = p => -_alog*Math.Pow(10, _blog*p);
        private static Func<double, double> _compFuncLin = p => -_alin*Math.Pow(10, _blin*p);

        /// <summary>
        /// Set when the segments are reallocated, so the next Update recomputes even if the sweep
        /// parameters are unchanged; cleared only after physics data has been copied successfully.
        /// </summary>
        private bool _isNoiseDataDirtyDueToRealloc;

        /// <summary>
        /// maxDataAmount is the capacity given to each segment when the observer allocates storage;
        /// the segments are created empty here.
        /// </summary>
        public NoiseCorrections(Physics.PhysicsRequestFactory phys, IArrayManagerObserver parentArrManObserver, int maxDataAmount = 40001)
        {
            // Without a physics factory there is no request or AutoPeakCriteria, so Update takes
            // the simulated path and fills fake noise.
            if (phys == null)
            {
                Simulate = true;
            }
            else
            {
                _req = (DANLBucketsRequest)phys.ConstructRequest("DANLBuckets");

                HwDataProvider hwProv = new HwDataProvider(phys);
                _peak = new AutoPeakCriteria(hwProv);
                // Keeps the criteria object's realloc behaviour in step with this object's flag,
                // which starts as true.
                _peak.AlwaysReallocOnResize = _forceCorrectLength;
            }

            _maxDataAmount = maxDataAmount;

            // One predicted-noise segment per possible simultaneous trace, whether or not the
            // sweep uses all of them.
            _predictedNoise = new ArraySegmentEx<float>[MaxTraces];
            for (int i = 0; i < _predictedNoise.Length; i++)
            {
                _predictedNoise[i] = new ArraySegmentEx<float>();
            }

            // With _mFullP = 12 this gives 10^-1.2 ≈ 0.0631, so _cP = -10·log10(0.9369) ≈ 0.283
            // dB, and _compFuncPow(0.283) ≈ -12.
            _cP = -10.0 * Math.Log10(1 - Math.Pow(10, -_mFullP / 10.0));
            // Solves -_alog·10^(_blog·x) = -10, giving _cL ≈ 0.0537; the next line gives _cV ≈
            // 0.0652 the same way.
            _cL = Math.Log10(_mFullL / _alog) / _blog;
            _cV = Math.Log10(_mFullV / _alin) / _blin;

            // Registers for reallocation notices before linking to the parent observer, so an
            // allocation started through the parent reaches this handler.
            _arrManObserver = new ArrayManagerObserver();
            _arrManObserver.AllocateArraySegments += OnAllocateArraySegments;
            _arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }

        /// <summary>
        /// Reallocation discards the old noise values, so the dirty flag is raised before storage
        /// is replaced and the next Update will refill it.
        /// </summary>
        private void OnAllocateArraySegments(object sender, EventArgs args)
        {
            _isNoiseDataDirtyDueToRealloc = true;
            for (int i = 0; i < MaxTraces; i++)
                AllocSegment(_predictedNoise[i], _maxDataAmount);

            AllocSegment(_noiseFactor, _maxDataAmount);
        }

        /// <summary>
        /// Releases the physics request; a simulated instance has no request.
        /// </summary>
        public void Dispose()
        {
            _req.Dispose();
            _req = null;
        }

        #region Accessors
        /// <summary>
        /// Defaults to _mFullP and is forwarded to the Spectrum overloads of Apply and to
        /// Apply_EMIMS.
        /// </summary>
        public double NoiseCorrectionLimit
        {
            get { return _noiseCorrectionLimit; }
            set { _noiseCorrectionLimit = value; }
        }

        /// <summary>
        /// Overwritten from SweepParms on each recomputing Update; CompareSpec compares it to the
        /// parameters, so setting it directly makes the next Update recompute.
        /// </summary>
        public bool IsNoiseFigure
        {
            get { return _noiseFigure; }
            set { _noiseFigure = value; }
        }

        public bool IsEMIMS
        {
            get { return _EMIMS; }
            set { _EMIMS = value; }
        }

        /// <summary>
        /// Selects the adaptive variant of every correction curve; like IsNoiseFigure it is
        /// compared and then overwritten by Update.
        /// </summary>
        public bool AdaptiveNfe
        {
            get { return _adaptiveNfe; }
            set { _adaptiveNfe = value; }
        }

        /// <summary>
        /// For simulate constructor, this object is valid after the first Update().
        /// </summary>
        public bool Valid
        {
            get { return _valid; }
        }

        /// <summary>
        /// Set by the constructor when no physics factory is given; in this mode Update skips the
        /// change check and the physics call.
        /// </summary>
        public bool Simulate { get; set; }

        /// <summary>
        /// Improves performance over having NoiseCorrections always reallocate when length changes
        /// </summary>
        public int DataAmountOverride
        {
            get { return _dataAmountOverride; }
            set { _dataAmountOverride = value; }
        }

        /// <summary>
        /// Added to every predicted-noise value before comparison with the data, shifting the noise
        /// floor by this many dB; Update replaces it on each call with RF input on.
        /// </summary>
        public float ExternalAmpGain
        {
            get { return _extAmpGain; }
            set { _extAmpGain = value; }
        }

        #endregion

        /// <summary>
        /// Delegates to the observer, which keeps ownership of the storage behind the segment.
        /// </summary>
        protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return _arrManObserver.AllocSegment(segmentToAllocate, maxLength);
        }

        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            _arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }

        /// <summary>
        /// An RBW of -1 will not match a real resolution bandwidth, so CompareSpec reports a change
        /// and the next Update re-queries physics.
        /// </summary>
        public void Invalidate()
        {
            _req.RBW = -1;
        }

        /// <summary>
        /// Updates prediected noise and secondary excursions. Does nothing if the parms are the same as the most recent update.
        /// </summary>
        /// <param name="force">Forces noise and excursion updates to happen even if the parms are the same</param>
        public void Update(SweepParms s, bool force, float externalGainInData = 0)
        {
            // Logs the incoming parameters before any early return, so rejected updates are also
            // recorded.
            InstrumentEventLogger.SendObjToXRayIfLogging(s, "NoiseCorrections.Update");

            // With the RF input off no correction is possible; the method leaves the previously
            // cached noise and excursions untouched.
            _valid = s.SAInputOutputs.RFSignalInput != RFSignalInput.InputOff;
            if (!_valid) return;

            // Applied even when the rest of the update is skipped, so a gain change alone takes
            // effect without a physics call.
            _extAmpGain = externalGainInData;

            // The change check is skipped in simulate mode because there is no request whose
            // fields could be compared.
            if(!force && !Simulate)
            {
                bool different = CompareSpec(s);
                if (!different && !_isNoiseDataDirtyDueToRealloc)
                    return;
            }

            // Stored before any work so Apply sees the parameters that produced the cached noise.
            _parms = s;

            // Segments are resized to the new data amount before either fill path writes into
            // them.
            ResizeSegments(s);

            if (Simulate)
            {
                MakeFakeData(s);
            }
            else
            {
                // The request must carry the new settings before PreviewSettings runs; the mode
                // flags are copied after CompareSpec, which compared the old values.
                SyncRequestParms(s);
                _noiseFigure = s.NoiseCorrectionsAlt;
                _EMIMS = s.NoiseCorrectionsEMIMS;
                _adaptiveNfe = s.NoiseCorrectionsAdaptive;

                // The preview result is handled synchronously through PhysicsComplete, which sets
                // _valid and fills the noise segments.
                var phyRes = _req.PreviewSettings();
                PhysicsComplete(this, phyRes);
                // Excursions are recomputed only on the physics path, so in simulate mode they
                // keep their previous values.
                UpdateExcursions(s);
            }
        }

        /// <summary>
        /// Fills _excursion[0..SimultaneousTraces-1] from AutoPeakCriteria using each trace's own
        /// VBW, averaging type and detector; entries beyond that count keep older values.
        /// </summary>
        public void UpdateExcursions(SweepParms s)
        {
            // A positive DataAmountOverride replaces the sweep's data amount as the bucket count,
            // avoiding a dependence on the current trace length.
            int numBuckets = _dataAmountOverride > 0 ? _dataAmountOverride : s.DataAmount;
            int nDets = s.SimultaneousTraces;
            Detector detType = s.Detector1;

            _excursion[0] = _peak.AutoExcursion(s.StopFrequency, s.ResolutionBW, s.VideoBW1, s.Span,
                    s.VbwAvgType1, s.AverageNumber, s.Detector1, s.SweepTime,
                    numBuckets, TraceTypeForDetector(detType), s.AcquisitionTech);

            if (nDets > 1)
            {
                Detector detType2 = s.Detector2;
                _excursion[1] = _peak.AutoExcursion(s.StopFrequency, s.ResolutionBW, s.VideoBW2, s.Span, s.VbwAvgType2,
                        s.AverageNumber, detType2, s.SweepTime,
                        numBuckets, TraceTypeForDetector(detType2), s.AcquisitionTech);
            }
            if (nDets > 2)
            {
                Detector detType3 = s.Detector3;
                _excursion[2] = _peak.AutoExcursion(s.StopFrequency, s.ResolutionBW, s.VideoBW3, s.Span, s.VbwAvgType3,
                        s.AverageNumber, detType3, s.SweepTime,
                        numBuckets, TraceTypeForDetector(detType3), s.AcquisitionTech);
            }

            // Building the dictionary costs allocations, so it happens only while the event logger
            // is recording.
            if (InstrumentEventLogger.IsRecording)
            {
                Dictionary<string, object> xray = new Dictionary<string, object>();
                xray.Add("SimultaneousTraces", s.SimultaneousTraces);
                xray.Add("ResolutionBW", s.ResolutionBW);
                xray.Add("VideoBW", s.VideoBW1);
                xray.Add("Span", s.Span);
                xray.Add("VbwAvgType", s.VbwAvgType1.ToString());
                xray.Add("AverageNumber", s.AverageNumber);
                xray.Add("SweepTime", s.SweepTime);
                xray.Add("DataAmount", s.DataAmount);
                xray.Add("AcquisitionTech", s.AcquisitionTech.ToString());
                xray.Add("Detector1", s.Detector1.ToString());
                xray.Add("Detector2", s.Detector2.ToString());
                xray.Add("Detector3", s.Detector3.ToString());

                xray.Add("Excursion1", _excursion[0]);
                xray.Add("Excursion2", _excursion[1]);
                xray.Add("Excursion3", _excursion[2]);

                InstrumentEventLogger.SendXRayInformation("NoiseCorrections.UpdateExcursions", xray);
            }
        }

        /// <summary>
        /// Corrects up to numSpectrums spectra in place over [firstBucket, firstBucket +
        /// numBuckets). Without valid noise data it only copies alternate Y values; otherwise it
        /// chooses the EMIMS path, the noise-figure path or the per-spectrum Apply.
        /// </summary>
        public void Apply(Spectrum[] uncorrected, int firstBucket, int numBuckets, int numSpectrums=-1, bool useAlternateY=false)
        {
            // The invalid path runs before numSpectrums is resolved, so with the default of -1 its
            // loop copies nothing.
            if (!_valid)
            {
                for (int spectrum = 0; spectrum < numSpectrums; spectrum++)
                    PopulateYValues(uncorrected[spectrum], firstBucket, numBuckets, useAlternateY);

                return;
            }

            // -1 means one spectrum per simultaneous trace of the last update.
            if(numSpectrums == -1)
                numSpectrums = _parms.SimultaneousTraces;

            if (IsEMIMS)
            {
                int[] detType = new int[] { (int)_parms.Detector1, (int)_parms.Detector2, (int)_parms.Detector3 };
                int[] vbwAvgType = new int[] { (int)_parms.VbwAvgType1, (int)_parms.VbwAvgType2, (int)_parms.VbwAvgType3 };

                // EMIMS works on a single value per detector, so the bucket count is fixed at 1
                // whatever numBuckets was passed.
                Apply_EMIMS(uncorrected, _excursion, _predictedNoise, _noiseFactor, firstBucket, 1,
                        _noiseCorrectionLimit, _parms.AverageState, _parms.NumDetectors,
                        detType, vbwAvgType, _parms.AcquisitionTech, _parms.SAInputOutputs.UseRFPreselector);
            }
            else
            {
                for (int spectrum = 0; spectrum < numSpectrums; spectrum++)
                {
                    // A zero or NaN first value of trace 0 is the marker for no usable noise data;
                    // returning here skips the remaining spectra too.
                    if (_noiseFigure)
                    {
                        // physics cannot make noise figure data yet
                        if (_predictedNoise[0][0] == 0.0 || float.IsNaN(_predictedNoise[0][0]))
                            return;

                        // Noise-figure data uses the power form (A = 10) with a 24 dB maximum
                        // correction and tapering disabled, so every bucket at or below threshold
                        // goes through the hard-limit branch.
                        PowOrVolt(uncorrected[spectrum].Y, AutoPeakCriteria.ExcursionToNfeThreshold(_excursion[spectrum]), _predictedNoise[spectrum],
                                  _noiseFactor, firstBucket, numBuckets, 10.0, 24.0, true);
                    }
                    else
                    {
                        Apply(uncorrected[spectrum], _excursion[spectrum], _predictedNoise[spectrum], _noiseFactor, firstBucket, numBuckets,
                              _noiseCorrectionLimit, _parms.AverageState, _parms.AcquisitionTech,
                              _parms.SAInputOutputs.UseRFPreselector, _adaptiveNfe, useAlternateY);
                    }
                }
            }
        }

        /// <summary>
        /// Corrects a raw array using trace 0's excursion and noise together with Detector1 and the
        /// resolution bandwidth of the last update; the caller supplies the averaging type.
        /// </summary>
        public void Apply(IArrayAdapter uncorrected, int firstBucket, int numBuckets, AverageType avgType)
        {
            if (!_valid)
                return;

            Apply(uncorrected, _excursion[0], _predictedNoise[0], _noiseFactor, firstBucket, numBuckets, _parms.AcquisitionTech,
                  _parms.SAInputOutputs.UseRFPreselector, _parms.Detector1,
                  _parms.ResolutionBW, _parms.AverageState, avgType, _parms.AcquisitionTech, _adaptiveNfe);
        }

        /// <summary>
        /// Pulls detector, frequency list, RBW, averaging type and acquisition technique from the
        /// spectrum itself, so a spectrum taken with other settings is corrected by its own
        /// descriptors.
        /// </summary>
        public void Apply(Spectrum uncorrected, double excursion, ArraySegmentEx<float> predictedNoise, ArraySegmentEx<float> noiseFactor, 
                                        int firstBucket, int numBuckets, double noiseCorrectionLimit, bool avgState, AcquisitionTech acqTech, bool useRFPreselector, 
                                        bool adaptiveNfe, bool useAlternateY)
        {
            // Alternate Y is copied in before the guard below, so even uncorrected output reflects
            // the requested data source.
            PopulateYValues(uncorrected, firstBucket, numBuckets, useAlternateY);
            
            // An empty segment means Update never allocated or filled noise data; NaN marks a
            // failed physics result.
            if (predictedNoise.Length == 0 || float.IsNaN(predictedNoise[0]))
                return;

            // Wrapping Y lets the shared routines write corrected values straight back into the
            // spectrum's array.
            var uncorrectedAdapter = new DoubleArrayAdapter(uncorrected.Y);
            var detMode = uncorrected.DetectorMode;
            var frequencies = uncorrected.Freq;
            var rbw = uncorrected.Rbw;
            var avgType = uncorrected.AverageType;
            var uncorrectedAcqTech = uncorrected.AcquisitionTech;

            Apply(uncorrectedAdapter, excursion, predictedNoise, noiseFactor, firstBucket, numBuckets, acqTech, useRFPreselector,
                detMode, rbw, avgState, avgType, uncorrectedAcqTech, 
                adaptiveNfe, frequencies);
        }

        /// <summary>
        /// Copies only the requested bucket range from AlternateY into Y; nothing happens unless
        /// useAlternateY is set and AlternateY exists.
        /// </summary>
        static void PopulateYValues(Spectrum uncorrected, int firstBucket, int numBuckets, bool useAlternateY)
        {
            if (useAlternateY && uncorrected.AlternateY != null)
                Array.Copy(uncorrected.AlternateY, firstBucket, uncorrected.Y, firstBucket, numBuckets);
        }

        /// <summary>
        /// Dispatches by detector: CISPR to the multi-kink power/voltage subtraction, RMS to the
        /// linear curve, everything else to NfeRevision3. Recorded snapshots bracket the correction
        /// so before and after data can be compared.
        /// </summary>
        void Apply(IArrayAdapter yData, double excursion, ArraySegmentEx<float> predictedNoise, ArraySegmentEx<float> noiseFactor,
                   int firstBucket, int numBuckets, AcquisitionTech acqTech, bool useRFPreselector,
                   Detector detectorMode, double rbw, bool avgState, AverageType averageType, AcquisitionTech acquisitionTech, bool adaptiveNfe, 
                   double[] freqArray = null)
        {
            // Y values are copied out because the adapter is modified in place by the correction
            // that follows.
            if (InstrumentEventLogger.IsRecording)
            {
                Dictionary<string, object> xray = new Dictionary<string, object>();
                double[] yArrayCopy = new double[yData.Length];
                for (int i = 0; i < yArrayCopy.Length; i++)
                {
                    yArrayCopy[i] = yData[i];
                }
                xray.Add("Y Data", yArrayCopy);
                xray.Add("Excursion", excursion);
                xray.Add("Predicted Noise", predictedNoise.ToArray());
                xray.Add("Noise Factor", noiseFactor.ToArray());
                xray.Add("First Bucket", firstBucket);
                xray.Add("Num Buckets", numBuckets);
                xray.Add("AcqTech", acqTech.ToString());
                xray.Add("Use Rf Preselector", useRFPreselector);
                xray.Add("Detector Mode", detectorMode.ToString());
                xray.Add("Rbw", rbw);
                xray.Add("Avg State", avgState);
                xray.Add("Average Type", averageType.ToString());
                xray.Add("Acquisition Tech", acquisitionTech.ToString());
                xray.Add("Adaptive NFE", adaptiveNfe);
                if(freqArray != null)
                {
                    double[] freqListCopy = new double[freqArray.Length];
                    Array.Copy(freqArray, freqListCopy, freqArray.Length);
                    xray.Add("Freq Array", freqArray);
                }
                InstrumentEventLogger.SendXRayInformation("NoiseCorrections.Apply() Start", xray);
            }

            // Zero or NaN at index 0 marks missing noise data; the data is returned unchanged but
            // the end snapshot is still sent.
            if (predictedNoise[0] == 0.0 || float.IsNaN(predictedNoise[0]))
            {
                SendXRayEndInfo(yData);
                return;
            }

            // Voltage form (A = 20) with a 24 dB maximum; this path needs the frequency list
            // because its offsets depend on frequency.
            if (detectorMode == Detector.CIS_E3000_DETECtOR_CISSPR)
            {
                Utils.AssertUtil.DebugAssert("freqArray must be supplied for QPeak NFE", freqArray != null);
                PowOrVoltWithMultiKink(freqArray, rbw, yData, AutoPeakCriteria.ExcursionToNfeThreshold(excursion), predictedNoise,
                                       noiseFactor, firstBucket, numBuckets, 20, 24, acqTech, useRFPreselector, false);
                SendXRayEndInfo(yData);
                return;
            }

            if (detectorMode == Detector.CIS_E3000_DETECtOR_RMS)
            {
                LinCompensation(yData, excursion, predictedNoise, noiseFactor, firstBucket, numBuckets, acquisitionTech, adaptiveNfe);
                SendXRayEndInfo(yData);
                return;
            }

            // NfeRevision3 adjusts only the data; noiseFactor is left as it was.
            NfeRevision3(yData, detectorMode, averageType, excursion, predictedNoise, firstBucket, 
                    numBuckets, adaptiveNfe);
            SendXRayEndInfo(yData);
        }

        /// <summary>
        /// Sends the corrected Y values as the closing record of an Apply call when recording.
        /// </summary>
        private static void SendXRayEndInfo(IArrayAdapter yData)
        {
            if(InstrumentEventLogger.IsRecording)
            {
                Dictionary<string, object> xray = new Dictionary<string, object>();
                double[] yArrayCopy = new double[yData.Length];
                for (int i = 0; i < yArrayCopy.Length; i++)
                {
                    yArrayCopy[i] = yData[i];
                }
                xray.Add("Y Data", yArrayCopy);
                InstrumentEventLogger.SendXRayInformation("NoiseCorrections.Apply() End", xray);
            }
        }

        /// <summary>
        /// This handles the CISSPR detector and QuasiPeak
        /// </summary>
        protected void Apply_EMIMS(Spectrum[] uncorrected, double[] excursion, ArraySegmentEx<float>[] predictedNoise, ArraySegmentEx<float> noiseFactor, 
                    int firstBucket, int numBuckets, double noiseCorrectionLimit, bool avgState, int numDetectors, int[] detType, int[] vbwAvgType, 
                    AcquisitionTech acqTech, bool useRFPreselector)
        {
            // Only the single-value case is handled; any other bucket count leaves the spectra
            // unchanged. The loop reads detector readings from uncorrected[1].Y, one slot per
            // detector, while frequency and RBW come from uncorrected[det].
            if (numBuckets != 1)
                return;

            // A one-element adapter lets the per-bucket routines correct one detector reading at a
            // time; each result is written back to the slot it came from.
            IArrayAdapter sna = new DoubleArrayAdapter(new double[1]);

            // Don't trust the QP result. Apply noise corrections instead.
            for (int det = 0; det < numDetectors; det++)
            {
                sna[0] = uncorrected[1].Y[det];
                // Infinite readings and detectors without predicted noise are left as they are.
                if (double.IsInfinity(sna[0]) || predictedNoise[det][0] == 0.0)
                {
                    continue;
                }

                // CISPR readings use the voltage-form subtraction with a 24 dB cap, as in the
                // non-EMIMS path.
                if (detType[det] == (int)Agilent.SA.Types.Detector.CIS_E3000_DETECtOR_CISSPR)
                {
                    PowOrVoltWithMultiKink(uncorrected[det].Freq, uncorrected[det].Rbw, sna, AutoPeakCriteria.ExcursionToNfeThreshold(excursion[det]), predictedNoise[det],
                            noiseFactor, firstBucket, numBuckets, 20, 24, acqTech, useRFPreselector, false);

                    uncorrected[1].Y[det] = sna[0];
                }
                else if (detType[det] == (int)Agilent.SA.Types.Detector.CIS_E3000_DETECtOR_QPEAK ||
                         detType[det] == (int)Agilent.SA.Types.Detector.CIS_E3000_DETECtOR_RMS)
                {
                    // Quasi-peak and RMS readings use the linear curve, always non-adaptive here.
                    LinCompensation(sna, excursion[det], predictedNoise[det], noiseFactor, firstBucket, numBuckets,
                            uncorrected[1].AcquisitionTech, false);

                    uncorrected[1].Y[det] = sna[0];
                }
                else
                {
                    // Other detectors are corrected according to their VBW averaging type;
                    // unrecognised types fall to the log curve through the shared default label.
                    switch (vbwAvgType[det])
                    {
                        case (int)AverageType.Power:
                            // This path is used for Normal detector RMS average
                            if (avgState)
                            {
                                // Averaged power uses the blended exponential taper; unaveraged
                                // power uses the mirrored taper with a fixed 12 dB depth.
                                PowerCompensation(sna, excursion[det], predictedNoise[det], noiseFactor, firstBucket, numBuckets, false);
                            }
                            else
                            {
                                PowerCompensationUnaveraged(sna, excursion[det], predictedNoise[det], noiseFactor, firstBucket, numBuckets, false);
                            }

                            uncorrected[1].Y[det] = sna[0];
                            break;
                        case (int)AverageType.Log:
                        default:
                            LogCompensation(sna, excursion[det], predictedNoise[det], noiseFactor, firstBucket, numBuckets, false);
                            uncorrected[1].Y[det] = sna[0];
                            break;
                        case (int)AverageType.Voltage:
                            LinCompensation(sna, excursion[det], predictedNoise[det], noiseFactor, firstBucket, numBuckets,
                                    uncorrected[1].AcquisitionTech, false);

                            uncorrected[1].Y[det] = sna[0];
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live segment, not a copy, so later Updates change what the caller sees;
        /// indices above the last update's trace count are rejected.
        /// </summary>
        public ArraySegmentEx<float> GetPredictedNoise(int traceIndex)
        {
            if (traceIndex < 0 || traceIndex > _parms.SimultaneousTraces)
            {
                throw new ArgumentException("traceIndex out of range");
            }

            return _predictedNoise[traceIndex];
        }

        /// <summary>
        /// Copies length values from index 0 and marks the object valid, making Apply use
        /// externally supplied noise until the next Update overwrites it.
        /// </summary>
        public void SetPredictedNoise(int traceIndex, float[] predictedNoise, int length)
        {
            CopyArray(predictedNoise, _predictedNoise[traceIndex], length);
            _valid = true;
        }

        /// <summary>
        /// The shared segment holds the last per-bucket ratio written by the power, power/voltage
        /// and multi-kink routines.
        /// </summary>
        public ArraySegmentEx<float> GetNoiseFactor()
        {
            return _noiseFactor;
        }

        /// <summary>
        /// Applies a single smooth correction curve per bucket over [firstBucket, firstBucket +
        /// numBuckets), chosen by averaging type. Above a corner the exact compensation function is
        /// used; below it a mirrored copy tapers the correction toward a floor of -(1 +
        /// depthFactor)·maxDb. Non-adaptive mode uses a floor of -24 dB for power and -20 dB for
        /// log or voltage.
        /// </summary>
        protected void NfeRevision3(IArrayAdapter uncorrected, Detector detector, AverageType averageType, double excursion, ArraySegmentEx<float> predNoise,
                int firstBucket, int numBuckets, bool adaptiveNfe)
        {
            // Square of the smallest difference (0.1 dB) assumed between signal and noise, because after correction the
            // noise won't be perfect.  Therefore, assume some imperfection.
            const double smallestPossibleDifferenceSquared = 0.01;

            // 1 in fixed mode and 0.5 in adaptive mode; see the taper branch below for how it sets
            // the floor.
            double depthFactor;  // This value controls the speed of the tapering.  The bigger the value, the slower the taper.

            // Sample and peak detectors scatter more than averaging ones, so their estimated
            // spread is scaled up by 2 (1.5 for quasi-peak).
            double kdet = KDet(detector);

            double sigma = AutoPeakCriteria.ExcursionToNfeSigma(excursion);
            
            // E.g. sigma = 0.5 dB with a peak detector: 2·sqrt(0.01 + 0.25) ≈ 1.02 dB. The 0.01
            // term keeps the value positive even when sigma is 0.
            double predNoiseSigma = kdet * Math.Sqrt(smallestPossibleDifferenceSquared + sigma * sigma);
            // predNoiseSigma is just an estimation.  It affects the transition point where it switch the calc method to do the tapering.

            double corner;
            double maxDb;
            Func<double, double> compFunc;  // compensation function - function is decreasing in p
            // Fixed mode uses the precomputed corners, at which compFunc(corner) = -maxDb exactly,
            // so the two branches meet at the corner.
            if(!adaptiveNfe)
            {
                if (averageType == AverageType.Power)
                {
                    corner = _cP;
                    maxDb = _mFullP;
                    compFunc = _compFuncPow;
                }
                else if (averageType == AverageType.Log)
                {
                    corner = _cL;
                    maxDb = _mFullL;
                    compFunc = _compFuncLog;
                }
                else
                {
                    corner = _cV;
                    maxDb = _mFullV;
                    compFunc = _compFuncLin;
                }
                depthFactor = 1;
            }
            else
            {
                // Adaptive mode moves the corner up to the estimated noise spread when that is
                // larger, and lowers maxDb to -compFunc(corner) so the curve still meets the taper
                // at the corner. When the spread is below the fixed corner, the fixed corner and
                // full depth are kept.
                depthFactor = 0.5;
                if (averageType == AverageType.Power)
                {
                    compFunc = _compFuncPow;
                    corner = Math.Max(predNoiseSigma, _cP);
                    maxDb = Math.Min(_mFullP, -compFunc(predNoiseSigma));
                }
                else if (averageType == AverageType.Log)
                {
                    compFunc = _compFuncLog;
                    corner = Math.Max(predNoiseSigma, _cL);
                    maxDb = Math.Min(_mFullL, -compFunc(predNoiseSigma));
                }
                else
                {
                    compFunc = _compFuncLin;
                    corner = Math.Max(predNoiseSigma, _cV);
                    maxDb = Math.Min(_mFullV, -compFunc(predNoiseSigma));
                }
            }

            // Hoisted out of the loop; these are the constants of the taper formula.
            double negOneMinusDepthTimesMaxDb = (-1.0 - depthFactor) * maxDb;
            double depthPlusOne = depthFactor + 1.0;

            if (InstrumentEventLogger.IsRecording)
            {
                Dictionary<string, object> xray = new Dictionary<string, object>();
                xray.Add("xcorner", predNoiseSigma);
                xray.Add("corner", corner);
                xray.Add("maxDb", maxDb);
                xray.Add("depthFactor", depthFactor);
                xray.Add("kdet", kdet);
                xray.Add("predSigma", sigma);
                InstrumentEventLogger.SendXRayInformation("NoiseCorrections.NfeRevision3", xray);
            }
            // ParallelBatch splits [firstBucket, num) into sub-ranges; each bucket is read and
            // written by one iteration only, so the in-place update needs no locking.
            int num = firstBucket + numBuckets;
            Agilent.SA.Utils.ParallelBatch.For(firstBucket, num, (b1, b2) =>
            {
                for (int i = b1; i < b2; i++)
                {
                    double Sna = uncorrected[i];
                    // Distance of the reading above the noise floor shifted by external gain, in
                    // dB.
                    double signalMinusNoise = Sna - (predNoise[i] + _extAmpGain);
                    double corrDb;

                    // Since corner > 0, compFunc always receives a positive argument here, which
                    // _compFuncPow requires.
                    if (signalMinusNoise > corner)
                    {
                        corrDb = compFunc(signalMinusNoise);
                    }
                    else // include the middle tapering area as well as the hard-limiting area in the "else" part, because the transition will be smooth
                    {
                        // Mirror of the curve: at x = corner, p = corner and the result is -maxDb,
                        // matching the branch above. As x drops, p grows and compFunc(p) → 0, so
                        // the correction approaches -(1+d)·maxDb. With power in fixed mode, a
                        // reading 10 dB below noise gives p ≈ 10.57 and compFunc ≈ -0.39, so about
                        // -23.6 dB. Because p ≥ corner > 0 here, the log argument stays positive.
                        double p = (depthPlusOne * corner - signalMinusNoise) / depthFactor;
                        corrDb = negOneMinusDepthTimesMaxDb - depthFactor * compFunc(p);
                    }
                    uncorrected[i] = Sna + corrDb;
                }
            });
        }

        /// <summary>
        /// Scales the excursion before AdaptiveFactorOld's fitted curve is applied.
        /// </summary>
        private static readonly double ThreeTimesRootTwo = 3 * Math.Sqrt(2);

        /// <summary>
        /// Looks up the power K-factor for a given detector mode.
        /// </summary>
        private static double KDet(Detector detector)
        {
            // Sample, negative-peak and positive-peak map to 2, quasi-peak to 1.5, and all other
            // detectors to 1.
            switch (detector)
            {
                case Detector.CIS_E3000_DETECtOR_SAMPL:
                case Detector.CIS_E3000_DETECtOR_NEGPK:
                case Detector.CIS_E3000_DETECtOR_POSPK:
                    return 2;
                case Detector.CIS_E3000_DETECtOR_QPEAK:
                    return 1.5;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Power-averaged correction for a sign-free excursion. Readings below noise plus a
        /// confidence margin drop a flat 12 dB. Above it, the subtracted power is blended with a
        /// term that decays exponentially as the linear reading rises above the margin, so the
        /// result approaches plain power subtraction. Adaptive mode shifts the noise level by an
        /// excursion-dependent amount.
        /// </summary>
        public void PowerCompensation(IArrayAdapter uncorrected, double excursion, ArraySegmentEx<float> predNoise, ArraySegmentEx<float> noiseFactor,
                        int firstBucket, int numBuckets, bool adaptiveNfe)
        {
            excursion = Math.Abs(excursion);

            int num = firstBucket + numBuckets;

            IArrayAdapter sna = uncorrected;
            // The signal estimation error relates to the excursion. It is dependent on the sweep time.
            // This estimates 0.65 dB for excursion = 172 which corresponds to 20 ms, and 0.85 dB for excursion = 76 (2 ms)
            double ciSigma = 0.009 * excursion + 1.067345;
            // E.g. excursion 172 gives ciSigma ≈ 2.615 and a margin of about 4.17 dB above
            // predicted noise.
            double ciDb = 10.0 * Math.Log10(ciSigma);   // Note that the user. reading amount is more,
            // i.e. 2 ms sweep time shows 2.6 dB, while 20 ms shows 2.2 dB

            double varAdj;
            // AdaptiveFactorOld is cached per excursion, so repeated calls with the same excursion
            // skip the power computations.
            if(adaptiveNfe)
            {
                varAdj = AdaptiveFactorOld(excursion);
            }
            else
            {
                varAdj = 0.0;
            }

                        const double choppyCorner = _mFullP; // Used for "choppy" spectrum on purpose... The transition point (-12 dB)
                        // 1 - 10^-1.2 ≈ 0.937; chosen so the blended formula equals the flat 12 dB
                        // drop right at the margin.
                        double taperFactor = 1.0 - Math.Pow(10, -(choppyCorner) / 10.0);

                        Agilent.SA.Utils.ParallelBatch.For(firstBucket, num, (b1, b2) =>
                        {
                            for (int i = b1; i < b2; i++)
                            {
                                double Sna = sna[i];
                                // Noise level for this bucket: predicted noise plus external gain
                                // plus the adaptive shift.
                                double dfn = predNoise[i] + _extAmpGain + varAdj;
                                double signalPlus1SigmaDb = dfn + ciDb;
                                double Sn_lin = Math.Pow(10, Sna / 10);
                                double dfn_lin = Math.Pow(10, dfn / 10);
                                double signalPlus1SigmaLin = Math.Pow(10, signalPlus1SigmaDb / 10);
                                double diff = Sn_lin - dfn_lin;

                                // Below the margin the output is Sna - 12 dB and noiseFactor is
                                // the linear excess over that output, which can be negative when
                                // the reading is under the noise.
                                if (Sna < signalPlus1SigmaDb)
                                {
                                    double t = Sna - choppyCorner; // A tapered region is inserted below <signalPlus1SigmaDb> to transition smoothly to 0.
                                    sna[i] = t;
                                    noiseFactor[i] = (float)(diff / Math.Pow(10, t / 10));

                                    continue;
                                }
                                    // At Sn_lin = signalPlus1SigmaLin the exponential is 1 and
                                    // factored = signalPlus1SigmaLin·10^-1.2, i.e. Sna - 12 dB,
                                    // matching the branch above; far above the margin the
                                    // exponential vanishes and factored → diff.
                                    double theLimit = dfn_lin - signalPlus1SigmaLin * taperFactor;
                                    double factored = diff + Math.Exp(-1 * (Sn_lin - signalPlus1SigmaLin)) * theLimit;
                                    double newAverage = 10 * Math.Log10(factored);

                                    sna[i] = newAverage;
                                    // Ratio of pure power subtraction to the value written, 1 once
                                    // the taper has died out.
                                    noiseFactor[i] = (float) (diff/factored);
                            }
                        });
        }

        /// <summary>
        /// Power correction for unaveraged data with depth M (12 dB, or an excursion-derived M in
        /// adaptive mode). At or above noise + ci it subtracts noise power exactly; below it a
        /// mirrored curve runs from -M at the threshold down to -2M deep in the noise.
        /// </summary>
        public void PowerCompensationUnaveraged(IArrayAdapter uncorrected, double excursion, ArraySegmentEx<float> predNoise, ArraySegmentEx<float> noiseFactor, 
                        int firstBucket, int numBuckets, bool adaptiveNfe)
        {
            IArrayAdapter sna = uncorrected;
            double? M;
            if(adaptiveNfe)
            {
                M = CalcPowerM(excursion, 1);
                // An adaptive M near 0 means no correction at all, so the data is left untouched.
                if (M.Value < 0.0001)
                    return;
            }
            else
            {
                M = _mFullP;
            }


            // Threshold offset at which exact subtraction removes exactly M dB; for M = 12 this is
            // about 0.283 dB, the same as _cP.
            double ci = -10.0*Math.Log10(1 - Math.Pow(10, -M.Value/10.0));

            int end = firstBucket + numBuckets;
            Agilent.SA.Utils.ParallelBatch.For(firstBucket, end, (b1, b2) =>
            {
                for (int i = b1; i < b2; i++)
                {
                    double Sna = sna[i];
                    double dfn = predNoise[i] + _extAmpGain;
                    double testSna = dfn + ci;

                    double SnaLin = Math.Pow(10, Sna/10);
                    double pnLin = Math.Pow(10, dfn/10);
                    double diff = SnaLin - pnLin;

                    // Readings at or above the threshold keep the exact result, so noiseFactor is
                    // 1.
                    if (Sna >= testSna)
                    {
                        sna[i] = 10.0*Math.Log10(diff);
                        noiseFactor[i] = 1.0f;
                        continue;
                    }

                    // The reading is reflected about the threshold and pn2Db is what exact
                    // subtraction would remove at that mirrored point. At the threshold pn2Db = M,
                    // so t = Sna - M and the curve is continuous; far below, pn2Db → 0 and t → Sna
                    // - 2M, e.g. -24 dB for M = 12.
                    double pn2 = 2*testSna - Sna;
                    double pn2Lin = Math.Pow(10, pn2/10) - pnLin;
                    double pn2Db = pn2 - 10.0*Math.Log10(pn2Lin);

                    double t = Sna - 2.0*M.Value + pn2Db;      // Full offset (maximum offset from the current position - i.e. the difference between max. value and the current position)
                                                               // Since the current value (at firstBucket) is higher than the max value (which is pnLin[0] + ci), 
                                                               // we can calculate the offset. Another calculation for the next point which has different pnLin[b] and
                                                               // since we know Sna[b] at that point, we can calculate the offset value using the same full offset value,
                                                               // and get the ErrDb[b] value from [b]
                    sna[i] = t;
                    // Linear excess of reading over noise divided by the written value; can be
                    // negative below the noise.
                    noiseFactor[i] = (float)(diff/Math.Pow(10.0, t/10.0));
                }
            });
        }

        /// <summary>
        /// Looks at cis_ser.pdf
        /// </summary>
        private static double CalcPowerM(double excursion, double k)
        {
            // NfeThres / rho
            double sigma = AutoPeakCriteria.ExcursionToNfeSigma(excursion);

            // NfeThres M value
            // function always decreasing
            double M = Math.Max(0, -10.0 * Math.Log10((Math.Pow(10, k * sigma / 10.0) - 1.0)));

            // Clamp to what we use for non-adaptive
            double Mclamped = Math.Min(M, _mFullP);

            // Depth from the noise spread: with k·sigma = 1 dB, 10^0.1 - 1 ≈ 0.259, giving M ≈
            // 5.87 dB. A spread of 10 dB gives a negative value that is clamped to 0, and no
            // result exceeds _mFullP.
            return Mclamped;
        }


        /// <summary>
        /// Log-averaged correction: E = 10.42·10^(-0.333·|x|) above the adjusted noise and 20.84
        /// minus that below, so the curve meets at 10.42 dB, falls to 0 far above and approaches
        /// 20.84 far below. Only the data is rewritten; noiseFactor is left as is.
        /// </summary>
        public void LogCompensation(IArrayAdapter uncorrected, double excursion, ArraySegmentEx<float> predNoise, ArraySegmentEx<float> noiseFactor, 
                        int firstBucket, int numBuckets, bool adaptiveNfe)
        {
            double varAdj;
            excursion = Math.Abs(excursion);

            if (adaptiveNfe)
            {
                // Adaptive shift grows linearly: excursion 3 gives -1 dB.
                varAdj = -1.0/ 3.0 * excursion;
            }
            else
            {
                // E.g. excursion 10 gives 10^1.65 ≈ 44.7, so the noise reference moves down by
                // about 0.85 dB.
                varAdj = -0.01902 * Math.Pow(excursion, 1.65);
            }

            int num = firstBucket + numBuckets;
            IArrayAdapter sna = uncorrected;

            if (adaptiveNfe)
            {
                // Twice the curve's value at the branch point, e.g. 20.84·10^-0.333 ≈ 9.68 for
                // varAdj = -1; it keeps the two branches continuous at Sna = dfn and sets the
                // deep-noise limit.
                double dbCorner2 = 20.84 * Math.Pow(10, 0.333 * (varAdj));

                Agilent.SA.Utils.ParallelBatch.For(firstBucket, num, (b1, b2) =>
                {
                    for (int i = b1; i < b2; i++)
                    {
                        double Sna = sna[i];
                        double dfn = predNoise[i] + _extAmpGain;
                        double E;
                        // In adaptive mode the branch splits at the unshifted noise level, while
                        // varAdj only enters the exponents.
                        if (Sna > dfn)
                        {
                            E = _alog*Math.Pow(10, _blog*(Sna - (dfn + varAdj)));
                        }
                        else // includes the middle tapering area as well as the last flatline part (where it's noise and will be taken almost "completely" out)
                        {
                            E = dbCorner2 - _alog * Math.Pow(10, _blog * (dfn - varAdj - Sna));
                        }
                        sna[i] = Sna - E;
                    }
                });
            }
            else
            {
                Agilent.SA.Utils.ParallelBatch.For(firstBucket, num, (b1, b2) =>
                {
                    for (int i = b1; i < b2; i++)
                    {
                        double Sna = sna[i];
                        double dfn = predNoise[i] + (double)_extAmpGain;
                        double dfnAdjusted = dfn + varAdj;
                        double varEA = _alog * Math.Pow(10, _blog * (Math.Abs(Sna - dfnAdjusted)));

                        // 20.84 is 2·_alog, so both branches give 10.42 when the reading equals
                        // the adjusted noise.
                        double E = (Sna > dfnAdjusted) ? varEA : 20.84 - varEA;

                        sna[i] = Sna - E;
                    }
                });
            }
        }

        /// <summary>
        /// Voltage-averaged counterpart of LogCompensation with a 20.44 (2·_alin) ceiling.
        /// Excursions above 17 use a steeper exponent and no shift; smaller ones use _blin and a
        /// shift of -0.87 - 0.00402·excursion², e.g. -1.27 dB at excursion 10.
        /// </summary>
        public void LinCompensation(IArrayAdapter uncorrected, double excursion, ArraySegmentEx<float> predNoise, ArraySegmentEx<float> noiseFactor, 
                        int firstBucket, int numBuckets, AcquisitionTech acq, bool adaptiveNfe)
        {
            double c;
            double varAdj;
            excursion = Math.Abs(excursion);

            if (excursion > 17)
            {
                c = -0.212;
                varAdj = 0;
            }
            else
            {
                c = _blin;
                varAdj = -0.8700 + -0.00402 * excursion*excursion;
            }

            int b = firstBucket + numBuckets;
            IArrayAdapter sna = uncorrected;

            // Like the log routine, the adaptive branch splits at the unshifted noise, and the
            // shift appears only in the above-noise exponent.
            if (adaptiveNfe)
            {
                Agilent.SA.Utils.ParallelBatch.For(firstBucket, b, (b1, b2) =>
                {
                    for (int i = b1; i < b2; i++)
                    {
                        double Sna = sna[i];
                        double dfn = predNoise[i] + (double)_extAmpGain;
                        double E;
                        if (Sna > dfn)
                        {
                            E = _alin * Math.Pow(10, c * (Sna - (dfn + varAdj)));
                        }
                        else // includes the middle tapering area as well as the last flatline part (where it's noise and will be taken almost "completely" out)
                        {
                            E = 20.44 - _alin * Math.Pow(10, c * (dfn - Sna));
                        }
                        sna[i] = Sna - E;
                    }
                });
            }
            else
            {
                Agilent.SA.Utils.ParallelBatch.For(firstBucket, b, (b1, b2) =>
                {
                    for (int i = b1; i < b2; i++)
                    {
                        double Sna = sna[i];
                        double dfn = predNoise[i] + (double)_extAmpGain;
                        double dfnAdjusted = dfn + varAdj;
                        // At Sna = dfnAdjusted both branches give 10.22, so the non-adaptive curve
                        // is continuous.
                        double varEA = _alin * Math.Pow(10, c * Math.Abs(Sna - dfnAdjusted));

                        double E = (Sna > dfnAdjusted) ? varEA : 20.44 - varEA;

                        sna[i] = Sna - E;
                    }
                });
            }
        }

        /// <summary>
        /// Same subtraction and taper as PowOrVolt, but sequential, and followed by a
        /// level-dependent offset for readings between 30 MHz and 1 GHz taken with a 75 kHz or 120
        /// kHz RBW and the RF preselector in use.
        /// </summary>
        public void PowOrVoltWithMultiKink(double[] freqList, double RBW, IArrayAdapter uncorrected, double threshold, ArraySegmentEx<float> predNoise, 
                        ArraySegmentEx<float> noiseFactor, int firstBucket, int numBuckets, double A, double M, AcquisitionTech acqTech, bool useRFPreselector,
                        bool disableTapering=false)
        {
            int num = firstBucket + numBuckets;
            IArrayAdapter sna = uncorrected;

            // Correction that exact subtraction gives exactly at the threshold, floored at -M;
            // e.g. A = 20, threshold 3 gives about -6.0 dB.
            double minCorrectedValue = A * Math.Log10(Math.Pow(10, threshold / A) - 1) - threshold;
            minCorrectedValue = Math.Max(-M, minCorrectedValue);
            // Slope of the straight taper from -M at -threshold up to minCorrectedValue at
            // +threshold.
            double slope = (minCorrectedValue + M) / (2 * threshold);

            for (int i= firstBucket; i < num; ++i)
            {
                double Sna = sna[i];
                double dfn = predNoise[i] + (double)_extAmpGain;
                double diff1 = Sna - dfn;
                double diff2 = Sna - dfn;
                double frequency = freqList[i];

                double Sn_lin = Math.Pow(10, Sna / A);
                double pn_lin = Math.Pow(10, dfn / A);
                double diffLin = Sn_lin - pn_lin;
                // noiseFactor is the linear excess divided by the written value, computed before
                // any offset is added.
                sna[i] = NoiseSubtraction(diff1, threshold, Sna, M, A, diffLin, disableTapering, slope);
                noiseFactor[i] = (float)(diffLin / Math.Pow(10, sna[i] / A));

                // RBW is compared for exact equality, so only those two settings receive the
                // offset.
                if (frequency >= 30e6 && frequency <= 1e9)
                {
                    if (RBW == 75e3 || RBW == 120e3)
                    {
                        if (useRFPreselector)
                        {
                            double[] trueFreq = new double[] { 4.0, 6.0, 8.0, 9.0, 11.0, 18.0, 22.0 };
                            double[] offset = null;
                            if (acqTech == AcquisitionTech.HIGH_BAND_FFT)
                            {
                                // these values were empirically obtained by running the cal test on various machines with hw preselector present at lower frequencies
                                double[] fofvOffsetArray = new double[] { -0.925, 0.15, 0.15, 0.30, 0.40, 0.40, 0.0 };
                                offset = fofvOffsetArray;
                            }
                            else
                            {
                                // these values were empirically obtained by running the cal test on various machines with hw preselector present at lower frequencies
                                double[] advLtdOffsetArray = new double[] { -1.05, 0, 0, 0.2, 0.3, 0.3, 0.0 };
                                offset = advLtdOffsetArray;
                            }

                            // The breakpoint table is indexed by diff2, the raw reading's dB
                            // distance above predicted noise. At or below the first entry the
                            // first offset is added; at or beyond the last entry (22) no offset is
                            // added.
                            int index = 0;
                            if (diff2 <= trueFreq[0])
                            {
                                sna[i] = sna[i] + offset[0];
                            }
                            else if (diff2 > trueFreq[0] && diff2 < trueFreq[trueFreq.Length - 1])
                            {
                                for (int j = 0; j < trueFreq.Length; j++)
                                {
                                    if (diff2 == trueFreq[j])
                                    {
                                        index = j;
                                        break;
                                    }
                                    else if (diff2 < trueFreq[j])
                                    {
                                        index = j;
                                        break;
                                    }
                                }
                                // Interpolates between entries index-1 and index; index is at
                                // least 1 because diff2 exceeds the first entry. E.g. with the
                                // HIGH_BAND_FFT table and diff2 = 5, index = 1: (0.15 + 0.925)/2·1
                                // - 0.925 ≈ -0.39 dB.
                                double slope2 = ((offset[index] - offset[index - 1]) / (trueFreq[index] - trueFreq[index - 1])) * (diff2 - trueFreq[index - 1]) + offset[index - 1];
                                sna[i] = sna[i] + slope2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Subtracts noise in the power (A = 10) or voltage (A = 20) domain for each bucket,
        /// tapering the correction linearly between -threshold and +threshold dB around the noise
        /// and never correcting by more than M dB.
        /// </summary>
        public void PowOrVolt(double[] uncorrected, double threshold, ArraySegmentEx<float> predNoise, ArraySegmentEx<float> noiseFactor, 
                        int firstBucket, int numBuckets, double A, double M,
                        bool disableTapering=false)
        {
            int num = firstBucket + numBuckets;
            double[] sna = uncorrected;

            double minCorrectedValue = A*Math.Log10(Math.Pow(10, threshold/A) - 1) - threshold;
            minCorrectedValue = Math.Max(-M, minCorrectedValue);
            double slope = (minCorrectedValue + M)/(2*threshold);

            Agilent.SA.Utils.ParallelBatch.For(firstBucket, num, (b1, b2) =>
            {
                for (int i = b1; i < b2; i++)
                {
                    double Sna = sna[i];
                    double dfn = predNoise[i] + (double)_extAmpGain;
                    double diff1 = Sna - dfn;

                    double Sn_lin = Math.Pow(10, Sna/A);
                    double pn_lin = Math.Pow(10, dfn/A);
                    double diffLin = Sn_lin - pn_lin;
                    sna[i] = NoiseSubtraction(diff1, threshold, Sna, M, A, diffLin, disableTapering, slope);
                    noiseFactor[i] = (float)(diffLin/Math.Pow(10, sna[i]/A));
                }
            });
        }

        /// <summary>
        /// Returns the corrected value for one bucket; snMinusN is the dB distance from noise, diff
        /// the linear excess and sn the raw reading.
        /// </summary>
        private static double NoiseSubtraction(double snMinusN, double threshold, double sn, double M, double A, double diff, bool disableTapering, double slope)
        {
            double newValue = 0.0;

            // Exact subtraction, floored at M dB below the reading so no bucket is lowered by more
            // than M.
            if (snMinusN > threshold) 
            {
                double t = sn - M;
                double t2 = A*Math.Log10(diff);
                newValue = Math.Max(t, t2);
            }
            else if (snMinusN < -threshold | disableTapering)                          
            {
                double t = sn - M;
                double t2;
                
                // Guards the log of a zero or negative excess; -1000 loses to sn - M, so the
                // result becomes the full M dB drop.
                if (diff < 1E-100)
                    t2 = -1000;
                else
                    t2 = A*Math.Log10(diff);
                newValue = Math.Max(t, t2);
            }
            else // This is the part that has been considered as a "noise".. it can be either signal or noise, but we use this part to be a mixed type of correction
            {
                // E.g. A = 10, threshold 3, M = 24: slope ≈ 3.50, so a reading right at the noise
                // (k = 3) gets y ≈ -13.5 dB.
                double k = snMinusN + threshold;
                double y = -M + k * slope;
                y = Math.Max(-M, y);
                newValue = sn + y; // Tapering part starts from the value of (corner - something...) not from Minus M, so we'll just add it at the end...
            }
            return newValue;
        }

        /// <summary>
        /// Setting it also updates the AutoPeakCriteria instance when one exists, so both objects
        /// follow the same reallocation policy.
        /// </summary>
        public bool AlwaysReallocOnResize
        {
            get { return _forceCorrectLength; }
            set
            {
                _forceCorrectLength = value;
                if (_peak != null)
                    _peak.AlwaysReallocOnResize = _forceCorrectLength;
            }
        }

        /// <summary>
        /// Generic log or linear correction with caller-supplied a and b: above threshold it
        /// subtracts a·10^(b·diff), below -threshold it subtracts M, and in between it tapers
        /// linearly like NoiseSubtraction.
        /// </summary>
        protected void LogOrLin(double[] uncorrected, double threshold, ArraySegmentEx<float> predNoise, 
                        int firstBucket, int numBuckets, double a, double b, double M)
        {
            int num = firstBucket + numBuckets;
            double[] sna = uncorrected;

            // Curve value at the threshold, floored at -M, which sets the top of the taper.
            double minCorrectedValue = -(a*Math.Pow(10,b*threshold));
            minCorrectedValue = Math.Max(-M, minCorrectedValue);
            double slope = (minCorrectedValue + M)/(2*threshold);

            Agilent.SA.Utils.ParallelBatch.For(firstBucket, num, (b1, b2) =>
            {
                for (int i = b1; i < b2; ++i)
                {
                    double Sna = sna[i];
                    double dfn = predNoise[i] + _extAmpGain;
                    double diff = Sna - dfn;
                    double Sna2;

                    if (diff > threshold)
                    {
                        double val = a*Math.Pow(10, b*diff);
                        Sna2 = Sna - val;
                    }
                    else
                    {
                        if (diff < -threshold)
                        {
                            Sna2 = Sna - M;
                        }
                        else
                        {
                            double k = diff + threshold;
                            double y = -M + k*slope;
                            y = Math.Max(-M, y);
                            Sna2 = Sna + y;
                        }
                    }
                    sna[i] = Sna2;
                }
            });
        }

        /// <summary>
        /// Fitted adaptive noise shift for power averaging. Only the last excursion and its result
        /// are kept, so alternating between excursions recomputes each time.
        /// </summary>
        public double AdaptiveFactorOld(double excursion)
        {
            double result;

            // Don't perform calculation unnecessarily.
            if (excursion == _lastExcur)
            {
                // Exact double equality is the hit test; the sentinel start value makes the first
                // call compute.
                result = _lastFactor;
            }
            else
            {
                var x = excursion / ThreeTimesRootTwo;

                var xPow = Math.Pow(x, 1.884);
                var xPower2 = Math.Pow(x, 3.341);

                result = -1.698 * Math.Pow(x, 1.15) * Math.Pow(10, -0.431 * xPow + 0.1035 * xPower2);
                _lastExcur = excursion;
                _lastFactor = result;
            }

            return result;
        }

        /// <summary>
        /// Returns the internal array itself, so callers see later updates and any writes they make
        /// affect the class.
        /// </summary>
        public double[] DIAGLastExcursions
        {
            get 
            {
                return _excursion; 
            }
        }

        #region Private

        /// <summary>
        /// Copies every sweep setting the noise model uses onto the request; CompareSpec checks the
        /// same fields, so the two must be changed together.
        /// </summary>
        private void SyncRequestParms(SweepParms s)
        {
            _req.ADCDither = s.AdcDither.AdcDitherToPhysics();
            _req.AvgType = s.VbwAvgType1.ToPhysics();
            // The average number is kept in _lastAverageNumber, and CompareSpec reads it from
            // there.
            _lastAverageNumber = s.AverageNumber;
            _req.CenterFrequency = s.CenterFrequency;
            _req.DataAmount = s.DataAmount;
            _req.DCCoupled = s.SAInputOutputs.DCCoupled;
            _req.DetectorMode1 = s.Detector1.ToPhysics();
            _req.DetectorMode2 = s.Detector2.ToPhysics();
            _req.DetectorMode3 = s.Detector3.ToPhysics();
            _req.ElecAttBypass = s.BypassElecAttenuation;
            _req.ElecAttenuation = s.ElecAttenuation;
            _req.FFTorSwept = SweepTypeToPhysics(s.AcquisitionTech);
            // With a USB preamp connected, IF high gain is sent as off; CompareSpec applies the
            // same rule.
            var hasPreamp = InstrumentServiceProvider.GetService<IUsbPreampService>().UsbPreampConnected;
            _req.IFGainState = s.IfHighGain && !hasPreamp;
            _req.LowBandSwitchBypass = s.BypassLowbandSwitch;
            _req.MechAttenuation = s.MechAttenuation;
            _req.NumDetectors = s.SimultaneousTraces;
            _req.PreAmpMode = s.PreampMode;
            _req.RBW = s.ResolutionBW;
            _req.RBWType = s.RbwShape.ToPhysics();
            _req.Span = s.Span;
            _req.SweepTime = s.SweepTime;
            _req.UsePreSelector = s.UsePreselector;
            _req.VBW = s.VideoBW1;
            _req.UseRFPreselector = s.SAInputOutputs.UseRFPreselector;
            _req.RFPresel_BandLock = s.RFPresel_BandLock.ToPhysics();
            _req.SignalInput = s.SAInputOutputs.RFSignalInput.ToPhysics(s.SAInputOutputs.RFInputPort);
        }

        /// <summary>
        /// Resizes all three noise segments and noiseFactor to the sweep's data amount, whether or
        /// not every trace is used.
        /// </summary>
        private void ResizeSegments(SweepParms s)
        {
            for (int i = 0; i < MaxTraces; i++)
                _predictedNoise[i].Resize(s.DataAmount);
            _noiseFactor.Resize(s.DataAmount);
        }

        /// <summary>
        /// Fills each active trace with -100 dB plus one tenth of the mechanical attenuation, e.g.
        /// -99 dB at 10 dB attenuation.
        /// </summary>
        private void MakeFakeData(SweepParms s)
        {
            // Simulate case sets it to -100 dB
            for (int i = 0; i < s.SimultaneousTraces; i++)
            {
                var predNoise = _predictedNoise[i];
                for (int j = 0, n = s.DataAmount; j < n; j++)
                    predNoise[j] = -100 + (float)s.MechAttenuation / 10f;
            }
        }

        /// <summary>
        /// Returns true at the first sweep setting or mode flag that differs from what was last
        /// sent or stored, telling Update to recompute; false means the cached noise still matches.
        /// </summary>
        private bool CompareSpec(SweepParms s)
        {
            if (s.NoiseCorrectionsAdaptive != _adaptiveNfe) 
                return true;
            if (s.AverageNumber != _lastAverageNumber)
                return true;
            if (_req.ADCDither != s.AdcDither.AdcDitherToPhysics())
                return true;
            if (_req.AvgType != s.VbwAvgType1.ToPhysics())
                return true;
            if (_req.CenterFrequency != s.CenterFrequency)
                return true;
            if (_req.DataAmount != s.DataAmount)
                return true;
            if (_req.DCCoupled != s.SAInputOutputs.DCCoupled)
                return true;
            if (_req.DetectorMode1 != s.Detector1.ToPhysics())
                return true;
            if (_req.DetectorMode2 != s.Detector2.ToPhysics())
                return true;
            if (_req.DetectorMode3 != s.Detector3.ToPhysics())
                return true;
            if (_req.ElecAttBypass != s.BypassElecAttenuation)
                return true;
            if (_req.ElecAttenuation != s.ElecAttenuation)
                return true;
            int sweepType = SweepTypeToPhysics(s.AcquisitionTech);
            if (_req.FFTorSwept != sweepType)
                return true;

            // The IF gain comparison follows the rule in SyncRequestParms: with a USB preamp
            // connected, any stored true state counts as a change.
            bool hasUsbPreamp = InstrumentServiceProvider.GetService<IUsbPreampService>().UsbPreampConnected;
            if (!hasUsbPreamp)
            {
                if (_req.IFGainState != s.IfHighGain)
                    return true;
            }
            else if (_req.IFGainState) // if preamp is connected, we need to treat this setting as false
            {
                return true;
            }

            if (_req.LowBandSwitchBypass != s.BypassLowbandSwitch)
                return true;
            if (_req.MechAttenuation != s.MechAttenuation)
                return true;
            if (_req.NumDetectors != s.SimultaneousTraces)
                return true;
            if (_req.PreAmpMode != s.PreampMode)
                return true;
            if (_req.RBW != s.ResolutionBW)
                return true;
            if (_req.RBWType != s.RbwShape.ToPhysics())
                return true;
            if (_req.Span != s.Span)
                return true;
            if (_req.SweepTime != s.SweepTime)
                return true;
            if (_req.UsePreSelector != s.UsePreselector)
                return true;
            if (_req.VBW != s.VideoBW1)
                return true;
            if (_noiseFigure != s.NoiseCorrectionsAlt)
                return true;
            if (_EMIMS != s.NoiseCorrectionsEMIMS)
                return true;
            if (_req.UseRFPreselector != s.SAInputOutputs.UseRFPreselector)
                return true;
            if (_req.SignalInput != s.SAInputOutputs.RFSignalInput.ToPhysics(s.SAInputOutputs.RFInputPort))
                return true;

            return false;
        }

        /// <summary>
        /// Maps the acquisition technique to the request's sweep-type code: HIGH_BAND_FFT is 2,
        /// ADVANCED_ANALOG_SWEPT is 1, all others are 0.
        /// </summary>
        private static int SweepTypeToPhysics(AcquisitionTech tech)
        {
            if (tech == AcquisitionTech.HIGH_BAND_FFT)
                return 2;
            switch (tech)
            {
                case AcquisitionTech.ADVANCED_ANALOG_SWEPT:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Accepts the preview result and copies one noise array per detector into _predictedNoise.
        /// Any failure sets NaN at trace 0 index 0, which every Apply path checks before
        /// correcting.
        /// </summary>
        private void PhysicsComplete(object sender, object args)
        {
            CompleteEventArgs cea = (CompleteEventArgs)args;
            var data1 = cea.Data1;

            // A missing first array leaves the dirty flag set, so a later Update retries.
            if(data1 == null)
            {
                _predictedNoise[0][0] = float.NaN;
                _valid = false;
                return;
            }

            int expectedLength = _req.DataAmount;
            // Valid only when the first array covers the requested data amount and the result
            // carries no diagnostic information.
            _valid = data1.Length >= expectedLength && cea.ResultInformation.Length == 0; 
            if (!_valid)
            {
                _predictedNoise[0][0] = float.NaN;
                return;
            }

            // Exactly DataAmount values are copied, even when the physics array is longer.
            CopyArray(cea.Data1, _predictedNoise[0], expectedLength);
            if (_req.NumDetectors > 1)
                CopyArray(cea.Data2, _predictedNoise[1], expectedLength);
            if (_req.NumDetectors > 2)
                CopyArray(cea.Data3, _predictedNoise[2], expectedLength);

            // Cleared only on success, so an Update after a failed preview recomputes even with
            // unchanged parameters.
            _isNoiseDataDirtyDueToRealloc = false;
        }

        /// <summary>
        /// Maps each detector to the trace type AutoPeakCriteria expects; detectors not listed
        /// throw.
        /// </summary>
        private static TraceType TraceTypeForDetector(Detector det)
        {
            switch (det)
            {
                case Detector.CIS_E3000_DETECtOR_AVER:
                    return TraceType.Max;
                case Detector.POSITIVE_PEAK_DETECtOR:
                    return TraceType.Max;
                case Detector.QUASI_PEAK_DETECTOR:
                    return TraceType.Average;
                case Detector.CIS_E3000_DETECtOR_RMS:
                    return TraceType.Sample;
                case Detector.CIS_E3000_DETECtOR_QPEAK:
                case Detector.AVERAGE_DETECTOR:
                case Detector.RMS_AVERAGE_DETECTOR:
                    return TraceType.Sample;
                case Detector.NEGATIVE_PEAK_DETECtOR:
                    return TraceType.Min;
                case Detector.CIS_E3000_DETECtOR_NEGPK:
                    return TraceType.Min;
                case Detector.CIS_E3000_DETECtOR_CISSPR:
                    return TraceType.Average;
                case Detector.NORMAL_DETECTOR:
                    return TraceType.Average; // no real equivalence in AutoPeakCriteria enum
                case Detector.CIS_E3000_DETECtOR_SAMPL:
                    return TraceType.Average;
                case Detector.CIS_E3000_DETECtOR_POSPK:
                    return TraceType.Max;
                default:
                    throw new ArgumentOutOfRangeException("det", det, null);
            }
        }

        /// <summary>
        /// Copies length values from index 0 of source to index 0 of the segment.
        /// </summary>
        private static void CopyArray(float[] source, ArraySegmentEx<float> dest, int length)
        {
            dest.CopyFrom(source, 0, 0, length, false);
        }
        #endregion

        #region Privates

        /// <summary>
        /// Upper bound on simultaneous traces; sizes _predictedNoise and _excursion.
        /// </summary>
        private const int MaxTraces = 3;

        /// <summary>
        /// Indexed by trace; filled by PhysicsComplete, MakeFakeData or SetPredictedNoise.
        /// </summary>
        private ArraySegmentEx<float>[] _predictedNoise;
        /// <summary>
        /// Shared by all traces; each correction that writes it overwrites the previous trace's
        /// values.
        /// </summary>
        ArraySegmentEx<float> _noiseFactor = new ArraySegmentEx<float>();

        // uses the first N of these, where N = _parms.SimultaneousTraces
        double[] _excursion = new double[] { 0, 0, 0 };

        /// <summary>
        /// Null in simulate mode; its fields double as the record of the settings last sent, which
        /// CompareSpec reads.
        /// </summary>
        private DANLBucketsRequest _req;
        private SweepParms _parms;
        private AutoPeakCriteria _peak;

        private bool _noiseFigure;
        private bool _EMIMS;
        private bool _valid;
        private bool _adaptiveNfe;

        /// <summary>
        /// Starts at the 12 dB full power depth.
        /// </summary>
        double _noiseCorrectionLimit = _mFullP;
        int _maxDataAmount;
        /// <summary>
        /// -1 means no average number has been recorded, so the first comparison reports a change.
        /// </summary>
        int _lastAverageNumber = -1;
        /// <summary>
        /// Placeholder until the first Update with RF input on overwrites it with the caller's
        /// gain.
        /// </summary>
        float _extAmpGain = -1234;
        bool _forceCorrectLength = true;
        /// <summary>
        /// A value of 0 or less means UpdateExcursions uses the sweep's own data amount.
        /// </summary>
        int _dataAmountOverride = -1;

        /// <summary>
        /// Single-entry cache for AdaptiveFactorOld; the start value of _lastExcur forces
        /// computation on first use.
        /// </summary>
        private double _lastFactor = -999;
        private double _lastExcur = -99999;
        private IArrayManagerObserverImpl _arrManObserver;
        #endregion
    }
}
