/*
 * Runs stepped-bucket sweeps through a physics SteppedBucketsRequest and its SteppedAcqBuffer, and
 * turns the results into Spectrum traces. Setup copies SweepParms onto the request and picks a
 * peak/alternate trace pair for the 75 kHz EMI correction. Initiate resets the per-sweep counters
 * and starts the buffer. The NewData and Complete callbacks copy buckets into m_traces and advance
 * m_physicalValid, and ProcessRawData then publishes those points and applies the peak correction.
 * With signal ID active, the first pass is kept in m_sigIdData, a second sweep is queued, and the
 * two passes are merged by taking the per-point minimum. Shared state is guarded by m_syncRoot.
 */
using System;
using System.Collections;
using System.Threading;

using System.Diagnostics;

using Agilent.Common.MemoryManager;

using Agilent.SAPhysics;
using Agilent.SAPhysics.SteppedBuckets;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SA.MAC;
using Agilent.SA.InstInterfaces;
using Agilent.SA.GPSA.Rules;
using Agilent.Physics;
using PeriodTrigSyncSource = Agilent.Physics.PeriodTrigSyncSource;

namespace Agilent.SA.GPSA
{
	#region PHYSICSBucketsProvider
	public class SteppedBucketProvider : BucketProvider
	{
		#region Fields and Properties
		/// <summary>
		/// The handler delegates are stored so Dispose can unsubscribe the same instances it
		/// subscribed.
		/// </summary>
		private PhysicsRequestFactory m_physics;
		private SteppedBucketsRequest m_sweep;
		private AcqBufferBase.AcqBufferCompleteEventHandler m_completeHandler;
		private AcqBufferBase.AcqBufferNewDataEventHandler m_newDataHandler;
		private AbortCompleteEventHandler m_abortCompleteHandler;
		private EventHandler m_triggeredHandler;
		private WaitForTriggerEventHandler m_waitForTriggerHandler;

		/// <summary>
		/// The EMI peak correction applies only when ResolutionBW equals this value exactly and
		/// more than one detector runs.
		/// </summary>
		private const double SpecialEmiBw = 75e3;
		/// <summary>
		/// The largest amount ProcessRawData adds to a peak-trace point.
		/// </summary>
		private const double ImpulseBwRatio = 1.744;
		private bool m_physicsIdle = true;
		/// <summary>
		/// Index of the peak and alternate traces used for the EMI correction; -1 turns the
		/// correction off.
		/// </summary>
		private int m_peakTrace = -1;
		private int m_altTrace = -1;
		private Detector[] m_activeDets;
		/// <summary>
		/// Points ready for ProcessRawData. It grows only outside the first signal-ID pass, so
		/// first-pass data is never published.
		/// </summary>
		private int m_physicalValid;
		/// <summary>
		/// Points already copied during the current pass; it is the start index for the next copy.
		/// </summary>
		private int m_currentValidNumPoints;
		private bool m_gotOverload;
        private bool m_gotUsbPreampOverload;
        /// <summary>
        /// True while the second signal-ID sweep runs; it selects the min-merge in AbsorbNewData
        /// and blocks SignalComplete until that pass ends.
        /// </summary>
        private bool m_alternateMixingPass;
		/// <summary>
		/// When set, each callback replaces the ADC and preselector overload flags instead of
		/// OR-ing them into the sweep's flags.
		/// </summary>
		private bool m_skipPhysicsCompleteADCOverload;
		/// <summary>
		/// One segment per detector, holding the first-pass traces for the signal-ID min-merge.
		/// </summary>
		private ArraySegmentEx<double>[] m_sigIdData = new ArraySegmentEx<double>[3].Initialize(() => new ArraySegmentEx<double>());
        private bool m_gotRFPreselOverload;

		public bool SkipPhysicsCompleteADCOverload
		{
			get { return m_skipPhysicsCompleteADCOverload; }
			set { m_skipPhysicsCompleteADCOverload = value; }
		}

		/// <summary>
		/// Noise-factor buckets from the latest callback, or null when that callback returned none.
		/// </summary>
		ArraySegmentEx<float> m_noise;

		public override bool UpdateSweepingState
		{
			get
			{
				return this.m_acqBuffer.UpdateSweepingState;
			}
			set
			{
				this.m_acqBuffer.UpdateSweepingState = value;
			}
		}

