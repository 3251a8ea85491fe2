/*
 * Binds a BBIQ physics request to the IQ acquisition buffer. Shim delegates for Complete and
 * AbortComplete are created, attached and detached around the request, and at most two float
 * buffers are allocated. SetupClientSideBuffer records the request's original format; with
 * client-side buffering on, it switches the request to PsbFloat and registers the buffer's float
 * array, sized from receiver A's block size and block count. On completion,
 * CopyCompleteDataFromPhysics restores the original format, then fills, resizes or empties the
 * receiver A data; receiver B output only triggers an assertion. IsAcqSuccessful fails an
 * acquisition when receiver A is enabled and reports ADC over-range.
 */
using System;
using Agilent.Common.MemoryManager;
using Agilent.SA.MacUtilities;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.BBIQ;


namespace Agilent.SA.MAC
{
	/// <summary>
	/// Class that holds IQ data and related acquisition data for BBIQ.
	/// </summary>
	public class BbIQAcqBuffer : IQAcqBuffer
	{
		/// <summary>
		/// Kept in fields so that DisconnectEvents removes exactly the delegates that ConnectEvents
		/// added.
		/// </summary>
		private CompleteEventHandler _completeDelegate;
		private Agilent.Physics.AbortCompleteEventHandler _abortCompleteDelegate;

		/// <summary>
		/// Standard class with standard attributes.
		/// </summary>
		/// <param name="physicsReq"></param>
		public BbIQAcqBuffer(BBIQRequest physicsReq) : base(physicsReq)
		{
		}

#	region Methods that assume _physicsRequest
		protected override void CreateEvents()
		{
			base.CreateEvents();
			_completeDelegate = EventShim.Create(OnAcqComplete);
			_abortCompleteDelegate = Agilent.Physics.PhysicsResultShim.Create(OnAbortComplete);
		}

		protected override void ConnectEvents()
		{
			base.ConnectEvents();
			// The casts assume the attached request is a BBIQRequest.
			if (_physicsRequest != null)
			{
                ((BBIQRequest)_physicsRequest).Complete += _completeDelegate;
                ((Agilent.Physics.PhysicsRequest)(BBIQRequest)_physicsRequest).AbortComplete += _abortCompleteDelegate;
			}
		}

		protected override void DisconnectEvents()
		{
			if (_physicsRequest != null)
			{
                ((BBIQRequest)_physicsRequest).Complete -= _completeDelegate;
                ((Agilent.Physics.PhysicsRequest)(BBIQRequest)_physicsRequest).AbortComplete -= _abortCompleteDelegate;
			}
			base.DisconnectEvents();
		}
#	endregion Methods that assume _physicsRequest

		protected override AcqBufferEventArgs CreateBuffer()
		{
			// Two buffers at most, indexed 0 and 1; further calls assert and return null.
			if (_buffers.Count >= 2)
			{
				AssertUtil.DebugAssert("BbIQAcqBuffer.CreateBuffer()", false, String.Format("We have already created two buffers for this AcqBuffer object. Don't create anymore. (_buffers.Count={0}, _freeBuffers.Count={1})", _buffers.Count, _freeBuffers.Count));
				return null;
			}
			var newBuf = new BbIQAcqBufferEventArgs(this._arrManObserver, this._maxAcqPoints, this._buffers.Count);
			newBuf.Allocate();
			return newBuf;
		}

		protected override void SetupClientSideBuffer(Agilent.Physics.PhysicsRequest req)
		{
			base.SetupClientSideBuffer(req);
			var buff = _physicsFillingBuffer as BbIQAcqBufferEventArgs;
			buff.Clear();
			var rqBbIQReq = req as BBIQRequest;
			rqBbIQReq.PhysicsParameters.DataMarshallingObject = new Agilent.SAPhysics.DataMarshalling.DataMarshallingObject();
			ArraySegmentEx<float> dataFloat = null;

			// Float records the original format. PsbFloat means an earlier setup already switched
			// the request, so whatever original was stored before is kept without a check. Other
			// formats assert and return.
			switch (rqBbIQReq.DataFormat)
			{
				case DataFormat.Float:
					buff._originalDataFormat = rqBbIQReq.DataFormat;
                    break;
				case DataFormat.PsbFloat:
					break;

				default:
					AssertUtil.DebugAssert("BbIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + rqBbIQReq.DataFormat + ") was given.");
					return;
			}

			switch (buff._originalDataFormat)
			{
				case DataFormat.Float:
					dataFloat = buff.DataFloat;
					{
						// Grown to full capacity before it may be registered as the client-side
						// buffer.
						dataFloat.Resize(dataFloat.MaxLength);
					}
					break;
				default:
					AssertUtil.DebugAssert("BbIQAcqBuffer.SetupClientSideBuffer()", false, "Unsupported DataFormat(" + buff._originalDataFormat + ") is stored in buff._originalDataFormat.");
					return;
			}

			if (AcqBufferBase.EnableClientSideBuffering)
			{
				// Client-side buffering uses Psb Float.
				rqBbIQReq.DataFormat = DataFormat.PsbFloat;
				// The size is 2 * BlockSize[0] * BlocksPerCapture[0] floats, so 1024-point blocks
				// with 4 per capture give 8192 floats. Only index 0, the receiver A channel, is
				// sized.
				var dataBuff = new Agilent.SAPhysics.DataMarshalling.ClientSideBuffer(dataFloat, 2 * rqBbIQReq.BlockSize[0] * rqBbIQReq.BlocksPerCapture[0]);
				rqBbIQReq.PhysicsParameters.DataMarshallingObject.AddBuffer(dataBuff);
			}
		}

