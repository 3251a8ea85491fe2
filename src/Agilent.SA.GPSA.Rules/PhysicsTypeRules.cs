/*
 * Translates user-interface setting enums from Agilent.SA.Types into the enums and numbers that
 * the physics layers (Agilent.Physics, Keysight.Physics and Agilent.SAPhysics) accept. Most
 * conversions are extension methods named ToPhysics, overloaded by source type. Almost every
 * conversion is a stateless switch. The exception is the RF input mapping, which reads loopback
 * and half duplex shadow values from the system application's DataDictionary and consults a
 * platform database hashtable; the static constructor loads that hashtable and the
 * PlatformDatabase setter can replace it. Unknown values are handled method by method: some throw
 * ArgumentException, some fall back to an off or default value, and a few call
 * AssertUtil.DebugAssert before falling back.
 */
using System;
using System.Collections;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Keysight.SA.InstConfInterfaces;
using AP = Agilent.Physics;
using KP = Keysight.Physics;
using AIF = Agilent.SA.InstInterfaces;

namespace Agilent.SA.GPSA.Rules
{
    #region isValid
    /// <summary>
    /// Holds the conversions as static methods so callers can write value.ToPhysics() on the UI
    /// enum. The only shared state is the platform database hashtable used by the RF input mapping.
    /// </summary>
    public static class PhysicsTypeRules
    {
        /// <summary>
        /// Used as the message of the ArgumentExceptions thrown here, except in the FFT window,
        /// RTSA filter type and bandwidth mappings, which pass their own messages. The second
        /// constructor argument is the parameter name, so it carries the offending value's text.
        /// </summary>
        const string BadArgString = "Bad Argument";

        /// <summary>
        /// Runs once, before the class is first used, so the platform database is captured from the
        /// system application at that moment. If the ISystemApplication service is not registered
        /// yet, _platformDatabase stays null until the PlatformDatabase setter assigns it.
        /// </summary>
        static PhysicsTypeRules()
        {
            ISystemApplication sys = InstrumentServiceProvider.GetService<ISystemApplication>();
            if (sys != null)
            {
                // Read under the "PlatformDatabase" key as a Hashtable. Its only consumer in this
                // class is the half duplex availability check in the Main RF input mapping.
                _platformDatabase = sys.DataDictionary.SafeGet<Hashtable>("PlatformDatabase");
            }
        }

        /// <summary>
        /// Write-only. It replaces the hashtable the static constructor loaded, and the next
        /// Main-input conversion that checks half duplex availability uses the new value.
        /// </summary>
        public static Hashtable PlatformDatabase
        {
            set { _platformDatabase = value; }
        }

        /// <summary>
        /// Passed to IoUtils.HalfDuplexRFIOAvailable when a product family with half duplex ports
        /// selects the RF port; no other method reads it.
        /// </summary>
        private static Hashtable _platformDatabase;

        #region Type Conversions (UI -> Physics)

