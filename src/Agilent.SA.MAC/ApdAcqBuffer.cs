/*
 * Adapts an APD physics request to the IQ acquisition buffer. It creates shim delegates for the
 * request's events, attaches and detaches them around the request, and allocates at most two float
 * buffers of ApdAcqBufferEventArgs. Before a run, SetupClientSideBuffer sizes the filling buffer
 * and records its original format; with client-side buffering on, it also hands the buffer's float
 * array to the request and switches the request to PsbFloat. Each new-persistence-data event
 * restores the original format, copies or resizes the data, forwards the result properties and
 * serialized args to the event notifier, and raises a new-data event. In playback, a completion
 * notice with the matching request ID refills the buffer from the notifier's raw data and raises
 * the complete event.
 */
using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.InstConfInterfaces;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MacUtilities;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.Apd;



namespace Agilent.SA.MAC
{
	/// <summary>
	/// Buffers hold float data with two floats per acquisition point, so every length below is
	/// AcquisitionPoints * 2.
	/// </summary>
	public class ApdAcqBuffer : IQAcqBuffer
	{
		/// <summary>
		/// Shim delegates built once in CreateEvents and kept in fields, so DisconnectEvents
		/// removes the same instances that ConnectEvents added.
		/// </summary>
		private CompleteEventHandler _completeDelegate;
		private NewPersistenceDataEventHandler _newPersistentDataDelegate;
		private Agilent.Physics.AbortCompleteEventHandler _abortCompleteDelegate;
		private Agilent.Physics.WaitForTriggerEventHandler _waitForTriggerDeletgate;
		private Agilent.Physics.WaitingToArmTriggerEventHandler _waitToArmTriggerDeletgate;

		public ApdAcqBuffer(ApdRequest physicsReq) : base(physicsReq)
		{

		}

		#region Methods that assume _physicsRequest
		protected override void CreateEvents()
		{
			base.CreateEvents();
			_completeDelegate = EventShim.Create(OnAcqComplete);
			_newPersistentDataDelegate = EventShim.Create(OnAcqNewPersistentData);
			_abortCompleteDelegate = Agilent.Physics.PhysicsResultShim.Create(OnAbortComplete);

			_waitForTriggerDeletgate		= Agilent.Physics.PhysicsResultShim.Create(OnWaitForTrigger);
			_waitToArmTriggerDeletgate	= Agilent.Physics.PhysicsResultShim.Create(OnWaitingToArmTrigger);
		}

		protected override void ConnectEvents()
		{
			base.ConnectEvents();
			// Handlers are wired only when a request is attached; the casts assume that request is
			// an ApdRequest and throw otherwise.
			if (this._physicsRequest != null)
			{
                ((ApdRequest)this._physicsRequest).NewPersistenceData += _newPersistentDataDelegate;
                ((Agilent.Physics.PhysicsRequest)(ApdRequest)this._physicsRequest).AbortComplete += _abortCompleteDelegate;

				((Agilent.Physics.PhysicsRequest)(ApdRequest)this._physicsRequest).WaitForTrigger += _waitForTriggerDeletgate;
			}
		}

		protected override void DisconnectEvents()
		{
			if (this._physicsRequest != null)
			{
                ((ApdRequest)this._physicsRequest).NewPersistenceData -= _newPersistentDataDelegate;
                ((Agilent.Physics.PhysicsRequest)(ApdRequest)this._physicsRequest).AbortComplete -= _abortCompleteDelegate;

				((Agilent.Physics.PhysicsRequest)(ApdRequest)this._physicsRequest).WaitForTrigger -= _waitForTriggerDeletgate;
			}
			// This class detaches its own handlers before the base class detaches its handlers,
			// the reverse of the order in ConnectEvents.
			base.DisconnectEvents();
		}
		#endregion Methods that assume _physicsRequest

		protected override AcqBufferEventArgs CreateBuffer()
		{
			// Caps the pool at two buffers; a third call asserts in debug builds and returns null
			// instead of a buffer.
			if (_buffers.Count >= 2)
			{
				AssertUtil.DebugAssert("ApdAcqBuffer.CreateBuffer()", false, String.Format("We have already created two buffers for this AcqBuffer object. Don't create anymore. (_buffers.Count={0}, _freeBuffers.Count={1})", _buffers.Count, _freeBuffers.Count));
				return null;
			}
			// The index is the current pool count, so the first buffer gets 0 and the second gets
			// 1; Allocate runs before the buffer is returned to the base class.
			var newBuf = new ApdAcqBufferEventArgs(this._arrManObserver, this._maxAcqPoints, this._buffers.Count);
			newBuf.Allocate();
			return newBuf;
		}

