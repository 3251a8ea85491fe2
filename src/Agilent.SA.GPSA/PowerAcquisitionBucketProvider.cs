using System ;
using System.Collections ;
using System.Diagnostics ;
using System.Threading ;
using System.Windows.Forms ;

using Agilent.Common.MemoryManager ;
using Agilent.Physics ;
using Agilent.SA.GPSA.Rules ;
using Agilent.SA.InstInterfaces ;
using Agilent.SA.MAC ;
using static Agilent.SA.MAC.AcqBufferBase ;
using static Agilent.SA.MAC.SweptAcqBufferBase;
using Agilent.SA.PlatformDatabase ;
using Agilent.SA.Types ;
using Agilent.SA.Utils ;
using Agilent.SAPhysics ;
using Agilent.SAPhysics.PowerAcquisition ;
using Agilent.SAPhysics.PowerRanging ;
using TriggerSource = Agilent.Physics.TriggerSource;
using PeriodTrigSyncSource = Agilent.Physics.PeriodTrigSyncSource;


namespace Agilent.SA.GPSA
{
	/// <summary>
	/// PowerAcquisitionBucketProvider provides sweeps
	/// measured at zero Span. 
	/// </summary>
	public class PowerAcquisitionBucketProvider : BucketProvider
	{
		#region internal data
	
		/// <summary>
		/// if we can assume that we receive logical and physical number of valid
		/// points be identical then we can skip
		/// message box during complete event handler.
		/// </summary>
        public bool SkipPhysicsCompleteADCOverload
        {
            get { return this.m_skipPhysicsCompleteADCOverload;  }
            set { this.m_skipPhysicsCompleteADCOverload = value; }
        }

		/// <summary>
		/// Sweeping state update flag of the acq buffer.
		/// </summary>
		public override bool UpdateSweepingState
		{
			get { return m_acqBuffer.UpdateSweepingState; }
			set { m_acqBuffer.UpdateSweepingState = value; }
		}

		/// <summary>
		/// Latch to set during Abort() and to clear during sweep to match complete and aborted event.
		/// </summary>
		private ManualResetEvent m_abortCompleted = new ManualResetEvent(false);

		/// <summary>
		/// true if physics is idle (not measuring).
		/// </summary>
		private bool m_physicsIdle = true;

		/// <summary>
		/// Used to specify PhysicsError Debug switch
		/// </summary>
		protected static TraceSwitch m_debugPowerAcquisition = new DiagTraceSwitch("PowerAcquisitionBucketProvider", "PowerAcquisition (zero span) BucketProvider");


		private PhysicsRequestFactory m_physics;
	
		private PowerAcquisitionRequest m_powerAcq;

		/// <summary>
		/// Event handler for acq buffer complete event.
		/// </summary>
		private AcqBufferCompleteEventHandler m_completeHandler;

		/// <summary>
		/// Event handler for acq buffer new data event.
		/// </summary>
		private AcqBufferNewDataEventHandler m_newDataHandler;

		private EventHandler m_triggeredHandler;

        private WaitForTriggerEventHandler m_waitForTriggerHandler;

		/// <summary>
		/// Maximum data amount user can provide.
		/// </summary>
		private int m_maxDataAmount;

		/// <summary>
		/// Where the current acqisition starts
		/// </summary>
		private int m_currentAcqStartPoint;

		/// <summary>
		/// Number of data points physics return number (we note this value is come from physics event message)
		/// </summary>
		private int m_physicalValid;

		/// <summary>
		/// Current valid number of points we have received. This value is counted from the entire sweep, not restricted in the currect acquisition.
		/// </summary>
		private int m_currentValidNumPoints;

		/// <summary>
		/// if we can assume that we receive logical and physical number of valid
		/// points be identical then we can skip
		/// message box during complete event handler.
		/// </summary>
		private bool m_skipPhysicsCompleteADCOverload;

		/// <summary>
		/// True if we got overload from physics
		/// </summary>
		private bool m_gotOverload;

		/// <summary>
		/// True if we got RF Preselector range error from physics
		/// </summary>
		private bool m_gotRFPreselOverload;

		/// <summary>
		/// True if we got USB preamp overload from physics
		/// </summary>
		private bool m_gotUsbPreampOverload;

