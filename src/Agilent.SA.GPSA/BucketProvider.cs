using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections;

using Agilent.Physics;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.Common.MemoryManager;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.MAC;
using Agilent.SA.BackusDsp;
using Agilent.SA.RathMath;

using PhysicsTriggerSource = Agilent.Physics.TriggerSource;
using InstTriggerSourceType = Agilent.SA.InstInterfaces.TriggerSourceType;
using Agilent.SA.PlatformDatabase;
using PeriodTrigSyncSource = Agilent.Physics.PeriodTrigSyncSource;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Base class for ComponentBucket interfaces 
	/// </summary>
	/// <remarks>
	/// Encapsulates a bunch of general purpose pieces that are or can potentially be used in a variety of ComponentBucket types
	/// </remarks>
	public class BucketProvider : DisposableBase, IBucketProvider
	{

		#region Protected Data Members

		// Data arrays provided by the data manager
		protected Spectrum[]					m_traces;				// Will be entire array, may need to use DataAmount
		/// <summary>
		/// Created once in the constructor and kept for the provider's lifetime; Setup updates it
		/// in place.
		/// </summary>
		protected SweepParms					m_config;
		protected ChannelPowerCollection		m_channelPower;

		protected bool							m_abort;
		protected bool							m_overload;
		protected bool							m_rfPreselOverload;
		protected bool							m_usbPreampOverload;
		
		protected bool							m_paused;
		// Initial to NotKnown may never get assigned
		protected AcquisitionTech				m_tech;
		/// <summary>
		/// Initiate sets this to Working; SignalComplete and SignalAborted set it back to Idle.
		/// </summary>
		protected AcquisitionState				m_acqState;
		protected LastCompleteReason			m_completeReason;
		protected string						m_name;
		protected object						m_syncRoot;
		protected TraceSwitch					m_debug;

		//SPR-4624: indicates whether analyzer is capable of corecting noise for its analysis
		protected bool				m_canCorrectNoise = false;

		// Some Bucket Providers are capable of updating constantly.  We will use this to eliminate errors
		// wherein idle events can cause signalcomplete events when not appropriate.
		protected bool				m_constantlyUpdating = false;

		// Added this to keep track of whether the ampcor has already been applied to the current spectrum.
		// This bit is reset after each acquisition is complete.  Set whenever ampcor is applied.
		protected bool              m_AmpcorAlreadyApplied = false;

		// Platform configuration reference
		protected Hashtable m_platformConfig= null;

		/// <summary>
		/// Whether or not preselection was applied at the last completion
		/// </summary>
		protected bool m_swPreselected = false;

		/// <summary>
		/// This observer is owned here and disposed in Dispose; the parent passed in is only
		/// linked.
		/// </summary>
		protected ArrayManagerObserver m_arrManObserver;
		protected AcqBufferBase m_acqBuffer;

		#endregion

		#region Constructor

		/// <summary>
		/// The name should be unique - it will be the name of the object in the publish/subscribe mechanism
		/// </summary>
		/// <param name="name"></param>
		/// <param name="platformConfig"></param>
		/// <param name="parentArrManObserver"></param>
		public BucketProvider( string name, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, object syncRoot)
		{
			m_name = name;
			m_syncRoot = syncRoot;
			// The switch uses the provider name as both its name and its description, so trace
			// settings are configured per provider name.
			m_debug = new TraceSwitch( m_name, m_name);
			m_config = new SweepParms();

			// The table is stored by reference, not copied.
			m_platformConfig = platformConfig;

			// Each provider owns its own observer. The handler is attached before linking to the
			// parent, so an allocation raised during linking already reaches
			// OnAllocateArraySegments.
			m_arrManObserver = new ArrayManagerObserver();
			m_arrManObserver.AllocateArraySegments += new EventHandler(OnAllocateArraySegments);
			m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
		}

		#endregion

		#region Locked Object

		/// <summary>
		/// This is the object passed to the constructor, so providers built with the same object
		/// share one lock.
		/// </summary>
		public object SyncRoot
		{
			get { return m_syncRoot; }
		}
		#endregion

		#region Signal "Events" - Called while the data lock is held!

		/// <summary>Signal Triggered to waiting threads; ID and name are setup for you.</summary>
		protected void SignalTriggered()
		{
			// Can never hurt to be diligent about our own exceptions
			try
			{
				// Handlers run synchronously on the signalling thread with the data lock held.
				// Handler exceptions are reported through DebugAssert and swallowed, so the caller
				// continues.
				if (Triggered != null)
					Triggered( this, null);
			}
			catch ( Exception e )
			{
				Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalTriggered", e.StackTrace, e);
			}
		}

		/// <summary>Signal TriggerArmed to waiting threads; ID and name are setup for you.</summary>
		protected void SignalTriggerArmed()
		{
			// Can never hurt to be diligent about our own exceptions
			try
			{
				if (this.TriggerArmed != null)
					this.TriggerArmed( this, null);
			}
			catch ( Exception e ) { Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalTriggerArmed", e.StackTrace, e); }
		}

		/// <summary>Signal NewData to waiting threads</summary>
		protected void SignalNewData()
		{
			// Can never hurt to be diligent about our own exceptions
			try
			{
				if (this.NewData != null)
					this.NewData ( this, null);
			}
			catch ( Exception e ) 
			{
				Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalNewData", e.StackTrace, e);
			}
		}

		/// <summary>Signal Compete to waiting threads</summary>
		protected void SignalComplete()
		{
			// Can never hurt to be diligent about our own exceptions
			try
			{
				// Error message says that we are not expecting a complete msg.  We
				// aren't really "acquiring" and it is confusing to anyone debugging to
				// have the message
				if ( m_acqState == AcquisitionState.Idle // i.e. "not working"
					&& !m_constantlyUpdating)
					return;

                // We must become idle before we signal complete.
				m_acqState = AcquisitionState.Idle;
				// The state and reason are set before the event fires, so handlers that query
				// DIAGState already see Idle and Finished.
				m_completeReason = LastCompleteReason.Finished;
				if (this.Complete != null)
					Complete ( this, null);
			}
			catch ( Exception e ) { Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalComplete", e.StackTrace, e); }
		}

		/// <summary>Signal Aborted to waiting threads</summary>
		protected void SignalAborted()
		{
			// Can never hurt to be diligent about our own exceptions
			try
			{
                // We must become idle before we signal Aborted.
                m_acqState = AcquisitionState.Idle;

                // Unlike SignalComplete, there is no Idle check here, so Aborted is raised even
                // when no acquisition is running.
                m_completeReason = LastCompleteReason.Aborted;
				if (this.Aborted != null)
					Aborted ( this, null);
			}
			catch ( Exception e ) { Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalAborted", e.StackTrace, e); }
		}

		/// <summary>Signal AcquisitionError to waiting threads</summary>
		protected void SignalAcquisitionError( PhysicsInformation [] info)
		{
			// This method has no try/catch, so an exception from a handler propagates to the
			// caller while the data lock is still held.
			if ( this.AcquisitionError == null ) return;
			AcquisitionErrorsEventArgs args = new AcquisitionErrorsEventArgs( info);
			this.AcquisitionError( this, args);
		}

		/// <summary>Signal Overload to waiting threads</summary>
		protected void SignalOverload()
		{
			// can never hurt to be diligent about our own exceptions
			try
			{
				// The overload latch is set only when a handler is attached, so an overload with
				// no subscribers is not latched. Once latched, later overloads are ignored until
				// Initiate or ClearOverload resets m_overload.
				if ( this.Overload == null || m_overload) return;
				m_overload = true;
				this.Overload( this, null);
			}
			catch ( Exception e ) { Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalOverload", e.StackTrace, e); }
		}

		/// <summary>Signal Rf Preselector Overload to waiting threads</summary>
		protected void SignalRFPreselOverload()
		{
			// can never hurt to be diligent about our own exceptions
			try
			{
				// The RF preselector overload is raised at most once per acquisition. Only
				// Initiate clears this latch; ClearOverload leaves it set.
				if ( this.RFPreselOverload == null || m_rfPreselOverload) return;
				m_rfPreselOverload = true;
				this.RFPreselOverload( this, null);
			}
			catch ( Exception e )
			{
				Utils.AssertUtil.DebugAssert( Name, false, "Exception during SignalOverload", e.StackTrace, e);
			}
		}

        /// <summary>Signal USB Pre- Preselector Overload to waiting threads</summary>
        protected void SignalUsbPreampOverload()
        {
            // can never hurt to be diligent about our own exceptions
            try
            {
                // The USB preamp overload is raised at most once per acquisition. Only Initiate
                // clears this latch.
                if (this.UsbPreampOverload == null || m_usbPreampOverload) return;
                m_usbPreampOverload = true;
                this.UsbPreampOverload(this, null);
            }
            catch (Exception e)
            {
                Utils.AssertUtil.DebugAssert(Name, false, "Exception during Signal UsbPreampOverload", e.StackTrace, e);
            }
        }

        


		/// <summary>Signal Unhandled Exception to waiting threads</summary>
		protected void SignalUnhandledException( Exception e)
		{
			// Also unguarded: a handler exception propagates. The args always report IsTerminating
			// as false.
			if ( this.FatalError == null ) return;
			this.FatalError( this, new UnhandledExceptionEventArgs( e, false));
		}
		#endregion

		#region Signal Events - Called with application message queue lock, not the data lock.
		/// <summary>
		/// Signal data is ready for processing (only used in  VSA)
		/// </summary>
		protected virtual void SignalRequestProcessing()
		{
			// If no eventhandlers were attached, don't call event routine
			if (this.RequestProcessing != null)
			{
				this.RequestProcessing(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Signal stream mark bit has been created in the BCIF (only used in  VSA)
		/// </summary>
		/// <param name="bit"></param>
		protected virtual void SignalStreamMarkBit(int bit)
		{
			// A bit value of 0 means no mark and raises no event.
			if (bit == 0)
				return;

			if (this.StreamMarkBit != null)
			{
				this.StreamMarkBit(this, bit);
			}
		}
		#endregion

		#region Control
		/// <summary>How to process the current measurement</summary>
		/// <remarks>The first thing any bucket should do is Setup (What should you do about this in concurrent mode?)</remarks>
		/// <param name="p"></param>
		public virtual void Setup( SweepParms p)
		{
			// This check is for diagnostics only; its result is discarded, and it runs only at
			// verbose tracing.
			if (p.SAInputOutputs.TraceSwitch.TraceVerbose)
				p.SAInputOutputs.SameAsCurrentSystem(); // check do we return the same Instrument

			m_config.DataStore = p.DataStore;

			// The buffer is reset on every Setup, ahead of amplitude correction rebuilding.
			if (this.m_acqBuffer != null)
			{
				this.m_acqBuffer.Setup();
			}

			// Amplitude corrections are rebuilt only outside an ampcor group, or when the group
			// counter is -1, so a group setup rebuilds them once rather than on every pass. The
			// rebuild reads center, span and point count from m_config; this method copies only
			// DataStore from p into m_config.
			if((!m_config.IsAmpcorGroup) ||(m_config.AmpcorGroupCounter == -1))
			{
				// Create amplitude correction handler objects, do it once per setup - not per acquisition
				UpdateAmpCorValues(); 
			}

		}
		
		/// <summary>Initiate acquisition via trigger</summary>
		/// <param name="traces"></param>
		public virtual void Initiate( Spectrum [] traces)
		{
			// Delegates with no channel power collection.
			Initiate( traces, null);
		}
		public virtual void Initiate( Spectrum [] traces, ChannelPowerCollection channelPower)
		{
			// The whole trace array is stored, so derived code must use DataAmount to find the
			// valid length. Without a channel power collection this stays null.
			m_traces = traces;
			m_channelPower = channelPower;
			// All per-acquisition latches are cleared here, and the state goes to Working so the
			// next SignalComplete is delivered rather than dropped.
			m_abort = false;
			m_overload = false;
			m_rfPreselOverload = false;
			m_usbPreampOverload = false;
			m_acqState = AcquisitionState.Working;
		}

		/// <summary>Abort the current acquisition</summary>
		/// <remarks>
		/// In this implementation it will just set m_abort flag to true.
		/// In derrived classes any asynchronous derrived stop mechanism shold be called.
		/// </remarks>
		public virtual void Abort()
		{
			// Only a flag is set here. Nothing stops until derived code polls m_abort or overrides
			// this method.
			m_abort = true;
		}

		/// <summary>Do the new calculation for a traces already allocated (transform has changed).</summary>
		public virtual void TracesTransformed()
		{
		}

		/// <summary>
		/// Update the settings & return immediately-available preview physics results (if any)
		/// </summary>
		/// <remarks>For RBW filters</remarks>
		public virtual PhysicsResultEventArgs PreviewSettings()
		{
			// Null means no preview results are available.
			return null;
		}

		/// <summary>
		/// Does math on the previously acquired raw data array given the ABCIF information or portion thereof.
		/// </summary>
		public virtual void ProcessRawData() {}


		/// <summary>
		/// Dispose native memory that we don't need when we're going inactive - just do it
		/// Brute force win of performance over memory
		/// </summary>
		public virtual void Compact()
		{
			// Release all locks on buffers that are internally held    
			this.m_traces = null;
		}

		/// <summary>Change our active state</summary>
		public virtual void Active( bool goingActive)
		{
			if (this.m_acqBuffer != null)
			{
				// The buffer's Enabled flag follows the active state; without a buffer this is a
				// no-op.
				this.m_acqBuffer.Enabled = goingActive;
			}
		}
		#endregion

		#region Misc
		/// <summary>
		/// This is called by the MultiMeasDataManager 
		/// IF multiple acqs are going to go the same way - then sequence metadata tags will set an offset in the trace
		/// if it's the same measurement, same hardware, same number of points - then don't waste the bucket provider's 
		/// time setting it up, just adjust the internal pointer from which it knows where to place the new data.
		/// 
		/// This method is expected to be overridden by the BucketProvider subclasses
		/// </summary>
		/// <param name="offset"></param>
		public virtual int SetDataOffset( int offset) { return -1; }
		
		/// <summary>Pause the acquisition</summary>
		/// <remarks>Pause within the measurement should immediately idle the hardware and prevent it from firing any events until it's paused</remarks>
		/// <returns>True if it paused immediately, false if it will pause after current data completion</returns>
		public virtual bool Pause( bool pause)
		{
			m_paused = pause;
			// The base class only records the flag. Returning false tells callers the pause takes
			// effect after the current data completes.
			return false;
		}

		/// <summary>
		/// Block until any configured registers have been sent to the hardware (opposite of triggered, in a sense)
		/// as we want to defer config to keep things fast, we need a way to wait until the hw has been configured 
		/// before triggering or getting seeming errors (idle never firing cuz trigger never armed), etc.
		/// </summary>
		public virtual void WaitForIdle()
		{
			// Base ComponentBucket doesn't actually talk to any hardware, noop
		}
		
		/// <summary>
		/// Enable the accumulation of overload signal.
		/// </summary>
		public virtual void ClearOverload()
		{
			// Clearing this re-arms SignalOverload only; the RF preselector and USB preamp latches
			// stay set until the next Initiate.
			m_overload = false;
		}
		#endregion

		#region Physics Event Handling - Called while the data lock is held!
		/// <summary>This is the radio "about to triggertrigger" event</summary>
		protected virtual void PhysicsWaitForTrigger( object sender, object args)
		{
			// This is an example, remove should a subclass choose to use this method and customize it further
			WaitForTriggerEventArgs wtargs = (WaitForTriggerEventArgs) args;
			// The armed event fires only when the wait state is true; the false transition is
			// ignored.
			if (wtargs.WaitForTriggerState) SignalTriggerArmed();
		}

		/// <summary>This is the radio triggered signal</summary>
		protected virtual void PhysicsTriggered( object sender, EventArgs e)
		{
			SignalTriggered();
		}

		#endregion Physics Event Handling - Called while the data lock is held!

		#region Playback interface

		/// <summary>
		/// Instruct the IO board to clock in or out data, depending on mode we are in
		/// (playback does playback stuff, capture does capture stuff)
		/// </summary>
		public virtual void ExecutePlayback()
		{
			// Do nothing for now (integrated SA), 89600VSA does things (transferring data)
		}

		#endregion Playback interface

		#region Properties
		/// <summary>What mode was auto-configured - This should be pick at Setup/Call Info time and is used when initiated</summary>
		public virtual AcquisitionTech AcquisitionTech { get { return m_tech; } }
		
		/// <summary>DIAGNOSTICS: How non came before us and had the "knowledge" </summary>
		public virtual void UpdateAverHoldCount( int count) { }		
		#endregion

		#region Diagnostics - Querying Routines for "Who are you?" and "What are you doing?"
		#region Debug Accessors
		public AcquisitionState DIAGState { get { return m_acqState; } }
		public LastCompleteReason DIAGLastCompleteReason { get { return m_completeReason; } }
		public TraceSwitch DebugSwitch { get { return m_debug; } }
		#endregion

		#endregion

		#region IDisposable Members
		protected override void Dispose( bool disposing)
		{
			// Owned objects are disposed only on the disposing path. The handler is removed before
			// the observer is disposed.
			if (disposing)
			{
				if (this.m_acqBuffer != null)
					this.m_acqBuffer.Dispose();

				if (this.m_arrManObserver != null)
				{
					this.m_arrManObserver.AllocateArraySegments -= new EventHandler(OnAllocateArraySegments);
					this.m_arrManObserver.Dispose();
				}
			}

			// References are cleared on both paths, so AllocSegment and
			// AddParentArrayManagerObserver throw NullReferenceException after disposal.
			this.m_acqBuffer = null;
			this.m_arrManObserver= null;

			// The base class is disposed last, after this class's resources.
			base.Dispose( disposing);
		}
		#endregion

		#region IBucketProvider Members
		//SPR-4624: indicates whether the analzyer is capable of correcting the noise involved
		//in the spectrum trace.  For instance, noise-reduced or average noise level capable
		//analyzers should return true. 
		//
		/// <summary>Get CanCorrectNoise</summary>
		public bool CanCorrectNoise
		{
			get {
				return m_canCorrectNoise;
			}
		}

		// Enables derived classes to indicate that they are updating constantly so
		// that certain conditions don't cause incorrect decisions to be made, such
		// as signaling that the measurement is complete when it really isn't.
		//
		/// <summary>Get ConstantlyUpdating</summary>
		public bool ConstantlyUpdating
		{
			get {
				return m_constantlyUpdating;
			}
		}	

		/// <summary>
		/// GetNoiseFactors
		/// </summary>
		/// <returns></returns>
		public virtual ArraySegmentEx<float> GetNoiseFactors()
		{
			return null;
		}
		#endregion
	
		#region INamedComponent
		/// <summary>Name of this component</summary>
		public string Name { get { return m_name; } set { /*No op*/ } }

		#endregion

		#region IArrayManager

		#region IDispose

		/// <summary>
		/// Override in derived classes if that'll have any number of ArraySegments
		/// For each ArraySegment allocated, derived classes should hook up event handler for ArraySegmentEx<T>::InvalidateRequest
		/// </summary>
		protected virtual void OnAllocateArraySegments( object sender, EventArgs args) {}

		protected ArraySegmentEx<T> AllocSegment<T>( ArraySegmentEx<T> segmentToAllocate, int maxLength) where T : struct
		{
			// This delegates to the per-instance observer and needs it undisposed. T is restricted
			// to value types.
			return m_arrManObserver.AllocSegment( segmentToAllocate, maxLength);
		}

		public void AddParentArrayManagerObserver( IArrayManagerObserver parentArrManObserver)
		{
			m_arrManObserver.AddParentArrayManagerObserver( parentArrManObserver);
		}

		#endregion


		#endregion

		#region event

		/// <summary>
		/// Synchronous bucket provider event for triggering just before we arm the trigger system.  Our users may need to
		/// do something just before we arm (for example, set a level physics object or something like that
		/// which would otherwise need to be synchronized extra or idle extra to do ourselves)
		/// </summary>
		public event EventHandler TriggerArmed;

		/// <summary>If one wants to put some mictotime or some debug out just before/after the triggers fire</summary>
		public event EventHandler Triggered;

		/// <summary>Signal when there is new data (available to users) </summary>
		/// <remarks>This might need some looking at as it doesn't always match up to Complete (see Hardware Sweep trace streaming sweep count stuff)</remarks>
		public event EventHandler NewData;

		/// <summary>Signal the measurement is complete</summary>
		public event EventHandler Complete;

		/// <summary>Signal the measurement has been aborted</summary>
		public event EventHandler Aborted;

		/// <summary>Signal overload occurs</summary>
		public event EventHandler Overload;

		/// <summary> RF preselector overload occurs</summary>
		public event EventHandler RFPreselOverload;

		/// <summary>Signal Usb preamp overload occurs</summary>
		public event EventHandler UsbPreampOverload;

		/// <summary>Signal when anything goes wrong (error code may be associated to inform user about the event)</summary>
		public event UnhandledExceptionEventHandler FatalError;

		/// <summary>Signal when something goes wrong (error code may be associated to inform user about the event)</summary>
		public event AcquisitionErrorHandler AcquisitionError;

		/// <summary>Signal data is ready for processing</summary>
		public event EventHandler RequestProcessing;

		/// <summary>Signal a stream mark bit has been created</summary>
		public event EventHandler<int> StreamMarkBit;

		#endregion

		#region streaming member
		/// <summary>
		/// Streaming scale factor.  This is needed when streaming, to know the magnitude of the streaming data since
		/// we may have performed amplitude correction amongst other things.  The basic streaming scale factor is
		/// whatever was returned from the spectrum transform.
		/// </summary>
		public virtual double StreamingScaleFactor
		{
			get
			{
				// NaN means no scale factor is known. Derived classes that stream are expected to
				// override this.
				return Double.NaN;
			}
		}
		#endregion

		#region IBucketProvider
		/// <summary>
		/// Flag that determines whether BucketProvider is updating the hardware
		/// state or not - as of now, MPA adapter's ComponentBucket is the only one that
		/// uses this flag
		/// </summary>
		public virtual bool UpdateSweepingState { get; set; }
		#endregion
	
		#region identification members

		/// <summary>
		/// The GPSA may have several thousand component objects instantiated.  Some of these objects instances are
		/// necessary while some aren't.  For identification and tracking purposes, we need a unique ID generator to
		/// identify each instance.  Furthermore, our lowest-level tracing has to be ready to accomodate hundreds of
		/// thousands of traces which are reported by the debug MessageBox handlers that we have implemented.
		/// </summary>
		protected int m_id = Agilent.SA.MAC.Diagnostics.NextID;

		/// <summary>
		/// So that each instance can be identified (ported from CCL SweepHandlerStub)
		/// </summary>
		/// <remarks>There is an accompanying data member in derived classes.  Also, GPSA.cpp has an ID generator
		/// when instances get constructed there.</remarks>
		public int ID { get { return m_id; } set { /* no op */} }

		#endregion
		#region Pipelined Acq
		protected int[] m_filteredErrors = new int[] { 100};

		/// <summary>
		/// Determines whether or not to use pipelined acquisitions if they're supported by the derived class
		/// (Agilent.SA.GpsaEngine.SpectrumBucket)
		/// </summary>
		public bool PipelinedAcqEnabled
		{
			// This reports false when there is no acquisition buffer. The setter is silently
			// ignored in that case.
			get { return this.m_acqBuffer != null && this.m_acqBuffer.PipelinedAcqEnabled; }
			set
			{
				if (this.m_acqBuffer != null)
					this.m_acqBuffer.PipelinedAcqEnabled = value;
			}
		}

		#endregion Pipelined Acq
		#region RBW interpolation methods
		/// <summary>
		/// Sync and video downconverter levels count as absolute only when the level type is not
		/// Relative. Periodic timer sources count only when frame sync is RFBurst, TriggerSource or
		/// TriggerSourceTimeOut; Off does not qualify here. Time-qualified RF burst is always
		/// absolute.
		/// </summary>
		protected static bool IsTriggerLevelInAbsolutePower( Agilent.Physics.TriggerSource triggerSource, RfBurstTriggerLevelType rfBurstTriggerLevelType, PeriodTrigSyncSource frameTrigSync)
		{
			if ( rfBurstTriggerLevelType != RfBurstTriggerLevelType.Relative &&
				(triggerSource == PhysicsTriggerSource.TriggerSourceSync ||
				 triggerSource == PhysicsTriggerSource.TriggerSourceVideoDownconverter))
				return true;

			else if ((( triggerSource == PhysicsTriggerSource.TriggerSourcePeriodicTimer ||
					   triggerSource == PhysicsTriggerSource.TriggerSourcePeriodTimerContiguous) &&
					  ( frameTrigSync == PeriodTrigSyncSource.RFBurst || 
					   frameTrigSync == PeriodTrigSyncSource.TriggerSource ||  
					   frameTrigSync == PeriodTrigSyncSource.TriggerSourceTimeOut)) ||  
					   triggerSource == PhysicsTriggerSource.TriggerSourceTimeQualifiedRFBurst)
				return true;	   

			return false;
		}


		/// <summary>
		/// Line, External and ExternalEdge gates are always absolute. A Periodic gate is absolute
		/// with RFBurst, TimeOut, TriggerSource or Off frame sync.
		/// </summary>
		protected static bool IsGateSourceLevelInAbsolutePower( GateSource gateSource, PeriodTrigSyncSource frameTrigSync)
		{
			if (    gateSource == GateSource.LineTrigger ||
					gateSource == GateSource.External ||
					gateSource == GateSource.ExternalEdge )
				return true;
			else if ( gateSource == GateSource.Periodic && 
						(   frameTrigSync == PeriodTrigSyncSource.RFBurst ||
							frameTrigSync == PeriodTrigSyncSource.TriggerSourceTimeOut ||
						    frameTrigSync == PeriodTrigSyncSource.TriggerSource ||
						    frameTrigSync == PeriodTrigSyncSource.Off))
				return true;
		    return false;
		}

		/// <summary>
		/// Captured wisdom:
		///
		///Fenced sweep time	|	Analyzer mode	| Y-Axis Levels                                   | No RBW interpolation??			| Why is this important??
		///======================================================================================================================================================================
		///		Yes				SA					Absolute power									Absolutely NO interpolation		Border y-axis zoom for OPT AYZ doesn't work for absolute pow
		///=====================================================================================================================================================================
		///		No				Other than SA		Power ratio										Skip.  Interpolation done at		Marker amplitude contribution from RBW filter will 
		///																							completion time 				not matched between array and Spectrum power
		///======================================================================================================================================================================
		/// </summary>
		/// <param name="triggerSourceAsGateSource"></param>
		/// <param name="frameTrigSync"></param>
		/// <returns></returns>
		protected static bool IsGateSourceLevelInAbsolutePower( PhysicsTriggerSource triggerSourceAsGateSource, PeriodTrigSyncSource frameTrigSync)
		{
			// Unlike the trigger-level check, there is no Relative-level exception here. Periodic
			// timer sources also accept frame sync Off.
			if (    triggerSourceAsGateSource == PhysicsTriggerSource.TriggerSourceVideoDownconverter ||
					triggerSourceAsGateSource == PhysicsTriggerSource.TriggerSourceSync ||
					triggerSourceAsGateSource == PhysicsTriggerSource.TriggerSourceTimeQualifiedRFBurst )
				return true;
			else if ( ( triggerSourceAsGateSource == PhysicsTriggerSource.TriggerSourcePeriodicTimer ||
						triggerSourceAsGateSource == PhysicsTriggerSource.TriggerSourcePeriodTimerContiguous) &&
					 (  frameTrigSync == PeriodTrigSyncSource.RFBurst || 
						frameTrigSync == PeriodTrigSyncSource.TriggerSource || 
						frameTrigSync == PeriodTrigSyncSource.TriggerSourceTimeOut ||
						frameTrigSync == PeriodTrigSyncSource.Off ))
				return true;
			return false;
		}
		#endregion

		#region AmpCorr methods
		/// <summary>
		/// The main-path and MP adapter handlers are mutually exclusive, chosen by UseMPAdapter.
		/// Either one returns early, so group handlers are rebuilt only when neither path applies.
		/// Each handler is rebuilt for the current center frequency, span and point count.
		/// </summary>
		private void UpdateAmpCorValues()
		{
		  //If we don't use mp adapter, first apply corrections through m_config.AmpcorHandler. MPA
		  //corrections are done after main path corrections so don't apply at this point.
		  if ( m_config.AmpcorHandler.ApplyCorrections && !((ISAInputOutputProperties)m_config.SAInputOutputs).UseMPAdapter )
		  {
			  for (int i = 0; i < m_config.AmpcorHandler.Length; i++)
			  {
				  m_config.AmpcorHandler[i].CenterFreq = m_config.CenterFrequency;
				  m_config.AmpcorHandler[i].Span = m_config.Span;
				  m_config.AmpcorHandler[i].NumPoints = m_config.DataAmount; 
				  m_config.AmpcorHandler[i].BuildFromXY();
			  }
			  return;
		  }
		  else if ( m_config.MPAdapterAmpcorHandler.ApplyCorrections && ((ISAInputOutputProperties)m_config.SAInputOutputs).UseMPAdapter )
		  {
			  for (int i = 0; i < m_config.MPAdapterAmpcorHandler.Length; i++)
			  {
				  m_config.MPAdapterAmpcorHandler[i].CenterFreq = m_config.CenterFrequency;
				  m_config.MPAdapterAmpcorHandler[i].Span = m_config.Span;
				  m_config.MPAdapterAmpcorHandler[i].NumPoints = m_config.DataAmount; 
				  m_config.MPAdapterAmpcorHandler[i].BuildFromXY();
			  }
			  return;
		  }
		 
		  // Groups are optional. A null group handler is skipped, and groups whose
		  // ApplyCorrections is false are left as they were.
		  if (m_config.AmpcorGroupHandler != null)
		  {
			  for (int j = 0; j < m_config.AmpcorGroupHandler.Length; j++)
			  {
				  // if this ampcor is on
				  if (m_config.AmpcorGroupHandler[j].ApplyCorrections) 
				  {
					  for(int i = 0; i< m_config.AmpcorGroupHandler[j].Length; i++)
					  {
						  m_config.AmpcorGroupHandler[j][i].CenterFreq = m_config.CenterFrequency;
						  m_config.AmpcorGroupHandler[j][i].Span = m_config.Span;
						  m_config.AmpcorGroupHandler[j][i].NumPoints = m_config.DataAmount; 
						  m_config.AmpcorGroupHandler[j][i].BuildFromXY();
					  }
				  }
			  }
		  }
		}

		protected double GetAmpCorValue (double frequency) 
		{
			return GetAmpCorValue(m_config, frequency);
		}

		/// <summary>
		/// This returns 0 when neither the main path nor the MP adapter path applies; group
		/// handlers are not consulted here. For example, with corrections off the result is 0 at
		/// every frequency.
		/// </summary>
		protected static double GetAmpCorValue(SweepParms p, double frequency)
		{
		    double A = 0;
		    if ( p.AmpcorHandler.ApplyCorrections && !((ISAInputOutputProperties)p.SAInputOutputs).UseMPAdapter )
			{
				// Get the correction values.
				A = p.AmpcorHandler.GetCorrectionValue(frequency);
			}
			else if (p.MPAdapterAmpcorHandler.ApplyCorrections && ((ISAInputOutputProperties)p.SAInputOutputs).UseMPAdapter)
			{
				A = p.MPAdapterAmpcorHandler.GetCorrectionValue(frequency);
			}

			return A;
		}

		/// <summary>Added this to keep track of whether the ampcor has already been applied to the current spectrum (used by FFT and transfer bucket assemblies)</summary>
		public bool AmpcorAlreadyApplied
		{
			get { return m_AmpcorAlreadyApplied; }
			set { m_AmpcorAlreadyApplied = value; }
		}
		#endregion AmpCorr methods

		#region Sw Preselection

		/// <summary>
		/// Is the current seting "SW Preselected"
		/// </summary>
		/// <returns>Always false for any DsaBucketProvider</returns>
		public virtual bool SWPreselected
		{
			get { return m_swPreselected; }
		}

		/// <summary>
		/// Is there a current setting capable of SW preselection
		/// </summary>
		/// <returns>Always false for any DsaBucketProvider</returns>
		public virtual bool CanDoSWPreselection
		{
			get { return false; }
		}

		#endregion Sw Preselection
	}
}