        /// <summary>
        /// Capacity used for the acquisition buffer and for each signal-ID segment.
        /// </summary>
        int m_maxDataAmount;		

		#endregion

		#region Constructor and Destructor
		/// <summary>
		/// With a null physics factory, no request, acquisition buffer or event subscription is
		/// built here; only m_activeDets and m_canCorrectNoise are set.
		/// </summary>
		public SteppedBucketProvider(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, object syncRoot, int maxDataAmount) : base("SteppedBucketProvider", platformConfig, parentArrManObserver, syncRoot)
		{
			m_physics = physics;
            
			if (m_physics != null)
			{                
                m_maxDataAmount = maxDataAmount;

				m_sweep = (SteppedBucketsRequest)m_physics.ConstructRequest("SteppedBuckets");

                m_acqBuffer = new SteppedAcqBuffer(m_sweep, m_maxDataAmount);

				m_acqBuffer.AddParentArrayManagerObserver(parentArrManObserver);

				m_completeHandler = new AcqBufferBase.AcqBufferCompleteEventHandler(PhysicsComplete);
				m_newDataHandler = new AcqBufferBase.AcqBufferNewDataEventHandler(PhysicsData);

				m_acqBuffer.Complete += m_completeHandler;
                m_acqBuffer.NewData += m_newDataHandler;

                m_triggeredHandler = PhysicsResultShim.Create(new EventHandler(PhysicsTriggered));
				m_waitForTriggerHandler = PhysicsResultShim.Create(new WaitForTriggerEventHandler(PhysicsWaitForTrigger));
				m_abortCompleteHandler = PhysicsResultShim.Create(new AbortCompleteEventHandler(PhysicsAbortComplete));                
				m_sweep.Trigger += m_triggeredHandler;
				m_sweep.WaitForTrigger += m_waitForTriggerHandler;
				m_acqBuffer.AbortComplete += m_abortCompleteHandler;                
                // Starting update interval; Setup replaces it with p.UpdateInterval.
                m_sweep.UpdateInterval = 0.05;
			}
			m_activeDets = new Detector[3];

			m_canCorrectNoise = false;
		}