		/// <summary>
		/// Rest of acqisition points to be acquired.
		/// </summary>
		private int m_remainingAcqPoints;
#endregion

		#region ctor/dctor

		/// <summary>
		/// PowerAcquisitionBucketProvider is a sweep parameter provider.
		/// </summary>
		/// <param name="physics"></param>
		/// <param name="platformConfig"></param>
		/// <param name="parentArrManObserver"></param>
		/// <param name="syncRoot"></param>
		/// <param name="maxDataAmount"></param>
		public PowerAcquisitionBucketProvider(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, object syncRoot, int maxDataAmount) : base("PowerAcquisitionBucketProvider", platformConfig, parentArrManObserver, syncRoot)
		{
			m_debug = m_debugPowerAcquisition;
			m_physics = physics;
			m_maxDataAmount = maxDataAmount;

			// physics
			m_powerAcq = (PowerAcquisitionRequest) physics.ConstructRequest("PowerAcquisition");
			
			m_acqBuffer = new PowerAcquisitionAcqBuffer(m_powerAcq, m_maxDataAmount);
			m_acqBuffer.AddParentArrayManagerObserver(parentArrManObserver);

			// event handlers
			m_completeHandler = new AcqBufferCompleteEventHandler(OnPhysicsComplete);
			m_newDataHandler = new AcqBufferNewDataEventHandler(OnPhysicsNewData);
			m_acqBuffer.Complete += m_completeHandler;
			m_acqBuffer.NewData += m_newDataHandler;

			// The shim-wrapped delegates are kept in fields so Dispose detaches exactly the
			// instances that were added.
			m_triggeredHandler = PhysicsResultShim.Create(new EventHandler(PhysicsTriggered));
			m_waitForTriggerHandler = PhysicsResultShim.Create(new WaitForTriggerEventHandler(PhysicsWaitForTrigger));
			m_powerAcq.Trigger += m_triggeredHandler;
			m_powerAcq.WaitForTrigger += m_waitForTriggerHandler;

			// Initial value only; Setup replaces it with p.UpdateInterval.
			m_powerAcq.UpdateInterval = 0.05;
		}

		/// <summary>
		/// Calculates how much acq points to ask to Physics.
		/// </summary>
		/// <remarks>Takes into account gate length; only acquire as many points as are needed to satisfy the gate.</remarks>
		private void SetupAcqTime()
		{
			// Splits the sweep into acquisitions. Points are evenly spaced over SweepTime, e.g. 1
			// ms with 1001 points gives 1 µs. With a gate shorter than the remaining span, only
			// ceil(GateLength / spacing) points are asked for, at least 1; e.g. 2.5 µs gives 3. A
			// single point gets one spacing of time rather than zero.
			double timeBetweenPoints;
			// compute time between each sample point
			if (m_config.DataAmount == 1)
				timeBetweenPoints = m_config.SweepTime;
			else
				timeBetweenPoints = m_config.SweepTime / (m_config.DataAmount - 1);
			
			// compute how many points we need based on gate length
			if (m_config.GateState && (m_config.GateLength < ((double)m_remainingAcqPoints) * timeBetweenPoints))
			{
				int gateLengthBasedPoints = Math.Max(1, (int) Math.Ceiling(m_config.GateLength / timeBetweenPoints));
				m_powerAcq.AcquisitionPoints = gateLengthBasedPoints;
			}
			else
				m_powerAcq.AcquisitionPoints = m_remainingAcqPoints;
			
			// compute the length of time we will acquire for based on this many points
			if (m_powerAcq.AcquisitionPoints == 1)
				m_powerAcq.AcquisitionTime = timeBetweenPoints;
			else
				m_powerAcq.AcquisitionTime = timeBetweenPoints * ((double)(m_powerAcq.AcquisitionPoints - 1));
			
			// subtract from remaining
			m_remainingAcqPoints -= m_powerAcq.AcquisitionPoints;
			// Points still owed to later acquisitions. ProcessRawData starts another acquisition
			// while this is above zero.
			m_remainingAcqPoints = Math.Max(0, m_remainingAcqPoints);
		}

		#region IDisposable Members

