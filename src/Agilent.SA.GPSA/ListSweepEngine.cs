/*
 * Measures a list of single-point, zero-span elements, each with its own frequency, attenuation,
 * bandwidth, detector and trigger settings, and collects one or two values per element into a flat
 * result array. In normal mode a dedicated worker thread waits on m_executeListSweep, applies one
 * element to the base sweep engine and runs it. ElementCompleted then stores the value, advances
 * the index and signals the thread again unless the next element waits for a bus trigger. In batch
 * mode Setup builds one SweptBuckets request per element and submits them together,
 * PhysicsComplete stores each result, and the batch completion or abort handlers release the
 * thread. Setup must run before Execute so the result buffer and requests match ListLength.
 */
using System;
using System.Collections;
using System.Threading;

using Agilent.Physics;
using Agilent.Physics.Batch;
using static Agilent.Physics.DataSource;
using Agilent.SA.Framework;
using Agilent.SA.Framework.Types;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.Instrument.Core.Model;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SAPhysics.DetectorConfig;
using Agilent.SAPhysics.SweptBuckets;
using TriggerSource = Agilent.SA.Types.TriggerSource;


namespace Agilent.SA.GPSA
{
	public class ListSweepEngine : SweepEngine
	{
		/// <summary>
		/// Settings for one element. SetUpElement copies them into the base engine Inputs in normal
		/// mode, and SetupParameterInPhysics copies them into a request in batch mode.
		/// </summary>
		public class InputParam
		{
			public double Freq;
			public double MechAtten;
			public double ElecAtten;
			public bool ElecAttenBypass;
			public double Rbw;
			public double Vbw;
			public double SweepTime;
			public double TrigDelay;
			public double TrigHoldOff;
			public double TrigGlitchMaskLow;
			public double TrigGlitchMaskHigh;
			public double TrigLevel;
			public RbwShape RBWType;
			/// <summary>
			/// SetUpResultBuffer sums this across elements to size m_result; above 1, the element
			/// also stores the second detector's value.
			/// </summary>
			public int NumOfDetectors;
			public Detector Detector1;
			public Detector Detector2;
			public AverageType AvgType1;
			public AverageType AvgType2;
			public TriggerSource TrigSource;
			public Slope TrigSlope;
			public bool PreselectorCenter;
			public double PreselectorAdjust;
			public int PxiBackplaneTrigInLine;
		}

		/// <summary>
		/// Carries the element's frequency to ListRunPreselectorCenter handlers; one instance is
		/// reused for every element.
		/// </summary>
		public class ListPreselectorCenterEventArgs : EventArgs
		{
			#region Private Data

			protected double m_centerFrequency;

			#endregion

			public double CenterFrequency
			{
				get { return m_centerFrequency; }
				set { m_centerFrequency = value; }
			}
		};


		/// <summary>
		/// Raised when the index wraps to 0 after the last element in normal mode, or when the
		/// whole batch completes.
		/// </summary>
		public event EventHandler	ListCompleted;
		public event EventHandler	ListAborted;
		/// <summary>
		/// Raised on the list sweep thread before an element's settings are applied, when that
		/// element has PreselectorCenter set.
		/// </summary>
		public event EventHandler	ListRunPreselectorCenter;


		private InputParam[]		m_paramList;
		/// <summary>
		/// Values of all elements in list order, one or two per element; -1000 marks a slot not yet
		/// measured.
		/// </summary>
		private double[]			m_result;
		/// <summary>
		/// Element being measured; reset to 0 after the last element, on abort and on batch
		/// completion.
		/// </summary>
		private int					m_currentIndex;
		private Hashtable			m_platform;
		private int					m_listLength;
		/// <summary>
		/// Per element: true means ElementCompleted does not start that element itself, so it waits
		/// for an outside Execute call.
		/// </summary>
		private bool[]				m_isBusTrig;
		/// <summary>
		/// Next write slot in m_result, which advances apart from m_currentIndex because elements
		/// take one or two slots. With detector counts 2,1, element 0 writes slots 0 and 1, and
		/// element 1 writes slot 2.
		/// </summary>
		private int					m_bufferIndex;