		protected void OnAcqNewPersistentData(object sender, object args)
		{
			var physicsArgs = (NewPersistenceDataEventArgs)args;

			// The partial data is copied into the filling buffer first, so the notifier and the
			// new-data listeners both see the current result.
			CopyPartialDataFromPhysics(physicsArgs);

			var physicsResultArgsTable = new Dictionary<string, object>();
			// Reflects over the public properties of the args, skips null values and stores the
			// rest as their ToString text keyed by property name.
			var physicsResultArgs = physicsArgs.GetType().GetProperties();
			foreach (var physicsResultArg in physicsResultArgs)
			{
				var arg = physicsResultArg.GetValue(physicsArgs, null);
				if (arg != null)
				{
					physicsResultArgsTable.Add(physicsResultArg.Name, physicsResultArg.GetValue(physicsArgs, null).ToString());
				}
			}

			using (var ms = new System.IO.MemoryStream())
			{
				// The whole args object is also binary-serialized, so its runtime type must be
				// serializable or Serialize throws.
				var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				bf.Serialize(ms, physicsArgs);
				var fillingBuffer = (ApdAcqBufferEventArgs)_physicsFillingBuffer;
				// Only float data goes to the notifier, with AcquisitionPoints * 2 floats; for
				// example, 1000 points give 2000 floats.
				if (fillingBuffer.DataFormat == DataFormat.Float)
				{
                    _instEventNotifier.SendPhysicsInformation("Apd AcqBuffer", physicsResultArgsTable,
                        PhysicsState.Running, ms.ToArray(), fillingBuffer.DataFloat, physicsArgs.AcquisitionPoints * 2);
				}
				else
				{
					// Other formats assert and skip the notifier, but the new-data event below is
					// still raised.
					AssertUtil.DebugAssert("ApdAcqBuffer.OnNewPersistentData", false, "DataFormat(" + fillingBuffer.DataFormat + ") is not supported.");
				}
			}
			RaiseNewDataEvent(sender, _physicsFillingBuffer);
		}

		/// <summary>
		/// Raised when the queued triggers are to be executed (meaning that the HW is being re armed). 
		/// Remote clients can use the event to cue generation of the next trigger as well, or for example, to 
		/// upload new data to AWG (so that it is loaded into HW by the timeHW is re armed. 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		protected virtual void OnWaitForTrigger(object sender, object args)
		{

		}
		/// <summary>
		/// Raised when hw reaches trigger holdoff. 
		/// Remote clients can use the event to cue generation of the next trigger as well
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		protected virtual void OnWaitingToArmTrigger(object sender, object args)
		{

		}

		protected override void InstEventNotifier_SendPhysicsComplete(object sender, PhysicsCompleteEventArgs e)
		{
			// Acts only during playback, and only for the notice whose ID matches the playback
			// request; every other completion is ignored here.
			if (_isPlayback == false || _playbackRequestId != e.ID) return;
			TakeBufferFromClient();
			// Calls the base version directly because this class's override casts its argument and
			// dereferences the result, which would fail on null.
			base.SetupClientSideBuffer(null);
			_physicsFillingBuffer.Clear();
			// The result table is turned back into CompleteEventArgs and copied only after the
			// filling buffer is cleared, so no values from an earlier run remain.
			var physicsArgs = _instEventNotifier.CreatePhysicsCompleteArgs<CompleteEventArgs>(e.ResultArgsTable);
			CopyCompleteDataFromPhysics(physicsArgs);
			var buffer = _physicsFillingBuffer as ApdAcqBufferEventArgs;
			// Raw samples are written straight into the buffer's float array; only a float result
			// sets both format fields to Float, and other types assert and leave the formats
			// unchanged.
			var dType = _instEventNotifier.FillRawData(buffer.DataFloat);
			if (dType == RawDataType.RawDataFloat)
			{
				buffer._originalDataFormat = DataFormat.Float;
				buffer.DataFormat = DataFormat.Float;
			}
			else
			{
				AssertUtil.DebugAssert("ApdAcqBuffer.InstEventNotifier_SendPhysicsComplete", false, "dtype(" + dType + ") is not supported");
			}
			// Swaps the filled buffer to the client before raising the event, so the event carries
			// the client-side buffer.
			GiveFilledBufferToClient();
			RaiseCompleteEvent(sender, _clientProcessingBuffer);
		}