		protected override void Dispose(bool disposing)
		{
			// Release all resources fully owned
			// by this class.
			if (disposing)
			{
				// Release the managed resources you added in
				// this derived class here.
				if (m_acqBuffer != null)
				{
					// Detached before disposal so no further events reach this provider.
					m_acqBuffer.Complete -= m_completeHandler;
					m_acqBuffer.NewData -= m_newDataHandler;
				}

				if (m_powerAcq != null)
				{
					m_powerAcq.Trigger -= m_triggeredHandler;
					m_powerAcq.WaitForTrigger -= m_waitForTriggerHandler;
					// m_powerAcq is owned and disposed here; m_acqBuffer is not disposed in this
					// method.
					m_powerAcq.Dispose();
				}
			}

			// Release all references owned by this class
			m_physics = null;
			// References are cleared on the finalizer path as well.
			m_powerAcq = null;

			base.Dispose(disposing);
		}
		#endregion

		#endregion


		#region IBucketProvider Members

		/// <summary>
		/// Setup for physics to acquire.
		/// </summary>
		public override void Setup(SweepParms p)
		{
			Trace.WriteLineIf(this.m_debug.TraceVerbose, "Setup", m_name);
			// Only zero span is valid, and this is checked only by a debug assertion.
			AssertUtil.DebugAssert(this.GetType().Name + ".Setup",
				p.Span == 0.0,
				($"Span({p.Span}) must be 0."));

			lock (m_syncRoot)
			{
				base.Setup(p);

				// Physics
				m_powerAcq.AuxIFOutType = p.SAInputOutputs.AuxIFOut.ToPhysics();
				m_powerAcq.ArbIFOutFreq = p.SAInputOutputs.AuxIFFreq;
				m_powerAcq.CenterFrequency = p.CenterFrequency;
				m_powerAcq.DataOffset = 0;
				m_powerAcq.DCCoupled = p.SAInputOutputs.DCCoupled;
				m_powerAcq.DetectorMode1 = p.Detector1.ToPhysics();
				m_powerAcq.DetectorMode2 = p.Detector2.ToPhysics();
				m_powerAcq.DetectorMode3 = p.Detector3.ToPhysics();
				m_powerAcq.LOMode = LOMappingUtility.DetermineMappedLOMode(p.DetermineLoMode, p.LoMode, m_platformConfig, p.PhaseNoiseOpt, m_tech, p.Span, double.NaN, p.PNOMappingTable);
				m_powerAcq.NumDetectors = p.SimultaneousTraces;
				IFTypes currentMixerSetupIFTypes = (IFTypes)((SAInputOutputProperties)p.SAInputOutputs).MixerSetupIFType;
				// Any IF type other than these four is replaced by ZeroIF and the mixer setup is
				// rebuilt for it. This writes into p, so the caller's settings change too.
				if (currentMixerSetupIFTypes != IFTypes.ZeroIF
					&& currentMixerSetupIFTypes != IFTypes.LowIF
					&& currentMixerSetupIFTypes != IFTypes.HighIF
					&& currentMixerSetupIFTypes != IFTypes.DirectIF)
				{
					((SAInputOutputProperties)p.SAInputOutputs).MixerSetupIFType = IFTypes.ZeroIF;
					((SAInputOutputProperties)p.SAInputOutputs).MixerSetup =
						ExtMixUtil.GetNewMixerSetupFromPhysics(((SAInputOutputProperties)p.SAInputOutputs).MixerSetup,
							IFTypes.ZeroIF);
				}

				m_powerAcq.MixerSetup.DeepCopy(((SAInputOutputProperties)p.SAInputOutputs).MixerSetup);
				m_powerAcq.AcquisitionBW = p.ResolutionBW;
				m_powerAcq.ResourceHandle = p.SAInputOutputs.ResolveResourceHandles(p.ResourceLock);
				m_powerAcq.FilterShape = p.RbwShape.ToPhysics();
				m_powerAcq.SignalInput = p.SAInputOutputs.RFSignalInput.ToPhysics(p.SAInputOutputs.RFInputPort);
				m_powerAcq.FrequencyReferenceSource = p.SAInputOutputs.FrequencyReferenceSource.ToPhysics();
				m_powerAcq.ExternalReferenceFrequency = p.SAInputOutputs.ExternalReferenceFrequency;
				m_powerAcq.ExternalReferenceLockBWType = p.SAInputOutputs.ExternalReferenceFreqLockBW.ToPhysics();
				m_powerAcq.ExternalRxInSwitch = p.SAInputOutputs.MPAdapterInputPort.ToPhysics();
				m_powerAcq.UseExternalSwitchBox = p.SAInputOutputs.UseMPAdapter;

				m_powerAcq.UpdateInterval = p.UpdateInterval;
				m_powerAcq.VideoBW1 = p.VideoBW1;
				m_powerAcq.VideoBW2 = p.VideoBW2;
				m_powerAcq.VideoBW3 = p.VideoBW3;
				m_powerAcq.AverageDetectorType1 = p.VbwAvgType1.ToPhysics();
				m_powerAcq.AverageDetectorType2 = p.VbwAvgType2.ToPhysics();
				m_powerAcq.AverageDetectorType3 = p.VbwAvgType3.ToPhysics();

				// Data Source
				bool useRFPreselector = p.SAInputOutputs.UseRFPreselector;
				// Types not listed leave the request's earlier data source settings in place.
				switch (p.DataSourceType)
				{
					case SweepSpec.DataSourceType.HadsSimulated:
						m_powerAcq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Simulated;
						m_powerAcq.DataSourceSimulationType = Agilent.Physics.DataSource.SimulationType.Realtime;
						break;
					case SweepSpec.DataSourceType.HadsDirect:
						m_powerAcq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Direct;
						break;
					case SweepSpec.DataSourceType.HadsViLan:
						m_powerAcq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Remote;
						m_powerAcq.DataSourceLocation = p.DataSourceParam;
						break;
					case SweepSpec.DataSourceType.HadsRecorded:
						m_powerAcq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.File;
						m_powerAcq.DataSourceLocation = p.DataSourceParam;
						m_powerAcq.DataSourceSimulationType = p.PhysicsSimType;
						break;
				}

				// Trigger
				if (!p.GateState)
				{
					m_powerAcq.TriggerSource = Agilent.SA.GPSA.Rules.PhysicsTypeRules.ToPhysics(p.TriggerType, p.PxiBackplaneTrigInLine);
					m_powerAcq.TriggerSlope = p.TriggerSlope.ToPhysics();
					m_powerAcq.TriggerDelay = p.TriggerDelay;
				}
				else
				{
					// While gating, the gate source, polarity and delay take over the trigger
					// settings.
					m_powerAcq.TriggerSource = p.GateSource.ToPhysics(p.PxiBackplaneTrigInLine);
					m_powerAcq.TriggerSlope = p.GatePolarity.ToPhysics();
					m_powerAcq.TriggerDelay = p.GateDelay;
				}
				// Zero turns auto trigger and holdoff off.
				m_powerAcq.AutoTriggerTime = (p.AutoTrigger == true) ? p.AutoTriggerTime : 0.0;
				m_powerAcq.TriggerHoldoff = (p.TriggerHoldoffState == true) ? p.TriggerHoldoff : 0.0;
				m_powerAcq.TriggerGlitchMaskLow = p.TriggerGlitchMaskLow;
				m_powerAcq.TriggerGlitchMaskHigh = p.TriggerGlitchMaskHigh;
				m_powerAcq.FrameTrigPeriod = p.TriggerTimerPeriod;
				m_powerAcq.FrameTrigOffsetOnce = p.TriggerTimerOffset;
				m_powerAcq.FrameTrigSync = p.TriggerTimerSyncSource.ToPhysics();
				// External sync with the 100 MHz burst bandwidth uses the 100M sync variant.
				if (m_powerAcq.FrameTrigSync == PeriodTrigSyncSource.ExternSync && p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.Bw100MHz)
				{
					m_powerAcq.FrameTrigSync = PeriodTrigSyncSource.ExternSync100M;
				}
				m_powerAcq.FrameTrigSyncGlitchMaskHigh = p.FrameTrigSyncGlichMaskHi;
				m_powerAcq.FrameTrigSyncGlitchMaskLow = p.FrameTrigSyncGlichMaskLo;
				m_powerAcq.Trigger1Output = p.SAInputOutputs.Trigger1Out.ToPhysics();
				m_powerAcq.Trigger1OutputPolarity = p.SAInputOutputs.Trigger1OutPolarity.ToPhysicsTrigOut();
				m_powerAcq.Trigger2Output = p.SAInputOutputs.Trigger2Out.ToPhysics();
				m_powerAcq.Trigger2OutputPolarity = p.SAInputOutputs.Trigger2OutPolarity.ToPhysicsTrigOut();
				m_powerAcq.Trigger3Output = p.SAInputOutputs.Trigger3Out.ToPhysics();
				m_powerAcq.Trigger3OutputPolarity = p.SAInputOutputs.Trigger3OutPolarity.ToPhysicsTrigOut();
				m_powerAcq.Trigger4Output = p.SAInputOutputs.Trigger4Out.ToPhysics();
				m_powerAcq.Trigger4OutputPolarity = p.SAInputOutputs.Trigger4OutPolarity.ToPhysicsTrigOut();

				// Level trigger in percent of full scale and bypass bw100 IF.
				bool levelTrigger = p.RfBurstTriggerLevelType == RfBurstTriggerLevelType.FullScale;
				// This must run before the level setup below, which tests the final TriggerSource.
				if (m_powerAcq.TriggerSource == TriggerSource.Level
					&& (p.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.Bw100MHz
					|| levelTrigger))
				{
					m_powerAcq.TriggerSource = TriggerSource.LevelFullScale;
				}


				// Set trigger / gates level
				if (!p.GateState)
				{
					// Absolute power levels are shifted by external amp gain minus the amplitude
					// correction at center frequency. Peak power gets the same shift in the
					// front-end setup.
					if (IsTriggerLevelInAbsolutePower(m_powerAcq.TriggerSource, p.RfBurstTriggerLevelType, m_powerAcq.FrameTrigSync))
					{
						m_powerAcq.TriggerLevel = p.TriggerLevel + p.ExtAmpGain - this.GetAmpCorValue(p.CenterFrequency);
					}
					else
					{
						m_powerAcq.TriggerLevel = p.TriggerLevel;
					}
				}
				else
				{
					if (IsGateSourceLevelInAbsolutePower(m_powerAcq.TriggerSource, m_powerAcq.FrameTrigSync))
					{
						m_powerAcq.TriggerLevel = p.GateLevel + p.ExtAmpGain - this.GetAmpCorValue(p.CenterFrequency);
					}
					else
					{
						m_powerAcq.TriggerLevel = p.GateLevel;
					}
				}

				// Front End Setup.
				if (IoUtils.RFInputPowerRangingAvailable)
				{
					// Only the first entry of each range array is used.
					IFrontEndSetup feSetup = RFInputPowerRangeUtils.CalcFrontEndSetup(p.RFInputPowerRange.CenterFrequency[0],
						p.RFInputPowerRange.PeakPower[0] + p.ExtAmpGain - this.GetAmpCorValue(p.CenterFrequency),
						p.RFInputPowerRange.PeakToAveragePowerRatio[0],
						p.RFInputPowerRange.MixerLevelOffset[0],
						p.RFInputPowerRange.RangingMode[0],
						m_powerAcq.SignalInput,
						p.RFInputPowerRange.FeGain[0],
						0);
					m_powerAcq.FrontEndSetup = feSetup;
				}
			}
		}