		/// <summary>
		/// Unsubscribing and disposing happen only when disposing is true; the references are
		/// cleared in both cases.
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
			base.Dispose (disposing);
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Clearing m_alternateMixingPass makes the next sweep begin with a first pass, and makes a
		/// queued LaunchSecondSweep do nothing.
		/// </summary>
		public override void Setup(SweepParms p)
		{
			base.Setup(p);

			lock (m_syncRoot)
			{
				m_tech = p.AcquisitionTech;
				m_alternateMixingPass = false;
				m_sweep.AutoTriggerTime = p.AutoTriggerTime;
				m_sweep.CenterFrequency = p.CenterFrequency;
				m_sweep.DataAmount = p.DataAmount;
				m_sweep.DataOffset = 0;
				m_sweep.DCCoupled = p.SAInputOutputs.DCCoupled;

				m_sweep.DetectorMode1 = p.Detector1.ToPhysics();
				m_sweep.DetectorMode2 = p.Detector2.ToPhysics();
				m_sweep.DetectorMode3 = p.Detector3.ToPhysics();
				m_sweep.GateEnable = p.GateState;
				if(p.GateState)
				{
					m_sweep.GateSource = PhysicsTypeRules.GateSourceToPhysics(p.GateSource, p.PxiBackplaneTrigInLine);
					m_sweep.GateSlope = PhysicsTypeRules.GatePolarityToPhysics(p.GatePolarity);
					m_sweep.GateDelay = p.GateDelay;
					m_sweep.GateLength = p.GateLength;

					PeriodTrigSyncSource gateFrameTrigSync = p.TriggerTimerSyncSource.ToPhysics(p.PxiBackplaneTrigInLine);
					// The RF burst sync source is mapped to its narrowband variant, as is done for
					// FrameTrigSync below, before checking whether the gate level is absolute
					// power.
					if (gateFrameTrigSync == PeriodTrigSyncSource.RfBurstTrigger &&
						p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.Narrowband)
					{
						gateFrameTrigSync = PeriodTrigSyncSource.RfBurstNarrowband;
					}
					if (IsGateSourceLevelInAbsolutePower(m_sweep.GateSource, gateFrameTrigSync))
					{
						// Absolute-power gate levels are raised by the external amplifier gain.
						m_sweep.GateLevel = p.GateLevel + p.ExtAmpGain;
					}
					else
					{
						m_sweep.GateLevel = p.GateLevel;
					}
				}
				else
				{
					m_sweep.GateSource = GateSource.None;
				}

				m_sweep.NumDetectors = p.SimultaneousTraces;
				m_sweep.AutoSweepTime = p.AllowChirpSweep ? AutoSweepTimeRule.EnableChirp : AutoSweepTimeRule.DisableChirp;
				m_sweep.RBWType = p.RbwShape.ToPhysics();

				m_sweep.ResolutionBW = p.ResolutionBW;

				m_sweep.SignalInput = p.SAInputOutputs.RFSignalInput.ToPhysics(p.SAInputOutputs.RFInputPort);
				m_sweep.FrequencyReferenceSource = p.SAInputOutputs.FrequencyReferenceSource.ToPhysics();
				m_sweep.ExternalReferenceFrequency = p.SAInputOutputs.ExternalReferenceFrequency;
				m_sweep.ExternalReferenceLockBWType = p.SAInputOutputs.ExternalReferenceFreqLockBW.ToPhysics();

				m_sweep.Span = p.Span;
				m_sweep.SweepTime = p.SweepTime;
				m_sweep.SweepAccuracyMode = p.SweepTimeRule == SwpTimeAutoRule.SweepTimeAccuracy;
				m_sweep.UpdateInterval = p.UpdateInterval;
				m_sweep.VideoBW1 = p.VideoBW1;
				m_sweep.VideoBW2 = p.VideoBW2;
				m_sweep.VideoBW3 = p.VideoBW3;
				m_sweep.VBWAverageType1 = p.VbwAvgType1.ToPhysics();
				m_sweep.VBWAverageType2 = p.VbwAvgType2.ToPhysics();
				m_sweep.VBWAverageType3 = p.VbwAvgType3.ToPhysics();

				switch (p.DataSourceType)
				{
					case SweepSpec.DataSourceType.HadsSimulated:
						m_sweep.DataSourceLocationType = DataSource.LocationType.None;
						m_sweep.DataSourceSimulationType = DataSource.SimulationType.HadsPlayback;
						break;

					case SweepSpec.DataSourceType.HadsDirect:
						m_sweep.DataSourceLocationType = DataSource.LocationType.HardwareDirect;
						break;

					case SweepSpec.DataSourceType.HadsViLan:
						m_sweep.DataSourceLocationType = DataSource.LocationType.RemoteVisaIpAddress;
						m_sweep.DataSourceLocation = p.DataSourceParam;
						break;

					case SweepSpec.DataSourceType.HadsRecorded:
						m_sweep.DataSourceLocationType = DataSource.LocationType.LocalFile;
						m_sweep.DataSourceLocation = p.DataSourceParam;
						m_sweep.DataSourceSimulationType = p.PhysicsSimType;
						break;
				}

				m_sweep.TriggerSource = p.TriggerType.ToPhysics(p.PxiBackplaneTrigInLine);
				m_sweep.TriggerSlope = p.TriggerSlope.ToPhysics();
				// Outside zero span a negative trigger delay is clamped to 0, so -1e-3 becomes 0;
				// in zero span it is passed unchanged.
				m_sweep.TriggerDelay = p.Span == 0.0 ? p.TriggerDelay : Math.Max(0.0, p.TriggerDelay);
				m_sweep.AutoTriggerTime = p.AutoTriggerTime;
				// A disabled holdoff is sent as 0 instead of the stored holdoff value.
				m_sweep.TriggerHoldoff = p.TriggerHoldoffState ? p.TriggerHoldoff : 0;
				m_sweep.ForceFrameTrigSync = p.ForceFrameTrigSync;

				m_sweep.TriggerGlitchMaskLow = p.TriggerGlitchMaskLow;
				m_sweep.TriggerGlitchMaskHigh = p.TriggerGlitchMaskHigh;
				m_sweep.FrameTrigPeriod = p.TriggerTimerPeriod;
				m_sweep.FrameTrigSync = p.TriggerTimerSyncSource.ToPhysics(p.PxiBackplaneTrigInLine);
				// physics thinks this is sync source rf burst for rfb triggering
				if( m_sweep.FrameTrigSync == PeriodTrigSyncSource.RfBurstTrigger &&
					p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.Narrowband)
				{
					m_sweep.FrameTrigSync = PeriodTrigSyncSource.RfBurstNarrowband;
				}
						

				m_sweep.FrameTrigSyncGlitchMaskHigh = p.FrameTrigSyncGlichMaskHi;
				m_sweep.FrameTrigSyncGlitchMaskLow = p.FrameTrigSyncGlichMaskLo;
				m_sweep.Trigger1Output = p.SAInputOutputs.Trigger1Out.ToPhysics();
				m_sweep.Trigger1OutputPolarity = p.SAInputOutputs.Trigger1OutPolarity.ToPhysicsTrigOut();

				if (IsTriggerLevelInAbsolutePower(m_sweep.TriggerSource, p.RfBurstTriggerLevelType, m_sweep.FrameTrigSync))
				{
					// The absolute trigger level adds the external amp gain and subtracts the amp
					// correction at the start frequency. Example: CF 1 GHz with span 200 MHz uses
					// the correction at 900 MHz.
					m_sweep.TriggerLevel = p.TriggerLevel + p.ExtAmpGain - GetAmpCorValue(p.CenterFrequency-(p.Span/2));
				}
				else
				{
					m_sweep.TriggerLevel = p.TriggerLevel;
				}

				// Only update for Swept
				if (IoUtils.RFInputPowerRangingAvailable && m_tech == AcquisitionTech.Swept )
				{ 
					// Only the first entry of each RF input power range array is used, and its
					// peak power is corrected at the center frequency.
					IFrontEndSetup iFrontEndSetup = RFInputPowerRangeUtils.CalcFrontEndSetup(p.RFInputPowerRange.CenterFrequency[0],
						p.RFInputPowerRange.PeakPower[0] + p.ExtAmpGain - GetAmpCorValue(p.CenterFrequency),
						p.RFInputPowerRange.PeakToAveragePowerRatio[0],
						p.RFInputPowerRange.MixerLevelOffset[0],
						p.RFInputPowerRange.RangingMode[0],
						p.SAInputOutputs.RFSignalInput.ToPhysics(p.SAInputOutputs.RFInputPort),
						p.RFInputPowerRange.FeGain[0],
						0.0,
						null);
					m_sweep.FrontEndSetup = iFrontEndSetup;
				}


				if (IoUtils.IsImageProtectionAvailable)
				{
					m_sweep.FreqConversion = p.ImageProtection.FreqConversionToPhysics();
				}
				if (IoUtils.IsIfDitheringAvailable)
				{
					m_sweep.LODither = p.IfDithering;
				}

				// Both indices are reset, so any early return below leaves the EMI correction off.
				m_peakTrace = -1;
				m_altTrace = -1;
				if (m_sweep.ResolutionBW != SpecialEmiBw || m_sweep.NumDetectors <= 1)
					return;

				//Set the detect mode so we can set this up converted impulse data.
				m_activeDets[0] = p.Detector1;
				// Detectors beyond NumDetectors count as Off so they cannot be picked.
				m_activeDets[1] = m_sweep.NumDetectors > 1 ? p.Detector2 : Detector.Off;
				m_activeDets[2] = m_sweep.NumDetectors > 2 ? p.Detector3 : Detector.Off;

				// The loop does not break, so the last Peak detector wins.
				for (int i = 0; i < m_activeDets.Length; i++)
				{
					if (m_activeDets[i] == Detector.Peak)
					{
						m_peakTrace = i;
					}
				}

				if (m_peakTrace == -1)
					return;

				// The alternate trace is chosen by preference: Center, then Volts, then NormalIQ,
				// with the last match winning within each kind. Example: Peak, Volts, Off gives
				// peak 0 and alt 1.
				for (int i = 0; i < m_activeDets.Length; i++)
				{
					if (m_activeDets[i] == Detector.Center)
					{
						m_altTrace = i;
					}
				}

				if (m_altTrace == -1)
				{
					for (int i = 0; i < m_activeDets.Length; i++)
					{
						if (m_activeDets[i] == Detector.Volts)
						{
							m_altTrace = i;
						}
					}
					if (m_altTrace == -1)
					{
						for (int i = 0; i < m_activeDets.Length; i++)
						{
							if (m_activeDets[i] == Detector.NormalIQ)
							{
								m_altTrace = i;
							}
						}
					}
				}
				// Without an alternate trace there is nothing to compare the peak against, so the
				// correction is turned off.
				if (m_altTrace == -1)
				{
					m_peakTrace = -1;
				}
			}
		}

