using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SAPhysics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerAcquisition;
using Agilent.SAPhysics.SweptSweep;
using Agilent.SAPhysics.FftCompute;
using System;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Defines bucket provider behavior.
    /// </summary>
    public interface IBucketProvider : INamedComponent, IDisposable
    {
        /// <summary>
        /// The triggered event fires whenever a measurement (atomic chunk of acquisition) gets triggered.
        /// DiagLogger logs this event.
        /// </summary>
        event EventHandler Triggered;

        /// <summary>
        /// The triggered event fires whenever a measurement gets armed. 
        /// In a full or mixed, this will likely be once and the last measurement will trigger, so this event
        /// may never be raised for those architectures.
        /// DiagLogger logs this event.
        /// </summary>
        event EventHandler TriggerArmed;

        /// <summary>
        /// New data event raised when a measurement gets new events.
        /// </summary>
        event EventHandler NewData;

        /// <summary>
        /// The complete event fires when the bucket provider acquisition has been completed with a regular way.
        /// For regular cases, this will end up resulting in a Done(2) status bit for Block,Gated,Streaming and Given Architectures.
        /// But for the TriggerFree architecture, it is the normal and single point of end of an acquisition.
        /// </summary>
        event EventHandler Complete;

        /// <summary>
        /// Raised when aborted.
        /// </summary>
        event EventHandler Aborted;

        /// <summary>
        /// Raised when there is an overload.
        /// </summary>
        event EventHandler Overload;

        /// <summary>
        /// Raised when there is an RF preselector overload.
        /// </summary>
        event EventHandler RFPreselOverload;

        /// <summary>
        /// Raised when there is an USB preamp overload.
        /// </summary>
        event EventHandler UsbPreampOverload;

        /// <summary>
        /// Raised when there is an acquisition error.
        /// </summary>
        event AcquisitionErrorHandler AcquisitionError;

        /// <summary>
        /// Raised when there is a fatal error.
        /// </summary>
        event UnhandledExceptionEventHandler FatalError;

        /// <summary>
        /// Raised when an acquisition is started, but before it is triggered. In several of the Spa acq architectures, this is raised multiple times per acquisition.
        /// </summary>
        event EventHandler RequestProcessing;

        /// <summary>
        /// Raised when a stream bit is marked.
        /// </summary>
        event EventHandler<int> StreamMarkBit;

        /// <summary>
        /// Gets instrument acq technology, hashed to the set of completely behavior-defining cordinates.
        /// </summary>
        AcquisitionTech AcquisitionTech { get; }

        /// <summary>
        /// Sets up the acquisition parameters.
        /// </summary>
        /// <param name="p">SweepParms object containing acq parameters.</param>
        void Setup(SweepParms p);

        /// <summary>
        /// Spa specific trace bussines to prepare for the running.
        /// </summary>
        /// <param name="traces">Client-side spectrum traces.</param>
        void Initiate(Spectrum[] traces);

        /// <summary>
        /// Spa specific trace bussines to prepare for the running.
        /// </summary>
        /// <param name="traces">Client-side spectrum traces.</param>
        /// <param name="channelPower">All-cal's channel power collection.</param>
        void Initiate(Spectrum[] traces, ChannelPowerCollection channelPower);

        /// <summary>
        /// Marks the traces transformed.
        /// </summary>
        void TracesTransformed();

        /// <summary>
        /// Get results in advance yet don't show them and don't let ApplyCorrections monitor to know that they have come.
        /// </summary>
        /// <returns>Preview result arguments.</returns>        
        PhysicsResultEventArgs PreviewSettings();

        /// <summary>
        /// Aborts all the actions.
        /// </summary>
        void Abort();

        /// <summary>
        /// Stage 1 post-processing of the input raw data, 
        /// primarily for the sake of full and mixed spans.
        /// </summary>
        void ProcessRawData();

        /// <summary>
        /// "Compact" the internal buckets for the next sweep.
        /// This only needs to happen if we are doing back-to-back triggerless runs, or if we are 
        /// doing Triggerless (as opposed to Trigger Free) & Given (as opposed to Time) 
        /// sweeping in the G3, digital file mode, where the buckets remain in memory.
        /// </summary>
        void Compact();

        /// <summary>
        /// Specifies that a instance will be soon used or not used w/o active state change from a true to false or from a false to true.
        /// </summary>
        /// <param name="youAreActiveProvider">A value indicating whether a instance will be used or not with (true or false respectively) w/o any state change.</param>
        /// <remarks>
        /// Allows a measurment to wake a provider (when true is passed as a param).
        /// Also it let not waisting resource of any unused yet subscribed provider (should pass at least false in params to do that).
        /// Usually, a measurement calls <see cref="Measurement.UpdateProviders"/> that eaventually calls <see cref="Active"/> with true in case a measurment is active.
        /// Though, some time the userInstance decides that a measurment becomes or stops being an active one. Than it is should call <see cref="Active"/>.
        /// (e.g. all DEMOD CHAN calls Active(true) since it is the first to be used to user to model any downflow branch (FFT,CGRAM, etc) yet it gets instantized).
        /// (e.g. Usually AVSA (CGRAM) is actively used, and all FFT calls looks at active measurement for its parameters. However, when AVSA is off, CGRAM is not
        /// as short as any future measurment yet not active one (thus it does not get any calls but userInst -- like all DEMOD CHAN -- need to dispaly parameters)
        /// calls Active(true) to display 'em).
        /// </remarks>
        void Active(bool youAreActiveProvider);

        /// <summary>
        /// Pauses or unpauses the physics object.
        /// </summary>
        /// <param name="pause">True - pause, false - unpause.</param>
        /// <returns>True - if operation has been succeeded, false - otherwise.</returns>
        bool Pause(bool pause);

        /// <summary>
        /// Clears Physic's RF overload status
        /// </summary>
        void ClearOverload();

        /// <summary>
        /// Wait until the provider finishes it's current operation.
        /// The operation is either acquisition or producing CW data.
        /// </summary>
        void WaitForIdle();

        /// <summary>
        /// Executes the playback of a recorded acquisition.
        /// </summary>
        void ExecutePlayback();

        /// <summary>
        /// Whether noise correction can be applied in this measurment or not.
        /// </summary>
        bool CanCorrectNoise { get; }

        /// <summary>
        /// Gets NoiseFactors for a swept measurement
        /// </summary>
        /// <returns>Spectrum with NoiseFactors.</returns>
        ArraySegmentEx<float> GetNoiseFactors();

        /// <summary>
        /// Pipelined Acqusition feature switch.
        /// </summary>
        bool PipelinedAcqEnabled { get; set; }

        /// <summary>
        /// If the provider is an always-on, raw provider that is not signal acquiring only, this is true.
        /// Otherwise if the state of provider changes from measurement to measurement, it's false.
        /// DiagStatistics read this property.
        /// </summary>
        bool ConstantlyUpdating { get; }

        /// <summary>
        ///  Determines whether sweeping state of physics will be updated or not in this provider.
        /// </summary>
        bool UpdateSweepingState { get; set; }

        /// <summary>
        /// Gets default sync object of the provider.
        /// </summary>
        /// <remarks>
        /// The intention of this property is to provide a generic way of synchronizing 
        /// <see cref="IBucketProvider"/> from the framework. As of now, it is used from the
        /// <see cref="Measurement"/> class to achieve safe multi-threaded initialization. 
        /// </remarks>
        object SyncRoot { get; }

        /// <summary>
        /// True if AmpCor is fully applied all trace points by physics. False if partially applied, so that it has to be applied by GSPA.
        /// </summary>
        bool AmpcorAlreadyApplied { get; }

        /// <summary>
        /// Provider's scaling factor used in Streaming.
        /// </summary>
        double StreamingScaleFactor { get; }

        /// <summary>
        /// Gets state of acquisition.
        /// </summary>
        AcquisitionState DIAGState { get; }

        /// <summary>
        /// Gets last acquisition complete reason that describes what introduced acq's ending.
        /// </summary>
        LastCompleteReason DIAGLastCompleteReason { get; }

        /// <summary>
        /// Changes average hold count. Supported only if measurement supports it, see IMeasurment.AverageHoldPossible.
        /// </summary>
        /// <param name="count"></param>
        void UpdateAverHoldCount(int count);

        /// <summary>
        /// Gets a value indicating whether RF Preselector has been swept or not.
        /// </summary>
        bool SWPreselected { get; }

        /// <summary>
        /// Means that provider supports swept preselector (see SWPreselected).
        /// Now set to true only by PowerBPIFastBP architecture.
        /// </summary>
        bool CanDoSWPreselection { get;}
    }
}