		private BatchRequest		m_batchRequest;
		private PhysicsRequestFactory m_physics;
		private bool				m_batchMode;
		/// <summary>
		/// Set by the batch completion and abort handlers and waited on by the worker thread, so a
		/// new batch cannot start while one is running.
		/// </summary>
		private AutoResetEvent		m_batchEvent;

		// It forces the list sweep thread to wait, just in the case that
		// the same source (trace view) is used for both the zero-span stream
		// source and the spectrum trace source. Otherwise the thread will execute
		// right after it's created.
		private ManualResetEvent	m_executeListSweep;

		// SweptBuckets Requests
		private ArrayList			m_reqList;
		/// <summary>
		/// Set by Abort in batch mode so that PhysicsComplete drops late results; cleared in
		/// BatchAbortCompleted.
		/// </summary>
		bool						m_abort;

		private Agilent.SAPhysics.SweptBuckets.CompleteEventHandler		m_complete;
		private Agilent.Physics.Batch.CompleteEventHandler	m_batchComplete;
		private AbortCompleteEventHandler	m_batchAbortComplete;

		bool						m_runListSweep = true;

		private ListPreselectorCenterEventArgs m_listPreselectorEventArgs;

		/// <summary>
		/// Trigger holdoff values below this count as zero, which turns holdoff off.
		/// </summary>
		double zilch = 1E-12; //0.000000000001 

		/// <summary>
		/// Fixes the base engine to zero span, one data point and normal acquisition, then starts
		/// the worker thread, which blocks until Execute. The batch request and its handlers exist
		/// only when phys is non-null, and batch mode depends on them.
		/// </summary>
		public ListSweepEngine(PhysicsRequestFactory phys, Hashtable platformConfig, MAC.ArrayManagerObserver parentArrManObserver)
			:base(phys, platformConfig, parentArrManObserver, null, 100001, null)
		{
			AllowFft = true;
			FftConfigType = FftConfigType.ComplexFft;

			m_platform = platformConfig;

			Inputs.DataAmount = 1;
			Inputs.AcquisitionTech = Types.AcquisitionTech.Normal;
			Inputs.AutoTech = false;

			Inputs.Span = 0;
			Inputs.SimultaneousTraces = 1;

			//// Force trigger holdoff in physics
			Inputs.TriggerHoldoffState = true;

			// A one-element list keeps every array valid before ListLength is set.
			m_listLength = 1;
			InitParam();
			m_isBusTrig = new bool[1];
			m_result = new double[1];

			// The base engine's completion drives stepping through the list in normal mode.
			Completed += new EventHandler(ElementCompleted);

			m_listPreselectorEventArgs = new ListPreselectorCenterEventArgs();

			m_executeListSweep = new ManualResetEvent(false);
			Thread listSweepThread = new Thread(new ThreadStart(ListSweepExecute));
			listSweepThread.Name = "ListSweepExecution";
			listSweepThread.Start();

			///////// SweptBuckets !!
			m_physics = phys;
			m_batchEvent = new AutoResetEvent(false);

			m_reqList = new ArrayList();

			if ( m_physics != null )
			{
				// This handler is attached to each SweptBuckets request that Setup creates.
				m_complete = Agilent.SAPhysics.SweptBuckets.EventShim.Create(new Agilent.SAPhysics.SweptBuckets.CompleteEventHandler(PhysicsComplete));
				m_batchRequest = m_physics.ConstructRequest("Batch") as BatchRequest;

				m_batchComplete = Agilent.Physics.Batch.EventShim.Create(new Agilent.Physics.Batch.CompleteEventHandler(BatchCompleted));
				m_batchRequest.Complete += m_batchComplete;

				m_batchAbortComplete = Agilent.Physics.PhysicsResultShim.Create(new AbortCompleteEventHandler(BatchAbortCompleted));
				m_batchRequest.AbortComplete += m_batchAbortComplete;
			}
		}