		/// <summary>
		/// Prepares the filling buffer and the request before an acquisition, attaching a fresh
		/// DataMarshallingObject to the request on each call.
		/// </summary>
		protected override void SetupClientSideBuffer(Agilent.Physics.PhysicsRequest req)
		{
			base.SetupClientSideBuffer(req);
			var buff = _physicsFillingBuffer as ApdAcqBufferEventArgs;
			buff.Clear();
			var apdReq = req as ApdRequest;
			apdReq.PhysicsParameters.DataMarshallingObject = new Agilent.SAPhysics.DataMarshalling.DataMarshallingObject();
			ArraySegmentEx<float> dataFloat = null;

			// A Float request records Float as the original format. A PsbFloat request was already
			// switched by an earlier setup, so the stored original is kept and only asserted. Any
			// other format asserts and returns before the array is resized.
			switch (apdReq.DataFormat)
			{
				case DataFormat.Float:
					buff._originalDataFormat = apdReq.DataFormat;
					break;
				case DataFormat.PsbFloat:
					//Nothing to allocate. BbIQ defines Psb for debuggability purpose. 
					AssertUtil.DebugAssert("ApdAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat + ") should be Float (A)");
					break;
				default:
					AssertUtil.DebugAssert("ApdAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + apdReq.DataFormat + ") was given.");
					return;
			}
			AssertUtil.DebugAssert("ApdAcqBuffer.SetupClientSideBuffer()", buff._originalDataFormat == DataFormat.Float, "buff._originalDataFormat(" + buff._originalDataFormat + ") should be Float (B)");
			switch (buff._originalDataFormat)
			{
				case DataFormat.Float:
					// The float array is grown to its full MaxLength so that whatever writes into
					// it has the whole capacity.
					dataFloat = buff.DataFloat;
					{
						dataFloat.Resize(dataFloat.MaxLength);
					}
					break;
				default:
					AssertUtil.DebugAssert("ApdAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + buff._originalDataFormat + ") is stored in buff._originalDataFormat.");
					return;
			}

			// With client-side buffering on, the request is switched to PsbFloat and the array is
			// registered for 2 * AcquisitionPoints floats (500 points give 1000).
			// CopyPartialDataFromPhysics later puts the original format back on the request.
			if (AcqBufferBase.EnableClientSideBuffering)
			{
				//ApdRequest currently supports only Float and Psb Float. 
				apdReq.DataFormat = DataFormat.PsbFloat;
				var dataBuff = new Agilent.SAPhysics.DataMarshalling.ClientSideBuffer(dataFloat, 2 * apdReq.AcquisitionPoints);
				apdReq.PhysicsParameters.DataMarshallingObject.AddBuffer(dataBuff);
			}
		}

		/// <summary>
		/// Copy partial data from apdRequest. Also, sets buff.DataFormat
		/// </summary>
		/// <param name="physicsArgs"></param>
		protected void CopyPartialDataFromPhysics(PhysicsResultEventArgs physicsArgs)
		{
			// A filling buffer of another type or a null buffer asserts and returns without
			// touching the request.
			var buff = _physicsFillingBuffer as ApdAcqBufferEventArgs;
			if (buff == null)
			{
				AssertUtil.DebugAssert("ApdAcqBuffer.CopyNewPersistenceDataFromPhysics()", false, "_physicsFillingBuffer is null");
				return;
			}
			var apdOutputs = (NewPersistenceDataEventArgs)physicsArgs;
			// These args become the buffer's Attributes, which GetPhysicsData later reads for its
			// length.
			buff.Attributes = apdOutputs;

			((ApdRequest)this._physicsRequest).DataFormat = buff._originalDataFormat;
			// Undoes the PsbFloat switch made in SetupClientSideBuffer on both the request and the
			// buffer; deep-capture requests then stop with no data copied or resized.
			buff.DataFormat = buff._originalDataFormat;

			if (((ApdRequest)this._physicsRequest).DeepCapture) return;

			GetPhysicsPartialData(buff, apdOutputs);
		}
		protected virtual void GetPhysicsPartialData(ApdAcqBufferEventArgs buff, NewPersistenceDataEventArgs apdOutputs)
		{
			// With client-side buffering, the array was registered with the request during setup,
			// so only its length is set here; without it, data is copied from the args, or the
			// array is emptied when the args carry no data.
			if (AcqBufferBase.EnableClientSideBuffering)
			{
				if (buff.DataFormat == DataFormat.Float)
				{
					buff.DataFloat.Resize(buff.Attributes.AcquisitionPoints * 2);
				}
				else
				{
					AssertUtil.DebugAssert("ApdAcqBuffer.CopyPartialDataFromPhysics: CSB", false, "buff.DataFormat(" + buff.DataFormat + ") is not supported.");
				}
			}
			else
			{
				if (buff.DataFormat == DataFormat.Float)
				{
					if (apdOutputs.Data != null && apdOutputs.Data.Length > 0)
					{
						buff.DataFloat.CopyFrom(apdOutputs.Data, 0, 0, apdOutputs.AcquisitionPoints * 2, true);
					}
					else
					{
						buff.DataFloat.Resize(0);
					}
				}
				else
				{
					AssertUtil.DebugAssert("ApdAcqBuffer.CopyPartialDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat + ") is not supported.");
				}
			}
		}