        /// <summary>
        /// Single-argument trigger source mapping. Several names differ between the two enums:
        /// External goes to ExternalFront, WBIF to FromIFPath, SWGATE to WideBandIF, EDGE to IF,
        /// MASK to FrequencyMask and RfBurst to RfBurstWideband. PXI and Internal have no case here
        /// and throw, so callers that need them use the overload taking a PXI line.
        /// </summary>
        public static AP.TriggerSource ToPhysics(this Types.TriggerSource t)
        {
            switch( t )
            {
                case Types.TriggerSource.Immediate:
                    return AP.TriggerSource.Immediate;
                case Types.TriggerSource.Line:
                    return AP.TriggerSource.Line;
                case Types.TriggerSource.Video:
                    return AP.TriggerSource.Video;
                case Types.TriggerSource.External:
                    return AP.TriggerSource.ExternalFront;
                case Types.TriggerSource.ExternalRear:
                    return AP.TriggerSource.ExternalRear;
                case Types.TriggerSource.WBIF:
                    return AP.TriggerSource.FromIFPath;
                case Types.TriggerSource.SWGATE:
                    return AP.TriggerSource.WideBandIF;
                case Types.TriggerSource.AccessoryPortExternal:
                    return AP.TriggerSource.AccessoryPortExternal;
                case Types.TriggerSource.AccessoryPortInternal:
                    return AP.TriggerSource.AccessoryPortInternal;
                case Types.TriggerSource.EDGE:
                    return AP.TriggerSource.IF;
                case Types.TriggerSource.MASK:
                    return AP.TriggerSource.FrequencyMask;
                case Types.TriggerSource.AudioTrigger:
                    return AP.TriggerSource.AudioTrigger;
                case Types.TriggerSource.RfBurst:
                    return AP.TriggerSource.RfBurstWideband;
                case Types.TriggerSource.Periodic:
                    return AP.TriggerSource.Periodic;
                case Types.TriggerSource.TV:
                    return AP.TriggerSource.TV;
                case Types.TriggerSource.BasebandIQ:
                    return AP.TriggerSource.BasebandIQ;
                default:
                    // ArgumentException's second argument is the parameter name, so ParamName
                    // holds the enum member name, or its number when the value is not a defined
                    // member.
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Uses the same table as the single-argument overload, plus PXI and Internal. For PXI the
        /// line number selects one of eight PxiLine outputs; for example, pxiLine 3 gives PxiLine3.
        /// </summary>
        public static AP.TriggerSource ToPhysics(this Types.TriggerSource t, int pxiLine)
        {
            switch (t)
            {
                case Types.TriggerSource.Immediate:
                    return AP.TriggerSource.Immediate;
                case Types.TriggerSource.Line:
                    return AP.TriggerSource.Line;
                case Types.TriggerSource.Video:
                    return AP.TriggerSource.Video;
                case Types.TriggerSource.External:
                    return AP.TriggerSource.ExternalFront;
                case Types.TriggerSource.ExternalRear:
                    return AP.TriggerSource.ExternalRear;
                case Types.TriggerSource.WBIF:
                    return AP.TriggerSource.FromIFPath;
                case Types.TriggerSource.SWGATE:
                    return AP.TriggerSource.WideBandIF;
                case Types.TriggerSource.AccessoryPortExternal:
                    return AP.TriggerSource.AccessoryPortExternal;
                case Types.TriggerSource.AccessoryPortInternal:
                    return AP.TriggerSource.AccessoryPortInternal;
                case Types.TriggerSource.PXI:
                    // pxiLine is consulted only for PXI; every other source ignores it.
                    switch (pxiLine)
                    {
                        case 0:
                            return AP.TriggerSource.PxiLine0;
                        case 1:
                            return AP.TriggerSource.PxiLine1;
                        case 2:
                            return AP.TriggerSource.PxiLine2;
                        case 3:
                            return AP.TriggerSource.PxiLine3;
                        case 4:
                            return AP.TriggerSource.PxiLine4;
                        case 5:
                            return AP.TriggerSource.PxiLine5;
                        case 6:
                            return AP.TriggerSource.PxiLine6;
                        case 7:
                            return AP.TriggerSource.PxiLine7;
                        default:
                            // A line outside 0 to 7, such as -1 or 8, does not throw; it falls
                            // back to Immediate.
                            return AP.TriggerSource.Immediate;
                    }
                case Types.TriggerSource.EDGE:
                    return AP.TriggerSource.IF;
                case Types.TriggerSource.MASK:
                    return AP.TriggerSource.FrequencyMask;
                case Types.TriggerSource.AudioTrigger:
                    return AP.TriggerSource.AudioTrigger;
                case Types.TriggerSource.RfBurst:
                    return AP.TriggerSource.RfBurstWideband;
                case Types.TriggerSource.Periodic:
                    return AP.TriggerSource.Periodic;
                case Types.TriggerSource.TV:
                    return AP.TriggerSource.TV;
                case Types.TriggerSource.BasebandIQ:
                    return AP.TriggerSource.BasebandIQ;
                case Types.TriggerSource.Internal:
                    return AP.TriggerSource.Internal;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Only NEGatvie selects Negative; Positive and any other value, defined or not, give
        /// Positive.
        /// </summary>
        public static AP.TriggerSlope ToPhysics(this Slope s)
        {
            AP.TriggerSlope physTS;

            if (s == Slope.NEGatvie)
                physTS = AP.TriggerSlope.Negative;
            else
                physTS = AP.TriggerSlope.Positive;

            return physTS;
        }
        // external trigger out should always use the OPPOSITE slope as the trigger in
        public static AP.TriggerOutPolarity ToPhysicsTrigOut(this Slope s)
        {
            AP.TriggerOutPolarity physTS;

            // Any value other than NEGatvie, including Positive, therefore yields Negative output
            // polarity.
            if (s == Slope.NEGatvie)
                physTS = AP.TriggerOutPolarity.Positive;
            else
                physTS = AP.TriggerOutPolarity.Negative;

            return physTS;
        }

        /// <summary>
        /// Output mode mapping with some renamed targets: RES goes to MPTBAlarm, Sync to Synch,
        /// RfBurstWbif to RfBurstWBandIF and Frequency to FMT. Unknown modes do not throw and fall
        /// back to Off.
        /// </summary>
        public static AP.TriggerOutType ToPhysics(this Types.TrigOutMode m)
        {
            switch (m)
            {
                case Types.TrigOutMode.Off:
                    return AP.TriggerOutType.Off;
                case Types.TrigOutMode.External:
                    return AP.TriggerOutType.External;
                case Types.TrigOutMode.Video:
                    return AP.TriggerOutType.Video;
                case Types.TrigOutMode.Sweep:
                    return AP.TriggerOutType.Sweep;
                case Types.TrigOutMode.Measurement:
                    return AP.TriggerOutType.Measurement;
                case Types.TrigOutMode.Metsweep:
                    return AP.TriggerOutType.Metsweep;
                case Types.TrigOutMode.RES:
                    return AP.TriggerOutType.MPTBAlarm;
                case Types.TrigOutMode.GPIB:
                    return AP.TriggerOutType.GPIB;
                case Types.TrigOutMode.Sync:
                    return AP.TriggerOutType.Synch;
                case Types.TrigOutMode.EnableInhibit:
                    return AP.TriggerOutType.EnableInhibit;
                case Types.TrigOutMode.Gate:
                    return AP.TriggerOutType.Gate;
                case Types.TrigOutMode.RfBDyna:
                    return AP.TriggerOutType.RfBDyna;
                case Types.TrigOutMode.RfBStat:
                    return AP.TriggerOutType.RfBStat;
                case Types.TrigOutMode.Measuring:
                    return AP.TriggerOutType.Measuring;
                case Types.TrigOutMode.RfBurstWbif:
                    return AP.TriggerOutType.RfBurstWBandIF;
                case Types.TrigOutMode.Missed:
                    return AP.TriggerOutType.Missed;
                case Types.TrigOutMode.Frequency:
                    return AP.TriggerOutType.FMT;
                default:
                    return AP.TriggerOutType.Off;
            }
        }

        /// <summary>
        /// A narrower mapping for the second trigger output into the same physics enum. MeasTrig
        /// maps to Measuring rather than Measurement, and unknown values give Off.
        /// </summary>
        public static AP.TriggerOutType ToPhysics(this Types.Trig2OutMode m)
        {
            switch (m)
            {
                case Types.Trig2OutMode.GPIB:
                    return AP.TriggerOutType.GPIB;
                case Types.Trig2OutMode.Measurement:
                    return AP.TriggerOutType.Measurement;
                case Types.Trig2OutMode.Off:
                    return AP.TriggerOutType.Off;
                case Types.Trig2OutMode.MPTBAlarm:
                    return AP.TriggerOutType.MPTBAlarm;
                case Types.Trig2OutMode.MeasTrig:
                    return AP.TriggerOutType.Measuring;
                default:
                    return AP.TriggerOutType.Off;
            }
        }

        /// <summary>
        /// Frequency mask trigger criteria map one to one onto the physics names with the
        /// FMT_CRITERIA_ prefix dropped; anything else throws.
        /// </summary>
        public static Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum ToPhysics(this Types.FmtMaskTrigCriteria t)
        {
            switch (t)
            {
                case FmtMaskTrigCriteria.FMT_CRITERIA_ENTER:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum.ENTER;
                case FmtMaskTrigCriteria.FMT_CRITERIA_EXIT:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum.EXIT;
                case FmtMaskTrigCriteria.FMT_CRITERIA_ENTEREXIT:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum.ENTEREXIT;
                case FmtMaskTrigCriteria.FMT_CRITERIA_INSIDE:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum.INSIDE;
                case FmtMaskTrigCriteria.FMT_CRITERIA_OUTSIDE:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum.OUTSIDE;
                case FmtMaskTrigCriteria.FMT_CRITERIA_INSIDEOUTSIDE:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerCriteriaEnum.INSIDEOUTSIDE;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Mask selection: MASK1, MASK2 and BOTH become Mask1, Mask2 and BothMasks; other values
        /// throw.
        /// </summary>
        public static Agilent.SAPhysics.FrequencyMaskTrigger.TriggerMaskEnum ToPhysics(this Types.FmtTriggerMask t)
        {
            switch (t)
            {
                case FmtTriggerMask.FMT_MASK_MASK1:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerMaskEnum.Mask1;
                case FmtTriggerMask.FMT_MASK_MASK2:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerMaskEnum.Mask2;
                case FmtTriggerMask.FMT_MASK_BOTH:
                    return Agilent.SAPhysics.FrequencyMaskTrigger.TriggerMaskEnum.BothMasks;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Time-qualified criteria; ENTEREXIT becomes Enter_Exit. There is no combined
        /// inside/outside case, so only the five listed values are accepted and everything else
        /// throws.
        /// </summary>
        public static AP.TriggerTimeQualificationCriteria ToPhysics(this Types.TimeQualifiedCriteria t)
        {
            switch (t)
            {
                case Types.TimeQualifiedCriteria.ENTER:
                    return AP.TriggerTimeQualificationCriteria.Enter;
                case Types.TimeQualifiedCriteria.EXIT:
                    return AP.TriggerTimeQualificationCriteria.Exit;
                case Types.TimeQualifiedCriteria.ENTEREXIT:
                    return AP.TriggerTimeQualificationCriteria.Enter_Exit;
                case Types.TimeQualifiedCriteria.INSIDE:
                    return AP.TriggerTimeQualificationCriteria.Inside;
                case Types.TimeQualifiedCriteria.OUTSIDE:
                    return AP.TriggerTimeQualificationCriteria.Outside;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Several UI detectors collapse onto one physics mode: AVERAGE, VRMS and SAMPLE all give
        /// Average, so the physics side cannot tell them apart. NEGATIVE and NEGPEAK map to
        /// different modes (NegativePeak and Negative), and so do POSITIVE and POSPEAK (PosPeak and
        /// Positive).
        /// </summary>
        public static AP.DetectorMode ToPhysics(this Types.Detector det)
        {
            switch (det)
            {
                case Types.Detector.AVERAGE:
                case Types.Detector.VRMS:
                case Types.Detector.SAMPLE:
                    return AP.DetectorMode.Average;
                case Types.Detector.NEGATIVE:
                    return AP.DetectorMode.NegativePeak;
                case Types.Detector.QPEAK:
                    return AP.DetectorMode.Quasi;
                case Types.Detector.EPEAK:
                    return AP.DetectorMode.Rosen;
                case Types.Detector.POSITIVE:
                    return AP.DetectorMode.PosPeak;
                case Types.Detector.NORMAL:
                    return AP.DetectorMode.Norm;
                case Types.Detector.NEGPEAK:
                    return AP.DetectorMode.Negative;
                case Types.Detector.POSPEAK:
                    return AP.DetectorMode.Positive;
                case Types.Detector.RMS:
                    return AP.DetectorMode.RMS;
                case Types.Detector.CAVERAGE:
                    return AP.DetectorMode.CAVERAGE;
                case Types.Detector.QUICKNEG:
                    return AP.DetectorMode.QUICKNEG;
                default:
                    throw new ArgumentException(BadArgString, det.ToString());
            }
        }

        /// <summary>
        /// A separate table for the EMI detector enum, whose targets do not follow the UI names.
        /// AVERAGE and SAMPLE give HUM, NEGATIVE gives QuickNeg, QPEAK gives Norm, EPEAK gives
        /// NoFilter, POSITIVE gives QuickPos, and NORMAL and VRMS give Sample. Detectors that
        /// ToPhysics handles but this table lacks, such as RMS or NEGPEAK, throw.
        /// </summary>
        public static AP.EMIDetector ToPhysicsEMI(this Types.Detector det)
        {
            switch (det)
            {
                case Types.Detector.AVERAGE:
                case Types.Detector.SAMPLE:
                    return AP.EMIDetector.HUM;
                case Types.Detector.NEGATIVE:
                    return AP.EMIDetector.QuickNeg;
                case Types.Detector.QPEAK:
                    return AP.EMIDetector.Norm;
                case Types.Detector.EPEAK:
                    return AP.EMIDetector.NoFilter;
                case Types.Detector.POSITIVE:
                    return AP.EMIDetector.QuickPos;
                case Types.Detector.NORMAL:
                case Types.Detector.VRMS:
                    return AP.EMIDetector.Sample;
                default:
                    throw new ArgumentException(BadArgString, det.ToString());
            }
        }

        /// <summary>
        /// VoltageVideo shares the default branch, so it and any unrecognized value give LogN. Only
        /// Voltage and Power select LinVbw and LogVbw.
        /// </summary>
        public static AP.VBWAverageType ToPhysics(this AverageType a)
        {
            switch (a)
            {
                case AverageType.Voltage:
                    return AP.VBWAverageType.LinVbw;
                case AverageType.Power:
                    return AP.VBWAverageType.LogVbw;
                case AverageType.VoltageVideo:
                default:
                    return AP.VBWAverageType.LogN;
            }
        }

        /// <summary>
        /// Band and plain shapes are merged: BAND_GAUSS and CHANNEL give Gauss, and BAND_IMPULSE
        /// and IMPULSE give Impulse. FlatTop comes only from BAND_FLATTOP.
        /// </summary>
        public static AP.RBWType ToPhysics(this RbwShape rbwShape)
        {
            switch (rbwShape)
            {
                case RbwShape.BAND_GAUSS:
                case RbwShape.CHANNEL:
                    return AP.RBWType.Gauss;
                case RbwShape.BAND_FLATTOP:
                    return AP.RBWType.FlatTop;
                case RbwShape.BAND_IMPULSE:
                case RbwShape.IMPULSE:
                    return AP.RBWType.Impulse;
                default:
                    // Here the parameter name is a fixed label rather than the offending value.
                    throw new ArgumentException(BadArgString, "Resolution Bandwidth Shape");
            }
        }

        /// <summary>
        /// Returns whether front-end gain is enabled; Auto and Manual both count as enabled and Off
        /// does not.
        /// </summary>
        public static bool ToPhysics(this Types.ManualAutoOff FeGainMode)
        {
            // This check runs before the switch. When IoUtils reports no auto front-end gain, the
            // result is false for every mode, and even an undefined value returns false instead of
            // throwing.
            if (Utils.IoUtils.AutoFeGainAvailable() == false) return false;
            switch (FeGainMode)
            {
                case ManualAutoOff.Auto:
                case ManualAutoOff.Manual:
                    return true;
                case ManualAutoOff.Off:
                    return false;
                default:
                    throw new ArgumentException(BadArgString, FeGainMode.ToString());
            }
        }

        /// <summary>
        /// Maps the RF input selection to a physics signal input; for Main it also uses the input
        /// port and instrument state. LowBand, LowHigh, Preselector and Opt2 ignore the port. Main
        /// reads the loopback mode and half duplex port from the DataDictionary and then decides
        /// from them, the product family, the model and the platform database. Any path that does
        /// not return ends in an ArgumentException that names the input, not the port.
        /// </summary>
        public static AP.SignalInput ToPhysics(this Types.RFSignalInput input, Types.RfInputPort port)
        {
            switch (input)
            {
                case Types.RFSignalInput.LowBand:
                    return AP.SignalInput.LowBand;

                case Types.RFSignalInput.LowHigh:
                    return AP.SignalInput.LowHigh;

                case Types.RFSignalInput.Preselector:
                    return AP.SignalInput.Presel;

                case Types.RFSignalInput.Main:
                    // The service is looked up on every Main conversion. Without it the shadows
                    // cannot be read, and the result is Main whatever the port.
                    ISystemApplication container = InstrumentServiceProvider.GetService<ISystemApplication>();
                    if (container == null)
                        return AP.SignalInput.Main;

                    // Both shadows are read before the loopback test, so both are read even when
                    // the port does not need them. The half duplex value matters only for the RF
                    // port.
                    RFPathLoopbackMode loopbackMode = (RFPathLoopbackMode)container.DataDictionary["RF Path Loopback Mode Shadow"];
                    RfHalfDuplexPort halfDuplexPort = (RfHalfDuplexPort)container.DataDictionary["RF Half Duplex Input Port Shadow"];
                    // With loopback off, the port decides the result; with loopback on, the port
                    // is ignored entirely.
                    if (loopbackMode == RFPathLoopbackMode.Off)
                    {
                        // The RF port depends on the product. Families without the HdrfPorts
                        // attribute get Main. Families with it get a half duplex front or rear
                        // input when the platform database reports half duplex RF I/O, and Rf
                        // otherwise.
                        if (port == RfInputPort.RFIN_RF)
                        {
                            if (container == null || !ProductNames.ProductFamilyHasAttribute(container.ProductFamily, XFamilyMarket.HdrfPorts))
                            {
                                return AP.SignalInput.Main;
                            }
                            else // has half duplex port
                            {
                                // _platformDatabase is whichever hashtable the static constructor
                                // loaded or the PlatformDatabase setter last assigned.
                                if (IoUtils.HalfDuplexRFIOAvailable(_platformDatabase))
                                {
                                    RfHalfDuplexPort HdRfInputPort = halfDuplexPort;
                                    // A Front shadow gives HalfDuplexRFIOFront and a Rear shadow
                                    // gives HalfDuplexRFIORear.
                                    switch (HdRfInputPort)
                                    {
                                        case RfHalfDuplexPort.Front:
                                            return AP.SignalInput.HalfDuplexRFIOFront;
                                        case RfHalfDuplexPort.Rear:
                                            return AP.SignalInput.HalfDuplexRFIORear;
                                        default:
                                            // A shadow value other than Front or Rear asserts and
                                            // then leaves the inner switch. No later port test
                                            // matches RFIN_RF, so control reaches the break and
                                            // the ArgumentException after the outer switch.
                                            AssertUtil.DebugAssert("Unhandled half duplex port.", false);
                                            break;
                                    }
                                }
                                else
                                    return AP.SignalInput.Rf;
                            }
                        }
                        // The baseband port's result depends on the model string: a model starting
                        // with "N9038" gives InputOneSixty, and any other model gives Baseband.
                        if (port == RfInputPort.RFIN_Baseband)
                        {
                            if (container.Model.StartsWith("N9038"))
                                return AP.SignalInput.InputOneSixty;
                            else
                                return AP.SignalInput.Baseband;
                        }
                        // The remaining ports map one to one except where outputs repeat.
                        // ExternalBaseband and C both give HalfDuplexRFIOFront, MixingInput gives
                        // PmPlus just as PmPlus does, E gives HalfDuplexRFIORear, and J gives
                        // LoopbackRfIn.
                        if (port == RfInputPort.RFIN_Mixint)
                            return AP.SignalInput.Mixing;
                        if (port == RfInputPort.RFIN_PmPlus)
                            return AP.SignalInput.PmPlus;
                        if (port == RfInputPort.RFIN_PulseClean)
                            return AP.SignalInput.PulseClean;
                        if (port == RfInputPort.RFIN_PhaseNoiseOneSixty)
                            return AP.SignalInput.PhaseNoiseOneSixty;
                        if (port == RfInputPort.RFIN_ExternalBaseband)
                            return AP.SignalInput.HalfDuplexRFIOFront;
                        if (port == RfInputPort.RFIN_MixingInput)
                            return AP.SignalInput.PmPlus;
                        if (port == RfInputPort.RFIN_A)
                            return AP.SignalInput.A;
                        if (port == RfInputPort.RFIN_B)
                            return AP.SignalInput.B;
                        if (port == RfInputPort.RFIN_C)
                            return AP.SignalInput.HalfDuplexRFIOFront;
                        if (port == RfInputPort.RFIN_E)
                            return AP.SignalInput.HalfDuplexRFIORear;
                        if (port == RfInputPort.RFIN_F)
                            return AP.SignalInput.F;
                        if (port == RfInputPort.RFIN_G)
                            return AP.SignalInput.G;
                        if (port == RfInputPort.RFIN_H)
                            return AP.SignalInput.H;
                        if (port == RfInputPort.RFIN_I)
                            return AP.SignalInput.I;
                        // A port that matches none of these tests falls out of the if chain to the
                        // break and then to the ArgumentException.
                        if (port == RfInputPort.RFIN_J)
                            return AP.SignalInput.LoopbackRfIn;
                    }
                    else
                    {
                        // Loopback to RF out gives Loopback. Loopback to RF in gives LoopbackRfIn,
                        // the same output the J port gives with loopback off.
                        if (loopbackMode == RFPathLoopbackMode.LooptoRFOut)
                        {
                            return AP.SignalInput.Loopback;
                        }
                        if (loopbackMode == RFPathLoopbackMode.LooptoRFIn)
                        {
                            return AP.SignalInput.LoopbackRfIn;
                        }

                        // Any other loopback mode that is not Off asserts and continues to the
                        // break, so it also ends in the ArgumentException.
                        AssertUtil.DebugAssert("Unhandled loopback mode.", false);
                    }
                    // Leaving the switch here, rather than returning, routes every unmatched Main
                    // case to the throw below.
                    break;

                // Opt2 maps to Tg without any port or state check.
                case Types.RFSignalInput.Opt2:
                    return AP.SignalInput.Tg;
            }

            // Reached by input values that have no case and by Main when no branch returned. The
            // parameter name is the input's text, so an unmatched port is reported as Main.
            throw new ArgumentException(BadArgString, input.ToString());
        }

        /// <summary>
        /// Multiport adapter ports PortNone and PortA to PortH map by name; any other value throws.
        /// </summary>
        public static AP.ExternalSignalInput ToPhysics(this Types.MultiportAdapterInputPort mpAdapterInputPort)
        {
            switch (mpAdapterInputPort)
            {
                case Types.MultiportAdapterInputPort.PortNone:
                    return AP.ExternalSignalInput.PortNone;
                case Types.MultiportAdapterInputPort.PortA:
                    return AP.ExternalSignalInput.PortA;
                case Types.MultiportAdapterInputPort.PortB:
                    return AP.ExternalSignalInput.PortB;
                case Types.MultiportAdapterInputPort.PortC:
                    return AP.ExternalSignalInput.PortC;
                case Types.MultiportAdapterInputPort.PortD:
                    return AP.ExternalSignalInput.PortD;
                case Types.MultiportAdapterInputPort.PortE:
                    return AP.ExternalSignalInput.PortE;
                case Types.MultiportAdapterInputPort.PortF:
                    return AP.ExternalSignalInput.PortF;
                case Types.MultiportAdapterInputPort.PortG:
                    return AP.ExternalSignalInput.PortG;
                case Types.MultiportAdapterInputPort.PortH:
                    return AP.ExternalSignalInput.PortH;
                default:
                    throw new ArgumentException(BadArgString, mpAdapterInputPort.ToString());
            }
        }

        /// <summary>
        /// Reference oscillator mapping: EXTERNAL_REAR_SIDE becomes ExternalRear and EXTERNAL_AUTO
        /// becomes ExternalAuto; unknown values throw.
        /// </summary>
        public static AP.FrequencyReferenceType ToPhysics(this Types.ReferenceOscillator osc)
        {
            switch (osc)
            {
                case Types.ReferenceOscillator.INTERNAL:
                    return AP.FrequencyReferenceType.Internal;
                case Types.ReferenceOscillator.EXTERNAL:
                    return AP.FrequencyReferenceType.External;
                case Types.ReferenceOscillator.EXTERNAL_REAR_SIDE:
                    return AP.FrequencyReferenceType.ExternalRear;
                case Types.ReferenceOscillator.EXTERNAL_AUTO:
                    return AP.FrequencyReferenceType.ExternalAuto;
                default:
                    throw new ArgumentException(BadArgString, osc.ToString());
            }
        }

        /// <summary>
        /// Period trigger sync sources without PXI. A PXI value throws here and must go through the
        /// overload that takes a line number.
        /// </summary>
        public static AP.PeriodTrigSyncSource ToPhysics(this Types.PeriodTrigSyncSource t)
        {
            switch (t)
            {
                case Types.PeriodTrigSyncSource.Off:
                    return AP.PeriodTrigSyncSource.Off;
                case Types.PeriodTrigSyncSource.External:
                    return AP.PeriodTrigSyncSource.External;
                case Types.PeriodTrigSyncSource.ExternalRear:
                    return AP.PeriodTrigSyncSource.ExternalRear;
                case Types.PeriodTrigSyncSource.Line:
                    return AP.PeriodTrigSyncSource.Line;
                case Types.PeriodTrigSyncSource.Accessory:
                    return AP.PeriodTrigSyncSource.Accessory;
                case Types.PeriodTrigSyncSource.AccessoryInternal:
                    return AP.PeriodTrigSyncSource.AccessoryInternal;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Adds PXI, where pxiLine 0 to 7 selects PxiLine0 to PxiLine7; the other cases match the
        /// single-argument overload.
        /// </summary>
        public static AP.PeriodTrigSyncSource ToPhysics(this Types.PeriodTrigSyncSource t, int pxiLine)
        {
            switch (t)
            {
                case Types.PeriodTrigSyncSource.Off:
                    return AP.PeriodTrigSyncSource.Off;
                case Types.PeriodTrigSyncSource.External:
                    return AP.PeriodTrigSyncSource.External;
                case Types.PeriodTrigSyncSource.ExternalRear:
                    return AP.PeriodTrigSyncSource.ExternalRear;
                case Types.PeriodTrigSyncSource.Line:
                    return AP.PeriodTrigSyncSource.Line;
                case Types.PeriodTrigSyncSource.Accessory:
                    return AP.PeriodTrigSyncSource.Accessory;
                case Types.PeriodTrigSyncSource.AccessoryInternal:
                    return AP.PeriodTrigSyncSource.AccessoryInternal;
                case Types.PeriodTrigSyncSource.PXI:
                    switch (pxiLine)
                    {
                        case 0:
                            return AP.PeriodTrigSyncSource.PxiLine0;
                        case 1:
                            return AP.PeriodTrigSyncSource.PxiLine1;
                        case 2:
                            return AP.PeriodTrigSyncSource.PxiLine2;
                        case 3:
                            return AP.PeriodTrigSyncSource.PxiLine3;
                        case 4:
                            return AP.PeriodTrigSyncSource.PxiLine4;
                        case 5:
                            return AP.PeriodTrigSyncSource.PxiLine5;
                        case 6:
                            return AP.PeriodTrigSyncSource.PxiLine6;
                        case 7:
                            return AP.PeriodTrigSyncSource.PxiLine7;
                        default:
                            // An out-of-range line gives Off. The trigger source overload gives
                            // Immediate in the same case, and the gate source overload gives
                            // GateOff.
                            return AP.PeriodTrigSyncSource.Off;
                    }
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Unlike the ToPhysics methods, this is not an extension method. FFT and SWEPT both yield
        /// Fft, so only LO selects Lo.
        /// </summary>
        public static AP.GateMethod GateMethodToPhysics(Types.GateMethod t)
        {
            switch (t)
            {
                case Types.GateMethod.FFT:
                    return AP.GateMethod.Fft;
                case Types.GateMethod.SWEPT:
                    return AP.GateMethod.Fft;
                case Types.GateMethod.LO:
                    return AP.GateMethod.Lo;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Same rule as the slope conversion: only NEGatvie gives Negative, and Positive or any
        /// other value gives Positive.
        /// </summary>
        public static AP.GateSlope GatePolarityToPhysics(Slope t)
        {
            switch (t)
            {
                case Slope.Positive:
                    return AP.GateSlope.Positive;
                case Slope.NEGatvie:
                    return AP.GateSlope.Negative;
                default:
                    return AP.GateSlope.Positive;
            }
        }


        /// <summary>
        /// Immediate maps to GateOff, as does any source not listed, such as WBIF or PXI, so this
        /// overload does not throw.
        /// </summary>
        public static AP.GateSource GateSourceToPhysics(TriggerSource t)
        {
            switch (t)
            {
                case TriggerSource.Immediate:
                    return AP.GateSource.GateOff;
                case TriggerSource.Line:
                    return AP.GateSource.Line;
                case TriggerSource.External:
                    return AP.GateSource.ExternalFront;
                case TriggerSource.ExternalRear:
                    return AP.GateSource.ExternalRear;
                case TriggerSource.AccessoryPortInternal:
                    return AP.GateSource.AccessoryPortInternal;
                case TriggerSource.AccessoryPortExternal:
                    return AP.GateSource.AccessoryPortExternal;
                default:
                    return AP.GateSource.GateOff;
            }
        }

        public static AP.GateSource GateSourceToPhysics(Types.TriggerSource t, int pxiLine)
        {
            switch (t)
            {
                case Types.TriggerSource.Immediate:
                    return AP.GateSource.GateOff;
                case Types.TriggerSource.Line:
                    return AP.GateSource.Line;
                case Types.TriggerSource.External:
                    return AP.GateSource.ExternalFront;
                case Types.TriggerSource.ExternalRear:
                    return AP.GateSource.ExternalRear;
                case Types.TriggerSource.WBIF:
                    return AP.GateSource.FromIFPath;
                case TriggerSource.PXI:
                    switch (pxiLine)
                    {
                        case 0:
                            return AP.GateSource.PxiLine0;
                        case 1:
                            return AP.GateSource.PxiLine1;
                        case 2:
                            return AP.GateSource.PxiLine2;
                        case 3:
                            return AP.GateSource.PxiLine3;
                        case 4:
                            return AP.GateSource.PxiLine4;
                        case 5:
                            return AP.GateSource.PxiLine5;
                        case 6:
                            return AP.GateSource.PxiLine6;
                        case 7:
                            return AP.GateSource.PxiLine7;
                        default:
                            return AP.GateSource.GateOff;
                    }
                case Types.TriggerSource.AccessoryPortExternal:
                    return AP.GateSource.AccessoryPortExternal;
                case Types.TriggerSource.AccessoryPortInternal:
                    return AP.GateSource.AccessoryPortInternal;

                default:
                    return AP.GateSource.GateOff;
            }
        }

        /// <summary>
        /// Edge and Level map by name; other values throw.
        /// </summary>
        public static AP.GateType GateControlToPhysics(GateControl t)
        {
            switch (t)
            {
                case GateControl.Edge:
                    return AP.GateType.Edge;
                case GateControl.Level:
                    return AP.GateType.Level;
                default:
                    throw new ArgumentException(BadArgString, t.ToString());
            }
        }

        /// <summary>
        /// Converts the Gate Control compensation mode to its physics equivalent.
        /// </summary>
        /// <param name="g">The gate control compensation mode to convert.</param>
        /// <returns>The physics equivalent of the specified gate control compensation mode.</returns>
        public static AP.GateCompensationMode GateDelayCompensationToPhysics(GateDelayCompensation g)
        {
            // Inverse of GateDelayCompensationFromPhysics below, so On, Off and Backwards all
            // survive a round trip through both methods.
            switch (g)
            {
                case GateDelayCompensation.On:
                    return AP.GateCompensationMode.On;
                case GateDelayCompensation.Off:
                    return AP.GateCompensationMode.Off;
                case GateDelayCompensation.Backwards:
                    return AP.GateCompensationMode.Backwards;
                default:
                    throw new ArgumentException(BadArgString, g.ToString());
            }
        }

        /// <summary>
        /// Converts a gate control compensation mode such as those returned by 
        /// the physics interfaces into an equivalent SA.Types.GateDelayCompensation
        /// enumeration value.
        /// </summary>
        /// <param name="g">The physics gate control compensation mode to convert.</param>
        /// <returns>The equivalent SA.Types.GateDelayCompensation value.</returns>
        public static GateDelayCompensation GateDelayCompensationFromPhysics(AP.GateCompensationMode g)
        {
            // Undefined physics values throw rather than defaulting, matching the forward
            // conversion.
            switch (g)
            {
                case AP.GateCompensationMode.On:
                    return GateDelayCompensation.On;

                case AP.GateCompensationMode.Off:
                    return GateDelayCompensation.Off;

                case AP.GateCompensationMode.Backwards:
                    return GateDelayCompensation.Backwards;

                default:
                    throw new ArgumentException(BadArgString, g.ToString());
            }
        }

        /// <summary>
        /// Maps the de-emphasis choice to a number. NoDeemphasis gives 0, and DeemphasisTime1 to
        /// DeemphasisTime4 give 25e-6, 50e-6, 75e-6 and 750e-6 in that order; other values throw.
        /// </summary>
        public static double DeEmphasisToTime(Types.Deemphasis de)
        {
            switch (de)
            {
                case Types.Deemphasis.NoDeemphasis:
                    return 0;
                case Types.Deemphasis.DeemphasisTime1:
                    return 25.0E-06;
                case Types.Deemphasis.DeemphasisTime2:
                    return 50.0E-06;
                case Types.Deemphasis.DeemphasisTime3:
                    return 75.0E-06;
                case Types.Deemphasis.DeemphasisTime4:
                    return 750.0E-06;
                default:
                    throw new ArgumentException(BadArgString, de.ToString());
            }
        }

        /// <summary>
        /// AM and AMLog both give AM, and FMStereo gives plain FM, so the physics demodulator type
        /// does not distinguish log AM or stereo.
        /// </summary>
        public static Agilent.SAPhysics.AnalogDemod.DemodType AnalogDemodTypeToPhysics(Types.DemodType type)
        {
            switch (type)
            {
                case Types.DemodType.AM:
                case Types.DemodType.AMLog:
                    return Agilent.SAPhysics.AnalogDemod.DemodType.AM;
                case Types.DemodType.FM:
                    return Agilent.SAPhysics.AnalogDemod.DemodType.FM;
                case Types.DemodType.PM:
                    return Agilent.SAPhysics.AnalogDemod.DemodType.PM;
                case Types.DemodType.FMStereo:
                    return Agilent.SAPhysics.AnalogDemod.DemodType.FM;
                default:
                    throw new ArgumentException(BadArgString, type.ToString());
            }
        }

        /// <summary>
        /// Enum-to-enum highpass mapping. AWeighted is accepted here but has no numeric counterpart
        /// in HighpassToDouble.
        /// </summary>
        public static Agilent.SAPhysics.AnalogDemod.HPF HighpassToPhysics(Types.HPBPFilter filt)
        {
            switch (filt)
            {
                case Types.HPBPFilter.AWeighted:
                    return Agilent.SAPhysics.AnalogDemod.HPF.AWeighted;
                case Types.HPBPFilter.Hp20Hz:
                    return Agilent.SAPhysics.AnalogDemod.HPF.Hz20;
                case Types.HPBPFilter.Hp50Hz:
                    return Agilent.SAPhysics.AnalogDemod.HPF.Hz50;
                case Types.HPBPFilter.Hp300Hz:
                    return Agilent.SAPhysics.AnalogDemod.HPF.Hz300;
                case Types.HPBPFilter.Off:
                    return Agilent.SAPhysics.AnalogDemod.HPF.Off;
                default:
                    throw new ArgumentException(BadArgString, filt.ToString());
            }
        }

        /// <summary>
        /// Rounds a corner frequency down to the nearest available highpass by testing from the
        /// highest threshold. For example, 100.0 fails 300 but passes 50, giving Hz50. Values such
        /// as 19.9, negative values and NaN pass no test and give Off. AWeighted is never produced.
        /// </summary>
        public static Agilent.SAPhysics.AnalogDemod.HPF DoubleToHighpass(double filt)
        {
            if (filt >= 300.0)
                return Agilent.SAPhysics.AnalogDemod.HPF.Hz300;
            if (filt >= 50.0)
                return Agilent.SAPhysics.AnalogDemod.HPF.Hz50;
            if (filt >= 20.0)
                return Agilent.SAPhysics.AnalogDemod.HPF.Hz20;
            return Agilent.SAPhysics.AnalogDemod.HPF.Off;
        }

        /// <summary>
        /// Numeric view of the highpass setting: 20, 50 and 300 for the fixed filters. Off,
        /// AWeighted and anything else give 0, which DoubleToHighpass turns back into Off.
        /// </summary>
        public static double HighpassToDouble(Types.HPBPFilter filt)
        {
            switch (filt)
            {
                case Types.HPBPFilter.Hp20Hz:
                    return 20.0;
                case Types.HPBPFilter.Hp50Hz:
                    return 50.0;
                case Types.HPBPFilter.Hp300Hz:
                    return 300.0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Lowpass enum mapping by name; unknown values throw.
        /// </summary>
        public static Agilent.SAPhysics.AnalogDemod.LPF LowpassToPhysics(Types.LPFilter filt)
        {
            switch (filt)
            {
                case Types.LPFilter.Lp300Hz:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Lp300Hz;
                case Types.LPFilter.Lp3kHz:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Lp3kHz;
                case Types.LPFilter.Lp15kHz:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Lp15kHz;
                case Types.LPFilter.Lp30kHz:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Lp30kHz;
                case Types.LPFilter.Lp80kHz:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Lp80kHz;
                case Types.LPFilter.Lp300kHz:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Lp300kHz;
                case Types.LPFilter.Off:
                    return Agilent.SAPhysics.AnalogDemod.LPF.Off;
                default:
                    throw new ArgumentException(BadArgString, filt.ToString());
            }
        }

        /// <summary>
        /// Rounds down to the nearest lowpass by testing thresholds from 300 kHz downward. For
        /// example, 20000.0 fails 80000 and 30000 but passes 15000, giving Lp15kHz. Anything below
        /// 300, including 0 and NaN, gives Off.
        /// </summary>
        public static Agilent.SAPhysics.AnalogDemod.LPF DoubleToLowpass(double filtFreq)
        {
            if (filtFreq >= 300000.0)
                return Agilent.SAPhysics.AnalogDemod.LPF.Lp300kHz;
            if (filtFreq >= 80000.0)
                return Agilent.SAPhysics.AnalogDemod.LPF.Lp80kHz;
            if (filtFreq >= 30000.0)
                return Agilent.SAPhysics.AnalogDemod.LPF.Lp30kHz;
            if (filtFreq >= 15000.0)
                return Agilent.SAPhysics.AnalogDemod.LPF.Lp15kHz;
            if (filtFreq >= 3000.0)
                return Agilent.SAPhysics.AnalogDemod.LPF.Lp3kHz;
            if (filtFreq >= 300.0)
                return Agilent.SAPhysics.AnalogDemod.LPF.Lp300Hz;
            return Agilent.SAPhysics.AnalogDemod.LPF.Off;
        }

        /// <summary>
        /// Gives the cutoff of each lowpass filter, from 300 to 300000; Off and unknown values give
        /// 0. Each result equals its threshold in DoubleToLowpass, so converting back returns the
        /// same filter.
        /// </summary>
        public static double LowpassToDouble(Types.LPFilter filt)
        {
            switch (filt)
            {
                case Types.LPFilter.Lp300Hz:
                    return 300.0;
                case Types.LPFilter.Lp3kHz:
                    return 3000.0;
                case Types.LPFilter.Lp15kHz:
                    return 15000.0;
                case Types.LPFilter.Lp30kHz:
                    return 30000.0;
                case Types.LPFilter.Lp80kHz:
                    return 80000.0;
                case Types.LPFilter.Lp300kHz:
                    return 300000.0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Auto and Default have no physics counterpart and give Off, as does any unknown mode, so
        /// this method never throws.
        /// </summary>
        public static AP.AnalogOutType ToPhysics(this Types.AnalogOutMode a)
        {
            switch (a)
            {
                case Types.AnalogOutMode.LogVideo:
                    return AP.AnalogOutType.LogVideo;
                case Types.AnalogOutMode.DemodAudio:
                    return AP.AnalogOutType.DemodAudio;
                case Types.AnalogOutMode.LinearVideo:
                    return AP.AnalogOutType.LinearVideo;
                case Types.AnalogOutMode.Off:
                    return AP.AnalogOutType.Off;
                case Types.AnalogOutMode.ScreenVideo:
                    return AP.AnalogOutType.ScreenVideo;
                case Types.AnalogOutMode.Auto:
                case Types.AnalogOutMode.Default:
                    return AP.AnalogOutType.Off;
                default:
                    return AP.AnalogOutType.Off;
            }
        }

        /// <summary>
        /// Aux IF output modes map by name; unknown values give Off instead of throwing.
        /// </summary>
        public static AP.AuxIFOutType ToPhysics(this Types.AuxIFOutMode a)
        {
            switch (a)
            {
                case Types.AuxIFOutMode.ArbitraryIF:
                    return AP.AuxIFOutType.ArbitraryIF;
                case Types.AuxIFOutMode.FastLogVideo:
                    return AP.AuxIFOutType.FastLogVideo;
                case Types.AuxIFOutMode.SecondIF:
                    return AP.AuxIFOutType.SecondIF;
                case Types.AuxIFOutMode.WidebandIF:
                    return AP.AuxIFOutType.WidebandIF;
                case Types.AuxIFOutMode.NarrowbandIF:
                    return AP.AuxIFOutType.NarrowbandIF;
                case Types.AuxIFOutMode.Off:
                    return AP.AuxIFOutType.Off;
                default:
                    return AP.AuxIFOutType.Off;
            }
        }

        /// <summary>
        /// Only Wide selects the wide lock bandwidth; every other value, defined or not, gives
        /// Narrow.
        /// </summary>
        public static AP.ExternalReferenceLockBWType ToPhysics(this Types.ExtRefLockBwType lockBw)
        {
            if (lockBw != Types.ExtRefLockBwType.Wide)
                return AP.ExternalReferenceLockBWType.Narrow;
            return AP.ExternalReferenceLockBWType.Wide;
        }

        /// <summary>
        /// Band numbers do not line up across the two enums. Band2 to Band20 keep their number, but
        /// Band1 gives Band23, Band21 and Band22 give Band0 and Band1, and Band23 and Band24 give
        /// Band21 and Band22. Any other value gives None.
        /// </summary>
        public static AP.RFPresel_BandLockEnum ToPhysics(this Types.RFPreselBandLock bandlock)
        {
            switch (bandlock)
            {
                case Types.RFPreselBandLock.Band1:
                    return AP.RFPresel_BandLockEnum.Band23;
                case Types.RFPreselBandLock.Band2:
                    return AP.RFPresel_BandLockEnum.Band2;
                case Types.RFPreselBandLock.Band3:
                    return AP.RFPresel_BandLockEnum.Band3;
                case Types.RFPreselBandLock.Band4:
                    return AP.RFPresel_BandLockEnum.Band4;
                case Types.RFPreselBandLock.Band5:
                    return AP.RFPresel_BandLockEnum.Band5;
                case Types.RFPreselBandLock.Band6:
                    return AP.RFPresel_BandLockEnum.Band6;
                case Types.RFPreselBandLock.Band7:
                    return AP.RFPresel_BandLockEnum.Band7;
                case Types.RFPreselBandLock.Band8:
                    return AP.RFPresel_BandLockEnum.Band8;
                case Types.RFPreselBandLock.Band9:
                    return AP.RFPresel_BandLockEnum.Band9;
                case Types.RFPreselBandLock.Band10:
                    return AP.RFPresel_BandLockEnum.Band10;
                case Types.RFPreselBandLock.Band11:
                    return AP.RFPresel_BandLockEnum.Band11;
                case Types.RFPreselBandLock.Band12:
                    return AP.RFPresel_BandLockEnum.Band12;
                case Types.RFPreselBandLock.Band13:
                    return AP.RFPresel_BandLockEnum.Band13;
                case Types.RFPreselBandLock.Band14:
                    return AP.RFPresel_BandLockEnum.Band14;
                case Types.RFPreselBandLock.Band15:
                    return AP.RFPresel_BandLockEnum.Band15;
                case Types.RFPreselBandLock.Band16:
                    return AP.RFPresel_BandLockEnum.Band16;
                case Types.RFPreselBandLock.Band17:
                    return AP.RFPresel_BandLockEnum.Band17;
                case Types.RFPreselBandLock.Band18:
                    return AP.RFPresel_BandLockEnum.Band18;
                case Types.RFPreselBandLock.Band19:
                    return AP.RFPresel_BandLockEnum.Band19;
                case Types.RFPreselBandLock.Band20:
                    return AP.RFPresel_BandLockEnum.Band20;
                case Types.RFPreselBandLock.Band21:
                    return AP.RFPresel_BandLockEnum.Band0;
                case Types.RFPreselBandLock.Band22:
                    return AP.RFPresel_BandLockEnum.Band1;
                case Types.RFPreselBandLock.Band23:
                    return AP.RFPresel_BandLockEnum.Band21;
                case Types.RFPreselBandLock.Band24:
                    return AP.RFPresel_BandLockEnum.Band22;
                default:
                    return AP.RFPresel_BandLockEnum.None;
            }
        }

        /// <summary>
        /// The comb and tone generators map to their calibration paths; any other calibrator type
        /// gives None.
        /// </summary>
        public static AP.RFPresel_CalPathEnum ToPhysics(this Types.RfPreselCalibratorType caltype)
        {
            switch (caltype)
            {
                case Types.RfPreselCalibratorType.CombGenerator:
                    return AP.RFPresel_CalPathEnum.Comb;
                case Types.RfPreselCalibratorType.ToneGenerator:
                    return AP.RFPresel_CalPathEnum.Tone;
                default:
                    return AP.RFPresel_CalPathEnum.None;
            }
        }

        /// <summary>
        /// Entire shares the default branch, so any value other than Odd or Even gives Entire.
        /// </summary>
        public static AP.TVTriggerField TvTriggerLineToPhysics(Types.TVTriggerField t)
        {
            switch (t)
            {
                case Types.TVTriggerField.Odd:
                    return AP.TVTriggerField.Odd;
                case Types.TVTriggerField.Even:
                    return AP.TVTriggerField.Even;
                case Types.TVTriggerField.Entire:
                default:
                    return AP.TVTriggerField.Entire;
            }
        }

        /// <summary>
        /// PalBGHI is also the fallback for any unlisted standard, so this method never throws.
        /// </summary>
        public static AP.TVTriggerStandard TvTriggerStandardToPhysics(Types.TVTriggerStandard t)
        {
            switch (t)
            {
                case Types.TVTriggerStandard.NtscM:
                    return AP.TVTriggerStandard.NtscM;
                case Types.TVTriggerStandard.NtscJapan:
                    return AP.TVTriggerStandard.NtscJapan;
                case Types.TVTriggerStandard.PalM:
                    return AP.TVTriggerStandard.PalM;
                case Types.TVTriggerStandard.PalN:
                    return AP.TVTriggerStandard.PalN;
                case Types.TVTriggerStandard.PalNCombination:
                    return AP.TVTriggerStandard.PalNCombination;
                case Types.TVTriggerStandard.SecamL:
                    return AP.TVTriggerStandard.SecamL;
                case Types.TVTriggerStandard.Hdtv720:
                    return AP.TVTriggerStandard.Hdtv720;
                case Types.TVTriggerStandard.Hdtv1080:
                    return AP.TVTriggerStandard.Hdtv1080;
                case Types.TVTriggerStandard.PalBGHI:
                default:
                    return AP.TVTriggerStandard.PalBGHI;
            }
        }

        public static AP.ADCDitherMode AdcDitherToPhysics(this Types.OnOffHighAuto uiDither)
        {
            // Dither starts as DitherOn, so an unknown value still returns DitherOn after the
            // assertion.
            var ditherMode = AP.ADCDitherMode.DitherOn;
            switch (uiDither)
            {
                // On and High both give DitherOn, and Auto gives SmartDither.
                case Types.OnOffHighAuto.On:
                case Types.OnOffHighAuto.High:
                    ditherMode = AP.ADCDitherMode.DitherOn;
                    break;
                case Types.OnOffHighAuto.Off:
                    ditherMode = AP.ADCDitherMode.DitherOff;
                    break;
                case Types.OnOffHighAuto.Auto:
                    ditherMode = AP.ADCDitherMode.SmartDither;
                    break;
                default:
                    AssertUtil.DebugAssert("Unknown dither type " + uiDither);
                    break;
            }
            return ditherMode;
        }

        /// <summary>
        /// The state flag wins: when spState is false the result is Off whatever sp is. When it is
        /// true, FBANK and SPECTRUM pick their modes and anything else gives Off.
        /// </summary>
        public static KP.ImageProtectMode ToPhysics(this Types.SWPreselectionEnum sp, bool spState)
        {
            if (spState == false) return KP.ImageProtectMode.Off;
            switch (sp)
            {
                case Types.SWPreselectionEnum.FBANK:
                    return KP.ImageProtectMode.Fbank;
                case Types.SWPreselectionEnum.SPECTRUM:
                    return KP.ImageProtectMode.Spectrum;
                default:
                    return KP.ImageProtectMode.Off;
            }
        }

        /// <summary>
        /// Maps a trace type to the image-protected trace mode; an unknown type asserts and then
        /// returns Clear.
        /// </summary>
        public static KP.ImageProtectedTraceMode ToPhysics(this TraceType traceType)
        {
            switch (traceType)
            {
                case TraceType.Clear:
                    return KP.ImageProtectedTraceMode.Clear;
                case TraceType.Average:
                    return KP.ImageProtectedTraceMode.Average;
                case TraceType.Max:
                    return KP.ImageProtectedTraceMode.Max;
                case TraceType.Min:
                    return KP.ImageProtectedTraceMode.Min;
                default:
                    AssertUtil.DebugAssert("Unknown trace type " + traceType);
                    break;
            }
            return KP.ImageProtectedTraceMode.Clear;
        }

        /// <summary>
        /// Builds a new array of the same length and maps it element by element with the same table
        /// as the single-value overload, so the result keeps the input order. An empty array
        /// returns an empty array, and a null array throws NullReferenceException when Length is
        /// read.
        /// </summary>
        public static Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum[] ToPhysics(this TraceType[] traceType)
        {
            Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum[] detectorTraces = new Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum[traceType.Length];
            for (int i = 0; i < traceType.Length; i++)
            {
                switch (traceType[i])
                {
                    case TraceType.Clear:
                        detectorTraces[i] = Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum.Clear;
                        break;
                    case TraceType.Average:
                        detectorTraces[i] = Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum.Average;
                        break;
                    case TraceType.Max:
                        detectorTraces[i] = Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum.Max;
                        break;
                    case TraceType.Min:
                        detectorTraces[i] = Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum.Min;
                        break;
                    default:
                        AssertUtil.DebugAssert("Unknown trace type " + traceType[i]);
                        detectorTraces[i] = Agilent.SAPhysics.DataMarshalling.ClientSideBuffer.DetectorTraceEnum.Clear;
                        break;
                }
            }
            return detectorTraces;
        }

        /// <summary>
        /// Extension on bool: false selects FoBlank and true selects FoRf.
        /// </summary>
        public static AP.FreqConversionMode FreqConversionToPhysics(this bool state)
        {
            if (state == false) return AP.FreqConversionMode.FoBlank;
            return AP.FreqConversionMode.FoRf;
        }

        /// <summary>
        /// Hamming and Cisper4 both give the four-term Hamming window, and BlackmanHarris gives the
        /// four-term Blackman-Harris window. Unknown windows throw with a message and no parameter
        /// name.
        /// </summary>
        public static Agilent.SAPhysics.RealTimeSA.FFTWindowType MapUItoPhysicsType(Types.FftWindow ft)
        {
            switch (ft)
            {
                case Types.FftWindow.Gaussian:
                    return Agilent.SAPhysics.RealTimeSA.FFTWindowType.Gaussian;
                case Types.FftWindow.Flattop:
                    return Agilent.SAPhysics.RealTimeSA.FFTWindowType.FlatTop;
                case Types.FftWindow.Uniform:
                    return Agilent.SAPhysics.RealTimeSA.FFTWindowType.Uniform;
                case Types.FftWindow.Hanning:
                    return Agilent.SAPhysics.RealTimeSA.FFTWindowType.Hanning;
                case Types.FftWindow.Hamming:
                case Types.FftWindow.Cisper4:
                    return Agilent.SAPhysics.RealTimeSA.FFTWindowType.Hamming4Term;
                case Types.FftWindow.BlackmanHarris:
                    return Agilent.SAPhysics.RealTimeSA.FFTWindowType.BlackmanHarris4Term;
                default:
                    throw new ArgumentException("FftWindow invalid");
            }
        }

        /// <summary>
        /// Converts in two steps through the shared FftWindow enum, so RTSA filter types follow the
        /// same physics table; an invalid value throws in the first step.
        /// </summary>
        public static Agilent.SAPhysics.RealTimeSA.FFTWindowType MapUItoPhysicsType(Types.RtsaFilterType ft)
        {
            Types.FftWindow WindowType = MapUItoCommonFftWindow(ft);
            return MapUItoPhysicsType(WindowType);
        }

        /// <summary>
        /// Maps one to one onto FftWindow by name; no RtsaFilterType produces Cisper4.
        /// </summary>
        public static Types.FftWindow MapUItoCommonFftWindow(Types.RtsaFilterType ft)
        {
            switch (ft)
            {
                case Types.RtsaFilterType.Gaussian:
                    return Types.FftWindow.Gaussian;
                case Types.RtsaFilterType.Flattop:
                    return Types.FftWindow.Flattop;
                case Types.RtsaFilterType.Uniform:
                    return Types.FftWindow.Uniform;
                case Types.RtsaFilterType.Hanning:
                    return Types.FftWindow.Hanning;
                case Types.RtsaFilterType.Hamming:
                    return Types.FftWindow.Hamming;
                case Types.RtsaFilterType.BlackmanHarris:
                    return Types.FftWindow.BlackmanHarris;
                default:
                    throw new ArgumentException("RtsaFilterType invalid");
            }
        }

        /// <summary>
        /// Bandwidth choices become window lengths that are powers of two from 32 to 1024; for
        /// example, Bnum256 gives 256. Other values throw.
        /// </summary>
        public static int MapUIBwToWindowLength(Types.RtsaBWType bw)
        {
            switch (bw)
            {
                case Types.RtsaBWType.Bnum1024:
                    return 1024;
                case Types.RtsaBWType.Bnum512:
                    return 512;
                case Types.RtsaBWType.Bnum256:
                    return 256;
                case Types.RtsaBWType.Bnum128:
                    return 128;
                case Types.RtsaBWType.Bnum64:
                    return 64;
                case Types.RtsaBWType.Bnum32:
                    return 32;
                default:
                    throw new ArgumentException("RtsaBWType invalid");
            }
        }

        /// <summary>
        /// Only AlwaysOn consults the imageShiftMixing flag: true gives FrequencyShifted and false
        /// gives FrequencyNormal. Off and On fix the result whatever the flag is.
        /// </summary>
        public static KP.ImageShiftFrequency ToPhysics(this ImageShiftMixingLockEnum imageShiftMixingLock, bool imageShiftMixing)
        {
            switch (imageShiftMixingLock)
            {
                case Types.ImageShiftMixingLockEnum.AlwaysOn:
                    if (imageShiftMixing)
                    {
                        return KP.ImageShiftFrequency.FrequencyShifted;
                    }
                    else
                    {
                        return KP.ImageShiftFrequency.FrequencyNormal;
                    }
                case Types.ImageShiftMixingLockEnum.Off:
                    return KP.ImageShiftFrequency.FrequencyNormal;
                case Types.ImageShiftMixingLockEnum.On:
                    return KP.ImageShiftFrequency.FrequencyShifted;

                // The following cases should not occur
                case Types.ImageShiftMixingLockEnum.RealImagFnorm:
                    // These two values pass through to the physics enum member of the same name.
                    return KP.ImageShiftFrequency.RealImagFnorm;
                case Types.ImageShiftMixingLockEnum.RealImagFshift:
                    return KP.ImageShiftFrequency.RealImagFshift;

                default:
                    // Undefined values give FrequencyNormal rather than throwing.
                    return KP.ImageShiftFrequency.FrequencyNormal;
            }
        }
        #endregion
    }
    #endregion
}