		/// <summary>
		/// Replaces the whole list with fresh defaults: 1E6 frequency, 3E6 RBW and VBW, sample
		/// detectors, free-run trigger. Every other field is left at zero, so earlier settings are
		/// lost.
		/// </summary>
		private void InitParam()
		{
			m_paramList = new InputParam[m_listLength];
			for (int i=0; i<m_listLength; i++)
			{
				m_paramList[i] = new InputParam();
				ParamList[i].Freq = 1E6;
				ParamList[i].Rbw = 3E6;
				ParamList[i].Vbw = 3E6;

				ParamList[i].RBWType = RbwShape.Gaussian;
				ParamList[i].Detector1 = Detector.Sample;
				ParamList[i].Detector2 = Detector.Sample;
				ParamList[i].NumOfDetectors = 1;
				ParamList[i].AvgType1 = AverageType.Log;
				ParamList[i].AvgType2 = AverageType.Log;
				ParamList[i].TrigSource = TriggerSource.Free;
				ParamList[i].TrigSlope = Slope.Positive;
				ParamList[i].PreselectorAdjust = 0.0;
				ParamList[i].PxiBackplaneTrigInLine = 0;
			}
		}

		#region Properties
		/// <summary>
		/// Setting this changes neither ListLength, the bus trigger array nor the result buffer;
		/// Setup and SetUpResultBuffer walk m_listLength entries.
		/// </summary>
		public InputParam[] ParamList
		{
			get
			{
				return m_paramList;
			}
			set
			{
				m_paramList = value;
			}
		}
		/// <summary>
		/// Returns the live buffer, which fills in as elements complete.
		/// </summary>
		public double[] Result
		{
			get
			{
				return m_result;
			}
		}

		public bool[] BusTrigger
		{
			get
			{
				return m_isBusTrig;
			}
			set
			{
				m_isBusTrig = value;
			}
		}
		/// <summary>
		/// Copies the current element into the base engine Inputs for normal mode, and does nothing
		/// once the index is past the end of the list.
		/// </summary>
		private void SetUpElement()
		{
			if ( m_currentIndex >= ParamList.Length )
			{
				return;
			}

			Inputs.CenterFrequency = ParamList[m_currentIndex].Freq;
			Inputs.SweepTime = ParamList[m_currentIndex].SweepTime;
			Inputs.MechAttenuation = ParamList[m_currentIndex].MechAtten;
			Inputs.BypassElecAttenuation = ParamList[m_currentIndex].ElecAttenBypass;
			Inputs.ElecAttenuation = ParamList[m_currentIndex].ElecAtten;
			Inputs.ResolutionBW = ParamList[m_currentIndex].Rbw;
			Inputs.VideoBW1 = ParamList[m_currentIndex].Vbw;
			Inputs.TriggerDelay = ParamList[m_currentIndex].TrigDelay;
			Inputs.TriggerLevel = ParamList[m_currentIndex].TrigLevel;

			Inputs.RbwShape = ParamList[m_currentIndex].RBWType;
			Inputs.Detector1 = ParamList[m_currentIndex].Detector1;
			Inputs.Detector2 = ParamList[m_currentIndex].Detector2;
			Inputs.SimultaneousTraces = ParamList[m_currentIndex].NumOfDetectors;
			Inputs.VbwAvgType1 = ParamList[m_currentIndex].AvgType1;
			Inputs.VbwAvgType2 = ParamList[m_currentIndex].AvgType2;

			Inputs.TriggerType = ParamList[m_currentIndex].TrigSource;
			Inputs.TriggerSlope = ParamList[m_currentIndex].TrigSlope;
			Inputs.TriggerHoldoff = ParamList[m_currentIndex].TrigHoldOff;
			Inputs.PxiBackplaneTrigInLine = ParamList[m_currentIndex].PxiBackplaneTrigInLine;
			// Holdoff is switched on only when the element's holdoff is at least 1E-12 in
			// magnitude: 0 gives off, 0.001 gives on.
			if (Math.Abs(Inputs.TriggerHoldoff) < zilch)
			{
				Inputs.TriggerHoldoffState = false;
			}
			else
			{
				Inputs.TriggerHoldoffState = true;
			}

			Inputs.TriggerGlitchMaskLow = ParamList[m_currentIndex].TrigGlitchMaskLow;
			Inputs.TriggerGlitchMaskHigh = ParamList[m_currentIndex].TrigGlitchMaskHigh;

			Inputs.PreselectorOffset = ParamList[m_currentIndex].PreselectorAdjust;
			m_listPreselectorEventArgs.CenterFrequency = ParamList[m_currentIndex].Freq;
		}