		/// <summary>
		/// Create a request and sweep.
		/// </summary>
		public override void Initiate(Spectrum[] traces)
		{
			ScpiDiagLogger.SegmentStart(this, ScpiDiagCategories.Sweep, null, "Start Physics PowerAcquisition");

			Trace.WriteLineIf(this.m_debug.TraceVerbose, "Initiate", this.m_name);
			
			lock (m_syncRoot)
			{
				base.Initiate(traces);

				// A sweep requested while one is running is only logged; state is reset anyway.
				if (m_physicsIdle == false)
				{
					Trace.WriteLineIf(this.m_debug.TraceError, "Redundant sweep requests (this is bad)", this.m_name);
				}
				m_physicsIdle = false;
				m_currentAcqStartPoint = 0;
				m_physicalValid = 0;
				m_currentValidNumPoints = 0;
				m_gotOverload = false;
				m_gotRFPreselOverload = false;
				m_gotUsbPreampOverload = false;
				// The whole sweep is owed; SetupAcqTime takes the first chunk.
				m_remainingAcqPoints = m_config.DataAmount;

				// first acq time setup
				SetupAcqTime();

				// A gate shorter than the sweep turns pipelined acquisition off, and nothing here
				// turns it back on.
				if (m_config.GateState && (m_config.GateLength < m_config.SweepTime))
					m_acqBuffer.PipelinedAcqEnabled = false;
			}
			// ASYNC
			m_acqBuffer.Process();
		}

