namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Events the GPSA engine pushes into its state machine; each one is the event id of GpsaEngineSM.
    /// </summary>
    internal enum Event
    {
        /// <summary>
        /// Each member equals a GpsaEngineSM event id, so an Event casts straight to the id the
        /// state machine expects and back. A new member needs a matching id there.
        /// </summary>
        StartCont = GpsaEngineSM.EventExecute,
        Abort = GpsaEngineSM.EventAbort,
        PhysicsNewData = GpsaEngineSM.EventNewData,
        MeasCycleComplete = GpsaEngineSM.EventComplete,
        MeasCycleAborted = GpsaEngineSM.EventProviderAborted,
        ProcessProviderRequest = GpsaEngineSM.EventProviderProcessing,
        PauseRequest = GpsaEngineSM.EventPause,
        ResumeSweep = GpsaEngineSM.EventResume,
        PlaybackStarting = GpsaEngineSM.EventPlayback,
    }
}