		public int CurrentIndex
		{
			get
			{
				return m_currentIndex;
			}
		}

		/// <summary>
		/// Sizes the buffer as the sum of the detector counts; for example, three elements with
		/// 1,2,1 detectors give 4 slots. It reallocates only when that size changes, refills with
		/// -1000 and restarts writing at slot 0. An empty list gives an empty buffer.
		/// </summary>
		private void SetUpResultBuffer()
		{
			int length = 0;
			for (int i=0; i<m_listLength; i++)
			{
				length += m_paramList[i].NumOfDetectors;
			}

			if ( m_result==null || m_result.Length != length )
			{
				m_result = new double[length];
			}

			for (int i=0; i<m_result.Length; i++)
			{
				m_result[i] = -1000;
			}

			m_bufferIndex = 0;
		}

		/// <summary>
		/// Negative values and the current length are ignored. Any other value resets bus triggers
		/// to false, restores default settings for every element and reallocates results, so set
		/// the length before filling ParamList.
		/// </summary>
		public int ListLength
		{
			get
			{
				return m_listLength;
			}
			set
			{
				if ( value>=0 && m_listLength!=value )
				{
					m_listLength = value;

					// always reset Bus Trigger array to false
					m_isBusTrig = new bool[m_listLength];
					for (int i=0;i<m_listLength;i++)
					{
						m_isBusTrig[i] = false;
					}

					// always reinit whole param list
					InitParam();

					// always re-allocate result buffer
					SetUpResultBuffer();
				}
			}
		}

		/// <summary>
		/// Read by Setup, the worker thread, Abort and ElementCompleted; set it before Setup, which
		/// builds batch requests only when it is true.
		/// </summary>
		public bool IsBatchMode
		{
			get
			{
				return m_batchMode;
			}
			set
			{
				m_batchMode = value;
			}
		}


		#endregion Properties

