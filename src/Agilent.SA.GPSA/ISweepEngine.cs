using System;
using System.Diagnostics;
using Agilent.Common.MemoryManager;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.Physics;
using Keysight.SAPhysics.RealTimeSA;

namespace Agilent.SA.GPSA
{
	public interface ISweepEngine
	{
		#region Event Front ends

		event EventHandler WaitForTrigger;
		event EventHandler Triggered;
		event EventHandler Changed;
		event EventHandler Completed;
		event EventHandler Overload;
		event EventHandler OverloadSetup;
        event EventHandler RFPreselOverload;
        event EventHandler UsbPreampOverload;
        event EventHandler Aborted;
		event AcquisitionErrorHandler AcquisitionError;
		event UnhandledExceptionEventHandler UnhandledException;
		event EventHandler RequestProcessing;
		event EventHandler<Int32> StreamingMarkBit;

		#endregion

		#region public methods

		void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver);

		/// <summary>
		/// Call IDispose on all child objects that use Dispose.
		/// Data of natural interest to this class is deleted.
		/// The Engine object has been dispensed with and is dead, 
		/// but it must stay alive because it services remote requests namely the reg-set listener and
		/// any DotNet remoted attempts to find this object.
		/// </summary>
		void Dispose();
		
		void SetTraceLevel(TraceLevel newLevel);	
		void SetTraceLevelProviders(TraceLevel newLevel);	
		void Execute();
		PhysicsResultEventArgs PreviewSettings();
        void TakeSweep();
		void Setup();
		void Abort();
		void ProcessingTick();
		void ClearOverload();
		void TracesTransformed();

		/// <summary>
		/// These signatures match MarshalByRefObject members, so callers holding only the interface
		/// can reach remoting lifetime control.
		/// </summary>
		object GetLifetimeService();
		object InitializeLifetimeService();

		/// <summary>
		/// System.Runtime.Remoting is available only on .NET Framework, so this member ties
		/// implementers to it.
		/// </summary>
		System.Runtime.Remoting.ObjRef CreateObjRef(System.Type requestedType);

		#endregion

		#region public propertys

		int MaxDataAmount { get; set; }
		/// <summary>
		/// Write-only: callers cannot read the hold count back through this interface.
		/// </summary>
		int AverHoldCount { set; }
		bool Enabled { get; set; }
		IAmpcorHandler AmpcorHandler { get; set; }
		IMPAdapterAmpcorHandler MPAdapterAmpcorHandler { get; set; }
		IAmpcorGroupHandler[] AmpcorGroupHandler { get; set; }
		bool SWPreselected { get; }
		bool SkipPhysicsCompleteADCOverload { get; set; }
		bool AllowFft { get; set; }
		FftConfigType FftConfigType { get; set; }
		bool UpdateSweepingState { get; set; }
		SweepSpec InputsBlock { get; set; }
		SweepParms Inputs { get; }
		ITimePlots[] Data { get; }
		RtsaResults RtsaResults { get; }
		double StreamingScaleFactor { get; }
		bool AlwaysReallocOnResize { get; set; }
		ArraySegmentEx<float> NoiseFactors { get; }
		IBucketProvider DIAGProvider { get; }
		FftDirective DIAGFftConfig { get; set; }
		NoiseCorrections NoiseCorrector { get; }
		TraceLevel DebugLevel { get; set; }
		bool PipelinedAcqEnabled { get; set; }
		#endregion
	}
}