		protected override void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs)
		{
			// Unlike the partial path, this does not update Attributes or DataFormat, so both keep
			// the values set by the last persistence-data event or by playback.
			GetPhysicsData(_physicsFillingBuffer as ApdAcqBufferEventArgs, (CompleteEventArgs)physicsArgs);
		}

		/// <summary>
		/// Copy complete data from apdRequest into the buffer.
		/// </summary>
		/// <param name="buff"></param>
		/// <param name="apdOutputs"></param>
		protected virtual void GetPhysicsData(ApdAcqBufferEventArgs buff, CompleteEventArgs apdOutputs)
		{
			// In the client-side branch the length comes from buff.Attributes, which are the last
			// persistence-data args. In the copy branch it comes from AcquisitionPoints on the
			// complete args.
			if (AcqBufferBase.EnableClientSideBuffering)
			{
				if (buff.DataFormat == DataFormat.Float)
				{
					buff.DataFloat.Resize(buff.Attributes.AcquisitionPoints * 2);
				}
				else
				{
					AssertUtil.DebugAssert("ApdAcqBuffer.CopyCompleteDataFromPhysics: CSB", false, "buff.DataFormat(" + buff.DataFormat + ") is not supported.");
				}
			}
			else
			{
				if (buff.DataFormat == DataFormat.Float)
				{
					if (apdOutputs.DataFloat != null && apdOutputs.DataFloat.Length > 0)
					{
						buff.DataFloat.CopyFrom(apdOutputs.DataFloat, 0, 0, apdOutputs.AcquisitionPoints * 2, true);
					}
					else
					{
						buff.DataFloat.Resize(0);
					}
				}
				else
				{
					AssertUtil.DebugAssert("ApdAcqBuffer.CopyCompleteDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat + ") is not supported.");
				}
			}
		}

		protected override bool IsAcqSuccessful(AcqBufferEventArgs buffer)
		{
			// Reports success for every buffer; the cast throws InvalidCastException when it is
			// given a buffer of another type.
			bool isSuccessful = true;
			var data = (ApdAcqBufferEventArgs)buffer;
			return isSuccessful;
		}

		/// <summary>
		/// Buffer that holds APD data and its attributes.
		/// </summary>
		public class ApdAcqBufferEventArgs : IQAcqBufferEventArgs
		{
			/// <summary>
			/// This value is used to store original DataFormat. Becuause BBIQRequest does not supportUSHORT, this object needs to store the original.
			/// </summary>
			internal DataFormat _originalDataFormat = DataFormat.Float;

			/// <summary>
			/// The index passes through to the base class and tells the pool's two buffers apart.
			/// </summary>
			internal ApdAcqBufferEventArgs(ArrayManagerObserver parentArrManObserver, int maxAcqPoints, int bufferIndex) : base(parentArrManObserver, maxAcqPoints, bufferIndex)
			{
			}

			/// <summary>
			/// The last persistence-data args, set in CopyPartialDataFromPhysics and used to size
			/// data in GetPhysicsPartialData and GetPhysicsData.
			/// </summary>
			public NewPersistenceDataEventArgs Attributes { get; internal set; }
			/// <summary>
			/// DataFormat. BBIQ skips to check already generated data, so the object should be in a scope that all of ApdAcqBuffer instances can available.
			/// That's why this is exposed.
			/// </summary>
			public DataFormat DataFormat { get; internal set; }
		}
	}
}