		protected override void CopyCompleteDataFromPhysics(Agilent.Physics.PhysicsResultEventArgs physicsArgs)
		{
			var buff = _physicsFillingBuffer as BbIQAcqBufferEventArgs;
			if (buff == null)
			{
				AssertUtil.DebugAssert("BbIQAcqBuffer.CopyCompleteDataFromPhysics()", false, "_physicsFillingBuffer is null");
				return;
			}
			var atts = (CompleteEventArgs)physicsArgs;
			// The args are stored as Attributes before any early return, so IsAcqSuccessful can
			// read ADCOverRange even for deep captures.
			buff.Attributes = atts;

			((BBIQRequest)this._physicsRequest).DataFormat = buff._originalDataFormat;
			// Restores the format that setup replaced with PsbFloat; deep-capture requests then
			// leave the float array as it was.
			buff.DataFormat = buff._originalDataFormat;

			if (((BBIQRequest)this._physicsRequest).DeepCapture) return;

			// A disabled receiver A leaves an empty array. Otherwise, client-side buffering only
			// sets the length to AcquisitionPoints[0] * 2, while the copy path takes the channel A
			// floats from the args or empties the array when there are none.
			if (((BBIQRequest)this._physicsRequest).InputMode[0] != InputModeEnum.Disable)
			{
				if (AcqBufferBase.EnableClientSideBuffering)
				{
					if (buff.DataFormat == DataFormat.Float)
					{
						buff.DataFloat.Resize(buff.Attributes.AcquisitionPoints[0] * 2);
					}
					else
					{
						AssertUtil.DebugAssert("BbIQAcqBuffer.CopyCompleteDataFromPhysics: CSB", false, "buff.DataFormat(" + buff.DataFormat + ") is not supported.");
					}
				}
				else
				{
					if (buff.DataFormat == DataFormat.Float)
					{
						if (atts.ReceiverDataChAFloat != null && atts.ReceiverDataChAFloat.Length > 0)
						{
							buff.DataFloat.CopyFrom(atts.ReceiverDataChAFloat, 0, 0, atts.AcquisitionPoints[0] * 2, true);
						}
						else
						{
							buff.DataFloat.Resize(0);
						}
					}
					else
					{
						AssertUtil.DebugAssert("BbIQAcqBuffer.CopyCompleteDataFromPhysics: PSB", false, "buff.DataFormat(" + buff.DataFormat + ") is not supported.");
					}
				}
			}
			else
			{
				buff.DataFloat.Resize(0);
			}

			var bbIQReq = (BBIQRequest)this._physicsRequest;
			// Receiver B data is never copied; when receiver B is enabled with nonzero sizes and
			// points, this asserts.
			if (bbIQReq.InputMode[1] != InputModeEnum.Disable && bbIQReq.BlockSize[1] > 0 && bbIQReq.BlocksPerCapture[1] > 0 && atts.AcquisitionPoints[1] > 0)
			{
				AssertUtil.DebugAssert("BbIQAcqBuffer.CopyCompleteDataFromPhysics()", false, "Client-side buffering does not support receiver B output yet.");
			}
		}

		protected override bool IsAcqSuccessful(AcqBufferEventArgs buffer)
		{
			bool isSuccessful = true;
			var data = (BbIQAcqBufferEventArgs)buffer;
			// Checks over-range only for enabled receiver A; a disabled receiver A always counts
			// as success.
			if (((BBIQRequest)this._physicsRequest).InputMode[0] != InputModeEnum.Disable)
			{
				if (data.Attributes.ADCOverRange[0])
					isSuccessful = false;
			}
			return isSuccessful;
		}

		public class BbIQAcqBufferEventArgs : IQAcqBufferEventArgs
		{
			/// <summary>
			/// This value is used to store original DataFormat. Becuause BBIQRequest does not supportUSHORT, this object needs to store the original.
			/// </summary>
			internal DataFormat _originalDataFormat;

			internal BbIQAcqBufferEventArgs(ArrayManagerObserver parentArrManObserver, int maxAcqPoints, int bufferIndex) : base(parentArrManObserver, maxAcqPoints, bufferIndex)
			{
			}

			/// <summary>
			/// The complete args from the last CopyCompleteDataFromPhysics call; they index per
			/// receiver, with 0 for A and 1 for B.
			/// </summary>
			public CompleteEventArgs Attributes { get; internal set; }
            /// <summary>
            /// DataFormat. BBIQ skips to check already generated data, so the object should be in a scope that all of ApdAcqBuffer instances can available.
            /// That's why this is exposed.
            /// </summary>
            public DataFormat DataFormat { get; internal set; }
		}
	}
}