        public SteppedBucketsRequest BucketsRequest
        {
            get
            {
                return m_sweep;
            }
        }

		public override PhysicsResultEventArgs PreviewSettings()
		{
			return (m_sweep.PreviewSettings());
		}

		/// <summary>
		/// m_physicsIdle stays false until PhysicsCompleteGuts or PhysicsAbortComplete sets it.
		/// Both valid-point counters restart at 0, so each pass, including the signal-ID second
		/// pass, fills the traces from index 0.
		/// </summary>
		public override void Initiate(Spectrum[] traces)
		{
			Trace.WriteLineIf(m_debug.TraceVerbose, "Initiate", m_name);

			lock (m_syncRoot)
			{
				base.Initiate(traces);
				if (!m_physicsIdle)
					Trace.WriteLineIf(m_debug.TraceError, "Redundant sweep requests (this is bad)", m_name);

				ScpiDiagLogger.SegmentStart(this, "Stepped", null, "Start Physics SteppedBuckets");
				m_physicsIdle = false;
				m_physicalValid = 0;
				m_currentValidNumPoints = 0;
				m_overload = false;
				m_gotOverload = false;
                m_gotRFPreselOverload = false;
                m_gotUsbPreampOverload = false;
			}
			m_acqBuffer.Process();
		}

