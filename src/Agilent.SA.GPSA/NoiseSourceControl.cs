namespace Agilent.SA.GPSA
{
	using System;
	using Agilent.Physics;
	using Agilent.SAPhysics.NoiseSource;
	using Agilent.SAPhysics.PhysicsStatus;
	using Agilent.SA.InstInterfaces;
	using Keysight.SA.Data;

	/// <summary>
	/// Wraps one NoiseSource request and one PhysicsStatus request from the same factory. It tracks
	/// the SNS connected state and raises events on a state change or when an EEPROM read ends.
	/// </summary>
	public class NoiseSourceControl
	{
        private PhysicsRequestFactory m_requestFactory;
		private NoiseSourceRequest m_NoiseSourceRequest;
		private PhysicsStatusRequest m_phys;

        private volatile bool m_Aborted = false;   // Making this variable volatile so that it is not copied to CPU cachein an optimized gready mode.

        //Boolean that tracks if the SNS connected state has been efected by a potential read failure
        private bool m_SNSConnected;
        /// <summary>
        /// Set when a read returns no FreqPointsNumber. While set, a status report of connected is
        /// forced back to false. Only a good read or a disconnected status report clears it.
        /// </summary>
        private bool m_SNSReadFailure = false;
        /// <summary>
        /// True from ReadSNSData until the next NoiseSource completion or a disconnected status.
        /// Only then is a completion handled as an EEPROM read result.
        /// </summary>
        private bool m_gettingSNSData = false;

		public event EventHandler SNSConnected;
		public event EventHandler SNSDataReadComplete;
		public event EventHandler SNSDataReadFailure;

        //  We are saving the handlers as member variables so that we can disconnect them before we
        //  release the noise source control object.

        private Agilent.SAPhysics.NoiseSource.CompleteEventHandler _noiseSourceRequestOnCompleteHandler = null;
        private Agilent.SAPhysics.PhysicsStatus.CompleteEventHandler _physicsStatusOnCompleteEventHandler = null;

		public OnOffValue SourceState
		{
			set
			{
				if (value == OnOffValue.On)
				{
					m_NoiseSourceRequest.PowerOn = true;
				}
				else
				{
					m_NoiseSourceRequest.PowerOn = false;
				}
			}
		}

		public EepromFormatType ENRFormat
		{
			set
			{
				m_NoiseSourceRequest.EepromFormatType = value;
			}
		}

		public NoiseSourceType SourceType
		{
			get
			{
                return m_NoiseSourceRequest.NoiseSourceType;
			}
			set
			{
				m_NoiseSourceRequest.NoiseSourceType = value;
			}
		}

		public PhysicsRequest NoiseSourceRequest
		{
			get
			{
				return m_NoiseSourceRequest;
			}
		}

        public bool SNSConnectedState
        {
            get
            {
                return m_SNSConnected;
            }
        }

		bool m_initializationRun = true;
        private object lockingObject = new object();
		
		public NoiseSourceControl(string physicsHost)
		{
			//specran Ambient : instInterfcae may be instantiated later than GpsaEngine
			IPhysicsServer physicsServer = InstrumentServiceProvider.GetService<IPhysicsServer>();
			// With no IPhysicsServer registered yet, the factory connects by host name instead.
			if (physicsServer == null)
			{
				m_requestFactory = new PhysicsRequestFactory(physicsHost);
			}
			else
			{
				m_requestFactory = new PhysicsRequestFactory(physicsServer);
			}


			m_NoiseSourceRequest = (NoiseSourceRequest)m_requestFactory.ConstructRequest("NoiseSource");
			// The handler is kept in a field so DisconnectEvents can remove the same delegate.
			_noiseSourceRequestOnCompleteHandler = NoiseSourceShim.Create(NoiseSourceRequestCompleted);
			m_NoiseSourceRequest.Complete += _noiseSourceRequestOnCompleteHandler;
			
			m_phys = (PhysicsStatusRequest)m_requestFactory.ConstructRequest("PhysicsStatus");
			_physicsStatusOnCompleteEventHandler = Agilent.SAPhysics.PhysicsStatus.EventShim.Create(StatusRequestCompleted);
			m_phys.Complete += _physicsStatusOnCompleteEventHandler;

			// This first status query completes through the m_initializationRun path, so
			// SNSConnected fires once with the starting state.
			m_phys.Process();
		}

        public void DisconnectEvents()
        {
            if (_noiseSourceRequestOnCompleteHandler != null)
                m_NoiseSourceRequest.Complete -= _noiseSourceRequestOnCompleteHandler;
            if (_physicsStatusOnCompleteEventHandler != null)
                m_phys.Complete -= _physicsStatusOnCompleteEventHandler;
        }

		public void ProcessNoiseSourceRequest()
		{
			// After this, a status completion raises SNSConnected only when the state differs from
			// m_SNSConnected.
			m_initializationRun = false;

            // While aborted, no request is sent; Setup clears the flag.
            if (!m_Aborted)
            {
                m_NoiseSourceRequest.Process();
            }
		}

		public void ReadSNSData()
		{
			m_gettingSNSData = true;

			// An EEPROM read always uses the Standard type in read-only format; a good read
			// switches the format to Verified.
			m_NoiseSourceRequest.NoiseSourceType = NoiseSourceType.Standard;
			m_NoiseSourceRequest.EepromFormatType = EepromFormatType.ReadOnly;

			ProcessNoiseSourceRequest();
		}

		private void NoiseSourceRequestCompleted(Object sender, Object outputs)
		{
            // In case of abort, ignore the response from GNSE, which eliminates the call back to view/live layer, so that application can safely
            // come back to indle state. If we do not do this, it is possible that ui processes stale feedbacks from GNSE which come back irregularly.
            if (m_Aborted)
            {
                return;
            }

			Agilent.SAPhysics.NoiseSource.CompleteEventArgs noiseSourceData = (Agilent.SAPhysics.NoiseSource.CompleteEventArgs)outputs;
			if (m_gettingSNSData)
			{
				// A missing FreqPointsNumber entry counts as a failed read and marks the source
				// disconnected.
				if (noiseSourceData.EepromData["FreqPointsNumber"] != null)
				{
					SNSDataReadComplete(this, noiseSourceData);
					m_NoiseSourceRequest.EepromFormatType = EepromFormatType.Verified;
					m_SNSReadFailure = false;
				}
				else
				{
					SNSDataReadFailure(this, new EventArgs());
					m_SNSReadFailure = true;
					m_SNSConnected = false;
				}
				// Cleared after either outcome, so later completions are not taken as read
				// results.
				m_gettingSNSData = false;
			}
		}
		private void StatusRequestCompleted(Object sender, Object outputs)
		{
			Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs paramData = (Agilent.SAPhysics.PhysicsStatus.CompleteEventArgs)outputs;

            //If the PhysicsStatus request determines that the noise source is not connected,
            //the read failure state is cleared and the read is canceled
            if (!paramData.SNSConnected)
            {
                m_SNSReadFailure = false;
                m_gettingSNSData = false;
            }
			// The first status result is always reported, even when it matches the default of
			// false.
			if (m_initializationRun)
			{
				m_SNSConnected = paramData.SNSConnected;
				if (SNSConnected != null)
				{
                    SNSConnected(this, paramData);
				}
				m_initializationRun = false;
			}

            if (paramData.SNSConnected != m_SNSConnected)
            {
                // After a failed read, a connected report is turned to false; the event still
                // fires, but it carries the disconnected state.
                if (m_SNSReadFailure)
                {
                    paramData.SetSNSConnected(false);
                }
                m_SNSConnected = paramData.SNSConnected;
                if (SNSConnected != null)
                {
                    SNSConnected(this, paramData);
                }
            }

		}

        /// <summary>
        /// Completions are dropped and no NoiseSource request is sent until Setup is called.
        /// </summary>
        internal void Abort()
        {
            m_Aborted = true;
        }

        internal void Setup()
        {
            m_Aborted = false;
        }


	}
}
