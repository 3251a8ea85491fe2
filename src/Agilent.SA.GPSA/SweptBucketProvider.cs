/*
 * Drives a swept spectrum acquisition and turns its bucket output into trace data. Setup copies a
 * SweepParms into the SweptBucketsRequest, and Initiate resets the per-sweep counters and starts
 * the SweptAcqBuffer. The buffer's NewData and Complete events pass through AbsorbNewData, which
 * copies buckets into the traces. ProcessRawData then advances the traces' valid-point counts,
 * applies the 75 kHz peak correction and raises overload signals. With signal identification
 * active, each sweep runs twice and the two passes are merged by a point-wise minimum. Mutable
 * sweep state is read and written under m_syncRoot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.BackusDsp;
using Agilent.SA.GPSA;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MAC;
using Agilent.SA.MacUtilities.RegisterEvents;
using Agilent.SA.PlatformDatabase;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.SweptBuckets;
using Keysight.Physics;
using Keysight.SAPhysics.SweptBuckets;
using XRayInterface;
using TriggerSource = Agilent.Physics.TriggerSource;
using PeriodTrigSyncSource = Agilent.Physics.PeriodTrigSyncSource;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Bucket provider backed by one SweptBucketsRequest (m_sweep) and one SweptAcqBuffer
	/// (m_acqBuffer), both created in the constructor and released in Dispose.
	/// </summary>
	public class SweptBucketProvider : BucketProvider
	{


		public override bool UpdateSweepingState
		{
			// Forwards straight to the acquisition buffer with no local copy, so it needs the
			// buffer that only a non-null physics factory creates.
			get { return m_acqBuffer.UpdateSweepingState; }
			set { m_acqBuffer.UpdateSweepingState = value; }
		}

		public override bool SWPreselected
		{
			get { return m_swPreselected; }
		}

		public override bool CanDoSWPreselection
		{
			// Always true, so callers may ask this provider for software preselection on any
			// configuration.
			get { return true; }
		}

		public SweptBucketsRequest BucketsRequest
		{
			// Returns the same request object that Setup writes into, not a copy.
			get { return m_sweep; }
		}


		private PhysicsRequestFactory m_physics;
		private SweptBucketsRequest m_sweep;
		private AcqBufferBase.AcqBufferCompleteEventHandler m_completeHandler;
		private AcqBufferBase.AcqBufferNewDataEventHandler m_newDataHandler;
		private AbortCompleteEventHandler m_abortCompleteHandler;
		private EventHandler m_triggeredHandler;
		private WaitForTriggerEventHandler m_waitForTriggerHandler;
		/// <summary>
		/// True between a completion or abort and the next Initiate; Initiate and
		/// PhysicsCompleteGuts read it to detect a redundant sweep request or a duplicate
		/// completion.
		/// </summary>
		private bool m_physicsIdle = true;
		/// <summary>
		/// Index of the trace using the Peak detector for the 75 kHz impulse correction; -1 means
		/// the correction is off.
		/// </summary>
		private int m_peakTrace = -1;
		/// <summary>
		/// Index of the companion trace (Average, else RMSAverage, else Negative) compared with the
		/// peak trace; reset to -1 together with m_peakTrace.
		/// </summary>
		private int m_altTrace = -1;
		private Detector[] m_activeDets;
		/// <summary>
		/// Points confirmed visible for this sweep, raised with Interlocked.Add in AbsorbNewData
		/// and read by ProcessRawData as part of its target length.
		/// </summary>
		private int m_physicalValid;

		/// <summary>
		/// Offset into the physics output that has already been copied during the current request;
		/// reset by every Initiate.
		/// </summary>
		private int m_currentValidNumPoints;

		private bool m_gotOverload;
		private bool m_gotUsbPreampOverload;

		/// <summary>
		/// True while the second, image-shifted pass of a signal-identification sweep runs.
		/// </summary>
		private bool m_alternateMixingPass;

		/// <summary>
		/// When set, each data event replaces the ADC and RF preselector overload flags rather than
		/// OR-ing into them.
		/// </summary>
		private bool m_skipPhysicsCompleteADCOverload;

		private bool m_gotRFPreselOverload;

		/// <summary>
		/// Three shadow copies of traces 0 to 2 taken after the first signal-identification pass,
		/// so that the second pass can keep the minimum of both.
		/// </summary>
		private ArraySegmentEx<double>[] m_sigIdData = new ArraySegmentEx<double>[3].Initialize(() => new ArraySegmentEx<double>());

		private ArraySegmentEx<float> m_noise;
		private int m_maxDataAmount;
		private int m_averHoldCount;
		private bool _isAmpcorGroup;
		private int _ampcorGroupCounter;
		/// <summary>
		/// Destination offset in the traces; kept across Initiate calls inside an
		/// amplitude-correction group so that later sweeps append after earlier ones.
		/// </summary>
		private int m_currentDestValidNumPoints;
		/// <summary>
		/// Destination offset captured at Initiate and added to m_physicalValid by ProcessRawData
		/// to get the absolute valid-point count.
		/// </summary>
		private int m_accValidNumPoints;
		/// <summary>
		/// Resolution bandwidth in Hz that must match exactly for the peak correction to be set up
		/// in Setup.
		/// </summary>
		private const double SpecialEmiBw = 75000;
		/// <summary>
		/// Largest amount added to a peak-trace point by ProcessRawData; smaller differences get a
		/// linear share of it.
		/// </summary>
		private const double ImpulseBwRatio = 1.7440;

		public bool SkipPhysicsCompleteADCOverload
		{
			get { return m_skipPhysicsCompleteADCOverload; }
			set { m_skipPhysicsCompleteADCOverload = value; }
		}

		/// <summary>
		/// With a null factory no request or buffer is created, and most members then use m_sweep
		/// or m_acqBuffer without a check, so they rely on a non-null factory.
		/// </summary>
		public SweptBucketProvider(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, object syncRoot, int maxDataAmount)
			: base("SweptBucketProvider", platformConfig, parentArrManObserver, syncRoot)
		{
			m_debug = m_debugSwept;

			m_physics = physics;
			if (m_physics != null)
			{
				m_maxDataAmount = maxDataAmount;
				m_sweep = (SweptBucketsRequest) m_physics.ConstructRequest("SweptBuckets");
				// The two branches differ only in the buffer's third argument, taken from
				// RFInput2mmWaveAvailable.
				if (IoUtils.RFInput2mmWaveAvailable)
				{
					m_acqBuffer = new SweptAcqBuffer(m_sweep, m_maxDataAmount, true);
				}
				else
				{
					m_acqBuffer = new SweptAcqBuffer(m_sweep, m_maxDataAmount, false);
				}
				m_acqBuffer.AddParentArrayManagerObserver(parentArrManObserver);
				// Handlers are kept in fields so that Dispose removes the exact delegate instances
				// added here.
				m_completeHandler = PhysicsComplete;
				m_newDataHandler = PhysicsData;
				m_acqBuffer.Complete += m_completeHandler; // this is a weird way to add a delegate.
				m_acqBuffer.NewData += m_newDataHandler; // this is a weird way to add a delegate.

				// The trigger, wait-for-trigger and abort handlers are wrapped by
				// PhysicsResultShim.Create, and the wrapped delegate is stored so that the
				// unsubscribe in Dispose matches it.
				m_triggeredHandler = PhysicsResultShim.Create(new EventHandler(PhysicsTriggered));

				m_waitForTriggerHandler = PhysicsResultShim.Create(new WaitForTriggerEventHandler(PhysicsWaitForTrigger));

				m_abortCompleteHandler = PhysicsResultShim.Create(new AbortCompleteEventHandler(PhysicsAbortComplete));

				m_sweep.Trigger += m_triggeredHandler;
				m_sweep.WaitForTrigger += m_waitForTriggerHandler;
				m_acqBuffer.AbortComplete += m_abortCompleteHandler;

				// Initial value only; Setup overwrites it with p.UpdateInterval.
				m_sweep.UpdateInterval = .05;
			}

			// Three slots, one per detector 1 to 3, filled by Setup only when the peak correction
			// may apply.
			m_activeDets = new Detector[3];

			m_canCorrectNoise = false;
		}

		/// <summary>
		/// Unsubscribes before disposing the request; the physics and request fields are nulled
		/// even when disposing is false.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_acqBuffer != null)
				{
					m_acqBuffer.Complete -= m_completeHandler;
					m_acqBuffer.NewData -= m_newDataHandler;
					m_acqBuffer.AbortComplete -= m_abortCompleteHandler;
				}

				if (m_sweep != null)
				{
					m_sweep.Trigger -= m_triggeredHandler;
					m_sweep.WaitForTrigger -= m_waitForTriggerHandler;
					m_sweep.Dispose();
				}

			}

			m_physics = null;
			m_sweep = null;

			base.Dispose(disposing);
		}

		/// <summary>
		/// base.Setup runs before the lock is taken, and all request fields are then written inside
		/// the lock so that callbacks and Initiate never see a half-applied setup. The method ends
		/// by choosing the peak and companion traces, with early returns once the correction cannot
		/// apply.
		/// </summary>
		public override void Setup(SweepParms p)
		{
			base.Setup(p);

			lock (m_syncRoot)
			{
				_isAmpcorGroup = p.IsAmpcorGroup;
				_ampcorGroupCounter = p.AmpcorGroupCounter;

				// Reset so that the next Initiate starts with the first, unshifted pass.
				m_alternateMixingPass = false;

				m_sweep.ADCDither = PhysicsTypeRules.AdcDitherToPhysics(p.AdcDither);
				m_sweep.AutoTriggerMode = p.AutoTrigger;
				m_sweep.AutoTriggerTime = p.AutoTriggerTime;
				m_sweep.AnalogOutType = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.ResolvedAnalogOut);
				m_sweep.AuxIFOutType = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.AuxIFOut);
				m_sweep.ArbIFOutFreq = p.SAInputOutputs.AuxIFFreq;

				m_sweep.CenterFrequency = p.CenterFrequency;
				m_sweep.DataAmount = p.DataAmount;
				m_sweep.DataOffset = 0;
				m_sweep.DCCoupled = p.SAInputOutputs.DCCoupled;
				m_sweep.DetectorMode1 = PhysicsTypeRules.ToPhysics(p.Detector1);
				m_sweep.DetectorMode2 = PhysicsTypeRules.ToPhysics(p.Detector2);
				m_sweep.DetectorMode3 = PhysicsTypeRules.ToPhysics(p.Detector3);
				m_sweep.ElecAttBypass = p.BypassElecAttenuation;
				m_sweep.ElecAttenuation = p.ElecAttenuation;
				// With gating off, only the source and method are cleared to their zero values;
				// the other gate fields keep what was last written.
				if (p.GateState)
				{
					m_sweep.GateSource = PhysicsTypeRules.GateSourceToPhysics(p.GateSource, p.PxiBackplaneTrigInLine);
					m_sweep.GateType = PhysicsTypeRules.GateControlToPhysics(p.GateControl);
					m_sweep.GateSlope = PhysicsTypeRules.GatePolarityToPhysics(p.GatePolarity);
					m_sweep.GateMethod = PhysicsTypeRules.GateMethodToPhysics(p.GateMethod);
					m_sweep.GateDelay = p.GateDelay;
					m_sweep.GateDuration = p.GateLength;
					m_sweep.GateHoldOff = p.GateHoldoff;
					m_sweep.GateHoldOffMode = p.GateHoldoffAuto ? GateHoldOffMode.Auto : GateHoldOffMode.Manual;
					m_sweep.GateCompensationMode = PhysicsTypeRules.GateDelayCompensationToPhysics(p.GateDelayCompensation);

					// A wideband RF burst bandwidth swaps the trigger-source gate for the wideband
					// trigger source.
					if (m_sweep.GateSource ==  GateSource.TriggerSource && p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.WideBW)
					{
						m_sweep.GateSource = GateSource.WBTriggerSource;
					}

					// Computed the same way as FrameTrigSync further down, but used here only to
					// decide the units of the gate level.
					var gateFrameTrigSync = PhysicsTypeRules.ToPhysics(p.TriggerTimerSyncSource, p.PxiBackplaneTrigInLine);
					if (gateFrameTrigSync == PeriodTrigSyncSource.TriggerSource && p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.WideBW)
					{
						gateFrameTrigSync = PeriodTrigSyncSource.WBTriggerSource;
					}

					// Absolute-power levels are moved to the input reference: add the external
					// amplifier gain and subtract the amplitude correction at the start frequency
					// (center minus half span). Example: level -20, gain 10, correction 2 gives
					// -12.
					if (IsGateSourceLevelInAbsolutePower(m_sweep.GateSource, gateFrameTrigSync))
					{
						m_sweep.GateLevel = p.GateLevel + p.ExtAmpGain -
											GetAmpCorValue(p.CenterFrequency - p.Span/2);
					}
					else
					{
						m_sweep.GateLevel = p.GateLevel;
					}



					
				}
				else
				{
					m_sweep.GateSource = 0;
					m_sweep.GateMethod = 0;
				}

				if (p.IfHighGain)
				{
					// High IF gain takes its value from IoUtils.DetermineIfGain applied to the
					// platform's MaxIfGainInDb; otherwise the gain is 0.
					m_sweep.IFGain = IoUtils.DetermineIfGain(m_platformConfig.SafeGet<double>("MaxIfGainInDb"));
				}
				else
				{
					m_sweep.IFGain = 0.0;
				}

				// Offset is 10 plus the rounded-up maximum mixer level, never below 0. Example:
				// MaxMixerLevel -3.2 rounds up to -3, giving 7; -10.5 rounds up to -10, giving 0.
				m_sweep.IFGainOffset = Math.Max(0, 10 + (int) Math.Ceiling(m_config.MaxMixerLevel));
				m_sweep.ImageShiftMixing = p.ImageShiftMixing;
				m_sweep.ImageShiftType = PhysicsTypeRules.ToPhysics(p.ImageShiftMixingLock, p.ImageShiftMixing);
				m_sweep.ImageProtect = p.ImageProtect;
				m_sweep.LOBandLock = p.LoBandLock;
				// The LO mode comes from the mapping utility, with double.NaN passed in one
				// argument position.
				m_sweep.LOMode = LOMappingUtility.DetermineMappedLOMode(p.DetermineLoMode, p.LoMode, m_platformConfig, p.PhaseNoiseOpt, AcquisitionTech,
				                                                        p.Span, double.NaN, p.PNOMappingTable);
				m_sweep.LowBandSwitchBypass = p.BypassLowbandSwitch;
				m_sweep.NumDetectors = p.SimultaneousTraces;

				// Support for Image Protected Swept SA Mode
				// Image Protection mode uses Reset Trace Feature in SoftwareImageSuppression Info list.
				// Individual detectors are setup here for Image Protection Purposes.
				// Need to check Trace Type and Detector number. Each detector has a list of Trace types,
				// which are ORed together.  There is a separate counter per trace for image protection algorithim
				if (p.ImageProtect.Equals(ImageProtectMode.Trace))
				{
					// When no detector numbers are given, p itself is changed to list one trace on
					// detector 1.
					if (null == p.DetectorNums)
					{
						//Needed for ITT
						p.DetectorNums = new int[1];
						p.DetectorNums[0] = 1;
					}
					AssertUtil.DebugAssert("ActiveTraceTypes is null", null != p.ActiveTraceTypes);
					IList<SoftwareImageSuppressionInfo> softSupprInfoList =
						m_sweep.SoftwareImageSuppressionInfo;
					// Detector i is detector number i+1. The first active trace on it assigns the
					// trace type, and later traces on it OR their types in. Example: traces 0 and
					// 2 on detector 1 with types A and B give A|B. The reset flag is set only when
					// the average/hold count is 0.
					for (int i = 0; i < m_sweep.NumDetectors; i++)
					{
						softSupprInfoList[i].ImageProtectedTraceCount = (uint) p.AverageNumber;
						softSupprInfoList[i].ResetTraceCount = 0 == m_averHoldCount;
						bool detFound = true;
						for (int j = 0; j < p.ActiveTraces; j++)
						{
							if (p.DetectorNums[j] == (i + 1)) // this trace active on the detector being iterated
							{
								if (detFound)
								{
									softSupprInfoList[i].ImageProtectedTraceType =
										PhysicsTypeRules.ToPhysics(p.ActiveTraceTypes[j]);
									detFound = false; // make it false to start ORing set
								}
								else
								{
									softSupprInfoList[i].ImageProtectedTraceType |=
										PhysicsTypeRules.ToPhysics(p.ActiveTraceTypes[j]);
								}
							}
						}
					}
					// The edited list is assigned back through the property, not only changed in
					// place.
					m_sweep.SoftwareImageSuppressionInfo = softSupprInfoList;

					// now set passive values for ImageProtect for Image Protection
					if (null != m_acqBuffer && (m_acqBuffer is SweptAcqBuffer))
					{
						((SweptAcqBuffer) m_acqBuffer).ActiveTraces = p.ActiveTraces;
						((SweptAcqBuffer) m_acqBuffer).DetectorNums = p.DetectorNums;

						((SweptAcqBuffer) m_acqBuffer).ActiveTraceTypes = PhysicsTypeRules.ToPhysics(p.ActiveTraceTypes);
					}
				}
				// End Image Protected SA Mode Support

				m_sweep.AutoFeGain = p.FeGain;
				m_sweep.AutoFeGainMode = PhysicsTypeRules.ToPhysics(p.FeGainMode);
				m_sweep.MechAttenuation = p.MechAttenuation;
				m_sweep.MechanicalAttenuatorBypass = p.BypassMechAttenuation;
				// Second-input attenuation is written only for RF input on port 2; otherwise the
				// request keeps its earlier value.
				if ((p.SAInputOutputs.RFSignalInput == RFSignalInput.RFInput) && (p.SAInputOutputs.RFInputPort == RfInputPort.Port2))
				{
					m_sweep.SecondInputAttenuation = p.SecondInputAttenuation;
				}
				// Any mixer IF type other than Standard, Separate, DualDown or Triple is forced to
				// Standard, and p's mixer setup is rebuilt to match; this changes the caller's
				// parameters.
				if (p.SAInputOutputs.MixerSetupIFType != Agilent.Physics.IFTypes.Standard &&
					p.SAInputOutputs.MixerSetupIFType != Agilent.Physics.IFTypes.Separate &&
					p.SAInputOutputs.MixerSetupIFType != Agilent.Physics.IFTypes.DualDown &&
					p.SAInputOutputs.MixerSetupIFType != Agilent.Physics.IFTypes.Triple)
				{ 
					p.SAInputOutputs.MixerSetupIFType = Agilent.Physics.IFTypes.Standard;
					p.SAInputOutputs.MixerSetup = ExtMixUtil.GetNewMixerSetupFromPhysics(p.SAInputOutputs.MixerSetup, Agilent.Physics.IFTypes.Standard);
				}

				// The mixer setup is copied with DeepCopy into the request's own object rather
				// than being shared by reference.
				m_sweep.MixerSetup.DeepCopy(p.SAInputOutputs.MixerSetup);
				m_sweep.ParkLO = p.ParkLOMode;
				m_sweep.ParkLOFrequency = p.ParkLOFrequency;
				m_sweep.ParkPreselector = p.ParkPreselector;
				m_sweep.PreSelectorOffset = p.PreselectorOffset;
				m_sweep.RefLevel = p.RefLevel;
				m_sweep.Repeat = true;
				// Allowing a chirp sweep lets the sweep time rule be manual or auto; otherwise it
				// is auto only.
				m_sweep.AutoSweepTime = p.AllowChirpSweep ? AutoSweepTimeRule.ManualOrAuto : AutoSweepTimeRule.Auto;
				m_sweep.ResolutionBW = p.ResolutionBW;
				m_sweep.ResourceHandle = p.SAInputOutputs.ResolveResourceHandles(p.ResourceLock);
				m_sweep.RBWType = PhysicsTypeRules.ToPhysics(p.RbwShape);
				m_sweep.ScalePerDiv = p.ScalePerDiv;
				m_sweep.ScaleType = p.ScaleTypeLog ? ScaleType.Logarithmic : ScaleType.Linear;
				m_sweep.SignalInput = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.RFSignalInput, p.SAInputOutputs.RFInputPort);
				m_sweep.FrequencyReferenceSource = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.FrequencyReferenceSource);
				m_sweep.ExternalReferenceFrequency = p.SAInputOutputs.ExternalReferenceFrequency;
				m_sweep.ExternalReferenceLockBWType = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.ExternalReferenceFreqLockBW);
				m_sweep.ExternalRxInSwitch = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.MPAdapterInputPort);
				m_sweep.ExternalRxPreampOn = p.SAInputOutputs.MPAdapterPreamp;
				m_sweep.UseExternalSwitchBox = p.SAInputOutputs.UseMPAdapter;
				m_sweep.CustomUserPortEnabled = true;
				m_sweep.IOBCustomOutput = p.SAInputOutputs.IobCustomOutput;
				m_sweep.Span = p.Span;
				m_sweep.SweepTime = p.SweepTime;
				m_sweep.SweepAccuracyMode = p.SweepTimeRule == SwpTimeAutoRule.Accuracy;
				m_sweep.UpdateInterval = p.UpdateInterval;
				m_sweep.PreAmpMode = p.PreampMode;
				m_sweep.UsePreSelector = p.UsePreselector;
				m_sweep.VideoBW1 = p.VideoBW1;
				m_sweep.VideoBW2 = p.VideoBW2;
				m_sweep.VideoBW3 = p.VideoBW3;
				m_sweep.VBWAverageType1 = PhysicsTypeRules.ToPhysics(p.VbwAvgType1);
				m_sweep.VBWAverageType2 = PhysicsTypeRules.ToPhysics(p.VbwAvgType2);
				m_sweep.VBWAverageType3 = PhysicsTypeRules.ToPhysics(p.VbwAvgType3);
				m_sweep.IFMixACPFilter = p.IFMixACPFilter;

				// Duplex SASi RF Preselector support
				if (p.SAInputOutputs.UseRFPreselector)
				{
					m_sweep.UseRFPreselector = p.SAInputOutputs.UseRFPreselector;
					m_sweep.RFPresel_BandLock = PhysicsTypeRules.ToPhysics(p.RFPresel_BandLock);
					m_sweep.RFPresel_CalPath = p.RFPresel_CalPath;
					m_sweep.RFPresel_DDSFrequency = p.RFPresel_DDSFrequency;
					m_sweep.RFPresel_FilterTuningFrequency = p.RFPresel_FilterTuningFrequency;
					m_sweep.RFPreselStepMode = p.RFPreselStepMode;
				}
				else
				{
					m_sweep.UseRFPreselector = p.SAInputOutputs.UseRFPreselector;
					m_sweep.RFPreselStepMode = p.RFPreselStepMode;
				}
				// END Duplex SASi RF Preselector Support
				m_sweep.StripChartMode = p.StripChartMode;
				m_sweep.UserPort1Direction = p.UserPort1Direction;
				m_sweep.EMIDetInitialSettlingMode = p.EMIDetInitialSettlingMode;
				m_sweep.SetupOnly = p.SetupOnly;

				// Data source types not listed here leave the data-source fields unchanged.
				switch (p.DataSourceType)
				{
					case SweepSpec.DataSourceType.HadsSimulated:
						m_sweep.DataSourceLocationType = DataSource.LocationType.Hads;
						m_sweep.DataSourceSimulationType = DataSource.SimulationType.Ideal;
						break;
					case SweepSpec.DataSourceType.HadsDirect:
						m_sweep.DataSourceLocationType = DataSource.LocationType.Local;
						break;
					case SweepSpec.DataSourceType.HadsViLan:
						m_sweep.DataSourceLocationType = DataSource.LocationType.Network;
						m_sweep.DataSourceLocation = p.DataSourceParam;
						break;
					case SweepSpec.DataSourceType.HadsRecorded:
						m_sweep.DataSourceLocationType = DataSource.LocationType.File;
						m_sweep.DataSourceLocation = p.DataSourceParam;
						m_sweep.DataSourceSimulationType = p.PhysicsSimType;
						break;
				}

				m_sweep.TriggerSource = PhysicsTypeRules.ToPhysics(p.TriggerType, p.PxiBackplaneTrigInLine);
				m_sweep.TriggerSlope = PhysicsTypeRules.ToPhysics(p.TriggerSlope);
				// Negative trigger delay is kept only in zero span. Example: -1e-6 with span 0
				// stays -1e-6; with a non-zero span it becomes 0.
				m_sweep.TriggerDelay = p.Span == 0 ? p.TriggerDelay : Math.Max(0, p.TriggerDelay);
				m_sweep.TriggerDelayMode = p.TriggerDelayState;
				m_sweep.CompensateZeroSpanTriggerDelay = p.ZeroSpanTrigDelayCompensation;
				m_sweep.AutoTriggerMode = p.AutoTrigger;
				m_sweep.AutoTriggerTime = p.AutoTriggerTime;
				m_sweep.TriggerHoldoffMode = p.TriggerHoldoffState;
				m_sweep.TriggerHoldoff = p.TriggerHoldoff;
				m_sweep.ForceFrameTrigSync = p.ForceFrameTrigSync;
				m_sweep.TriggerGlitchMaskLow = p.TriggerGlitchMaskLow;
				m_sweep.TriggerGlitchMaskHigh = p.TriggerGlitchMaskHigh;
				m_sweep.FrameTrigPeriod = p.TriggerTimerPeriod;
				m_sweep.FrameTrigOffsetOnce = p.TriggerTimerOffset;
				m_sweep.FrameTrigSync = PhysicsTypeRules.ToPhysics(p.TriggerTimerSyncSource, p.PxiBackplaneTrigInLine);

				// The same wideband substitution as for the gate applies to the frame-trigger sync
				// source.
				if (m_sweep.FrameTrigSync == PeriodTrigSyncSource.TriggerSource && p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.WideBW)
				{
					m_sweep.FrameTrigSync = PeriodTrigSyncSource.WBTriggerSource;
				}

				m_sweep.FrameTrigSyncGlitchMaskHigh = p.FrameTrigSyncGlichMaskHi;
				m_sweep.FrameTrigSyncGlitchMaskLow = p.FrameTrigSyncGlichMaskLo;
				m_sweep.Trigger1Output = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.Trigger1Out);
				m_sweep.Trigger1OutputPolarity = PhysicsTypeRules.ToPhysicsTrigOut(p.SAInputOutputs.Trigger1OutPolarity);
				m_sweep.Trigger2Output = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.Trigger2Out);
				m_sweep.Trigger2OutputPolarity = PhysicsTypeRules.ToPhysicsTrigOut(p.SAInputOutputs.Trigger2OutPolarity);
				m_sweep.PxiTriggerOutput = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.PxiAnaTriggerOut);
				m_sweep.PxiTriggerOutputPolarity = PhysicsTypeRules.ToPhysicsTrigOut(p.SAInputOutputs.PxiAnaTriggerOutPolarity);
				m_sweep.PxiTriggerOutputIndex = p.SAInputOutputs.PxiAnaTriggerOutLine;
				m_sweep.RelativeWBBurstTrigger = (p.RfBurstTriggerLevelType == RfBurstTriggerLevelType.Relative);


				// A wideband trigger source becomes the RF burst source when the burst bandwidth
				// is wide or the burst level is relative.
				if (m_sweep.TriggerSource == TriggerSource.WBTriggerSource)
				{
					// if wideband trigger is selected and burst trigger feature is still enabled, use burst trigger source
					if (p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.WideBW || m_sweep.RelativeWBBurstTrigger)
					{
						m_sweep.TriggerSource = TriggerSource.RfBurstTriggerSource;
					}
				}
							
		
				// Same input-referenced adjustment as for the gate level: an absolute trigger
				// level gets the external gain added and the amplitude correction at the start
				// frequency subtracted.
				if (IsTriggerLevelInAbsolutePower(m_sweep.TriggerSource, p.RfBurstTriggerLevelType, m_sweep.FrameTrigSync))
				{
					m_sweep.TriggerLevel = p.TriggerLevel + p.ExtAmpGain -
										   GetAmpCorValue(p.CenterFrequency - p.Span/2);
				}
				else
				{
					m_sweep.TriggerLevel = p.TriggerLevel;
				}

				m_sweep.TVTriggerLine = p.TvTriggerLine;
				m_sweep.TVTriggerField = PhysicsTypeRules.TvTriggerLineToPhysics(p.TvTriggerField);
				m_sweep.TVTriggerStandard = PhysicsTypeRules.TvTriggerStandardToPhysics(p.TvTriggerStandard);

				// NOTE: There are different (but compatible) enumerations for BandLock, MarkerBandLock, and MarkerPeakBandLock

				if (p.TGState)
				{
					m_sweep.TGState = true;
					m_sweep.TGAmplitudeStart = p.TGAmplitudeStart;
					m_sweep.TGAmplitudeStop = p.TGAmplitudeStop;
					m_sweep.TGFrequencyStart = p.TGFrequencyStart;
					m_sweep.TGFrequencyStop = p.TGFrequencyStop;
					m_sweep.TGSelectedSource = p.TGSelectedSource;
					m_sweep.TGTriggerSource = p.TGTriggerSource;
					m_sweep.TGRFOn = p.TGRfOutputState;
				}
				else
				{
					m_sweep.TGState = false;
				}

				if (p.SweptTGState)
				{
					m_sweep.InternalTGState = true;
					m_sweep.TGAmplitudeStart = p.TGAmplitudeStart;
					m_sweep.TGAmplitudeStop = p.TGAmplitudeStop;
					m_sweep.TGFrequencyStart = p.TGFrequencyStart;
					m_sweep.TGFrequencyStop = p.TGFrequencyStop;
					m_sweep.TGSelectedSource = p.TGSelectedSource;
					m_sweep.TGRFOn = p.TGRfOutputState;
					m_sweep.InternalTGBandLock = p.InternalTGBankLock;
					m_sweep.InternalTGTemperatureGainSwitch = p.InternalTGTemperatureGainSwitch;
					m_sweep.ManualTrackDelayTime = p.ManualTrackDelayTime;
				}
				else
				{
					m_sweep.InternalTGState = false;
				}

				// With Default, YTF low noise is on only in PreMixer or PreMixerBias LO mode, with
				// the preselector on and RBW below 9500 Hz. Example: RBW 3000 with preselector
				// gives true, 10000 gives false. On and Off are applied as given.
				if (p.YtfLowNoise == OnOffAuto.Default)
				{
					//Defect 53096, For PEX-N9030, phase noise opt. < #801, mixer mode, 
					//Below 9.5KHz RBWA/WBand switch will able to turn Cal On.
					if (m_sweep.LOMode == LOMode.PreMixer || m_sweep.LOMode == LOMode.PreMixerBias)
					{
						//When preselector on below 9.5K RBW,Cal will turn on and YTF will off.
						if (!p.UsePreselector)
						{
							m_sweep.YtfLowNoise = false;
						}
						else
						{
							m_sweep.YtfLowNoise = p.ResolutionBW < 9500;
						}

					}
					//Fundamental mixer mode & YTF always on for other model
					else
					{
						m_sweep.YtfLowNoise = false;
					}
					
				}
				else
				{
					m_sweep.YtfLowNoise = p.YtfLowNoise == OnOffAuto.On;
				}

				if (IoUtils.SingleLimitedAttenIsAvailable)
				{
					// Front-end setup comes from the mechanical attenuation alone when the single
					// limited attenuator is available.
					m_sweep.FrontEndSetup = (IFrontEndSetup) AttenuationMappingUtils.CalcFrontEndSetup(p.MechAttenuation);
				}

				m_sweep.BandLock = p.BandLock;

				// override p.BandLock if band-break limit extension is active
				if (m_sweep.BandLock < 0 && p.BandLimitExtension)
				{
					// Called after the settings above are written and while BandLock is still
					// negative.
					CompleteEventArgs prelim = (CompleteEventArgs) PreviewSettings();
					BandLimitInfo bandBreaks = prelim.BandBreakLimitsWhenLocked;

					// All five arrays must have exactly two entries; otherwise the lock is left as
					// it is.
					if (bandBreaks != null && bandBreaks.BandNumber != null && bandBreaks.BandNumber.Length == 2 &&
					    bandBreaks.StartFrequency.Length == 2 && bandBreaks.StopFrequency.Length == 2 &&
					    bandBreaks.MaximumFrequency.Length == 2 && bandBreaks.MinimumFrequency.Length == 2)
					{
						// bandBreaks is indexed over LOMode (mixer vs. bias)
						if (bandBreaks.StopFrequency[1] <= bandBreaks.MaximumFrequency[0])
						{
							m_sweep.BandLock = bandBreaks.BandNumber[0];
						}
						else if (bandBreaks.MinimumFrequency[1] <= bandBreaks.StartFrequency[0])
						{
							m_sweep.BandLock = bandBreaks.BandNumber[1];
						}
					}
				}

				m_peakTrace = -1;
				m_altTrace = -1;
				// The peak correction needs RBW exactly 75000 Hz and more than one detector;
				// otherwise both indices stay -1.
				if (m_sweep.ResolutionBW != SpecialEmiBw || m_sweep.NumDetectors <= 1)
				{
					return;
				}
				m_activeDets[0] = p.Detector1;
				// Slots for detectors that are not in use are set to Sample so they never match
				// Peak or a companion detector.
				m_activeDets[1] = (m_sweep.NumDetectors > 1) ? p.Detector2 : Detector.Sample;
				m_activeDets[2] = (m_sweep.NumDetectors > 2) ? p.Detector3 : Detector.Sample;
				// Each search keeps the last matching slot.
				for (int i = 0; i < m_activeDets.Length; i++)
				{
					if (m_activeDets[i] == Detector.Peak)
					{
						m_peakTrace = i;
					}
				}
				if (m_peakTrace == -1)
				{
					return;
				}
				for (int i = 0; i < m_activeDets.Length; i++)
				{
					if (m_activeDets[i] == Detector.Average)
					{
						m_altTrace = i;
					}
				}
				if (m_altTrace == -1)
				{
					for (int i = 0; i < m_activeDets.Length; i++)
					{
						if (m_activeDets[i] == Detector.RMSAverage)
						{
							m_altTrace = i;
						}
					}
					if (m_altTrace == -1)
					{
						for (int i = 0; i < m_activeDets.Length; i++)
						{
							if (m_activeDets[i] == Detector.Negative)
							{
								m_altTrace = i;
							}
						}
					}
				}
				// Without a companion trace, the peak correction is disabled as well.
				if (m_altTrace == -1)
				{
					m_peakTrace = -1;
				}
			}
		}

		public override PhysicsResultEventArgs PreviewSettings()
		{
			// Delegates to the request and returns its preview result.
			return m_sweep.PreviewSettings();
		}

		/// <summary>
		/// Resets the per-sweep counters and overload flags under the lock, then outside it
		/// refreshes the log-video scaling, image-shift and image-protect settings on the request,
		/// and finally starts the buffer. LaunchSecondSweep also calls it for the second
		/// signal-identification pass.
		/// </summary>
		public override void Initiate(Spectrum[] traces)
		{
			Trace.WriteLineIf(m_debug.TraceVerbose, "Initiate", m_name);

			lock (m_syncRoot)
			{
				base.Initiate(traces);

				// Only logs; the new sweep still starts.
				if (!m_physicsIdle)
				{ // peek at last physics request's state and complain if it isn't Idle
					Trace.WriteLineIf(m_debug.TraceError, "Redundant sweep requests (this is bad)", m_name);
				}

				ScpiDiagLogger.SegmentStart(this, "Sweep", null, "Start PhysicsSwept.Process()");

				m_physicsIdle = false;
				m_physicalValid = 0;
				m_currentValidNumPoints = 0;

				// Later sweeps of an amplitude-correction group continue at the destination offset
				// reached so far; any other sweep restarts at point 0.
				if (_isAmpcorGroup && _ampcorGroupCounter > 0)
				{
					m_accValidNumPoints = m_currentDestValidNumPoints;
				}
				else
				{
					m_currentDestValidNumPoints = 0;
					m_accValidNumPoints = 0;
				}

				m_overload = false;
				m_gotOverload = false;
				m_gotRFPreselOverload = false;
				m_gotUsbPreampOverload = false;
			}

			// In log-video analog-out mode the reference level and scale are written again from
			// m_config on every sweep.
			if (m_config.SAInputOutputs.AnalogOut == AnalogOutMode.LogVideo)
			{
				m_sweep.RefLevel = m_config.RefLevel;
				m_sweep.ScalePerDiv = m_config.ScalePerDiv;
			}

			// For signal identification, the first pass runs without image shift (low), and the
			// alternate pass runs with high-side image shift.
			if (m_config.SignalIdActive &&
				m_config.ImageShiftMixingLock.Equals(ImageShiftMixingLockEnum.SignalIdentification))
			{
				if (m_alternateMixingPass)
				{
					m_sweep.ImageShiftMixing = true;
					m_sweep.ImageShiftType = ImageShiftFrequency.High;
				}
				else
				{
					m_sweep.ImageShiftMixing = false;
					m_sweep.ImageShiftType = ImageShiftFrequency.Low;
				}
			}
			else
			{
				m_sweep.ImageShiftMixing = m_config.ImageShiftMixing;
				m_sweep.ImageShiftType = PhysicsTypeRules.ToPhysics(m_config.ImageShiftMixingLock, m_config.ImageShiftMixing);	
			}

			// Set up image protect module functionality
			m_sweep.ImageProtect = m_config.ImageProtect;

			// Support for Image Protected Swept SA Mode
			// Image Protection mode uses Reset Trace Feature in SoftwareImageSuppression Info list.
			// Individual detectors are setup here for Image Protection Purposes.
			// Need to check Trace Type and Detector number. Each detector has a list of Trace types,
			// which are ORed together.  There is a separate counter per trace for image protection algorithim
			if (m_config.ImageProtect.Equals(ImageProtectMode.Trace))
			{
				IList<SoftwareImageSuppressionInfo> softSupprInfoList =
					m_sweep.SoftwareImageSuppressionInfo;
				for (int i = 0; i < m_sweep.NumDetectors; i++)
				{
					// The reset flag follows the latest UpdateAverHoldCount value at every sweep
					// start, not only at Setup.
					softSupprInfoList[i].ResetTraceCount = 0 == m_averHoldCount;
				}
			}
			// End Image Protected SA Mode Support

			m_acqBuffer.Process();
		}

		/// <summary>
		/// base.Abort runs under the lock, then the buffer is aborted outside it; the completion
		/// arrives later in PhysicsAbortComplete.
		/// </summary>
		public override void Abort()
		{
			lock (m_syncRoot)
			{
				Trace.WriteLineIf(m_debug.TraceInfo, "Aborting", m_name);
				ScpiDiagLogger.Mark(this, "Sweep", "Aborting");
				base.Abort();
			}
			m_acqBuffer.Abort();
		}

		/// <summary>
		/// Raises every trace's NumValidPoints to m_physicalValid plus m_accValidNumPoints. The
		/// loop runs again while trace 0 is still below a fresh target, because m_physicalValid can
		/// grow between passes. Each newly valid range of the peak trace gets the impulse
		/// correction, and the overload flags gathered by AbsorbNewData are then signalled.
		/// </summary>
		public override void ProcessRawData()
		{
			lock (m_syncRoot)
			{
				while (true)
				{
					int stopPoint = m_traces[0].NumValidPoints;
					int targetLength = m_physicalValid + m_accValidNumPoints;
					if (stopPoint >= targetLength)
					{
						break;
					}

					// Under trace-type image protection the active trace count is used; otherwise
					// the simultaneous trace count.
					int numTraces = m_config.ImageProtect.Equals(ImageProtectMode.Trace) ? m_config.ActiveTraces : m_config.SimultaneousTraces;

					for (int i = 0; i < numTraces; i++)
					{
						Spectrum t = m_traces[i];
						t.NumValidPoints = targetLength;
					}
					if (m_peakTrace != -1)
					{
						Spectrum p = m_traces[m_peakTrace];
						Spectrum a = m_traces[m_altTrace];
						int max = p.NumValidPoints;
						double[] peakData = p.Y;
						double[] altData = a.Y;
						// Only points from the old valid count up to the new one are corrected, so
						// no point is corrected twice in one sweep.
						for (int i = stopPoint; i < max; i++)
						{
							// Added amount = 1.744 × delta/8, limited to 0..1.744. Example: peak
							// -30, companion -34 gives delta 4 and adds 0.872; delta 10 adds
							// 1.744; a negative delta adds 0.
							double delta = peakData[i] - altData[i];
							double factor;
							if (delta < 0)
							{
								factor = 0;
							}
							else if (delta >= 8)
							{
								factor = ImpulseBwRatio;
							}
							else
							{
								factor = (ImpulseBwRatio * (delta/8.0));
							}
							peakData[i] += factor;
						}
					}
				}

				if (m_gotOverload)
				{
					SignalOverload();
				}
				if (m_gotRFPreselOverload)
				{
					this.SignalRFPreselOverload();
				}
				if (m_gotUsbPreampOverload)
				{
					SignalUsbPreampOverload();
				}
			}
		}

		public override ArraySegmentEx<float> GetNoiseFactors()
		{
			// Last noise factors stored by AbsorbNewData; null when none were returned or an aux
			// IF mode blocked them.
			return m_noise;
		}

		public override void UpdateAverHoldCount(int count)
		{
			// Read by Setup and Initiate: a count of 0 sets ResetTraceCount on each detector.
			m_averHoldCount = count;
		}

		private void ShadowSigIdTraces()
		{
			// CopyToSigId skips trace numbers at or above the simultaneous trace count, so with
			// fewer traces some calls do nothing.
			CopyToSigId(0);
			CopyToSigId(1);
			CopyToSigId(2);
		}

		private void CopyToSigId(int traceNum)
		{
			if (traceNum >= m_config.SimultaneousTraces)
			{
				return;
			}

			// The segment is sized for the maximum data amount, and DataAmount points are copied
			// from index 0 of the trace.
			AllocSegment(m_sigIdData[traceNum], m_maxDataAmount);
			m_sigIdData[traceNum].CopyFrom(m_traces[traceNum].Y, 0, 0, m_config.DataAmount);
		}

		/// <summary>
		/// Copies the points the buffer has produced since the last call. The source starts at
		/// m_currentValidNumPoints in the output and the destination at m_currentDestValidNumPoints
		/// in the traces. Example: 600 valid output points with 400 already copied gives 200 more.
		/// A negative count, or one larger than the room left in trace 0, is asserted and dropped
		/// without any counter moving.
		/// </summary>
		private void AbsorbNewData(AcqBufferBase.AcqBufferEventArgs output)
		{

			var sweptOutput = (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;

			m_gotOverload |= sweptOutput.AdcOverRange;
			if (m_skipPhysicsCompleteADCOverload)
			{
				m_gotOverload = sweptOutput.AdcOverRange;
				m_gotRFPreselOverload = sweptOutput.RFPreselOverload;
			}
			else
			{
				m_gotOverload |= sweptOutput.AdcOverRange;
				m_gotRFPreselOverload |= sweptOutput.RFPreselOverload;
			}

			// USB preamp overload is read fresh from the status service on each call and not
			// accumulated.
			m_gotUsbPreampOverload =
				InstrumentServiceProvider.GetService<IPhysicsStatusProvider>().UsbPreampOverloadStatus();
			int startPoint = m_currentValidNumPoints;
			int destStartPoint = m_currentDestValidNumPoints;
			int capacityLeft = m_traces[0].NumPoints - destStartPoint;
			int numToCopy = sweptOutput.NumValidPoints - startPoint;
			if (numToCopy > capacityLeft || numToCopy < 0)
			{
				AssertUtil.DebugAssert("SweptBucketProvider.AbsorbNewData()", false,
				                       "Physics sent too many buckets or too few buckets",
				                       string.Format(
				                       	"m_traces[0].NumPoints={0}, startPoint={1}, capacityLeft={2}, numToCopy={3}",
				                       	m_traces[0].NumPoints, startPoint, capacityLeft, numToCopy));
				return;
			}
			int numTraces = m_config.ImageProtect.Equals(ImageProtectMode.Trace) ? m_config.ActiveTraces : m_config.SimultaneousTraces;

			// One output segment per trace, Data1 to Data6.
			for (int i = 0; i < numTraces; i++)
			{
				ArraySegmentEx<float> dataSegment;
				switch (i)
				{
					case 0:
						dataSegment = sweptOutput.Data1;
						break;
					case 1:
						dataSegment = sweptOutput.Data2;
						break;
					case 2:
						dataSegment = sweptOutput.Data3;
						break;
					case 3:
						dataSegment = sweptOutput.Data4;
						break;
					case 4:
						dataSegment = sweptOutput.Data5;
						break;
					case 5:
						dataSegment = sweptOutput.Data6;
						break;
					default:
						AssertUtil.DebugAssert("SweptBucketProvider.AbsorbNewData()", false,
						                       "trace#(" + i + ") is out of range (0 to 2)", "");
						i = 0;
						dataSegment = sweptOutput.Data1;
						break;
				}
				Spectrum destTrace = m_traces[i];
				// For the ConversionFactorIF and FullBwIF aux outputs, the copied range is filled
				// with -999.0 instead of measured data.
				if ((m_config.SAInputOutputs.AuxIFOut != AuxIFOutMode.ConversionFactorIF) &&
					(m_config.SAInputOutputs.AuxIFOut != AuxIFOutMode.FullBwIF))
				{
					// A plain copy is made except on the alternate pass of a signal-identification
					// sweep with the SignalIdentification lock; the first pass is copied normally.
					if (!m_config.SignalIdActive || 
						!m_alternateMixingPass || !m_config.ImageShiftMixingLock.Equals(ImageShiftMixingLockEnum.SignalIdentification))
					{
						dataSegment.CopyTo(destTrace.Y, startPoint, destStartPoint, numToCopy);
					}
					else
					{
						// combine alternate mixing pass data with previous data:
						if (m_alternateMixingPass)
						{
							int srcInnerLowerBound = dataSegment.InnerLowerBound;
							float[] srcInnerArray = dataSegment.InnerArray();
							int sigIdInnerLowerBound = m_sigIdData[i].InnerLowerBound;
							double[] sigIdInnerArray = m_sigIdData[i].InnerArray();

							// Each point keeps the smaller of the shadowed first-pass value and
							// the new value, using the same source index for source, shadow and
							// destination. Example: shadow -40 and new -55 give -55.
							int end = startPoint + numToCopy;
							double[] destArray = destTrace.Y;
							for (int points = startPoint; points < end; points++)
							{
								destArray[points] = Math.Min(sigIdInnerArray[sigIdInnerLowerBound + points],
								                             srcInnerArray[srcInnerLowerBound + points]);
							}
						}
					}
				}
				else
				{
					int end = startPoint + numToCopy;
					double[] destArray = destTrace.Y;
					for (int points = startPoint; points < end; points++)
					{
						destArray[points] = -999.0;
					}
				}
			}

			// Noise factors are kept only when returned and neither blocking aux IF mode is
			// active.
			if (sweptOutput.NoiseFactorsReturned &&
				((m_config.SAInputOutputs.AuxIFOut != AuxIFOutMode.ConversionFactorIF) &&
				 (m_config.SAInputOutputs.AuxIFOut != AuxIFOutMode.FullBwIF)))
			{
				m_noise = sweptOutput.NoiseFactorBuckets;
			}
			else
			{
				m_noise = null;
			}

			m_currentValidNumPoints += numToCopy;
			m_currentDestValidNumPoints += numToCopy;
			// During the first signal-identification pass the visible count does not move, so
			// ProcessRawData shows nothing until the alternate pass.
			if (!m_config.SignalIdActive || m_alternateMixingPass)
			{
				Interlocked.Add(ref m_physicalValid, numToCopy);
			}
			// Taken from the latest output, so the last event of the sweep decides the value.
			m_swPreselected = sweptOutput.SWPreselected;
		}



		/// <summary>
		/// Handles partial data under the lock. It is ignored after an abort; otherwise acquisition
		/// errors are signalled, the data is absorbed, and new data is announced only on passes
		/// that are visible.
		/// </summary>
		private void PhysicsData(object sender, AcqBufferBase.AcqBufferEventArgs output)
		{
			ScpiDiagLogger.Mark(this, "Sweep", "partial data received",
			                    "Start PhysicsSwept Complete");
			var sweptOutput = (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;
			lock (m_syncRoot)
			{
				if (m_abort)
				{ // as it is possible to get here even after we are stopped.
					return;
				}
				if (sweptOutput.ResultInformation.Length != 0)
				{
					SignalAcquisitionError(sweptOutput.ResultInformation);
				}
				AbsorbNewData(sweptOutput);
				if (!m_config.SignalIdActive || m_alternateMixingPass)
				{
					SignalNewData();
				}
			}

		}

		/// <summary>
		/// Runs without the lock. It marks physics idle and clears the alternate-pass flag, so a
		/// queued LaunchSecondSweep returns without starting another sweep.
		/// </summary>
		private void PhysicsAbortComplete(object sender, object args)
		{
			ScpiDiagLogger.SegmentStop(this, "Sweep", "Aborted", "Abort PhysicsSwept");
			Trace.WriteLineIf(m_debug.TraceInfo, "AbortComplete (Aborted)", m_name);
			m_physicsIdle = true;
			m_alternateMixingPass = false;
			SignalAborted();
		}

		/// <summary>
		/// Any exception from the completion handling is reported through SignalUnhandledException
		/// instead of reaching the code that raised the buffer event.
		/// </summary>
		private void PhysicsComplete(object sender, AcqBufferBase.AcqBufferEventArgs output)
		{
			ScpiDiagLogger.SegmentStop(this, "Sweep", null, "Complete PhysicsSwept");
			Trace.WriteLineIf(m_debug.TraceInfo, "PhysicsComplete", m_name);
			try
			{
				PhysicsCompleteGuts(output);
			}
			catch (Exception e)
			{
				SignalUnhandledException(e);
			}
		}

		/// <summary>
		/// A completion after an abort, or while already idle, is dropped. Otherwise the final data
		/// is absorbed only if the output is not behind what was already copied. A first
		/// signal-identification pass then chains the second pass instead of signalling completion.
		/// </summary>
		private void PhysicsCompleteGuts(AcqBufferBase.AcqBufferEventArgs output)
		{
			var sweptOutput = (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;
			lock (m_syncRoot)
			{
				if (m_abort)
				{ // as it is possible to get here even after we are stopped.
					return;
				}
				if (m_physicsIdle)
				{ // peek at last physics request's state and complain if it isn't Idle
					Trace.WriteLineIf(m_debug.TraceError, "Redundant Physics completes", m_name);
					return;
				}

				if (sweptOutput.ResultInformation.Length != 0)
				{
					SignalAcquisitionError(sweptOutput.ResultInformation);
				}

				if (sweptOutput.NumValidPoints >= m_currentValidNumPoints)
				{
					AbsorbNewData(sweptOutput);
					if (!m_config.SignalIdActive || m_alternateMixingPass)
					{
						SignalNewData();
					}
				}

				m_physicsIdle = true;

				if (m_config.SignalIdActive && (!m_alternateMixingPass))
				{
					m_alternateMixingPass = true;

					// The shadow is taken before the second pass is queued, so the alternate pass
					// compares against first-pass values.
					ShadowSigIdTraces();
					// The second Initiate is queued on the thread pool and does not run inside
					// this completion callback; SignalComplete is left to the second pass.
					ThreadPool.QueueUserWorkItem(LaunchSecondSweep);
					return;
				}
				
				m_alternateMixingPass = false;
				SignalComplete();
			}
		}

		/// <summary>
		/// Rechecks the alternate-pass flag under the lock because an abort may have cleared it
		/// after the work item was queued; Initiate then takes the same lock again, which the
		/// owning thread may re-enter.
		/// </summary>
		private void LaunchSecondSweep(object unused)
		{
			lock (m_syncRoot)
			{
				if (!m_alternateMixingPass)
				{
					return;
				}
				Initiate(m_traces);
			}
		}

		// debugging
		protected static TraceSwitch m_debugSwept = new DiagTraceSwitch("SweptBucketProvider", "Swept Bucket Provider");
	}
}