		/// <summary>
		/// While m_abort is set, the data and complete callbacks return early. The buffer abort
		/// runs after the lock is released, and its end is reported through PhysicsAbortComplete.
		/// </summary>
		public override void Abort()
		{
			lock (m_syncRoot)
			{
				Trace.WriteLineIf(m_debug.TraceInfo, "Aborting", m_name);
				ScpiDiagLogger.Mark(this, "Stepped", "Aborting");
				base.Abort();
			}
			m_acqBuffer.Abort();
		}

		/// <summary>
		/// Publishes m_physicalValid on every trace, then corrects only the newly published range
		/// from start onward, so each point is corrected once.
		/// </summary>
		public override void ProcessRawData()
		{
			lock (m_syncRoot)
			{
				while (m_traces[0].NumValidPoints < m_physicalValid)
				{
					int start = m_traces[0].NumValidPoints;
					for (int i = 0; i < m_config.SimultaneousTraces; i++)
					{
						Spectrum tempSpec = m_traces[i];
						tempSpec.NumValidPoints = m_physicalValid;
					}

					if (m_peakTrace != -1) //EMI correction if data is presented simply enough
					{
						Spectrum peak = m_traces[m_peakTrace];
						Spectrum alt = m_traces[m_altTrace];
						int np = peak.NumValidPoints;
						double[]	ypeak = peak.Y;
						double[]	yalt = alt.Y;
						for (int i = start; i < np; i++)
						{
							// The correction scales linearly with how far the peak sits above the
							// alternate trace: 0 below 0, ImpulseBwRatio at 8 and above. Example:
							// a delta of 4 adds 1.744*0.5 = 0.872.
							double delta = ypeak[i] - yalt[i];
							double fudge;
							if (delta < 0.0)
								fudge = 0.0;
							else if (delta >= 8.0)
								fudge = ImpulseBwRatio;
							else
								fudge = ImpulseBwRatio * (delta/8.0);
							ypeak[i] += fudge;
						}
					}
				}

				// Overload flags collected by AbsorbNewData are reported here, after the points
				// are published.
				if (m_gotOverload)
					SignalOverload();

                if (m_gotRFPreselOverload)
                    SignalRFPreselOverload();

                if (m_gotUsbPreampOverload)
                {
                    SignalUsbPreampOverload();
                }
            }
		}