		//
		//SweptBuckets Physics
		//
		private void SetupParameterInPhysics(int index, SweptBucketsRequest req)
		{
			if (Inputs.SAInputOutputs.TraceSwitch.TraceVerbose)
			{
				Inputs.SAInputOutputs.SameAsCurrentSystem();
			}

			// Per-element values come from ParamList, while routing, LO, preamp, reference and
			// trigger outputs come from the shared Inputs. Each request measures one point at zero
			// span and repeats.
			req.CenterFrequency = ParamList[index].Freq;
			req.DataAmount = 1;
			req.DataOffset = 0;
			req.DCCoupled = Inputs.SAInputOutputs.DCCoupled;
			req.DetectorMode1 = PhysicsTypeRules.ToPhysics(ParamList[index].Detector1);
			req.DetectorMode2 = PhysicsTypeRules.ToPhysics(ParamList[index].Detector2);

			req.ElecAttBypass = Inputs.BypassElecAttenuation;
			req.ElecAttenuation = ParamList[index].ElecAtten;
			req.LOMode = Inputs.LoMode;
			req.NumDetectors = ParamList[index].NumOfDetectors;
			req.MechAttenuation = ParamList[index].MechAtten;
			req.ParkLO = Inputs.ParkLOMode;
			req.ParkLOFrequency = Inputs.ParkLOFrequency;
			req.ParkPreselector = Inputs.ParkPreselector;
			req.PreSelectorOffset = ParamList[index].PreselectorAdjust;
			req.Repeat = true;
			req.ResolutionBW = ParamList[index].Rbw;
			req.ResourceHandle = Inputs.SAInputOutputs.ResolveResourceHandles(Inputs.ResourceLock);
			req.RBWType = PhysicsTypeRules.ToPhysics(ParamList[index].RBWType);
			req.MixerSetup.DeepCopy(((SAInputOutputPropertiesBase)(SAInputOutputProperties)(object)Inputs.SAInputOutputs).MixerSetup);

			req.SignalInput = PhysicsTypeRules.ToPhysics(Inputs.SAInputOutputs.RFSignalInput, Inputs.SAInputOutputs.RFInputPort);
			req.FrequencyReferenceSource = PhysicsTypeRules.ToPhysics(Inputs.SAInputOutputs.FrequencyReferenceSource);
			req.ExternalReferenceFrequency = Inputs.SAInputOutputs.ExternalReferenceFrequency;
			req.ExternalReferenceLockBWType = PhysicsTypeRules.ToPhysics(Inputs.SAInputOutputs.ExternalReferenceFreqLockBW);
			req.Span = 0;
			req.SweepTime = ParamList[index].SweepTime;
			req.UpdateInterval = Inputs.UpdateInterval;
			req.PreAmpMode = Inputs.PreampMode;
			req.UsePreSelector = Inputs.UsePreselector;
			req.VideoBW1 = ParamList[index].Vbw;
			req.VBWAverageType1 = PhysicsTypeRules.ToPhysics(ParamList[index].AvgType1);
			req.VBWAverageType2 = PhysicsTypeRules.ToPhysics(ParamList[index].AvgType2);
			req.StripChartMode = Inputs.StripChartMode;
			req.EMIDetInitialSettlingMode = Inputs.EMIDetInitialSettlingMode;
			req.CustomUserPortEnabled = true;
			req.IOBCustomOutput = Inputs.IobCustomOutput;
			req.UserPort1Direction = Inputs.UserPort1Direction;
			req.TriggerSource = PhysicsTypeRules.ToPhysics(ParamList[index].TrigSource, ParamList[index].PxiBackplaneTrigInLine);
			req.TriggerSlope = PhysicsTypeRules.ToPhysics(ParamList[index].TrigSlope);
			req.TriggerDelay = ParamList[index].TrigDelay;
			req.TriggerDelayMode = Inputs.TriggerDelayState;
			req.TriggerLevel = ParamList[index].TrigLevel;
			// Holdoff mode is on when the element's holdoff is at least 1E-12: 0 gives off, 0.001
			// gives on.
			req.TriggerHoldoffMode = !(ParamList[index].TrigHoldOff < zilch);
			req.TriggerHoldoff = ParamList[index].TrigHoldOff;

			req.TriggerGlitchMaskLow = ParamList[index].TrigGlitchMaskLow;
			req.TriggerGlitchMaskHigh = ParamList[index].TrigGlitchMaskHigh;
			req.Trigger1Output = PhysicsTypeRules.ToPhysics(Inputs.SAInputOutputs.Trigger1Out);
			req.Trigger1OutputPolarity = PhysicsTypeRules.ToPhysicsTrigOut(Inputs.SAInputOutputs.Trigger1OutPolarity);
			req.Trigger2Output = PhysicsTypeRules.ToPhysics(Inputs.SAInputOutputs.Trigger2Out);
			req.Trigger2OutputPolarity = PhysicsTypeRules.ToPhysicsTrigOut(Inputs.SAInputOutputs.Trigger2OutPolarity);
			req.PxiTriggerOutput = PhysicsTypeRules.ToPhysics(Inputs.SAInputOutputs.PxiAnaTriggerOut);    // PR2441193
			req.PxiTriggerOutputPolarity = PhysicsTypeRules.ToPhysicsTrigOut(Inputs.SAInputOutputs.PxiAnaTriggerOutPolarity);
			req.PxiTriggerOutputIndex = Inputs.SAInputOutputs.PxiAnaTriggerOutLine;

			// Both simulated sources use the internal location with black simulation; direct and
			// all other types use Hads.
			switch ( Inputs.DataSourceType )
			{
				case SweepSpec.DataSourceType.HadsSimulated:	
					req.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Internal;
					req.DataSourceSimulationType = SimulationType.Black;
					break;
				case SweepSpec.DataSourceType.HadsDirect:		
					req.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Hads;
					break;
				case SweepSpec.DataSourceType.InternalSimulated:	
					req.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Internal;
					req.DataSourceSimulationType = SimulationType.Black;
					break;
				default:
					req.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Hads;
					break;
			}
		}

