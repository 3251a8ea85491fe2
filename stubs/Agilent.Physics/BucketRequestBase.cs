// Not a platform type: the settings the stand-in swept, stepped and power-vs-time requests share (frequency,
// video bandwidths, detectors, data source, reference, trigger), and their arming of the trigger.
using System;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.Physics
{
    public abstract class BucketRequestBase : PhysicsRequest
    {
        /// <summary>Raised when the acquisition is triggered.</summary>
        public event EventHandler Trigger;

        public double CenterFrequency { get; set; }
        public double VideoBW1 { get; set; }
        public double VideoBW2 { get; set; }
        public double VideoBW3 { get; set; }
        public int NumDetectors { get; set; } = 1;
        public DetectorMode DetectorMode1 { get; set; }
        public DetectorMode DetectorMode2 { get; set; }
        public DetectorMode DetectorMode3 { get; set; }
        public int DataOffset { get; set; }
        public double UpdateInterval { get; set; } = 0.05;
        public string DataSourceLocation { get; set; }
        public DataSource.LocationType DataSourceLocationType { get; set; }
        public DataSource.SimulationType DataSourceSimulationType { get; set; }
        public SignalInput SignalInput { get; set; }
        public bool DCCoupled { get; set; }
        public IFrontEndSetup FrontEndSetup { get; set; }
        public double ExternalReferenceFrequency { get; set; }
        public ExternalReferenceLockBWType ExternalReferenceLockBWType { get; set; }
        public FrequencyReferenceType FrequencyReferenceSource { get; set; }
        public TriggerSource TriggerSource { get; set; } = TriggerSource.Immediate;
        public double TriggerLevel { get; set; }
        public TriggerSlope TriggerSlope { get; set; }
        public double TriggerDelay { get; set; }
        public double TriggerHoldoff { get; set; }
        public double TriggerGlitchMaskHigh { get; set; }
        public double TriggerGlitchMaskLow { get; set; }
        public double AutoTriggerTime { get; set; }
        public double FrameTrigPeriod { get; set; }
        public PeriodTrigSyncSource FrameTrigSync { get; set; }
        public double FrameTrigSyncGlitchMaskHigh { get; set; }
        public double FrameTrigSyncGlitchMaskLow { get; set; }
        public TriggerOutType Trigger1Output { get; set; }
        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        /// <summary>Arms the trigger: a source other than Immediate or FreeRun waits for it (it fires at once here).</summary>
        protected void ArmTrigger(Guid requestId)
        {
            if (TriggerSource != TriggerSource.Immediate && TriggerSource != TriggerSource.FreeRun)
            {
                RaiseWaitForTrigger(requestId, true);
            }
            Trigger?.Invoke(this, EventArgs.Empty);
        }
    }
}