		/// <summary>
		/// May return null when the last callback carried no noise factors.
		/// </summary>
		public override ArraySegmentEx<float> GetNoiseFactors()
		{
			return m_noise;
		}
		#endregion

		#region Physics rl callbacks

		#region Physics Signal Id copies
		/// <summary>
		/// CopyToSigId skips slots at or beyond SimultaneousTraces, so only active traces are
		/// shadowed.
		/// </summary>
		private void ShadowSigIdTraces()
		{
			CopyToSigId(0);
			CopyToSigId(1);
			CopyToSigId(2);
		}

		private void CopyToSigId(int traceNum)
		{
			if (traceNum >= m_config.SimultaneousTraces)
				return;
            // Each segment is sized to m_maxDataAmount and receives DataAmount points from index
            // 0.
            AllocSegment(m_sigIdData[traceNum], m_maxDataAmount);
			m_sigIdData[traceNum].CopyFrom(m_traces[traceNum].Y, 0, 0, m_config.DataAmount);
		}
		#endregion

		/// <summary>
		/// Callers hold m_syncRoot. sweptOutput.NumValidPoints is cumulative for the pass, so only
		/// the points past m_currentValidNumPoints are copied.
		/// </summary>
		private void AbsorbNewData(AcqBufferBase.AcqBufferEventArgs output)
		{
			SweptAcqBufferBase.SweptAcqBufferEventArgs sweptOutput = (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;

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
            // The USB preamp status is read fresh on every call and replaces the previous flag.
            m_gotUsbPreampOverload = InstrumentServiceProvider.GetService<IPhysicsStatusProvider>().UsbPreampOverloadStatus();
			int startPoint = m_currentValidNumPoints;
			int capacityLeft = m_traces[0].NumPoints - startPoint;
			int numToCopy = sweptOutput.NumValidPoints - startPoint;

			// Example: with 100 points copied, a report of 250 gives numToCopy 150. If NumPoints
			// is 201, capacityLeft is 101, so the call asserts and copies nothing. A report below
			// 100 also fails this check.
			if (numToCopy > capacityLeft || numToCopy < 0)
			{
				AssertUtil.DebugAssert("SteppedBucketProvider.AbsorbNewData()", false, "Physics sent too many buckets or too few buckets", String.Format("m_traces[0].NumPoints={0}, startPoint={1}, capacityLeft={2}, numToCopy={3}", m_traces[0].NumPoints, startPoint, capacityLeft, numToCopy), null);
				return;
			}

			for (int i = 0; i < m_config.SimultaneousTraces; i++)
			{
				ArraySegmentEx<float> temp;
				switch (i)
				{
					case 0: temp = sweptOutput.Data1; break;
					case 1: temp = sweptOutput.Data2; break;
					case 2: temp = sweptOutput.Data3; break;
					default: AssertUtil.DebugAssert("SteppedBucketProvider.AbsorbNewData()", false, "trace#(" + i + ") is out of range (0 to 2)", "", null); i = 0; temp = sweptOutput.Data1; break;
				}
				Spectrum tempSpec = m_traces[i];

				// The raw copy is used except in the second signal-ID pass with
				// ImageShiftMixingLock set to Auto. That pass merges with the stored first pass by
				// keeping the lower value at each point.
				if (!m_config.SignalIdActive ||
					!m_alternateMixingPass ||
					!m_config.ImageShiftMixingLock.Equals(ImageShiftMixingLockEnum.Auto))
				{
					temp.CopyTo(tempSpec.Y, startPoint, startPoint, numToCopy); //raw export
				}
				else if (m_alternateMixingPass)
				{
					int fgLowerBound = temp.InnerLowerBound;
					float[] fgData = temp.InnerArray();
					int bgLowerBound = m_sigIdData[i].InnerLowerBound;
					double[] bgData = m_sigIdData[i].InnerArray();
					int limit = startPoint + numToCopy;
					double[] y = tempSpec.Y;
					// Take y = min(bgData, fgData)
					for (int j = startPoint; j < limit; j++)
					{
						y[j] = Math.Min(bgData[bgLowerBound + j], fgData[fgLowerBound + j]);
					}
				}
			}

			if (sweptOutput.NoiseFactorsReturned)
			{
				m_noise = sweptOutput.NoiseFactorBuckets;
			}
			else
			{
				m_noise = null;
			}

			// The copy position advances in both passes, but published points grow only outside
			// the first signal-ID pass.
			m_currentValidNumPoints += numToCopy;
			if (!m_config.SignalIdActive || m_alternateMixingPass)
			{
				System.Threading.Interlocked.Add(ref m_physicalValid, numToCopy);
			}
		}

		/// <summary>
		/// New data is signalled only when it will be published; during the first signal-ID pass it
		/// is absorbed silently.
		/// </summary>
		private void PhysicsData(object sender, AcqBufferBase.AcqBufferEventArgs output)
		{
			ScpiDiagLogger.Mark(this, "Stepped", "partial data received", "Start PhysicsData");

			SweptAcqBufferBase.SweptAcqBufferEventArgs sweptOutput = (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;

			lock (m_syncRoot)
			{
				if (m_abort)
				{
					return;
				}
               
                if (sweptOutput.ResultInformation.Length > 0)
					SignalAcquisitionError(sweptOutput.ResultInformation);

				AbsorbNewData(sweptOutput);
				if (!m_config.SignalIdActive || m_alternateMixingPass)
				{
					SignalNewData();
				}
			}
		}

		/// <summary>
		/// Clearing m_alternateMixingPass makes a queued LaunchSecondSweep return without starting
		/// a sweep.
		/// </summary>
		private void PhysicsAbortComplete(object sender, object args)
		{
			ScpiDiagLogger.SegmentStop(this, "Stepped", "Aborted");
			Trace.WriteLineIf(m_debug.TraceInfo, "AbortComplete (Aborted)", m_name);
			m_physicsIdle = true;
			m_alternateMixingPass = false;
			SignalAborted();
		}

		/// <summary>
		/// Exceptions from completion handling are passed to SignalUnhandledException instead of
		/// leaving the callback.
		/// </summary>
		private void PhysicsComplete(object sender, AcqBufferBase.AcqBufferEventArgs output)
		{
			ScpiDiagLogger.SegmentStop(this, "Stepped");
			Trace.WriteLineIf(m_debug.TraceInfo, "PhysicsComplete", m_name);
			try
			{
				PhysicsCompleteGuts(output);
			}
			catch (Exception ex)
			{
				SignalUnhandledException(ex);
			}
		}

		/// <summary>
		/// Completions arriving while idle are ignored. A report with fewer points than already
		/// copied skips absorption, and an equal count absorbs zero points.
		/// </summary>
		private void PhysicsCompleteGuts(AcqBufferBase.AcqBufferEventArgs output)
		{
			SweptAcqBufferBase.SweptAcqBufferEventArgs sweptOutput = (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;
			lock (m_syncRoot)
			{
				if (m_abort)
					return;

				if (m_physicsIdle)
				{
					Trace.WriteLineIf(m_debug.TraceError, "Redundant Physics completes", m_name);
					return;
				}

				if (sweptOutput.ResultInformation.Length > 0)
					SignalAcquisitionError(sweptOutput.ResultInformation);

				if (sweptOutput.NumValidPoints >= m_currentValidNumPoints) //weed out redundant calls
				{
					AbsorbNewData(sweptOutput);

					if (!m_config.SignalIdActive || m_alternateMixingPass)
						SignalNewData();
				}

				m_physicsIdle = true;
				// After a first signal-ID pass, the traces are shadowed and a second sweep is
				// queued on the thread pool; SignalComplete fires only after a pass that does not
				// need another one.
				if (m_config.SignalIdActive && !m_alternateMixingPass)
				{
					m_alternateMixingPass = true;
					ShadowSigIdTraces();
					ThreadPool.QueueUserWorkItem(new WaitCallback(LaunchSecondSweep));
				}
				else
				{
					m_alternateMixingPass = false;
					SignalComplete();
				}
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread and rechecks the flag under the lock, because an abort or a
		/// new Setup may have cleared it since the sweep was queued.
		/// </summary>
		private void LaunchSecondSweep(object unused)
		{
			lock (m_syncRoot)
			{
				if (!m_alternateMixingPass)
					return;
				Initiate(m_traces);
			}
		}
		#endregion
	}

	#endregion

}