		/// <summary>
		/// Abort this physics
		/// </summary>
		public override void Abort()
		{
			lock (m_syncRoot)
			{
				Trace.WriteLineIf(this.m_debug.TraceInfo, "Abort", this.m_name);
				ScpiDiagLogger.Mark(this, ScpiDiagCategories.PowerAcq, "Aborting");
				base.Abort();
			} // lock
			// Buffer abort and SignalAborted run after the lock is released.
			m_acqBuffer.Abort();
			SignalAborted();
		}

		/// <summary>
		/// Physics return sweep new data event.
		/// </summary>
		private void OnPhysicsNewData(object sender, AcqBufferEventArgs output)
		{
			ScpiDiagLogger.Mark(this, ScpiDiagCategories.PowerAcq, "partial data received", nameof(OnPhysicsNewData));
			Trace.WriteLineIf(this.m_debug.TraceInfo, "OnPhysicsNewData", this.m_name);
			
			SweptAcqBufferEventArgs newData = (SweptAcqBufferEventArgs) output;
			lock (m_syncRoot)
			{
				// Data arriving after Abort is dropped.
				if (m_abort)
					return;

				if (m_physicsIdle)
				{   // this happens when abort message is being sent while a complete message is being sent.
					// let this new data be handled by complete event. see AbsorbNewData().
					Trace.WriteLineIf(this.m_debug.TraceError, "Redundant Physics NewData event", this.m_name);
					return;
				}

				// Errors are reported before the data is absorbed.
				if (newData.ResultInformation.Length != 0)
					SignalAcquisitionError(newData.ResultInformation);

				AbsorbNewData(newData);
				SignalNewData();
			}
		}

