/*
 * Declares the contract for sweep-time calculations. Each member takes tuning, bandwidth,
 * point-count and hardware settings as arguments. Each returns a double, except one that picks a
 * Detector. The three CalcSweptAcqSweepTime overloads add parameters step by step, so a caller
 * that also knows gating, LO mode or preselector state uses a longer form. The interface declares
 * no properties, so everything a calculation needs is passed in on each call.
 */
using Agilent.SAPhysics;
using Agilent.SA.Types;
using Agilent.Physics;
using Keysight.Physics;
using Keysight.SAPhysics.Interfaces25;
using Keysight.SAPhysics.Interfaces26;
using ExternalMixing = Agilent.SAPhysics.ExternalMixing;
using GateMethod = Agilent.SA.Types.GateMethod;

namespace Agilent.SA.GPSA.Rules
{

    public interface ISweepTimeRule
    {
        /// <summary>
        /// CalcSourceControlMinTime and CalcSourceControlSweepTime take the same ten parameters, so
        /// one set of source settings can feed both. Source amplitude and source frequency each
        /// come as a start and stop pair.
        /// </summary>
        double CalcSourceControlMinTime(double span, double rbw, int numPts,
                                        CompatibleSource compatibleSource, double sourceAmptStart,
                                        double sourceAmptStop, double sourceFreqStart, double sourceFreqStop,
                                        ExternalSourceTrigger sourceTrigger, bool uwPreselector);

        double CalcSourceControlSweepTime(double span, double rbw, int numPts,
                                          CompatibleSource compatibleSource, double sourceAmptStart,
                                          double sourceAmptStop, double sourceFreqStart, double sourceFreqStop,
                                          ExternalSourceTrigger sourceTrigger, bool uwPreselector);

        /// <summary>
        /// This is the shortest overload. The chirp parameters default to null, so callers without
        /// a chirp sweep can leave them off.
        /// </summary>
        double CalcSweptAcqSweepTime(double startFreq, double stopFreq, double rbwx, double vbw,
                                     int numPts, Detector detector, SwpTimeAutoRule autoRule, ChirpSweepParams chirpSweepParams = null);

        /// <summary>
        /// Adds the four gate settings (method, on flag, delay, control) and the LO mode to the
        /// shortest form.
        /// </summary>
        double CalcSweptAcqSweepTime(double startFreq, double stopFreq, double rbwx, double vbw,
                                     int numPts, Detector detector, SwpTimeAutoRule autoRule,
                                     GateMethod gateMethod, bool gateOn, double gateDelay, GateControl gateControl,
                                     LOMode physicsLOMode, ChirpSweepParams chirpSweepParams = null);

        /// <summary>
        /// In this longest overload, every parameter after useRfPreselector is optional.
        /// usePreselector defaults to true, ifDithering and imageProtection default to false, the
        /// enum parameters default to their zero value, and mixer and chirpSweepParams default to
        /// null.
        /// </summary>
        double CalcSweptAcqSweepTime(double startFreq, double stopFreq, double rbwx, double vbw,
                                     int numPts, Detector detector, SwpTimeAutoRule autoRule, 
                                     GateMethod gateMethod, bool gateOn, double gateDelay, GateControl gateControl,
                                     LOMode physicsLOMode, bool useRfPreselector, 
                                     RFPreselBandLock rfpreselBandLock = default(RFPreselBandLock), 
                                     RFSignalInput input = default(RFSignalInput), 
                                     RfInputPort inputPort = default(RfInputPort), 
                                     ExternalMixing.MixerSetup mixer = null , 
                                     bool usePreselector = true, 
                                     ChirpSweepParams chirpSweepParams = null, 
                                     ImageProtectMode imageProtect = default(ImageProtectMode),
                                     bool ifDithering = false,
                                     bool imageProtection = false);

        /// <summary>
        /// Takes the same detector and auto-rule pair that the swept overloads take.
        /// </summary>
        double GetMaxErrdB(Detector det, SwpTimeAutoRule rule);

        /// <summary>
        /// The first argument is an already computed saSweepTime, so a swept-acquisition time has
        /// to be worked out before this call.
        /// </summary>
        double CalcTgSweepTime(double saSweepTime, double startFreq, double curSpan, double effRbwx,
                               double vbw, int points, double tgCutOffPoint, double tgOverSweptLimitFreq);

        /// <summary>
        /// The flags and the detectors come in as two separate arrays side by side, together with
        /// the auto rule.
        /// </summary>
        Detector GetSlowestDetector(bool[] trActive, Detector[] det, SwpTimeAutoRule rule);


    }
}
