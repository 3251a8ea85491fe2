/*
 * Chooses how an acquisition is made (Swept, Fft or NonSwept) from span, RBW, detector and
 * hardware settings, and for the estimate-based choices also reports the sweep time.
 * OptimalSweepType applies fixed rules after asking the platform data whether the LO can sweep.
 * FastestSweepType compares a swept-time calculation against an FFT time estimate.
 * NonSweepingHwSweepType picks only between NonSwept and Fft. The methods share no state, and
 * ChirpSweepParams only carries settings into the swept-time calculation.
 */
using System.Collections;
using Agilent.Physics;
using Agilent.SA.Types;
using Agilent.SAPhysics;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Gpsa;
using Agilent.SAPhysics.ExternalMixing;
using GateMethod = Agilent.SA.Types.GateMethod;

namespace Agilent.SA.GPSA.Rules
{
    public class SweepTypeRule
    {
        /// <summary>
        /// Span limit for the Minimize rule: spans above it are swept, and spans at or below it use
        /// Fft.
        /// </summary>
        private const double DefaultMaxChunkSize = 7.99e6;
        /// <summary>
        /// RBW limits for the non-Minimize branch, chosen by filter shape; any shape other than
        /// Gauss uses the Flattop value.
        /// </summary>
        private const double RbwThreshGauss = 210.0;
        private const double RbwThreshFlattop = 420.0;

        /// <summary>
        /// Assumes a Gaussian RBW filter shape.
        /// </summary>
        public static AcquisitionTech OptimalSweepType(double span, double time, double rbw, Detector detector, SwpTypeAutoRule rule, bool useRfPreselector = false)
        {
            return OptimalSweepType(span, time, rbw, RbwShape.Gauss, detector, rule, useRfPreselector);
        }

        public static AcquisitionTech OptimalSweepType(double span, double time, double rbw,RbwShape rbwShape, Detector detector, SwpTypeAutoRule rule, bool useRfPreselector = false)
        {
            // interHash stays null when no ISystemDataService is registered, and it is passed to
            // LOCanSweep as is.
            Hashtable interHash = null;
            ISystemDataService _systemDataService = InstrumentServiceProvider.GetService<ISystemDataService>();
            if (_systemDataService != null)
            {
                interHash = _systemDataService.DataDictionary.SafeGet<Hashtable>("PlatformDatabase");
            }

            if (Agilent.SA.Utils.PlatformUtils.LOCanSweep(interHash))
            {
                if (span == 0.0)
                {
                    return AcquisitionTech.Swept;
                }
                if (useRfPreselector)
                {
                    return AcquisitionTech.Swept;
                }
                bool isEmi = DetectorRule.IsEmi(detector);
                if (isEmi)
                {
                    return AcquisitionTech.Swept;
                }
                // Zero span, an RF preselector or an EMI detector have already forced Swept above,
                // so the rule decides only the remaining cases.
                if (rule == SwpTypeAutoRule.Minimize)
                {
                    if (span > DefaultMaxChunkSize)
                    {
                        return AcquisitionTech.Swept;
                    }
                    return AcquisitionTech.Fft;
                }
                else // Maximize
                {
                    // Any rule other than Minimize lands here. For example, rbw 300 with a Gauss
                    // filter exceeds 210 and sweeps, while the same rbw with Flattop stays under
                    // 420 and uses Fft.
                    double rbwThresh = rbwShape==RbwShape.Gauss?RbwThreshGauss:RbwThreshFlattop;
                    if (rbw > rbwThresh)
                    {
                        return AcquisitionTech.Swept;
                    }
                    return AcquisitionTech.Fft;
                }
            }
            else
            {
                if (span == 0.0)
                {
                    return AcquisitionTech.NonSwept;
                }
                return AcquisitionTech.Fft;
            }
        }

        public static AcquisitionTech FastestSweepType(double startFreq, double stopFreq, double rbwx, double vbw, int numPts, Detector detector, GateMethod gateMethod, bool gateOn,
                                                       double gateDelay, GateControl gateControl, LOMode physicsLOMode, int numChunks, PhaseNoiseOpt phOpt, SweepTimeRule sweptCalc,
                                                       out double sweepTime, bool useRfPreselector, RFPreselBandLock rfpreselBandLock, RFSignalInput input, RfInputPort inputPort, MixerSetup mixerSetup, LOTechnology lo = LOTechnology.ContinuosRamp,
                                                       bool usePreselector = true, ChirpSweepParams chirpSweepParams = null)
        {
            AcquisitionTech sweepType = AcquisitionTech.Swept;
            // Zero span returns Swept with zero time before either estimate is computed.
            if (startFreq == stopFreq)
            {
                sweepTime = 0.0;
                return sweepType;
            }

            var sweptTime = sweptCalc.CalcSweptAcqSweepTime(startFreq, stopFreq, rbwx, vbw, numPts, detector, SwpTimeAutoRule.Normal, gateMethod, gateOn, gateDelay, gateControl,
                                                  physicsLOMode, useRfPreselector, rfpreselBandLock, input, inputPort, mixerSetup, usePreselector ,chirpSweepParams, Keysight.Physics.ImageProtectMode.Off);
            var fftTime = SweepTimeRule.EstimateFftSweepTime(numChunks, stopFreq - startFreq, stopFreq, rbwx, vbw, phOpt, lo);
            // Fft wins only when no RF preselector is used and it is strictly faster, so a tie
            // keeps Swept. Both branches set sweepTime.
            if (!useRfPreselector && fftTime < sweptTime)
            {
                sweepType = AcquisitionTech.Fft;
                sweepTime = fftTime;
            }
            else
            {
                sweepTime = sweptTime;
            }

            return sweepType;
        }

        public static AcquisitionTech NonSweepingHwSweepType(double startFreq, double stopFreq, double rbwx, double vbw, int numChunks, PhaseNoiseOpt phOpt,
                                                       out double sweepTime, bool doesSweptSupportZerospan, LOTechnology lo = LOTechnology.ContinuosRamp)
        {
            AcquisitionTech sweepType;
            // NonSwept needs both zero span and swept support for it. A zero span without that
            // support still gets Fft, with an estimate over a span of 0.
            if ((startFreq == stopFreq) & doesSweptSupportZerospan)
            {
                sweepType = AcquisitionTech.NonSwept;
                sweepTime = 0.0;
            }
            else
            {
                sweepType = AcquisitionTech.Fft;
                sweepTime = SweepTimeRule.EstimateFftSweepTime(numChunks, stopFreq - startFreq, stopFreq, rbwx, vbw, phOpt, lo);
            }
            return sweepType;
        }
    }

    /// <summary>
    /// Carries settings that FastestSweepType passes into CalcSweptAcqSweepTime; FastestSweepType
    /// defaults it to null.
    /// </summary>
    public class ChirpSweepParams
    {
        public RbwShape RbwShape { get; set; }
        public AverageType VbwAverageType1 { get; set; }
        public AverageType VbwAverageType2 { get; set; }
        public AverageType VbwAverageType3 { get; set; }
    }
}