		/// <summary>
		/// Restarts the index and result buffer. In batch mode, it rebuilds the request list only
		/// when its count differs from the list length, then refills every request with current
		/// settings. In normal mode, base.Setup runs per element on the worker thread instead.
		/// </summary>
		public override void Setup()
		{
			m_currentIndex = 0;

			SetUpResultBuffer();
			if ( m_batchMode && m_physics != null )
			{
				if ( m_reqList.Count != m_listLength )
				{
					// Dispose the rest requests in preview batch mode
					for (int i=0;i<m_reqList.Count;i++)
					{
						SweptBucketsRequest req = m_reqList[i] as SweptBucketsRequest;
						// Detaching stops discarded requests from writing into m_result.
						req.Complete -= m_complete;
					}
					m_reqList.RemoveRange( 0, m_reqList.Count );

					for (int i=0;i<m_listLength;i++)
					{
						SweptBucketsRequest req = (SweptBucketsRequest)m_physics.ConstructRequest( "SweptBuckets" );
						req.Complete += m_complete;
						m_reqList.Add( req );
					}
				}

				for (int i=0;i<m_listLength;i++)
				{
					SweptBucketsRequest req = m_reqList[i] as SweptBucketsRequest;
					SetupParameterInPhysics( i, req );
				}
				m_batchRequest.Requests = m_reqList;
			}
		}

		/// <summary>
		/// Releases the worker thread, resets the index, clears m_abort so the next batch's results
		/// are stored, and raises ListAborted.
		/// </summary>
		private void BatchAbortCompleted(object sender, object args )
		{
			Agilent.Physics.PhysicsResultEventArgs resultArgs = (Agilent.Physics.PhysicsResultEventArgs)args;
			m_batchEvent.Set();
			m_currentIndex = 0;
			m_abort = false;
			if ( ListAborted!=null )
			{
				ListAborted(this, null);
			}
		}

		/// <summary>
		/// Releases the worker thread and rewinds the index; m_bufferIndex is left as is until
		/// Setup resets it.
		/// </summary>
		public void BatchCompleted(object sender, object args)
		{
			Agilent.Physics.Batch.CompleteEventArgs completeArgs = (Agilent.Physics.Batch.CompleteEventArgs)args;
			m_batchEvent.Set();
			m_currentIndex = 0;

			if (ListCompleted != null)
			{
				ListCompleted(this, null);
			}
		}

		/// <summary>
		/// Only signals the worker thread and returns at once; the measurement runs on that thread.
		/// </summary>
		public override void Execute()
		{
			m_executeListSweep.Set();
		}

