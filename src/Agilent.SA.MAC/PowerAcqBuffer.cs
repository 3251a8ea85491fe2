/*
 * Holds Power physics results in a single buffer of double arrays. Complete and AbortComplete
 * shims are attached to the request. Process, under _acqStateLock, reclaims the client buffer and,
 * only when idle, sets up client-side buffering, marks sweeping, assigns a request ID and starts
 * the request, then moves to single-shot state. OnAcqComplete, under the same lock, ignores
 * results whose ID does not match and clears the sweeping state. For a single shot it also returns
 * to idle, copies channel powers, spectrum and flags into the buffer, hands the buffer to the
 * client and raises the complete event.
 */
using System;
using System.Linq;

using Agilent.SA.Utils;
using Agilent.SA.Types;
using Agilent.SAPhysics.Power;
using Agilent.SAPhysics.DataMarshalling;

using Agilent.Physics;

namespace Agilent.SA.MAC
{
	/// <summary>
	/// Buffer for Power personality.
	/// </summary>
	public class PowerAcqBuffer : AcqBufferBase
	{
		/// <summary>
		/// The maxAcqPoints value the one-argument constructor passes to the base class.
		/// </summary>
		public const int DEF_ACQ_POINTS = 1001;

		/// <summary>
		/// Simple buffer class for the results of the Power physics.
		/// </summary>
		public class PowerBufferEventArgs : AcqBufferEventArgs
		{
			public double[] data;
			public double[] channelPower;

			/// <summary>
			/// The spectrum length after a copy, or 0 when the result had no spectrum, in which
			/// case data keeps its earlier contents.
			/// </summary>
			public int NumValidPoints;
			public bool ADCOverRange;
			public double ActualResolutionBW;

			/// <summary>
			/// Each buffer gets its own ArrayManagerObserver; channelPower stays null until a
			/// result with channels arrives.
			/// </summary>
			public PowerBufferEventArgs(int points)
				: base(new ArrayManagerObserver(), points)
			{
				data = new double[points];
				NumValidPoints = 0;
				ADCOverRange = false;
			}
			/// <summary>
			/// Does nothing, so values stay until the next copy overwrites them.
			/// </summary>
			internal override void Clear() {	}
		}

		private CompleteEventHandler _completeDelegate;
		private AbortCompleteEventHandler _abortCompleteDelegate;



		public PowerAcqBuffer(PowerRequest physicsReq) : this(physicsReq, DEF_ACQ_POINTS) {}

		/// <summary>
		/// The initial length of data in the buffer that CreateBuffer makes; it is separate from
		/// maxAcqPoints, and the copy step reallocates data whenever the spectrum length differs.
		/// </summary>
		private int _dataAmount = 821;

		public PowerAcqBuffer(PowerRequest physicsReq, int maxAcqPoints)
			: base(physicsReq, maxAcqPoints)
		{
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();

			_completeDelegate = EventShim1.Create(OnAcqComplete);
			_abortCompleteDelegate = PhysicsResultShim2.Create(OnAbortComplete);
		}

		protected override void ConnectEvents()
		{
			base.ConnectEvents();

			if (_physicsRequest != null)
			{
                ((PowerRequest)_physicsRequest).Complete += _completeDelegate;
                // AbortComplete is reached without a cast, while Complete needs the PowerRequest
                // cast.
                _physicsRequest.AbortComplete += _abortCompleteDelegate;
			}
		}

		protected override void DisconnectEvents()
		{
			if (_physicsRequest != null)
			{
                ((PowerRequest)_physicsRequest).Complete -= _completeDelegate;
                _physicsRequest.AbortComplete -= _abortCompleteDelegate;
			}

			base.DisconnectEvents();
		}

        /// <summary>
        /// Starts data acquisition.
        /// </summary>
        public override void Process()
        {
            AssertUtil.DebugAssert("PowerAcqBuffer.Process()", _physicsRequest != null, "_physicsRequest is null");

            if (ScpiDiagLogger.StatsDebugSwitch.TraceVerbose)
            {
                ScpiDiagLogger.SegmentStart(this, "Process");
            }
            // Marks a live run, so playback completion handling in the base class does not apply.
            _isPlayback = false;

            lock (_acqStateLock)
            {
                TraceOutput(this, "Process...");
                // The client's buffer is reclaimed even when the state is not Idle and no request
                // starts.
                TakeBufferFromClient();

                //Change the state only when hardware is ready
                if (_acqState == AcqStateType.Idle)
                {
                    // Start the physics request...
                    SetupClientSideBuffer(_physicsRequest);
                    SetSweepingState();
                    GenerateAndSetRequestId(_physicsRequest);
                    this.StartPhysicsRequest();

                    _acqState = AcqStateType.SingleShotAcqInProgress;
                }
            }
        }

