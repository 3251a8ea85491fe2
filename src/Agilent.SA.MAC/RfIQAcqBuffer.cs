using Agilent.SA.MacUtilities;
using Agilent.SA.GpsaTypes;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Utils;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SAPhysics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.EMCMonitorSpectrum;
using Agilent.SAPhysics.EMCTimeDomain;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Reflection;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// An AcqBuffer to hold complete measurement data for an RfIQ-based mode.
    /// </summary>
    public class RfIQAcqBuffer : IQAcqBuffer
    {
        protected Agilent.SAPhysics.EMCTimeDomain.CompleteEventHandler _completeDelegateTDS;
        protected Agilent.SAPhysics.IQPairs.CompleteEventHandler _completeDelegate;
        protected Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventHandler _newDataDelegateEMC;
        protected Agilent.Physics.AbortCompleteEventHandler _abortCompleteDelegate;
        protected Agilent.Physics.WaitForTriggerEventHandler _waitForTriggerDeletgate;
        protected Agilent.Physics.WaitingToArmTriggerEventHandler _waitToArmTriggerDeletgate;

        /// <summary>
        /// This is the number of FFT blocks per time-domain acquisition. It sizes the detector
        /// segments and the length of recorded time-domain data.
        /// </summary>
        public static readonly int NUM_ITERATIONS = 6;
        /// <summary>
        /// An AcqBufferEventArgs that holds a new pre-allocated buffer for holding one acquisition of EMC data (i.e. containing
        /// the I/Q data and related attributes).
        /// </summary>
        static List<RfIQAcqBufferEventArgs> _sharedRfIQAcqData = new List<RfIQAcqBufferEventArgs>();
        public class RfIQAcqBufferEventArgs : IQAcqBufferEventArgs
        {

        private bool _useEmcData123;
        /// <summary>
        /// Float is the default until SetupClientSideBuffer records what the client requested.
        /// </summary>
        internal Agilent.SAPhysics.IQPairs.DataFormat _originalDataFormat = Agilent.SAPhysics.IQPairs.DataFormat.Float;

        /// <summary>
        /// This is the largest FFT size a detector segment is sized for.
        /// </summary>
        public const int MAX_FFT_SIZE = 1024;

        /// <summary>
        /// Creates a new AcqBufferEventArgs. Instead of calling this directly, acqBuffer is
        /// expected to call CreateBuffer() (which calls this).
        /// </summary>
        /// <param name="parentArrManObserver">ArrayManagerObserver used to create cprim-safe memory buffers.</param>
        /// <param name="maxAcqPoints">the maximum number of acquisition points for the buffer for this object</param>
        /// <param name="bufferIndex">index of this object in the parent AcqBuffer's list of client buffers</param>
        internal RfIQAcqBufferEventArgs(ArrayManagerObserver parentArrManObserver, int maxAcqPoints, int bufferIndex, bool useEmcData123)
            : base(parentArrManObserver, maxAcqPoints, bufferIndex)
        {
            // Only a time-domain request sets this flag, which decides whether Data1 to Data3 are
            // allocated.
            _useEmcData123 = useEmcData123;
        }

        /// <summary>
        /// Called by parent AcqBuffeEventArgs.Allocate(), responsible for allocating memory
        /// for the ArraySegments associated with this object. It is expected that the ArraySegments
        /// are created prior to this call. Note: currently gets called on background thread.
        /// </summary>
        /// <param name="sender">The AcqBufferEventArgs obejct calling this.</param>
        /// <param name="args">AllocateEventArgs</param>
        protected override void OnAllocateArraySegments(object sender, EventArgs args)
        {
            // The base segments are allocated first; the detector segments follow only for the
            // time-domain case.
            base.OnAllocateArraySegments(sender, args);

            if (_useEmcData123)
            {
                // Existing segment objects are reused, so a repeat allocation resizes them instead
                // of replacing references that may already be held.
                if (Data1 == null)
                {
                    Data1 = new ArraySegmentEx<float>();
                }
                if (Data2 == null)
                {
                    Data2 = new ArraySegmentEx<float>();
                }
                if (Data3 == null)
                {
                    Data3 = new ArraySegmentEx<float>();
                }
                // Each detector segment holds NUM_ITERATIONS * MAX_FFT_SIZE floats, 6 * 1024 =
                // 6144. That matches the largest client-side buffer SetupClientSideBuffer
                // registers for the time-domain request (NUM_ITERATIONS * FFTSize with FFTSize at
                // most 1024).
                AllocSegment(Data1, NUM_ITERATIONS * MAX_FFT_SIZE);
                AllocSegment(Data2, NUM_ITERATIONS * MAX_FFT_SIZE);
                AllocSegment(Data3, NUM_ITERATIONS * MAX_FFT_SIZE);
            }
        }

        /// <summary>
        /// The physics attributes (info) from the last time this AcqBuffer was filled.
        /// </summary>
        public Agilent.SAPhysics.IQPairs.CompleteEventArgs Attributes { get; internal set; }

        /// <summary>
        /// The physics EMCMonitorSpectrum attributes (info) from the last time this AcqBuffer was filled.
        /// </summary>
        public Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs EMCAttributes { get; internal set; }
        /// <summary>
        /// The physics Time Domain attributes (info) from the last time this AcqBuffer was filled.
        /// </summary>
        public Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs TDSAttributes { get; internal set; }

        public DataFormat DataFormat {get; internal set;}

        public ArraySegmentEx<float> Data1 {get; internal set;} // Data1 is a reference to DataSegment object for autospectrum[0]
        public ArraySegmentEx<float> Data2 { get; internal set; } // Data2 is a reference to DataSegment object for autospectrum[1]

        public ArraySegmentEx<float> Data3 {get; internal set;} // Data3 is a reference to DataSegment object for autospectrum[2]

        } // end RfIQAcqBufferEventArgs class


        /// <summary>
        /// Constructor does event wiring and other necessary assembly for the client-side
        /// of a new acquisition (which means setting up the client-side AcqBuffer object).
        /// </summary>
        /// <param name="physicsReq">A PhysicsRequest object describing,
        /// for the device-driver-side, the data required (and associated parameters)
        /// for an acquisition.</param>
        public RfIQAcqBuffer(Agilent.SAPhysics.IQPairs.IQPairsRequest physicsReq)
            : base(physicsReq)
        {

        }
        public RfIQAcqBuffer(Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest physicsReq)
            : base(physicsReq)
        {

        }
        public RfIQAcqBuffer(Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest physicsReq)
            : base(physicsReq)
        {

        }

        public RfIQAcqBuffer(Agilent.SAPhysics.IQPairs.IQPairsRequest physicsReq, string strIpPort)
            : base(physicsReq)
        {
            // Both calls are virtual and throw in this class. This constructor therefore works
            // only for a subclass that overrides both. Those overrides run before the subclass
            // constructor body, so they cannot rely on its fields being set.
            SetRemoteInstrumentInfo(strIpPort);
            UpdateRemoteInstrumentEvents();
        }

        #region Methods needing overridden

        /// <summary>
        /// Subclasses that use the remote-instrument constructor must override both of these
        /// methods.
        /// </summary>
        protected virtual void SetRemoteInstrumentInfo(string strIpPort) { throw new System.InvalidOperationException("Cannot call RfIQAcqBuffer.SetRemoteInstrumentInfo(string)"); }
        protected virtual void UpdateRemoteInstrumentEvents() { throw new System.InvalidOperationException("Cannot call RfIQAcqBuffer.UpdateRemoteInstrumentEvents()"); }

        /// <summary>
        /// SHOULD BE REIMPLEMENTED: ... or any derived class
        /// Helper method to allocate the event handlers for Physics events.
        /// </summary>
        protected override void CreateEvents()
        {
            base.CreateEvents();

            // Only IQ-pair requests get a waiting-to-arm handler. ConnectEvents and
            // DisconnectEvents must subscribe the same set for each request type.
            if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
            {
                _completeDelegate = Agilent.SAPhysics.IQPairs.EventShim.Create(OnAcqComplete);
                _abortCompleteDelegate = Agilent.Physics.PhysicsResultShim.Create(OnAbortComplete);
                _waitForTriggerDeletgate = Agilent.Physics.PhysicsResultShim.Create(OnWaitForTrigger);
                _waitToArmTriggerDeletgate = Agilent.Physics.PhysicsResultShim.Create(OnWaitingToArmTrigger);
            }
            else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
            {
                _newDataDelegateEMC = Agilent.SAPhysics.EMCMonitorSpectrum.EventShim.Create(OnAcqNewData);
                _abortCompleteDelegate = Agilent.Physics.PhysicsResultShim.Create(OnAbortComplete);
                _waitForTriggerDeletgate = Agilent.Physics.PhysicsResultShim.Create(OnWaitForTrigger);
            }
            else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
            {
                _completeDelegateTDS = Agilent.SAPhysics.EMCTimeDomain.EventShim.Create(OnAcqComplete);
                _abortCompleteDelegate = Agilent.Physics.PhysicsResultShim.Create(OnAbortComplete);
                _waitForTriggerDeletgate = Agilent.Physics.PhysicsResultShim.Create(OnWaitForTrigger);
            }
            else
            {
                // After this assert no handlers are created, so ConnectEvents subscribes nothing
                // useful for this request.
                AssertUtil.DebugAssert("RfIQAcqBuffer.CreateEvents", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
            }
        }

        /// <summary>
        /// REIMPLEMENTED: ... or any derived class
        /// Responsible for connecting all the necessary event handlers to physics objects. Called
        /// in the physics request object setter. Should ensure that it's not called multiple
        /// times (by accident).
        /// </summary>
        protected override void ConnectEvents()
        {
            base.ConnectEvents();

            // With no request there is nothing to subscribe to, and only the base wiring applies.
            if (_physicsRequest != null)
            {
                if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
                {
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).Complete += _completeDelegate;
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).AbortComplete += _abortCompleteDelegate;
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).WaitForTrigger += _waitForTriggerDeletgate;
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).WaitingToArmTrigger += _waitToArmTriggerDeletgate;

                }
                else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
                {
                    (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).NewData += _newDataDelegateEMC;
                    (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).AbortComplete += _abortCompleteDelegate;
                    (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).WaitForTrigger += _waitForTriggerDeletgate;
                
                }
                else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
                {
                    (_physicsRequest as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest).Complete += _completeDelegateTDS;
                    _physicsRequest.AbortComplete += _abortCompleteDelegate;
                    (_physicsRequest as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest).WaitForTrigger += _waitForTriggerDeletgate;
                }
                else
                {
                    AssertUtil.DebugAssert("RfIQAcqBuffer.ConnectEvents", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
                }
            }
        }

        /// <summary>
        /// SHOULD BE INHERITED: Responsible for disconnecting all the necessary event handlers
        /// from physics objects.  Stuff in here needs to match all of the stuff in reqSetter.
        /// </summary>
        protected override void DisconnectEvents()
        {
            // This mirrors ConnectEvents exactly, so every handler added there is removed here.
            if (_physicsRequest != null)
            {
                if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
                {
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).Complete -= _completeDelegate;
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).AbortComplete -= _abortCompleteDelegate;
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).WaitForTrigger -= _waitForTriggerDeletgate;
                    (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).WaitingToArmTrigger -= _waitToArmTriggerDeletgate;
                }
                else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
                {
                    (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).NewData -= _newDataDelegateEMC;
                    (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).AbortComplete -= _abortCompleteDelegate;
                    (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).WaitForTrigger -= _waitForTriggerDeletgate;
                }
                else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
                {
                    (_physicsRequest as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest).Complete -= _completeDelegateTDS;
                    _physicsRequest.AbortComplete -= _abortCompleteDelegate;
                    (_physicsRequest as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest).WaitForTrigger -= _waitForTriggerDeletgate;
                }
                else
                {
                    AssertUtil.DebugAssert("RfIQAcqBuffer.DisconnectEvents", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
                }
            }

            // Handlers are detached before the base class tears down. This is the reverse of
            // ConnectEvents, which runs the base first, so each subscription here must mirror one
            // made there.
            base.DisconnectEvents();
        }


        /// <summary>
        /// SHOULD BE REIMPLEMENTED: ... or any derived class
        /// Allocates a new AcqBufferEventArgs object to be managed by this AcqBuffer
        /// and returns it.
        /// </summary>
        protected override AcqBufferBase.AcqBufferEventArgs CreateBuffer()
        {
            // Only a time-domain request gets the three extra detector segments allocated.
            bool useEmcDataIQO = _physicsRequest is EMCTimeDomainRequest;

            // An AcqBuffer owns at most two buffers. A third request asserts and returns null
            // instead of allocating.
            if (_buffers.Count >= 2)
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.CreateBuffer()", false, string.Format("We have already created two buffers for this AcqBuffer object. Don't create anymore. (_buffers.Count={0}, _freeBuffers.Count={1})", _buffers.Count, _freeBuffers.Count));
                return null;
            }

            RfIQAcqBufferEventArgs buffer = new RfIQAcqBufferEventArgs(
                      _arrManObserver, _maxAcqPoints, _buffers.Count, useEmcDataIQO);
            // Allocate runs OnAllocateArraySegments, which sizes Data1 to Data3 when the
            // time-domain flag is set.
            buffer.Allocate();

            return buffer;
        }


        /// <summary>
        /// REQUIRED ... or any derived class
        /// A Physics Complete event arrived event arrived, so we have new data. The
        /// args sent with the event should be of the type agreed upon/used by the physics
        /// object that sent the acquisition's data. In the event that the client-side
        /// object encounters history mode, it will call this method (instead of the
        /// physics completion event PhysicsComplete) to provide the PhysicsCompleteEventArgs
        /// for reconstructing and managing data.
        /// </summary>
        /// <param name="sender">the Physics Request Direct (aka FFT) object calling this</param>
        /// <param name="args">CompleteEventArgs object which contains the data for <code>sender</code></param>
        protected override void OnAcqComplete(object sender, object args)
        {
            // Recording is optional. When no notifier is recording, only the base handling below
            // runs.
            if (_instEventNotifier != null &&
                _instEventNotifier.IsRecording)
            {
                if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
                {
                    Agilent.SAPhysics.IQPairs.CompleteEventArgs physicsArgs = (Agilent.SAPhysics.IQPairs.CompleteEventArgs)args;

                    // since we are going to be using physicsArgs data in some APIs, we need to copy the data to
                    // _physicsFillingBuffer so that we are sure the data in physicsArgs is available..
                    this.CopyCompleteDataFromPhysics(physicsArgs);
                    // Only non-null property values are recorded, each as its ToString() text
                    // keyed by property name.
                    Dictionary<string, object> AttributeTable = new Dictionary<string, object>();

                    PropertyInfo[] properties = physicsArgs.GetType().GetProperties();
                    foreach (PropertyInfo property in properties)
                    {
                        object propertyValue = property.GetValue(physicsArgs, null);
                        if (propertyValue != null)
                        {
                            AttributeTable.Add(property.Name, property.GetValue(physicsArgs, null).ToString());
                        }
                    }
                    byte[] AttributeBinary;
                    using (MemoryStream memStreamElapsed = new MemoryStream())
                    {
                        // The sample arrays are nulled only after CopyCompleteDataFromPhysics has
                        // read them, so only the attributes go into AttributeBinary. The samples
                        // travel separately as dataHistory.DataFloat. Moving this above the copy
                        // would leave the filling buffer empty.
                        physicsArgs.setData(null);
                        physicsArgs.setDataFloat(null);
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Serialize(memStreamElapsed, physicsArgs);
                        AttributeBinary = memStreamElapsed.ToArray();
                    }
                    RfIQAcqBufferEventArgs dataHistory = (RfIQAcqBufferEventArgs)_physicsFillingBuffer as RfIQAcqBufferEventArgs;
                    // Only Float data is sent to the recorder. Any other format asserts and sends
                    // nothing for this acquisition.
                    if (dataHistory.DataFormat == DataFormat.Float)
                    {
                        _instEventNotifier.SendPhysicsInformation("Rf IQ AcqBuffer", AttributeTable, PhysicsState.AcqBuffer, AttributeBinary, dataHistory.DataFloat, physicsArgs.AcquisitionPoints * 2);
                    }
                    else
                    {
                        AssertUtil.DebugAssert("RfIQAcqBuffer.OnAcqComplete", false, "DataFormat(" + dataHistory.DataFormat.ToString() + ") is not supported.");
                    }
                }
                else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
                {
                    Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs physicsArgsEMC = (Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs)args;


                    // since we are going to be using physicsArgs data in some APIs, we need to copy the data to
                    // _physicsFillingBuffer so that we are sure the data in physicsArgs is available..
                    this.CopyCompleteDataFromPhysics(physicsArgsEMC);
                    Dictionary<string, object> AttributeTable = new Dictionary<string, object>();

                    PropertyInfo[] properties = physicsArgsEMC.GetType().GetProperties();
                    foreach (PropertyInfo property in properties)
                    {
                        object propertyValue = property.GetValue(physicsArgsEMC, null);
                        if (propertyValue != null)
                        {
                            AttributeTable.Add(property.Name, property.GetValue(physicsArgsEMC, null).ToString());
                        }
                    }
                    byte[] AttributeBinary;
                    using (MemoryStream memStreamElapsed = new MemoryStream())
                    {
                        physicsArgsEMC.setNewData(null);
                        physicsArgsEMC.setNewDataFloat(null);
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Serialize(memStreamElapsed, physicsArgsEMC);
                        AttributeBinary = memStreamElapsed.ToArray();
                    }
                    RfIQAcqBufferEventArgs dataHistory = (RfIQAcqBufferEventArgs)_physicsFillingBuffer as RfIQAcqBufferEventArgs;
                    if (dataHistory.DataFormat == DataFormat.Float)
                    {
                        _instEventNotifier.SendPhysicsInformation("Rf IQ AcqBuffer", AttributeTable, PhysicsState.NewData, AttributeBinary, dataHistory.DataFloat, physicsArgsEMC.AcquisitionPoints*2);
                    }
                    else
                    {
                        AssertUtil.DebugAssert("RfIQAcqBuffer.OnAcqComplete", false, "DataFormat(" + dataHistory.DataFormat.ToString() + ") is not supported.");
                    }

                }
                else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
                {
                    Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs physicsArgs = (Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs)args;

                    // since we are going to be using physicsArgs data in some APIs, we need to copy the data to
                    // _physicsFillingBuffer so that we are sure the data in physicsArgs is available..
                    this.CopyCompleteDataFromPhysics(physicsArgs);
                    Dictionary<string, object> AttributeTable = new Dictionary<string, object>();

                    PropertyInfo[] properties = physicsArgs.GetType().GetProperties();
                    foreach (PropertyInfo property in properties)
                    {
                        object propertyValue = property.GetValue(physicsArgs, null);
                        if (propertyValue != null)
                        {
                            AttributeTable.Add(property.Name, property.GetValue(physicsArgs, null).ToString());
                        }
                    }
                    byte[] AttributeBinary;
                    using (MemoryStream memStreamElapsed = new MemoryStream())
                    {
                        physicsArgs.setData(null);
                        physicsArgs.setDataFloat(null);
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Serialize(memStreamElapsed, physicsArgs);
                        AttributeBinary = memStreamElapsed.ToArray();
                    }
                    RfIQAcqBufferEventArgs dataHistory = (RfIQAcqBufferEventArgs)_physicsFillingBuffer as RfIQAcqBufferEventArgs;
                    if (dataHistory.DataFormat == DataFormat.Float)
                    {
                        // Time-domain data covers NUM_ITERATIONS acquisitions of I/Q pairs. For
                        // example, 100 acquisition points give 100 * 6 * 2 = 1200 floats.
                        _instEventNotifier.SendPhysicsInformation("Rf IQ AcqBuffer", AttributeTable, PhysicsState.AcqBuffer, AttributeBinary, dataHistory.DataFloat, physicsArgs.AcquisitionPoints * RfIQAcqBuffer.NUM_ITERATIONS * 2);
                    }
                    else
                    {
                        AssertUtil.DebugAssert("RfIQAcqBuffer.OnAcqComplete", false, "DataFormat(" + dataHistory.DataFormat.ToString() + ") is not supported.");
                    }
                }
                else
                {
                    AssertUtil.DebugAssert("RfIQAcqBuffer.OnAcqComplete", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
                }
            }
            // The base handler runs whether or not the acquisition was recorded.
            base.OnAcqComplete(sender, args);
           

        }

        /// <summary>
        /// Forwards a by-ref args call to the override, so both handler signatures share one path.
        /// </summary>
        protected void OnAcqNewData(object sender, ref object args)
        {
            OnAcqNewData(sender, args);
        }

        protected override void OnAcqNewData(object sender, object args)
        {
            /// For testing through MSA by playing the history
            if (_instEventNotifier.IsRecording)
            {
                Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs physicsArgsEMC = (Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs)args;


                // since we are going to be using physicsArgs data in some APIs, we need to copy the data to
                // _physicsFillingBuffer so that we are sure the data in physicsArgs is available..
                this.CopyCompleteDataFromPhysics(physicsArgsEMC);
                Dictionary<string, object> AttributeTable = new Dictionary<string, object>();

                PropertyInfo[] properties = physicsArgsEMC.GetType().GetProperties();
                foreach (PropertyInfo property in properties)
                {
                    object propertyValue = property.GetValue(physicsArgsEMC, null);
                    if (propertyValue != null)
                    {
                        AttributeTable.Add(property.Name, property.GetValue(physicsArgsEMC, null).ToString());
                    }
                }
                  byte[] AttributeBinary;
                using (MemoryStream memStreamElapsed = new MemoryStream())
                {
                    physicsArgsEMC.setNewData(null);
                    physicsArgsEMC.setNewDataFloat(null);
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Serialize(memStreamElapsed, physicsArgsEMC);
                    AttributeBinary = memStreamElapsed.ToArray();
                }
                RfIQAcqBufferEventArgs dataHistory = (RfIQAcqBufferEventArgs)_physicsFillingBuffer as RfIQAcqBufferEventArgs;
                if (dataHistory.DataFormat == DataFormat.Float)
                {
                    _instEventNotifier.SendPhysicsInformation("Rf IQ AcqBuffer", AttributeTable, PhysicsState.NewData, AttributeBinary, dataHistory.DataFloat, physicsArgsEMC.AcquisitionPoints * 2);
                }
                else
                {
                    AssertUtil.DebugAssert("RfIQAcqBuffer.OnAcqNewData", false, "DataFormat(" + dataHistory.DataFormat.ToString() + ") is not supported.");
                }
            }

            base.OnAcqNewData(sender, args);
        }

        /// <summary>
        /// This is empty by default. Subclasses override it to react when the request waits for a
        /// trigger.
        /// </summary>
        protected virtual void OnWaitForTrigger(object sender, object args)
        {

        }

        /// <summary>
        /// This is wired only for IQ-pair requests and is empty by default.
        /// </summary>
        protected virtual void OnWaitingToArmTrigger(object sender, object args)
        {
        }

        /// <summary>
        /// SHOULD BE INHERITED:  Historically, SA's have been able to quickly switch the center frequency
        /// between measurements. So we don't want to:
        /// (-) Create a separate spectrum trace memblock every time CF changes
        /// (-) Show a hole for every MCU in the spectrum trace (caused by mcu downsampling)
        /// The driver's job is to reflect these goals in the new datasets.
        /// </summary>
        /// <param name="sender">the Physics Request object calling this</param>
        /// <param name="e">CompleteEventArgs object which contains the data for <code>sender</code></param>
        protected override void InstEventNotifier_SendPhysicsComplete(object sender, PhysicsCompleteEventArgs e)
        {
            // Only a playback whose ID matches the request this buffer is replaying is handled.
            // Every other completion is ignored.
            if (this._isPlayback == false || this._playbackRequestId != e.ID)
                return;

            // Base class implementations
            this.TakeBufferFromClient();
            // This calls the base implementation directly with null. This class's override casts
            // its argument to the request type and dereferences it, so passing null to the
            // override would throw.
            base.SetupClientSideBuffer(null); // the input arg isn't used

            // Clear out any old data from the _physicsFillingBuffer object
            this._physicsFillingBuffer.Clear();

            // The _physicsReq's completion handler method might not have been called
            // in this playback scenario, so we just need to make sure its complete data members
            // are valid while we reconstruct data  (NOTE: it won't have the client-side buffer
            // array segments that are usually provided in a real (non-playback) acquisition.
            if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
            {
                Agilent.SAPhysics.IQPairs.CompleteEventArgs physicsArgs = _instEventNotifier.CreatePhysicsCompleteArgs<Agilent.SAPhysics.IQPairs.CompleteEventArgs>(e.ResultArgsTable);
                this.CopyCompleteDataFromPhysics(physicsArgs);
            }
            else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
            {
                Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs physicsArgsEMC = _instEventNotifier.CreatePhysicsCompleteArgs<Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs>(e.ResultArgsTable);
                this.CopyCompleteDataFromPhysics(physicsArgsEMC);
            }
            else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
            {
                Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs physicsArgs = _instEventNotifier.CreatePhysicsCompleteArgs<Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs>(e.ResultArgsTable);
                this.CopyCompleteDataFromPhysics(physicsArgs);
            }
            else
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.InstEventNotifier_SendPhysicsComplete", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
            }

            // Restore the Float data
            RfIQAcqBufferEventArgs buff = _physicsFillingBuffer as RfIQAcqBufferEventArgs;

            // FillRawData writes the recorded samples straight into DataFloat. Only a Float result
            // sets the format; other types assert and leave the previous format in place.
            RawDataType dtype = _instEventNotifier.FillRawData(buff.DataFloat);
            if (dtype == RawDataType.Float)
            {
                buff._originalDataFormat = Agilent.SAPhysics.IQPairs.DataFormat.Float;
                buff.DataFormat = Agilent.SAPhysics.IQPairs.DataFormat.Float;
            }
            else
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.InstEventNotifier_SendPhysicsComplete", false, "dtype(" + dtype.ToString() + ") is not supported");
            }
            // Call client-side code via event
            // NOTE: Put this last to make sure our history playback buffer is ready


            this.GiveFilledBufferToClient();
            this.RaiseCompleteEvent(sender, this._clientProcessingBuffer); // the input args aren't used
        }

        #endregion

        #region Methods for controlling the buffer(s)

        /// <summary>
        /// Reimplemented Hook method called (through base class) right before a
        /// DataMarshalling object is given to a physics request object in order to
        /// let the client fill it. This prepares the buffer so the client gets the
        /// desired data for the type of physics request (overlay, RBW, trigger, etc.).
        ///
        /// IMPLEMENTATION NOTE: we call reset() on the Rf IQ FftEventArgs
        /// because we want to start with a fresh buffer. The array buffers remain the same -- thus,
        /// we never get a new allocation (which would be the case for a new Rf IQ FftEventArgs object).
        /// </summary>
        /// <param name="req">The physics request being connected to the client-side.</param>
        protected override void SetupClientSideBuffer(PhysicsRequest req)
        {
            base.SetupClientSideBuffer(req);

            // Need to make sure the array sizes are maintained for each buffer we
            // get back from the driver. Those arrays will be 'swapped' into Rf IQ FftEventArgs
            // objects.
            RfIQAcqBufferEventArgs buff = _physicsFillingBuffer as RfIQAcqBufferEventArgs;
            // The filling buffer is cleared before each acquisition, but its arrays stay allocated
            // and are reused.
            buff.Clear();

            if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
            {
            Agilent.SAPhysics.IQPairs.IQPairsRequest physicsReq = req as Agilent.SAPhysics.IQPairs.IQPairsRequest;

            // A fresh marshalling object is set each time, so buffers registered for an earlier
            // acquisition are not carried over.
            physicsReq.PhysicsParameters.DataMarshallingObject = new DataMarshallingObject();

            switch (physicsReq.DataFormat)
            {
                // The format first requested by the client is remembered, because the request's
                // own format is overwritten with ClientSideBuffer further down.
                case DataFormat.Float:
                case DataFormat.SPInt32Ieee:
                    // We need to remember the original data format requested by the client,
                    // as we'll need it later.
                    buff._originalDataFormat = physicsReq.DataFormat;
                    break;

                // A request that an earlier call already switched to ClientSideBuffer comes back
                // with that format. The format remembered on that earlier pass is kept, and is
                // expected to be Float.
                case DataFormat.ClientSideBuffer:
                    AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == Agilent.SAPhysics.IQPairs.DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat.ToString() + ") should be Float (A)");
                    break;

                default:
                    AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + physicsReq.DataFormat.ToString() + ") was given.");
                    return;
            }
            // StandardFftEventArgs data needs to maintain the same type specified above.
            AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == Agilent.SAPhysics.IQPairs.DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat.ToString() + ") should be Float (B)");

            // Now finally setup the data marshalling buffer with an appropriate
            // ClientSideBuffer object for the data format given. Note: _physicsFillingBuffer is
            // created and managed in subclasses.
            ArraySegmentEx<float> fData = null;

            switch (buff._originalDataFormat)
            {
                    case Agilent.SAPhysics.IQPairs.DataFormat.Float:
                        // The segment is opened to its full capacity so the driver can write any
                        // acquisition size that fits. GetPhysicsData trims it back afterwards.
                        buff.DataFloat.Resize(buff.DataFloat.MaxLength);
                        fData = buff.DataFloat;
                        break;

                default:
                    AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + buff._originalDataFormat.ToString() + ") is stored in buff._originalDataFormat.");
                    return;
            }

            // Without client-side buffering the request keeps its own format, and the samples
            // arrive in the event args, where GetPhysicsData copies them.
            if (AcqBufferBase.EnableClientSideBuffering)
            {
                physicsReq.DataFormat = Agilent.SAPhysics.IQPairs.DataFormat.ClientSideBuffer;

     
                // The driver gets room for two floats per acquisition point (one I/Q pair). For
                // example, 1000 points give a 2000-float client-side buffer carved from DataFloat.
                ClientSideBuffer csb = new ClientSideBuffer(fData, 2 * physicsReq.AcquisitionPoints);

                physicsReq.PhysicsParameters.DataMarshallingObject.AddBuffer(csb);

            }


            } else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
            {
            Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest physicsReq = req as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest;

            physicsReq.PhysicsParameters.DataMarshallingObject = new DataMarshallingObject();

            switch (physicsReq.DataFormat)
            {
                    case DataFormat.Float:
                        // We need to remember the original data format requested by the client,
                        // as we'll need it later.
                        buff._originalDataFormat = physicsReq.DataFormat;
                        break;

                    case DataFormat.ClientSideBuffer:
                    AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat.ToString() + ") should be Float (A)");
                    break;

                default:
                    AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + physicsReq.DataFormat.ToString() + ") was given.");
                    return;
            }
            // StandardFftEventArgs data needs to maintain the same type specified above.
            AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat.ToString() + ") should be Float (B)");

            // Now finally setup the data marshalling buffer with an appropriate
            // ClientSideBuffer object for the data format given. Note: _physicsFillingBuffer is
            // created and managed in subclasses.
            ArraySegmentEx<float> fData = null;

            switch (buff._originalDataFormat)
            {
                case Agilent.SAPhysics.IQPairs.DataFormat.Float:
                    buff.DataFloat.Resize(buff.DataFloat.MaxLength);
                    fData = buff.DataFloat;
                    break;

                default:
                    AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + buff._originalDataFormat.ToString() + ") is stored in buff._originalDataFormat.");
                    return;
            }

            if (AcqBufferBase.EnableClientSideBuffering)
            {
                physicsReq.DataFormat = Agilent.SAPhysics.IQPairs.DataFormat.ClientSideBuffer;

                ClientSideBuffer csb = new ClientSideBuffer(fData, 2 * physicsReq.AcquisitionPoints);

                physicsReq.PhysicsParameters.DataMarshallingObject.AddBuffer(csb);

            }


            }
        else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
            {
            Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest physicsReq = req as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest;

            if (physicsReq != null)
            {
                physicsReq.PhysicsParameters.DataMarshallingObject = new DataMarshallingObject();

                switch (physicsReq.DataFormat)
                {
                        case DataFormat.Float:
                            // We need to remember the original data format requested by the client,
                            // as we'll need it later.
                            buff._originalDataFormat = physicsReq.DataFormat;
                            break;

                        case DataFormat.ClientSideBuffer:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat.ToString() + ") should be Float (A)");
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + physicsReq.DataFormat.ToString() + ") was given.");
                        return;
                }
            }
            // StandardFftEventArgs data needs to maintain the same type specified above.
            AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == Agilent.SAPhysics.IQPairs.DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat.ToString() + ") should be Float (B)");

            // Now finally setup the data marshalling buffer with an appropriate
            // ClientSideBuffer object for the data format given. Note: _physicsFillingBuffer is
            // created and managed in subclasses.
            for (int detName = 0; detName < physicsReq.NumDetectors; detName++)
            {
                ArraySegmentEx<float> fDataEMC123 = null;

                // Only detectors 0, 1 and 2 have backing segments (Data1 to Data3).
                if (detName == 0)
                {
                    buff.Data1.Resize(buff.Data1.MaxLength);
                    fDataEMC123 = buff.Data1;
                }
                else if (detName == 1)
                {
                    buff.Data2.Resize(buff.Data2.MaxLength);
                    fDataEMC123 = buff.Data2;
                }
                else if (detName == 2)
                {
                    buff.Data3.Resize(buff.Data3.MaxLength);
                    fDataEMC123 = buff.Data3;
                }
                switch (buff._originalDataFormat)
                {


                    case Agilent.SAPhysics.IQPairs.DataFormat.Float:
                        // DataFloat is also reopened to full capacity, even though only the
                        // detector segments are registered with the driver.
                        buff.DataFloat.Resize(buff.DataFloat.MaxLength);
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + buff._originalDataFormat + ") is stored in buff._originalDataFormat.");
                        return;
                }

                if (AcqBufferBase.EnableClientSideBuffering && physicsReq != null)
                {
                    physicsReq.DataFormat = Agilent.SAPhysics.IQPairs.DataFormat.ClientSideBuffer;

                    // The registered length is NUM_ITERATIONS * FFTSize. For example, an FFTSize
                    // of 512 gives 3072 floats of the 6144 allocated per segment. The last
                    // argument ties the buffer to detector detName + 1.
                    ClientSideBuffer csb = new ClientSideBuffer(fDataEMC123, (RfIQAcqBuffer.NUM_ITERATIONS * physicsReq.FFTSize), 0, 0, 0, detName+1); // C++ code start index for arrays at 1, so we will do the same

                    physicsReq.PhysicsParameters.DataMarshallingObject.AddBuffer(csb);

                }

            } //end for
            }
            else
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.SetupClientSideBuffer", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
            }
        }



        /// <summary>
        /// Called by OnAcqComplete() helper method that copies data from <code>physicsArgs</code>
        /// into _physicsFillingBuffer. It is required because we reverted to the COM-based machinery
        /// used by S1805A's various FFT operations, and it sends back complete data in the completion event only (no
        /// new data for each MCU as we desire for non-Overlap/non-freq-counter FFT ops). In future
        /// implementations in which the data is delivered progressively, we  may be able to do away with this
        /// method.
        /// </summary>
        /// <param name="physicsArgs">the event arguments containing the new measurement data from physics</param>
        protected override void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs)
        {
            // Without an RfIQ filling buffer there is nowhere to copy into, so the method asserts
            // and copies nothing.
            RfIQAcqBufferEventArgs rfBuffer = _physicsFillingBuffer as RfIQAcqBufferEventArgs;
            if (rfBuffer == null)
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics()", false, "_physicsFillingBuffer is null");
                return;
            }

            if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest)
            {
            Agilent.SAPhysics.IQPairs.CompleteEventArgs rfIQOutputs = (Agilent.SAPhysics.IQPairs.CompleteEventArgs)physicsArgs;


            // The args are kept as the attributes of this fill, and IsAcqSuccessful later reads
            // its overflow flags from them.
            rfBuffer.Attributes = rfIQOutputs;

            // Just in case the driver changed the format to something else. Shouldn't be necessary,
            // but just in case.
            (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).DataFormat = rfBuffer._originalDataFormat;
            rfBuffer.DataFormat = rfBuffer._originalDataFormat;


            // With DeepCapture set, physics processes the data itself and nothing is copied into
            // the buffer.
            bool handleMarkersAndTraces = (_physicsRequest as Agilent.SAPhysics.IQPairs.IQPairsRequest).DeepCapture;
            if (handleMarkersAndTraces)
            {
                // Nothing to do. We don't want to copy the data, since we are going to
                // let physics do the 'do it all' processing.
            }
            else
            {
                GetPhysicsData(rfBuffer, rfIQOutputs);
            }
            } else if (_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
            {
            Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs rfIQOutputs = (Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs)physicsArgs;

            rfBuffer.EMCAttributes = rfIQOutputs;

            // Just in case the driver changed the format to something else. Shouldn't be necessary,
            // but just in case.
            (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).DataFormat = rfBuffer._originalDataFormat;
            rfBuffer.DataFormat = rfBuffer._originalDataFormat;


            bool handleMarkersAndTraces = (_physicsRequest as Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest).DeepCapture;
            if (handleMarkersAndTraces)
            {
                // Nothing to do. We don't want to copy the data, since we are going to
                // let physics do the 'do it all' processing.
            }
            else
            {
                GetPhysicsData(rfBuffer, rfIQOutputs);
            }
            }
            else if (_physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
            {
            Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs rfIQOutputs = (Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs)physicsArgs;

            rfBuffer.TDSAttributes = rfIQOutputs;

            // Just in case the driver changed the format to something else. Shouldn't be necessary,
            // but just in case.
            (_physicsRequest as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest).DataFormat = rfBuffer._originalDataFormat;
            rfBuffer.DataFormat = rfBuffer._originalDataFormat;


            bool handleMarkersAndTraces = (_physicsRequest as Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest).DeepCapture;
            if (handleMarkersAndTraces)
            {
                // Nothing to do. We don't want to copy the data, since we are going to
                // let physics do the 'do it all' processing.
            }
            else
            {
                GetPhysicsData(rfBuffer, rfIQOutputs);
            }
            }
            else
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
            }
        }

        /// <summary>
        /// Hook method called by CopyCompleteDataFromPhysics because auto measurments are not yet implemented.
        /// </summary>
        /// <param name="buff">the buffer we're using to store physics data</param>
        /// <param name="rfIQOutputs">the complete physcis data we give to client code so that it can re-create measurement</param>
        protected virtual void GetPhysicsData(RfIQAcqBufferEventArgs buff, Agilent.SAPhysics.IQPairs.CompleteEventArgs rfIQOutputs)
        {

            if (AcqBufferBase.EnableClientSideBuffering)
            {
                switch (buff.DataFormat)
                {
                    case Agilent.SAPhysics.IQPairs.DataFormat.Float:
                        // With client-side buffering the driver has already written into
                        // DataFloat, so only the visible length is trimmed from MaxLength to
                        // AcquisitionPoints * 2.
                        buff.DataFloat.Resize((buff.Attributes as Agilent.SAPhysics.IQPairs.CompleteEventArgs).AcquisitionPoints * 2);
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics: CSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                        break;
                }
            }
            else
            {
                switch (buff.DataFormat)
                {
                    

                    case DataFormat.Float:
                        // When physics returns no float data, the segment is cut to zero length,
                        // so samples from a previous acquisition are never handed on as new.
                        if ((rfIQOutputs as Agilent.SAPhysics.IQPairs.CompleteEventArgs).DataFloat != null && (rfIQOutputs as Agilent.SAPhysics.IQPairs.CompleteEventArgs).DataFloat.Length > 0) // Physics may have returned no data.
                        {
                                buff.DataFloat.CopyFrom((rfIQOutputs as Agilent.SAPhysics.IQPairs.CompleteEventArgs).DataFloat, 0, 0, (rfIQOutputs as Agilent.SAPhysics.IQPairs.CompleteEventArgs).AcquisitionPoints * 2);
                        }
                        else
                        {
                            buff.DataFloat.Resize(0);
                        }
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                        break;
                }
            }
        }

        /// <summary>
        /// This is the monitor-spectrum counterpart of the IQ-pair copy, with the same
        /// two-floats-per-point sizing.
        /// </summary>
        protected virtual void GetPhysicsData(RfIQAcqBufferEventArgs buff, Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs rfIQOutputs)
        {
            if (AcqBufferBase.EnableClientSideBuffering)
            {
                switch (buff.DataFormat)
                {
                    case Agilent.SAPhysics.IQPairs.DataFormat.Float:
                        buff.DataFloat.Resize((buff.EMCAttributes as Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs).AcquisitionPoints * 2);
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics: CSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                        break;
                }
            }
            else
            {
                switch (buff.DataFormat)
                {
                    case DataFormat.Float:
                        if ((rfIQOutputs as Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs).NewDataFloat != null && (rfIQOutputs as Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs).NewDataFloat.Length > 0) // Physics may have returned no data.
                        {
                            // Monitor-spectrum data starts at NewDataOffset in the source array
                            // rather than at zero.
                            buff.DataFloat.CopyFrom((rfIQOutputs as Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs).NewDataFloat, (rfIQOutputs as Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs).NewDataOffset, 0, (rfIQOutputs as Agilent.SAPhysics.EMCMonitorSpectrum.NewDataEventArgs).AcquisitionPoints * 2);
                        }
                        else
                        {
                            buff.DataFloat.Resize(0);
                        }
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                        break;
                }
            }
        }

        /// <summary>
        /// This is the time-domain copy, which fills the three detector segments instead of
        /// DataFloat.
        /// </summary>
        protected virtual void GetPhysicsData(RfIQAcqBufferEventArgs buff, Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs rfIQOutputs)
        {
            if (AcqBufferBase.EnableClientSideBuffering)
            {
                switch (buff.DataFormat)
                {
                    case Agilent.SAPhysics.IQPairs.DataFormat.Float:
                        // Time-domain segments are sized in EMCDataPoints, not doubled as I/Q
                        // pairs are, and all three detectors get the same length.
                        buff.Data1.Resize((buff.TDSAttributes as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).EMCDataPoints);
                        buff.Data2.Resize((buff.TDSAttributes as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).EMCDataPoints);
                        buff.Data3.Resize((buff.TDSAttributes as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).EMCDataPoints);
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics: CSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                        break;
                }
            }
            else
            {
                switch (buff.DataFormat)
                {
                    case DataFormat.Float:
                        // Each detector is checked on its own, so one empty detector does not
                        // clear the other two.
                        if ((rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data1 != null && (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data1.Length > 0) // Physics may have returned no data.
                        {
                            buff.Data1.CopyFrom((rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data1, (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data1Offset, 0, (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).EMCDataPoints);
                        }
                        else
                        {
                            buff.Data1.Resize(0);
                        }
                        if ((rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data2 != null && (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data2.Length > 0) // Physics may have returned no data.
                        {
                            buff.Data2.CopyFrom((rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data2, (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data2Offset, 0, (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).EMCDataPoints);
                        }
                        else
                        {
                            buff.Data2.Resize(0);
                        }
                        if ((rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data3 != null && (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data3.Length > 0) // Physics may have returned no data.
                        {
                            buff.Data3.CopyFrom((rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data3, (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).Data3Offset, 0, (rfIQOutputs as Agilent.SAPhysics.EMCTimeDomain.CompleteEventArgs).EMCDataPoints);
                        }
                        else
                        {
                            buff.Data3.Resize(0);
                        }
                        break;

                    default:
                        AssertUtil.DebugAssert("RfIQAcqBuffer.CopyCompleteDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat.ToString() + ") is not supported.");
                        break;
                }
            }
        }

        /// <summary>
        /// Checks the given acquisition buffer to see if it was successful (i.e. overflow, sufficient
        /// input power, etc.). May be overridden as needed.
        /// </summary>
        /// <param name="buffer">the AcqBuffer to check for successful acq</param>
        /// <returns>true if the acq was successful</returns>
        protected override bool IsAcqSuccessful(AcqBufferBase.AcqBufferEventArgs buffer)
        {

            bool isSuccessful = true;
            RfIQAcqBufferEventArgs dataBuffer = (RfIQAcqBufferEventArgs)buffer;

            bool fromDiLO = false;
            bool diloOfl = false;

            if (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest || _physicsRequest is Agilent.SAPhysics.EMCTimeDomain.EMCTimeDomainRequest)
            {
                // IQ-pair and time-domain args share the same overflow checks and differ only in
                // which attributes property holds them.
                PhysicsResultEventArgs resArgs = (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest) ? (dataBuffer.Attributes as PhysicsResultEventArgs) : dataBuffer.TDSAttributes;
                fromDiLO = (_physicsRequest is Agilent.SAPhysics.IQPairs.IQPairsRequest) ? dataBuffer.Attributes.ADCOverRange : dataBuffer.TDSAttributes.ADCOverRange;

                // Indicates new acqs are coming in
                PhysicsInformation[] resInfoSA = resArgs.ResultInformation;


                foreach (PhysicsInformation resItem in resInfoSA)
                {
                    switch (resItem.Number)
                    {
                        // Any result item numbered 7 marks the acquisition as failed, in the same
                        // way as ADCOverRange. An empty ResultInformation array leaves the outcome
                        // to ADCOverRange alone.
                        case 7:
                            diloOfl = true;
                            break;

                        default:
                            break;
                    }

                }
            } else if(_physicsRequest is Agilent.SAPhysics.EMCMonitorSpectrum.EMCMonitorSpectrumRequest)
            {
                fromDiLO = dataBuffer.EMCAttributes.ADCOverRange;

                // Indicates new acqs are coming in
                PhysicsInformation[] resInfoSA = (dataBuffer.EMCAttributes as PhysicsResultEventArgs).ResultInformation;

                foreach (PhysicsInformation resItem in resInfoSA)
                {
                    switch (resItem.Number)
                    {
                        case 7:
                            diloOfl = true;
                            break;

                        default:
                            break;
                    }

                }
            }
            else
            {
                AssertUtil.DebugAssert("RfIQAcqBuffer.IsAcqSuccessful", false, "Unsupported Physics Request type: " + _physicsRequest.GetType().ToString());
            }

            // Either overflow source marks the acquisition as unsuccessful. An unsupported request
            // type asserts and still reports success.
            if (fromDiLO || diloOfl)
            {
                isSuccessful = false;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Terminates the data marshalling communications when the current type of history
        /// acquisition/measurement is complete. Can also be called whenever an abort is called.
        /// </summary>
        public override void Abort()
        {
            // After the base abort, the subsequent-acquisition flag always ends false.
            base.Abort();
            if (this._subsequentAcq)
            {
                this._subsequentAcq = false;
            }
        }

        #endregion
    }
}