		/// <summary>
		/// Reset after WaitOne makes each signal run one step: one element in normal mode, or the
		/// whole list in batch mode, where the thread blocks until completion or abort. The second
		/// m_runListSweep check lets Dispose's signal end the loop without measuring.
		/// </summary>
		protected void ListSweepExecute()
		{
			while(m_runListSweep)
			{
				m_executeListSweep.WaitOne();
				m_executeListSweep.Reset();
				if(m_runListSweep)
				{
					if ( m_batchMode==false )
					{
						if(ParamList.Length > 0)
						{
							if(ParamList[CurrentIndex].PreselectorCenter)
							{
								m_listPreselectorEventArgs.CenterFrequency = ParamList[CurrentIndex].Freq;
								ListRunPreselectorCenter(this, m_listPreselectorEventArgs);
							}
						}

						SetUpElement();
						base.Setup();
						base.Execute();
					}
					else
					{
						m_batchRequest.Process(false);
						m_batchEvent.WaitOne();
					}
				}
			}
		}

		/// <summary>
		/// Runs once per completed SweptBuckets request. It stores the first point of Data1, plus
		/// Data2 when the element has more than one detector, and advances both indexes under the
		/// lock. The detector count is read at m_currentIndex, so completions are taken to arrive
		/// in list order.
		/// </summary>
		private void PhysicsComplete(object sender, object args)
		{
			Agilent.SAPhysics.SweptBuckets.CompleteEventArgs completeArgs = (Agilent.SAPhysics.SweptBuckets.CompleteEventArgs)args;

			if ( m_abort )
			{
				return;
			}

			lock(this)
			{
				m_result[m_bufferIndex] = completeArgs.Data1[0];
				m_bufferIndex++;

				if ( m_paramList[m_currentIndex].NumOfDetectors>1 )
				{
					m_result[m_bufferIndex] = completeArgs.Data2[0];
					m_bufferIndex++;
				}
				m_currentIndex++;
			}
		}

		/// <summary>
		/// In batch mode, ListAborted comes later from BatchAbortCompleted. Values already stored
		/// stay in m_result.
		/// </summary>
		public override void Abort()
		{
			if ( m_batchMode )
			{
				m_abort = true;
				m_batchRequest.Abort();
			}
			else
			{
				base.Abort ();
			}

			m_currentIndex = 0;
			m_bufferIndex = 0;
		}

		/// <summary>
		/// Ignored in batch mode. Example with three elements and bus triggers F,F,T: after element
		/// 0 the index goes to 1 and runs at once; after element 1 it goes to 2 and waits for
		/// Execute; after element 2 it wraps to 0 and ListCompleted is raised.
		/// </summary>
		private void ElementCompleted(object sender, EventArgs e)
		{
			if ( m_batchMode == true )
			{
				return;
			}

			lock(this)
			{
				if (m_listLength > 0)
				{
					// store result
					m_result[m_bufferIndex] = Data[0].Y[0];
					m_bufferIndex++;

					if (m_paramList[m_currentIndex].NumOfDetectors > 1)
					{
						m_result[m_bufferIndex] = Data[1].Y[0];
						m_bufferIndex++;
					}
				}

				if (m_currentIndex < m_listLength - 1)
				{
					m_currentIndex++;

					// check if current index has bus trigger
					if (!m_isBusTrig[m_currentIndex])
					{
						// no bus trigger, call engine again
						Execute();
					}
				}
				else
				{
					m_currentIndex = 0;
					m_bufferIndex = 0;
				}
			}

			// Index 0 here means the list just wrapped, so a one-element list completes on every
			// measurement.
			if (m_currentIndex == 0)
			{
				if (ListCompleted != null)
				{
					ListCompleted(this, null);
				}
			}
		}

		/// <summary>
		/// Clears the loop flag before waking the thread, so it exits instead of measuring.
		/// </summary>
		public override void Dispose()
		{
			m_runListSweep = false;
			m_executeListSweep.Set();

			base.Dispose();
		}
	}
}