		/// <summary>
		/// Physics sweep complete event.
		/// </summary>
		private void OnPhysicsComplete(object sender, AcqBufferEventArgs output)
		{
			ScpiDiagLogger.SegmentStop(this, nameof(ScpiDiagCategories.PowerAcq), null, nameof(OnPhysicsComplete));
			Trace.WriteLineIf(this.m_debug.TraceInfo, "OnPhysicsComplete", this.m_name);

			SweptAcqBufferEventArgs newData = (SweptAcqBufferEventArgs) output;
			lock (m_syncRoot)
			{
				if (m_abort)
					return;

				if (m_physicsIdle)
				{   // don't know how this could happen, but let's handle it anyway.
					Trace.WriteLineIf(this.m_debug.TraceError, "Redundant Physics Complete event", this.m_name);
					return;
				}

				if (newData.ResultInformation.Length != 0)
					SignalAcquisitionError(newData.ResultInformation);

				AbsorbNewData(newData);
				// Set idle between absorbing and signalling, so ProcessRawData sees the
				// acquisition as finished and either starts the next one or completes.
				m_physicsIdle = true;
				SignalNewData();
			}
		}

		/// <summary>
		/// add new data to our master buffer (m_traces).
		/// This must be called from within a lock on m_syncRoot.
		/// </summary>
		private void AbsorbNewData(AcqBufferEventArgs output)
		{
			SweptAcqBufferEventArgs newData = (SweptAcqBufferEventArgs) output;
			// With the skip flag, the overload flags reflect only the latest update. Otherwise
			// they latch until Initiate clears them.
			if (this.m_skipPhysicsCompleteADCOverload)
			{
				// if we don't have to show an error box
				m_gotOverload = newData.AdcOverRange;
				m_gotRFPreselOverload = newData.RFPreselOverload;
			}
			else
			{
				// always do an OR so that the first error latches
				m_gotOverload |= newData.AdcOverRange;
				m_gotRFPreselOverload |= newData.RFPreselOverload;
			}

			IPhysicsStatusProvider physicsStatusProvider = InstrumentServiceProvider.GetService<IPhysicsStatusProvider>();
			// Read from the service on every update, not latched.
			m_gotUsbPreampOverload = physicsStatusProvider.UsbPreampOverloadStatus();

			int startPoint = this.m_currentValidNumPoints;

			// copy to the master buffer (not thread safe)
			int capacityLeft = m_traces[0].NumPoints - startPoint;
			// NumValidPoints counts from the current acquisition's start. Adding
			// m_currentAcqStartPoint gives the sweep total, and subtracting what is already held
			// leaves the new part. E.g. start 500, 120 valid, 550 held: copy 70 from source offset
			// 50 into index 550.
			int numToCopy = m_currentAcqStartPoint + newData.NumValidPoints - startPoint;

			// Validate the total number of points received.
			// This also catches the situation where Physics may skip an update because it can
			//	internally identify that there are no new valid bucket.  
			if (numToCopy > capacityLeft || numToCopy < 0)
			{
				AssertUtil.DebugAssert("PowerAcquisitionBucketProvider.AbsorbNewData",
					false,
					"Physics sent too many buckets or too few buckets",
					$"m_traces[0].NumPoints={m_traces[0].NumPoints}, startPoint={startPoint}, capacityLeft={capacityLeft}, numToCopy={numToCopy}");
				// Out-of-range counts copy nothing and leave the counters unchanged.
				return;
			}

			// Abort if no new point are received (see above comment)
			if (numToCopy == 0)
				return;

			for (int traceCount = 0; traceCount < m_config.SimultaneousTraces; traceCount++)
			{
				ArraySegmentEx<float> data;
				switch (traceCount)
				{   // doesn't do default because there should be no more than 3
					case 0:
						data = newData.Data1;
						break;
					case 1:
						data = newData.Data2;
						break;
					case 2:
						data = newData.Data3;
						break;
					default:
						AssertUtil.DebugAssert($"{nameof(PowerAcquisitionBucketProvider)}.{nameof(AbsorbNewData)}()",
							false,
							$"trace#({traceCount}) is out of range (0 to 2)");
						traceCount = 0;
						data = newData.Data1;
						break;
				}
				Spectrum spectrumTrace = m_traces[traceCount];
				// With Aux IF out in Sweep or Trigger mode, the received range is filled with
				// -999.0 instead of data.
				if (((SAInputOutputProperties)m_config.SAInputOutputs).AuxIFOut != AuxIFOutMode.Sweep
				&& ((SAInputOutputProperties)m_config.SAInputOutputs).AuxIFOut != AuxIFOutMode.Trigger)
				{
					data.CopyTo(spectrumTrace.Y, startPoint - m_currentAcqStartPoint, startPoint, numToCopy);
				}
				else
				{
					int maxCount = startPoint + numToCopy;
					double[] y = spectrumTrace.Y;
					for (int Count = startPoint; Count < maxCount; Count++)
						y[Count] = -999.0;
				}
			}
			
			m_currentValidNumPoints += numToCopy;
			// Both counters advance by the same amount; ProcessRawData reads m_physicalValid.
			Interlocked.Add(ref m_physicalValid, numToCopy);
		}

