/*
 * Runs an IQ-pairs acquisition across one master instrument and any number of remote slaves, and
 * keeps their arm, trigger and completion steps in step. Each instance is the master when
 * RemoteIPAddress is empty and a slave otherwise. Slaves copy their samples and status into the
 * static AcqBufferEventArgs.AcqDataDictionary under their own ip:port key. The master polls that
 * dictionary every 1 ms, once before starting its own request and once before raising its complete
 * event. The Config* methods set the master's sync route first, and its parameter dictionary is
 * then applied to each slave. Stalls are limited by SYNC_TIMEOUT and PHYSICS_TIMEOUT_MS; each
 * timeout lowers AcqBufferBase.RemoteInSync, records a TimeoutType and raises
 * RemoteTimeoutEventHandler.
 */
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Agilent.SAPhysics.IQPairs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// An RfIQAcqBuffer whose overrides split every step into a master path and a slave path,
    /// chosen by whether RemoteIPAddress is blank.
    /// </summary>
    public class RemoteRfIQAcqBuffer : RfIQAcqBuffer
    {
        /// <summary>
        /// Static, so one value is shared by every instance. It limits how long StartPhysicsRequest
        /// and AbortPhysicsRequest wait for their worker task on a slave. Constructing any instance
        /// on a SyncPXIe platform raises it to 3000 ms, and no code here lowers it again.
        /// </summary>
        public static int PHYSICS_TIMEOUT_MS = 1000;
        /// <summary>
        /// Written by the abort worker task only after the abort call has returned. The caller
        /// reads it after its timed wait to decide whether the abort timed out.
        /// </summary>
        private bool _abortDone = false;
        /// <summary>
        /// Same role as _abortDone, but for the slave's base.StartPhysicsRequest call run on a
        /// worker task.
        /// </summary>
        private bool _processDone = false;

        /// <summary>
        /// Static and shared by all instances. Abort sets it so that the master's polling loops,
        /// which may be running on another thread, stop waiting. Only the master branch of
        /// StartPhysicsRequest clears it again.
        /// </summary>
        private static bool _inAbort = false;

        /// <summary>
        /// Static switch that makes GetPhysicsData log the hash of the received array and dump the
        /// copied samples to text files.
        /// </summary>
        public static bool _saveRemoteRawData = false;

        /// <summary>
        /// Static. When true on a SyncPXIe platform, the master uses group Master1_PXIeChassis1,
        /// and each slave picks its group from PXIeChassisID.
        /// </summary>
        public static bool _syncMultiChassis = false;

        /// <summary>
        /// Read once in the constructor from the platform database. It controls PXIe module routing
        /// and the longer physics timeout.
        /// </summary>
        private bool _syncPXIeSupported = false;
        const int INVALID_CHASSIS_ID = -1;
        const int CHASSIS1_ID = 0;
        const int CHASSIS2_ID = 1;
        /// <summary>
        /// Starts as INVALID_CHASSIS_ID. A slave configured for multi-chassis sync without a valid
        /// ID set here falls into the error branch of ConfigRemoteSpecificParameters and gets
        /// SyncRouteGroup.None.
        /// </summary>
        private int _pxieChassisId = INVALID_CHASSIS_ID;
        public int PXIeChassisID { get { return _pxieChassisId; } set { _pxieChassisId = value; } }

        private bool _syncMultipleChassisEnabled = false;
        public bool SyncMultipleChassisEnabled { get { return _syncMultipleChassisEnabled; } set { _syncMultipleChassisEnabled = value; } }

        private bool _isGroupMaster = false;
        /// <summary>
        /// Read only on the slave path of StartPhysicsRequest. When true, that instance first waits
        /// for the group's slaves to reach arm-trigger.
        /// </summary>
        public bool IsGroupMaster { get { return _isGroupMaster; }  set {  _isGroupMaster = value; } }

        /// <summary>
        /// Set through AbortState. When false, the slave path of AbortPhysicsRequest skips the
        /// abort entirely.
        /// </summary>
        private bool _doAbort = true;

        public Hashtable m_platformDatabase = null; // add to replace PlatformUtilities.Inst.Data.PlatformDataBase
        public IRemoteConnectionInfoManager m_remoteConnInfoManager = null;     // use for SyncPXIe related

     	/// <summary>
     	/// Raised with null event args. The cause is left in the static
     	/// AcqBufferDataReady.RemoteTimeoutType: ArmTrigger, Process, Abort or WaitComplete.
     	/// </summary>
     	public EventHandler RemoteTimeoutEventHandler = null;

        public RemoteRfIQAcqBuffer(IQPairsRequest physicsReq, string ipAddr   )
            : base(physicsReq, ipAddr)
        {
            // The platform database must contain a boolean "SyncPXIeSupported" entry. The unboxing
            // cast further down throws if the entry is missing or not a bool.
            ISystemDataService systemDataService = InstrumentServiceProvider.SafeGetService<ISystemDataService>();

            m_platformDatabase = systemDataService.DataDictionary.SafeGet<Hashtable>("PlatformDatabase");
            m_remoteConnInfoManager = InstrumentServiceProvider.SafeGetService<IRemoteConnectionInfoManager>();
			
			_syncPXIeSupported = (bool)m_platformDatabase["SyncPXIeSupported"];

            // This assigns the static timeout, so it also changes the timeout for instances that
            // already exist.
            if (_syncPXIeSupported)
                PHYSICS_TIMEOUT_MS = 3000;
        }

        /// <summary>
        /// Expects "host:port". The string is split at the first colon, so "abc:12" gives ip "abc"
        /// and port "12".
        /// </summary>
        protected override void SetRemoteInstrumentInfo(string strIpPort)
        {
            // A blank input leaves the remote fields exactly as they were.
            if (string.IsNullOrWhiteSpace(strIpPort))
                return;

            int iSeparate = -1;
            string ip = string.Empty;
            string instPort = string.Empty;

            strIpPort = strIpPort.Trim();
            iSeparate = strIpPort.IndexOf(":");
            // A missing colon, or a colon in the first position, leaves ip and port empty, and the
            // lookup below is then made with empty strings.
            if (iSeparate > 0)
            {
                // (1) Parse Network ReceiverProfile, and get IP, InstrumentPort
                ip = strIpPort.Substring(0, iSeparate);
                instPort = strIpPort.Substring(iSeparate + 1, strIpPort.Length - iSeparate - 1);
            }

            // (2) Find IRemoteConnectionInfo for ip, InstrumentPort
            IRemoteConnectionInfoManager remoteConnectionInfoManager = InstrumentServiceProvider.SafeGetService<IRemoteConnectionInfoManager>();
            IRemoteConnectionInfo connectionInfo = remoteConnectionInfoManager.FindConnectionInfoByIpAndInstrumentPort(ip, instPort);

            // (3) Set IRemoteConnectionInfo to RemoteIPAddress, RemoteInstrumentPort, RemoteInstrumentBuffIdx
            if (connectionInfo != null)
            {
                // The remote fields are only overwritten for a connection that exists and is
                // selected; otherwise the previous values stay.
                if (connectionInfo.Selected)
                {
                    RemoteIPAddress = ip;
                    RemoteInstrumentPort = instPort;
                    RemoteInstrumentBuffIdx = connectionInfo.ChannelIndex;
                }
            }
        }

        protected override void CreateEvents()
        {
            // The base delegates are created first. For IQ-pairs requests the abort,
            // wait-for-trigger and arm-trigger delegates are then replaced with shims bound to
            // this class's handlers.
            base.CreateEvents();

            if (_physicsRequest is IQPairsRequest)
            {
                _abortCompleteDelegate =
                    PhysicsResultShim.Create(new AbortCompleteEventHandler(OnAbortComplete));
                _waitForTriggerDeletgate =
                    PhysicsResultShim.Create(new WaitForTriggerEventHandler(OnWaitForTrigger));
                _waitToArmTriggerDeletgate =
                    PhysicsResultShim.Create(new WaitingToArmTriggerEventHandler(OnWaitingToArmTrigger));
            }
            else
                AssertUtil.DebugAssert("RemoteRfIQAcqBuffer.CreateEvents", false, "Unsupported Physics Request type for remote measurement: " + _physicsRequest.GetType().ToString());
        }

        protected override void UpdateRemoteInstrumentEvents()
        {
            if (_physicsRequest is IQPairsRequest)
            {
                // The complete handler is bound to RemoteInstrumentBuffIdx as it is at call time.
                // SetRemoteInstrumentInfo therefore has to have set the index before this runs, or
                // the wrong channel is routed.
                _completeDelegate = EventShim1.Create(new CompleteEventHandler(OnAcqComplete), RemoteInstrumentBuffIdx);

            }
            else
                AssertUtil.DebugAssert("RemoteRfIQAcqBuffer.UpdateRemoteInstrumentEvents", false, "Unsupported Physics Request type for remote measurement: " + _physicsRequest.GetType().ToString());
        }

        // copy data from physics completed event into a physics buffer
        protected override void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs)
        {
            // _physicsFillingBuffer is the buffer the base class is currently filling. Without it,
            // nothing is copied.
            RfIQAcqBufferEventArgs args = _physicsFillingBuffer as RfIQAcqBufferEventArgs;
            if (args == null)
            {
                AssertUtil.DebugAssert("RemoteRfIQAcqBuffer.CopyCompleteDataFromPhysics()", false, "_physicsFillingBuffer is null");
                return;
            }

            if (_physicsRequest is IQPairsRequest)
            {
                CompleteEventArgs iqEventArgs = (CompleteEventArgs)physicsArgs;

                // We do some data transformation here, so we should restore the original 
                // DataFormat in IQpairs request to prevent HandleOutOfRangeErrorEvent calling
                // DeepCapture() in PhysicsUtilities
                ((IQPairsRequest)_physicsRequest).DataFormat = args._originalDataFormat;
                // The args get the original format too. GetPhysicsData then accepts the data only
                // if that original format was SPInt32Ieee.
                args.DataFormat = args._originalDataFormat;
                bool deepCaptureOld = ((IQPairsRequest)_physicsRequest).DeepCapture;
                // With DeepCapture set on the request, this returns after restoring the format and
                // copies no data.
                if (deepCaptureOld)
                {
                    return;
                }
                GetPhysicsData(args, iqEventArgs);
            }
            else
                AssertUtil.DebugAssert("RemoteRfIQAcqBuffer.CopyCompleteDataFromPhysics", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
        }

        /// <summary>
        /// Copies the physics result to one of two places. A slave writes into its own entry in the
        /// shared dictionary, which the master polls; the master writes into the buffer passed in.
        /// </summary>
        protected override void GetPhysicsData(RfIQAcqBufferEventArgs buff, CompleteEventArgs rfIQOutputs)
        {           
            // Only SPInt32Ieee is accepted. ConfigMaster2SpecificParameters and
            // ConfigRemoteSpecificParameters both force this format on the request.
            if (buff.DataFormat != DataFormat.SPInt32Ieee)
            {
                AssertUtil.DebugAssert("RemoteRfIQAcqBuffer.CopyCompleteDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                return;
            }

            // Slave path. The entry keyed by RemoteIpAndInstrumentPort must already exist in
            // AcqDataDictionary; the indexer is used directly with no existence check.
            if (!string.IsNullOrWhiteSpace(RemoteIPAddress))    // Slave
            {
                // copy data to static AcqDataFloat
                ArraySegmentEx<float> tempAcqDataFloat = AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].AcqDataFloat;

                // The attributes are stored even when no samples arrive, so the master can still
                // read the result information.
                AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].Attributes = rfIQOutputs;
                // Is the remote out of licensed bands?
                if (rfIQOutputs.ResultInformation.Length != 0)
                {
                    foreach (PhysicsInformation result in rfIQOutputs.ResultInformation)
                    {
                        // Finding the out-of-licensed-bands code sets OutOfLicensedBands. The
                        // master's wait loops accept that flag in place of readiness, so a slave
                        // flagged this way doesn't hold the master until timeout.
                        if (result.Number == PhysicsInformation.NumericCode.OutOfLicensedFrequencyBands)
                        {
                            AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].OutOfLicensedBands = true;
                            break;
                        }
                    }
                }

                if (rfIQOutputs.DataFloat != null && rfIQOutputs.DataFloat.Length != 0)
                {
                    // Two floats are copied per acquisition point. For example, 1000 points copy
                    // 2000 floats starting at offset 0.
                    tempAcqDataFloat.CopyFrom(rfIQOutputs.DataFloat, 0, 0, rfIQOutputs.AcquisitionPoints * 2);
                    // This is the flag the master's RaiseCompleteEvent loop waits for.
                    // StartPhysicsRequest cleared it before the acquisition started.
                    AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].AcqDataFloatIsReady = true;

                    if (_saveRemoteRawData)
                    {
                        // An array's hash code is based on its reference, so the logged value
                        // tells separate result arrays apart. It does not identify their contents.
                        int tempAcqDataFloatHash = rfIQOutputs.DataFloat.GetHashCode();
                        Trace.WriteLine("rfIQOutputs.DataFloat hash code: " + tempAcqDataFloatHash.ToString());
                        saveRemotePhyRawData(tempAcqDataFloat, false, "");
                    }
                }
                else
                {
                    // The ready flag is left false here. Unless the slave is flagged out of
                    // licensed bands, the master's complete-wait runs until SYNC_TIMEOUT.
                    tempAcqDataFloat.Resize(0);
                }
            }
            else                                                                    // Master
            {
                // Master path. Data and attributes go into the buffer passed in, and Attributes is
                // only replaced when samples arrived.
                if (rfIQOutputs.DataFloat != null && rfIQOutputs.DataFloat.Length != 0)
                {
                    // Same count as the slave path: AcquisitionPoints * 2 floats.
                    buff.DataFloat.CopyFrom(rfIQOutputs.DataFloat, 0, 0, rfIQOutputs.AcquisitionPoints * 2);

                    buff.Attributes = rfIQOutputs;
                    if (_saveRemoteRawData)
                    {
                        int tempAcqDataFloatHash = rfIQOutputs.DataFloat.GetHashCode();
                        Trace.WriteLine("rfIQOutputs.DataFloat hash code: " + tempAcqDataFloatHash.ToString());
                        saveRemotePhyRawData(buff.DataFloat, true, "");
                    }
                }
                else
                {
                    // With no samples, the buffer is emptied and the previous Attributes stay in
                    // place.
                    buff.DataFloat.Resize(0);
                }
            }
        }

        protected override void StartPhysicsRequest()
        {
            AddTimeStamp(RemoteIPAddressPort, "=>StartPhysicsRequest()");
            // The current request settings are saved before either path runs.
            SaveGetPhysicsSettings();

            // Master path. It waits until every slave in the shared dictionary reports arm-trigger
            // waiting, or is out of licensed bands, before starting its own request.
            if (string.IsNullOrWhiteSpace(RemoteIPAddress))
            {
                // be or Master
                _inAbort = false;

                bool inSync = false;
                bool hasModelNumMisMatch = false;

                // sync timeout 
                int syncStartTime = 0;
                syncStartTime = Environment.TickCount;

                AddTimeStamp(RemoteIPAddressPort, "StartPhysicsRequest() - Slave Count : " + AcqBufferEventArgs.AcqDataDictionary.Count);
                // Each pass checks three exits in order: sync already lowered, abort in progress,
                // and SYNC_TIMEOUT elapsed. Only then does it scan the dictionary. With an empty
                // dictionary, the first scan sets inSync and the loop ends. TickCount differences
                // are taken in int, so they stay correct when TickCount wraps.
                while (!inSync)
                {
                    // Even the remote ip was disconnected, by that time, the sync flag should be down
                    if (!AcqBufferBase.RemoteInSync)
                    {
                        //message log
                        AddTimeStamp(RemoteIPAddressPort, "StartPhysicsRequest() - Jump waiting for slave ArmTriggerEvent because of unknown network issue.");
                        break;
                    }

                    // if it is in the fase of aborting
                    if (_inAbort)
                    {
                        //message log
                        AddTimeStamp(RemoteIPAddressPort, "StartPhysicsRequest() - Abort is called.");
                        break;
                    }

                    // when waitting for armTrigger Event, if slaves are out of sync, trigger the time out event
                    if (Environment.TickCount - syncStartTime >= AcqBufferBase.SYNC_TIMEOUT)
                    {
                        // when waitting for armTrigger Event, if slaves are out of sync, trigger the OutOfSync event
                        // Only trigger the Out of Sync event once
                        //message log
                        AddTimeStamp(RemoteIPAddressPort, "StartPhysicsRequest() - OutOfSync");

                        // set no sync
                        IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
                        // After a timeout, the master's sync route is set to none so that its own
                        // acquisition doesn't wait for slaves that never armed.
                        ipr.SyncRoute = SyncConfig.None;

                        AddTimeStamp(RemoteIPAddressPort, "Set (IQPairsRequest)_physicsRequest.SyncRoute : SyncConfig.None");
                        
                        // set sync flag to down
                        AcqBufferBase.RemoteInSync = false;
                        AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.ArmTrigger;
                        // raise the RemoteTimeoutEvent
						if (RemoteTimeoutEventHandler != null)
							RemoteTimeoutEventHandler(this, null);
                            
                        break;
                    }
                    // inSync is assumed true and then cleared by any entry still missing, so one
                    // lagging slave keeps the loop sleeping. The flags are recomputed from scratch
                    // on every pass.
                    inSync = true;
                    hasModelNumMisMatch = false;

                    // only if all the remote are armtriggered, the sync would be set to true
                    foreach (KeyValuePair<string, AcqBufferEventArgs.AcqBufferDataReady> kvp in AcqBufferEventArgs.AcqDataDictionary)
                    {
                        // Out-of-licensed-bands entries count as arrived, because such a slave
                        // won't arm.
                        if ((!kvp.Value.ArmTriggerIsWaiting) && (!kvp.Value.OutOfLicensedBands))
                        {
                            inSync = false;
                        }

                        if (kvp.Value.OutOfLicensedBands)
                        {
                            hasModelNumMisMatch = true;
                        }
                    }

                    // The loop polls at about 1 ms intervals until one of the exits above is
                    // taken.
                    if (!inSync)
                    {
                        // sleep 1 ms
                        Thread.Sleep(1);
                    }
                    else
                    {
                        // Model number mismatch
                        if (hasModelNumMisMatch)
                        {
                            //message log
                            AddTimeStamp(RemoteIPAddressPort, "StartPhysicsRequest() - SlaveCompleteEventWithErrorArrived");

                            // set no sync
                            IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
                            // When any slave is out of licensed bands, the master still starts,
                            // but without sync routing.
                            ipr.SyncRoute = SyncConfig.None;
                        }
                        else
                        {
                            //message log
                            AddTimeStamp(RemoteIPAddressPort, "Master1 StartPhysicsRequest() - ArmTriggerEventArrived");
                        }
                    }
                }

                // PXIe Sync or LAN Sync both need this flag when we raise the complete events
                AddTimeStamp(RemoteIPAddressPort, "StartPhysicsRequest() - Sync Time = " + (Environment.TickCount - syncStartTime));
                // Stored as a string of elapsed milliseconds, for example "12". RaiseCompleteEvent
                // later appends ",40" to make "12,40".
                AcqBufferEventArgs.AcqBufferDataReady.SyncWaitCount = (Environment.TickCount - syncStartTime).ToString();

                // The master always starts its request, including after a timeout, an abort or a
                // lowered sync flag.
                base.StartPhysicsRequest();
            }
            else
            {
                // Slave path. If this slave also leads a group, it first waits, up to
                // SYNC_TIMEOUT, for that group's slaves to arm.
                if (IsGroupMaster)
                {
                    // Master, if any GroupSlave(s) exist, wait until they have all arrived
                    bool groupSlaveArmTriggerArrived = false;
                    int groupSyncStartTime = Environment.TickCount;
                    while (!groupSlaveArmTriggerArrived)
                    {
                        // Unlike the master, a timeout here is only logged. No event is raised and
                        // the sync flag is not lowered.
                        if (Environment.TickCount - groupSyncStartTime >= AcqBufferBase.SYNC_TIMEOUT)
                        {
                            AddTimeStamp(RemoteIPAddressPort, "Master2 StartPhysicsRequest() - GroupSlave ArmTrigger wait timed out");
                            break;
                        }

                        groupSlaveArmTriggerArrived = true;
                        foreach (KeyValuePair<string, AcqBufferEventArgs.AcqBufferDataReady> kvp in AcqBufferEventArgs.AcqDataDictionary)
                        {
                            // Only entries whose key is in GroupSystemSlaveIPAddressList are
                            // checked; every other entry is ignored.
                            if (AcqBufferBase.GroupSystemSlaveIPAddressList.Contains(kvp.Key) && !kvp.Value.ArmTriggerIsWaiting)
                            {
                                groupSlaveArmTriggerArrived = false;
                            }
                        }

                        if (!groupSlaveArmTriggerArrived)
                        {
                            // sleep 1 ms to allow the processor more cycles on the other threads
                            Thread.Sleep(1);
                        }
                        else
                        {
                            AddTimeStamp(RemoteIPAddressPort, "Master2 StartPhysicsRequest(), GroupSlave ArmTriggerEventArrived, cnt=" + AcqBufferBase.GroupSystemSlaveIPAddressList.Count);
                        }
                    }
                }

                // This slave's entry is reset before starting, so the master's polls can't see
                // flags left over from the previous run.
                AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].AcqDataFloatIsReady = false;
                AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].TriggerIsWaiting = false;
                AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].ArmTriggerIsWaiting = false;
                AcqBufferEventArgs.AcqDataDictionary[RemoteIpAndInstrumentPort].OutOfLicensedBands = false;
                // Static and shared. Resetting them here clears the master's timeout reason and
                // sync-time log for the new run.
                AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.None;
				AcqBufferEventArgs.AcqBufferDataReady.SyncWaitCount = "";

                // "CancellationToken" approach from https://msdn.microsoft.com/en-us/library/jj155759.aspx
                CancellationTokenSource cts = new CancellationTokenSource();
                // Cleared before the task starts, so a stale true from the previous run can't hide
                // a timeout.
                _processDone = false;

                // *************************************************************
                // start cancellable task
                // *************************************************************
                var task = Task.Factory.StartNew(() =>
                {
                    // The worker's own try/catch logs any exception from base.StartPhysicsRequest,
                    // including the one caused by a cancel-triggered thread abort, so it doesn't
                    // leave the task through this path.
                    try
                    {
                        Thread th = Thread.CurrentThread;
                        // Cancelling the token aborts the worker thread captured here. This is how
                        // a base call that hangs is stopped.
                        CancellationTokenRegistration ctr = cts.Token.Register(() => th.Abort());
                        try
                        {
                            base.StartPhysicsRequest();
                            // Set only after base.StartPhysicsRequest returns normally. An
                            // exception or an abort leaves it false.
                            _processDone = true;
                        }
                        finally
                        {
                            // Disposing the registration means a later cts.Cancel can't abort this
                            // thread once it has moved on to other work.
                            ctr.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageLogger.Instance.Publish(RemoteIpAndInstrumentPort + " StartPhysicsRequest() Exception : " + ex.Message, EventLogEntryType.Warning);
                    }
                }, cts.Token);

                // The wait is capped at PHYSICS_TIMEOUT_MS (1000 ms, or 3000 ms with SyncPXIe).
                // Wait(int) returns false on timeout rather than throwing.
                try
                {
                    // *************************************************************
                    // wait cancellable task for min timout time
                    // *************************************************************
                    task.Wait(PHYSICS_TIMEOUT_MS);
                }
                catch (AggregateException ax)
                {
                    // This path lowers sync and records a Process timeout.
                    MessageLogger.Instance.Publish(RemoteIpAndInstrumentPort + " StartPhysicsRequest() AggregateException : " + ax.Message, EventLogEntryType.Warning);
                    AcqBufferBase.RemoteInSync = false;
                    AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.Process;
					if (RemoteTimeoutEventHandler != null)
						RemoteTimeoutEventHandler(this, null);
                }

                // if task not completed (_processDone is false)
                if (!_processDone)
                {
                    // A request that hasn't finished when the wait ends is treated as a Process
                    // timeout, and sync is dropped so the master stops waiting for this slave.
                    AcqBufferBase.RemoteInSync = false;
                    AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.Process;
                    if (RemoteTimeoutEventHandler != null)
                        RemoteTimeoutEventHandler(this, null);

                    // kill task
                    cts.Cancel();
                }
            }
            AddTimeStamp(RemoteIPAddressPort, "<=StartPhysicsRequest()");
        }

        protected override void AbortPhysicsRequest()
        {
            AddTimeStamp(RemoteIPAddressPort, "=>AbortPhysicsRequest()");
            SaveStackTrace();
            // The master aborts directly. A slave aborts only while sync is still up; once sync is
            // down, the slave does no abort.
            if (string.IsNullOrWhiteSpace(RemoteIPAddress))
            {
                // be Master
                AddTimeStamp(RemoteIPAddressPort, "AbortPhysicsRequest() - Master1");
                base.AbortPhysicsRequest();
            }
            else if (AcqBufferBase.RemoteInSync)
            {
                AddTimeStamp(RemoteIPAddressPort, "AbortPhysicsRequest() - InSync");
                // AbortState(false) turns this slave's abort into a logged no-op.
                if (_doAbort)
                {
                    // "CancellationToken" approach from https://msdn.microsoft.com/en-us/library/jj155759.aspx
                    AddTimeStamp(RemoteIPAddressPort, "AbortPhysicsRequest() - _doAbort == true");
                    // Cleared before starting, for the same reason as _processDone in
                    // StartPhysicsRequest.
                    _abortDone = false;
                    CancellationTokenSource cts = new CancellationTokenSource();

                    // *************************************************************
                    // start cancellable task
                    // *************************************************************
                    var task = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            Thread th = Thread.CurrentThread;
                            // Same cancel-by-thread-abort arrangement as in StartPhysicsRequest.
                            CancellationTokenRegistration ctr = cts.Token.Register(() => th.Abort());
                            try
                            {
                                // This reads IoUtils.SyncPXIeSupported, a different source from
                                // the _syncPXIeSupported field that was read from the platform
                                // database.
                                if (IoUtils.SyncPXIeSupported)  // Slave with SyncPXIe
                                {
                                    // 1. Call PhysicsRequest Abort
                                    _physicsRequest.Abort();

                                    // 2. Let it work in the background (w/o calling PhysicsShim.Abortcomplete to OnAbortComplete) for 50 ms
                                    Thread.Sleep(50);
                                }
                                else
                                    base.AbortPhysicsRequest();

                                // Reached only when the abort call returns normally.
                                _abortDone = true;
                            }
                            finally
                            {
                                ctr.Dispose();
                            }
                        }
                        catch(Exception ex)
                        {
                            MessageLogger.Instance.Publish(RemoteIPAddress + " AbortPhysicsRequest() Exception : " + ex.Message, EventLogEntryType.Warning);
                        }
                    }, cts.Token);

                    // The wait is bounded by PHYSICS_TIMEOUT_MS so that a slave whose abort never
                    // returns cannot block the caller.
                    try
                    {
                        // *************************************************************
                        // wait cancellable task for min timout time
                        // *************************************************************
                        task.Wait(PHYSICS_TIMEOUT_MS);
                    }
                    catch (AggregateException ax)
                    {
                        // just invoke the event and continue, you've done all you can do
                        MessageLogger.Instance.Publish(RemoteIPAddress + " AbortPhysicsRequest() AggregateException : " + ax.Message, EventLogEntryType.Warning);
                        // release Block, because OnAbortComplete() won't do that
                        _abortCompleted.Set();
                        if (RemoteTimeoutEventHandler != null)
                            RemoteTimeoutEventHandler(this, null);
                    }

                    // if timeout, raise the Time out exception
                    if (!_abortDone)
                    {
                        // A timed-out abort never reaches OnAbortComplete, so the completion
                        // signal is set here instead, releasing anything waiting on it.
                        _abortCompleted.Set();

                        // The slave is dropped from sync and the reason is recorded as Abort
                        // before the event is raised.
                        AcqBufferBase.RemoteInSync = false;
                        AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.Abort;

                        // to get around the locking problems - just cancel and allow what we can to continue.
                        if (RemoteTimeoutEventHandler != null)
                            RemoteTimeoutEventHandler(this, null);

                        // kill task
                        cts.Cancel();
                    }
                }
                else
                {
                    AddTimeStamp(RemoteIPAddressPort, "AbortPhysicsRequest() - _doAbort == false");
                }
            }
            AddTimeStamp(RemoteIPAddressPort, "<=AbortPhysicsRequest()");
        }

        /// <summary>
        /// Only the master raises the complete event. For a slave, nothing is raised here; its data
        /// reaches the master through the shared dictionary.
        /// </summary>
        protected override void RaiseCompleteEvent(object sender, AcqBufferEventArgs args)
        {
            AddTimeStamp(RemoteIPAddressPort, "=>RaiseCompleteEvent()");

            // The master waits for slave data only while sync is up. If an earlier timeout lowered
            // it, the event is raised at once.
            if (string.IsNullOrWhiteSpace(RemoteIPAddress))
            {
                // Master and InSync, if this instrument is started in triggered mode...
                if (AcqBufferBase.RemoteInSync)
                {
                    AddTimeStamp(RemoteIPAddressPort, "RaiseCompleteEvent() - InSync");
                    bool inSync = false;

                    // timeout for sync
                    int syncStartTime = 0;
                    syncStartTime = Environment.TickCount;

                    AddTimeStamp(RemoteIPAddressPort, "RaiseCompleteEvent() - Slave Count : " + AcqBufferEventArgs.AcqDataDictionary.Count);
                    // Exits on abort, or on SYNC_TIMEOUT. A timeout sets the sync route to none,
                    // lowers sync, records WaitComplete and raises the timeout event once, and the
                    // complete event is still raised below.
                    while (!inSync)
                    {
                        // if it is in the fase of aborting
                        if (_inAbort)
                        {
                            //message log
                            AddTimeStamp(RemoteIPAddressPort, "RaiseCompleteEvent() - Abort is called.");
                            break;
                        }

                        // when Out of sync, RemoteInSync must set to false
                        if (System.Environment.TickCount - syncStartTime >= AcqBufferBase.SYNC_TIMEOUT)
                        {
                            // when waitting for complete Event, if slaves are out of sync, raise the RemoteTimeoutEvent once
                            // Don't raise the Complete Event for the second time
                            AddTimeStamp(RemoteIPAddressPort, "RaiseCompleteEvent() - OutOfSync");

                            // set no sync
                            IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
                            ipr.SyncRoute = SyncConfig.None;
                            AddTimeStamp(RemoteIPAddressPort, "Set (IQPairsRequest)_physicsRequest.SyncRoute : SyncConfig.None");

                            // set sync flag to down
                            AcqBufferBase.RemoteInSync = false;
                            AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.WaitComplete;
                            // raise the RemoteTimeoutEvent
                            if (RemoteTimeoutEventHandler != null)
                                RemoteTimeoutEventHandler(this, null);

                            break;
                        }

                        // For Model number mismatch
                        RfIQAcqBufferEventArgs localbuff = args as RfIQAcqBufferEventArgs;

                        // Model number mismatch
                        if (localbuff.Attributes.ResultInformation.Length != 0)
                        {
                            foreach (PhysicsInformation result in localbuff.Attributes.ResultInformation)
                            {
                                if (result.Number == PhysicsInformation.NumericCode.OutOfLicensedFrequencyBands)
                                {
                                    break;
                                }
                            }
                        }

                        // Like the arm wait, inSync is assumed true and then cleared by any slave
                        // that has neither data ready nor the out-of-licensed-bands flag.
                        inSync = true;

                        // only if all the remote completed events are arrived the completed event of local would Raise
                        foreach (KeyValuePair<string, AcqBufferEventArgs.AcqBufferDataReady> kvp in AcqBufferEventArgs.AcqDataDictionary)
                        {
                            // A slave whose result came back with empty data never sets
                            // AcqDataFloatIsReady. Unless it is out of licensed bands, this wait
                            // then runs until SYNC_TIMEOUT.
                            if ((!kvp.Value.AcqDataFloatIsReady) &&
                                (!kvp.Value.OutOfLicensedBands))
                            {
                                inSync = false; //if any remote CompleteEvent was not ready, wait until all completed then raise event
                            }
                        }

                        if (!inSync)
                        {
                            // sleep 1 ms
                            Thread.Sleep(1);
                        }
                        else
                        {
                            //message log
                            AddTimeStamp(RemoteIPAddressPort, "RaiseCompleteEvent() - CompleteEventArrived");
                        }
                    }

                    AddTimeStamp(RemoteIPAddressPort, "RaiseCompleteEvent() - Sync Time = " + (Environment.TickCount - syncStartTime));
                    // Appends the completion wait to the arm wait stored by StartPhysicsRequest.
                    AcqBufferEventArgs.AcqBufferDataReady.SyncWaitCount += "," + (Environment.TickCount - syncStartTime);
                }

                // Reached after the wait, whether it ended by sync, timeout or abort.
                base.RaiseCompleteEvent(sender, args);
            }
            AddTimeStamp(RemoteIPAddressPort, "<=RaiseCompleteEvent()");            
        }

        public override void Abort()
        {
            AddTimeStamp(RemoteIPAddressPort, "=>Abort()");
            // Set before base.Abort so that master wait loops on other threads stop while the base
            // abort runs. It stays true until the master's next StartPhysicsRequest clears it.
            _inAbort = true;
            base.Abort();
            _inAbort = true;
            AddTimeStamp(RemoteIPAddressPort, "<=Abort()");
        }

        public override void AbortState(bool doAbort = true)
        {
            // Takes effect on the next slave AbortPhysicsRequest.
            _doAbort = doAbort;
        }

        /// <summary>
        /// Master setup: it clears the settings log and both remote lists, sets internal sync, and
        /// fills dicPar with the settings the slaves must copy.
        /// </summary>
        public override void ConfigLocalSpecificParameters(Dictionary<string, object> dicPar)
        {
            AddTimeStamp(RemoteIPAddressPort, "Set - InSync");

            // clear message log
            AcqBufferBase._physicsSettings = "";

            // clear remote ip address list
            RemoteIPAddressList.Clear();
            // Static list, shared with the group-master wait in StartPhysicsRequest.
            // ConfigGroupSystemRemoteList has to refill it after this call.
            AcqBufferBase.GroupSystemSlaveIPAddressList.Clear();

            // set master its sync route, even there are no remotes, we should set it to InternalSync when physics is triggered
            IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
            // Set even when no remotes are listed, as the comment below notes.
            ipr.SyncRoute = SyncConfig.InternalSync;

            if (_syncPXIeSupported)
            {
                // With SyncPXIe, the master routes sync to every active slave PXIe module. Its
                // group is Master1_PXIeChassis1 for multi-chassis sync and None otherwise.
                ipr.SyncRouteConnectedModules =
                         m_remoteConnInfoManager.ActiveSlavePXIeModuleIDList.ToArray();
                // we need.. 
                // mrs  - [master_pxi1module]
                //        [master_pxi1module, slave1_pxi1module]
                //        [master_pxi1module, slave1_pxi1module. slave2_pxi1module]
                // pxiems  - [master_pxi1module, master_pxi2module, master_pxi3module, master_pxi_4module),
                //           [master_pxi1module, master_pxi2module, master_pxi3module, master_pxi_4module, slave1_pxi1module, slave1_pxi2module, slave1_pxi3module, slave1_pxi4module),
                //           [master_pxi1module, master_pxi2module, master_pxi3module, master_pxi_4module, slave1_pxi1module, slave1_pxi2module, slave1_pxi3module, slave1_pxi4module, slave2_pxi1module, slave2_pxi2module, slave2_pxi3module, slave2_pxi4module),

                // only master - set SyncRouteGroup for master
                if (_syncMultiChassis)
                    ipr.SyncRouteGroup = SyncRouteGroup.Master1_PXIeChassis1;
                else
                    ipr.SyncRouteGroup = SyncRouteGroup.None;

                AddTimeStamp(RemoteIPAddressPort, "Set Master1 (IQPairsRequest)_physicsRequest.SyncRouteGroup : " + ipr.SyncRouteGroup);
            }

            AddTimeStamp(RemoteIPAddressPort, "Set (IQPairsRequest)_physicsRequest.SyncRoute : SyncConfig.InternalSync");

            // parameter that need to sync
            if (dicPar != null)
            {
                // The dictionary is cleared first, so the Add calls below can't fail on keys left
                // from an earlier call. A null dictionary skips this step.
                dicPar.Clear();
                // These seven keys are the same ones the switch statements in
                // ConfigMaster2SpecificParameters and ConfigRemoteSpecificParameters read, so the
                // filled dictionary can be passed to them.
                dicPar.Add("FrequencyReferenceSource", ipr.FrequencyReferenceSource);
                dicPar.Add("ExternalReferenceFrequency", ipr.ExternalReferenceFrequency);
                dicPar.Add("ExternalReferenceLockBWType", ipr.ExternalReferenceLockBWType);
                dicPar.Add("SignalInput", ipr.SignalInput);
                dicPar.Add("DCCoupled", ipr.DCCoupled);
                dicPar.Add("TriggerSource", ipr.TriggerSource);
                dicPar.Add("FrontEndSetup", ipr.FrontEndSetup);
            }
        }

        /// <summary>
        /// Sets up an instrument that uses internal sync alongside the master. It then copies the
        /// master's settings from dicPar.
        /// </summary>
        public override void ConfigMaster2SpecificParameters(Dictionary<string, object> dicPar)
        {
            AddTimeStamp(RemoteIPAddressPort, "Set - Master2");

            // clear message log
            AcqBufferBase._physicsSettings = "";

            IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
            // This is the only format GetPhysicsData accepts.
            ipr.DataFormat = DataFormat.SPInt32Ieee;

            ipr.SyncRoute = SyncConfig.InternalSync;

            AddTimeStamp(RemoteIPAddressPort, "Set Master2 iqreq.SyncRoute : " + ipr.SyncRoute);
            
            if (_syncPXIeSupported)
            {
                ipr.SyncRouteConnectedModules =
                           m_remoteConnInfoManager.ActiveSlavePXIeModuleIDList.ToArray();
                // With SyncPXIe, sync routes to the active slave modules and the group is fixed to
                // Master2_Slave1.
                ipr.SyncRouteGroup = SyncRouteGroup.Master2_Slave1; // this does not matter

                AddTimeStamp(RemoteIPAddressPort, "Set Master2 iqreq.SyncRouteGroup : " + ipr.SyncRouteGroup);
            }

            if (dicPar != null)
            {
                // Unknown keys are ignored. Each value must be boxed as the exact type it is cast
                // to, or the unboxing cast throws.
                foreach (KeyValuePair<string, object> kvp in dicPar)
                {
                    switch (kvp.Key)
                    {
                        case "FrequencyReferenceSource":
                            ipr.FrequencyReferenceSource = (FrequencyReferenceType)kvp.Value;
                            break;
                        case "ExternalReferenceFrequency":
                            ipr.ExternalReferenceFrequency = (double)kvp.Value;
                            break;
                        case "ExternalReferenceLockBWType":
                            ipr.ExternalReferenceLockBWType = (ExternalReferenceLockBWType)kvp.Value;
                            break;
                        case "SignalInput":
                            ipr.SignalInput = (SignalInput)kvp.Value;
                            break;
                        case "DCCoupled":
                            ipr.DCCoupled = (bool)kvp.Value;
                            break;
                        case "TriggerSource":
                            //43617-90028 (Beta) - After MIMO iqpair triggers not armed => Improve error robustness.
                            if (IoUtils.SyncPXIeSupported)
                            {

                                TriggerSource triggerSource = (TriggerSource)kvp.Value;
                                ipr.TriggerSource = triggerSource;

                                // A zero trigger source is replaced by BusTrigger7. Without
                                // SyncPXIe, the request's trigger source is left unchanged and
                                // only logged.
                                ipr.TriggerSource = triggerSource != (TriggerSource)0
                                    ? triggerSource
                                    : TriggerSource.BusTrigger7;
                            }
                            AddTimeStamp(RemoteIPAddressPort, "Set Master2 iqreq.TriggerSource : " + ipr.TriggerSource);
                            break;
                        case "FrontEndSetup":
                            // FrontEndSetup is applied only with SyncPXIe; otherwise the key is
                            // skipped.
                            if (IoUtils.SyncPXIeSupported)
                            {
                                ipr.FrontEndSetup = (Agilent.SAPhysics.PowerRanging.IFrontEndSetup)kvp.Value;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Overrides the sync route chosen by the Config* methods. It should be called after them
        /// if the override is to stick.
        /// </summary>
        public override void ConfigLocalSyncRoute(SyncConfig sc)
        {
            IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
            ipr.SyncRoute = sc;
            AddTimeStamp(RemoteIPAddressPort, "Set (IQPairsRequest)_physicsRequest.SyncRoute : SyncConfig." + sc);
        }

        public override void ConfigLocalRemoteList(string ipAddr)
        {
            // Adds one remote address; the list is emptied again by ConfigLocalSpecificParameters.
            RemoteIPAddressList.Add(ipAddr);
        }

        public override void ConfigGroupSystemRemoteList(string ipAddr)
        {
            // Adds to the static group list that a group master checks in StartPhysicsRequest.
            // Keys are matched exactly against AcqDataDictionary keys.
            AcqBufferBase.GroupSystemSlaveIPAddressList.Add(ipAddr);
        }

        /// <summary>
        /// Slave setup: it forces the float format, bus-trigger-7 triggering and external sync,
        /// then applies the master's settings from dicPar.
        /// </summary>
        public override void ConfigRemoteSpecificParameters(Dictionary<string, object> dicPar)
        {
            IQPairsRequest ipr = _physicsRequest as IQPairsRequest;
            // This is the only format GetPhysicsData accepts.
            ipr.DataFormat = DataFormat.SPInt32Ieee;

            // Slave
            ipr.TriggerSource = TriggerSource.BusTrigger7;
            // BusTrigger7 above is the default. A TriggerSource entry in dicPar replaces it, but
            // only on a SyncPXIe platform.
            ipr.SyncRoute = SyncConfig.ExternalSync;

            if (_syncPXIeSupported)
            {
                // With SyncPXIe, the slave routes sync only to the single active master module.
                ipr.SyncRouteConnectedModules = new int[] { m_remoteConnInfoManager.ActiveMasterPXIeModuleID };

                // if true single chassis sync operation, otherwise, multiple chassis
                if (_syncMultiChassis)
                {
                    // Chassis 0 joins Master1_PXIeChassis1 and chassis 1 joins Master2_Slave1. Any
                    // other value, including the default -1, asserts and leaves this chassis
                    // unsynchronized.
                    if (PXIeChassisID == CHASSIS1_ID)
                        // Sync with Chassis 1 (cascaded off chassis also goes here if it has the same X-Axis clk rate)
                        ipr.SyncRouteGroup = SyncRouteGroup.Master1_PXIeChassis1;
                    else if (PXIeChassisID == CHASSIS2_ID)
                        // Sync with Chassis 2
                        ipr.SyncRouteGroup = SyncRouteGroup.Master2_Slave1;
                    else
                    {
                        // error case, set this group of synchronization (this chassis) to non synchronized with the others
                        AssertUtil.DebugAssert("Error: Invalid chassis id for sync multi-chassis");
                        ipr.SyncRouteGroup = SyncRouteGroup.None;
                    }
                }
                else
                    ipr.SyncRouteGroup = SyncRouteGroup.None;

                AddTimeStamp(RemoteIPAddressPort, "Set remote iqreq.SyncRouteGroup : " + ipr.SyncRouteGroup);
            }

            AddTimeStamp(RemoteIPAddressPort, "Set (IQPairsRequest)_physicsRequest.SyncRoute : SyncConfig.ExternalSync");

            if (dicPar != null)
            {
                // Same key handling as ConfigMaster2SpecificParameters: unknown keys are ignored,
                // and value types must match the casts.
                foreach (KeyValuePair<string, object> kvp in dicPar)
                {
                    switch (kvp.Key)
                    {
                        case "FrequencyReferenceSource":
                            ipr.FrequencyReferenceSource = (FrequencyReferenceType)kvp.Value;
                            break;
                        case "ExternalReferenceFrequency":
                            ipr.ExternalReferenceFrequency = (double)kvp.Value;
                            break;
                        case "ExternalReferenceLockBWType":
                            ipr.ExternalReferenceLockBWType = (ExternalReferenceLockBWType)kvp.Value;
                            break;
                        case "SignalInput":
                            ipr.SignalInput = (SignalInput)kvp.Value;
                            break;
                        case "DCCoupled":
                            ipr.DCCoupled = (bool)kvp.Value;
                            break;
                        case "TriggerSource":
                            // 43617-90032 2 MIMO bugs.
                            // If no slave remote is selected, the master isn't set at all. Then if all remotes 
                            // are subsequently selected, the master is left at triggerSource = 0 (None) which is invalid.
                            if (IoUtils.SyncPXIeSupported)
                            {

                                TriggerSource triggerSource = (TriggerSource)kvp.Value;

                                // A trigger source of 0 (None) means a slave was not connected.
                                // Then, when connected, the master must be set to a valid value 
                                // or else measurements will never get triggered
                                ipr.TriggerSource = triggerSource != (TriggerSource)0
                                    ? triggerSource
                                    : TriggerSource.BusTrigger7;
                            }
                            AddTimeStamp(RemoteIPAddressPort, "Set remote iqreq.TriggerSource : " + ipr.TriggerSource);
                            break;
                        case "FrontEndSetup":
                            if (IoUtils.SyncPXIeSupported)
                            {
                                ipr.FrontEndSetup = (Agilent.SAPhysics.PowerRanging.IFrontEndSetup)kvp.Value;
                            }
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Dumps interleaved sample pairs to a numbered text file under a "MimoData" folder in the
        /// user's personal folder. Master files carry an "_M" marker in the name.
        /// </summary>
        private void saveRemotePhyRawData(ArraySegmentEx<float> phyRawData, bool isMaster, string nameExt = "") 
        {
            if (_saveRemoteRawData)
            {
                try
                {
                    // The folder is created on first use.
                    string docsFolder = FileUtils.GetPersonalFolder();
                    docsFolder = Path.Combine(docsFolder, "MimoData");
                    if (!Directory.Exists(docsFolder))
                    {
                        Directory.CreateDirectory(docsFolder);
                    }

                    string filename = "";
                    int cnt = 0;
                    // Searches upward from 0 for the first index whose file doesn't exist yet. If
                    // files 0 to 2 exist, cnt ends at 3.
                    for(cnt =0; ; cnt++)
                    {
                        filename = docsFolder + @"\MimoPhyRawData" + nameExt + cnt + ".txt";
                        if (isMaster)
                            filename = docsFolder + @"\MimoPhyRawData_M" + nameExt + cnt + ".txt";

                        if (!File.Exists(filename))
                            break;
                    }

                    // Nothing is written once 50 files (indexes 0 to 49) exist for this name
                    // pattern.
                    if (cnt < 50)
                    {
                        filename = docsFolder + @"\MimoPhyRawData" + nameExt + cnt + ".txt";
                        if (isMaster)
                            filename = docsFolder + @"\MimoPhyRawData_M" + nameExt + cnt + ".txt";

                        StreamWriter sw = new StreamWriter(filename);
                        // Each line holds one pair, for example floats a, b, c, d become the lines
                        // "a<tab>b" and "c<tab>d". An even Count is assumed, since i+1 is read.
                        for(int i=0; i<phyRawData.Count; i+=2)
                        {
                            sw.WriteLine(phyRawData[i] + "\t" + phyRawData[i+1]);
                        }
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure in folder creation, file search or writing is reported as a
                    // debug assert, and nothing is thrown to the caller.
                    AssertUtil.DebugAssert("debug - saveRemotePhyRawData()", false, ex.Message);
                }
            }
            
        }
    }
}