		/// <summary>
		/// Handles the acquisition complete event. Supposed to be used as physics manager call back function.
		/// </summary>
		/// <param name="sender">sender of the event. Supposed to be physics manager.</param>
		/// <param name="args">args.. Supposed to be Agilent.Physics.PhysicsResultEventArgs</param>
		protected override void OnAcqComplete(object sender, object args)
		{
			lock (_acqStateLock)
			{
				PhysicsResultEventArgs physEventArgs = (PhysicsResultEventArgs)args;
				// The base handler runs before the ID check, so it also sees stale results that
				// are then dropped here.
				base.OnAcqComplete(sender, args);
				if (IsRequestIdValid(physEventArgs) == false)
				{
					return;
				}
				ResetSweepingState();

				// Only a single-shot run copies data; the state returns to Idle before the copy,
				// so the next Process can start a new request.
				if (_acqState == AcqStateType.SingleShotAcqInProgress)
				{
					_acqState = AcqStateType.Idle;
					CopyCompleteDataFromPhysics(physEventArgs);
					GiveFilledBufferToClient();
					RaiseCompleteEvent(sender, _clientProcessingBuffer);
				}
			}
		}

		protected override bool IsAcqSuccessful(AcqBufferEventArgs buffer)
		{
			// Reports success for every buffer; ADCOverRange is copied into the buffer but not
			// checked here.
			bool isSuccessful = true;
            PowerBufferEventArgs data = (PowerBufferEventArgs)buffer;

            return isSuccessful;
		}

		/// <summary>
		/// Copies completed data from physics. Must obtain a lock of _physicsFillingBuffer before call
		/// </summary>
		/// <param name="physicsArgs"></param>
		protected override void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs)
		{
			PowerBufferEventArgs buff = _physicsFillingBuffer as PowerBufferEventArgs;
			CompleteEventArgs pwrArgs = physicsArgs as CompleteEventArgs;

			if (pwrArgs.Channels != null)
			{
				// channelPower is reallocated only when the channel count changes, for example
				// from 3 to 5 channels, and is set to null when the result has no channels.
				if (buff.channelPower == null || buff.channelPower.Length != pwrArgs.Channels.Length)
				{
					buff.channelPower = new double[pwrArgs.Channels.Length];
				}
				for (int i = 0; i < buff.channelPower.Length; i++)
				{
					buff.channelPower[i] = pwrArgs.Channels[i].Power;
				}
			}
			else
			{
				buff.channelPower = null;
			}
			if (pwrArgs.PowerSpectrum != null)
			{
				// data is reallocated to the exact spectrum length when it differs, so 801
				// spectrum points replace an 821-long array with one of length 801.
				if (buff.data == null || buff.data.Length != pwrArgs.PowerSpectrum.Length)
				{
					buff.data = new double[pwrArgs.PowerSpectrum.Length];
				}
				Array.Copy(pwrArgs.PowerSpectrum, buff.data, pwrArgs.PowerSpectrum.Length);
				buff.NumValidPoints = pwrArgs.PowerSpectrum.Length;
			}
			else
			{
				buff.NumValidPoints = 0;
			}
			buff.ADCOverRange = pwrArgs.ADCOverRange;
			buff.ActualResolutionBW = pwrArgs.ActualResolutionBW;
		}

		protected override AcqBufferEventArgs CreateBuffer()
		{
			// Only one buffer is ever created; a second call asserts and returns null.
			if (_buffers.Count >= 1)
			{
				AssertUtil.DebugAssert("PowerAcqBuffer.CreateBuffer()", false, "Don't create any more buffers.");
				return null;
			}
			return new PowerBufferEventArgs(this._dataAmount);
		}
		#region private utilities

		/// <summary>
		/// Returns the number of active detectors.
		/// </summary>
		/// <param name="req"></param>
		/// <returns></returns>
		protected int GetNumDetectors(PhysicsRequest req)
		{
			// Returns 1 whatever request is passed.
			return 1;
		}

		#endregion private utilities


		/// <summary>
		/// Changing this affects only buffers created afterwards; the existing buffer keeps its
		/// array.
		/// </summary>
		public int DataAmount
		{
			get
			{
				return this._dataAmount;
			}
			set
			{
				this._dataAmount = value;
			}
		}
	}
}