		/// <summary>
		/// This must be called within lock on m_syncRoot
		/// </summary>
		public override void ProcessRawData()
		{
			base.ProcessRawData();

			lock (m_syncRoot)
			{
				// In the case the ebvent message comes after the new data message
				while (m_traces[0].NumValidPoints < m_physicalValid)
				{
					for (int traceCount = 0; traceCount < m_config.SimultaneousTraces; traceCount++)
					{
						Spectrum spectrumTrace = m_traces[traceCount];
						// Raises each trace's valid count to the number absorbed so far.
						spectrumTrace.NumValidPoints = m_physicalValid;
					}
				}

				// Show some message box if something is unusual 
				if (m_gotOverload)
					SignalOverload();
				// These signals repeat on every call while the flags stay set.
				if (m_gotRFPreselOverload)
					SignalRFPreselOverload();
				if (m_gotUsbPreampOverload)
					SignalUsbPreampOverload();

				if (m_physicsIdle)
				{
					if (m_remainingAcqPoints > 0)
					{
						// The start point must be set before SetupAcqTime, and SetupAcqTime must
						// run before Process, because it fixes this chunk's points and time.
						m_physicsIdle = false;

						// starat new acqusition
						m_currentAcqStartPoint = m_currentValidNumPoints;

						// calculate next acq time before AsyncAcq change m_remainingAcqPoints
						SetupAcqTime();
						m_acqBuffer.Process();
					}
					else
					{
						// Completes only once physics is idle and no points remain.
						SignalComplete();
					}
				}
			}
		}
		#endregion
	}
}
