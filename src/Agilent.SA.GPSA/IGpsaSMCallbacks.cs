namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Defines a set of callbacks that state machines can make to GPSA Events or derived classes.
	/// </summary>
	internal interface IGpsaSMCallbacks
	{
		/// <summary>
		/// Internal, so only code inside this assembly can implement or call these callbacks.
		/// </summary>
		void StartSweep();
		void AbortSweep();
		void ProcessSweptData();
		void ProviderProcessing();
		void SweepComplete();
		void PauseOnIdle();

		void StartFreqCount();
		void ProcessFreqCountData();
		void AbortFreqCount();
		void StartTuneListen();
		void AbortTuneListen();

		void PauseSweep();
		void StartPause();
		void ResumeSweep();
		void PauseDuringAbort();
		void PauseComplete();

		void StartPlayback();
		void ExecutePlayback();
		void MeasCycleComplete();
		void PlaybackCycleComplete();
		void ClearBuffers();

		void MeasCycleAborted();
		void AbortOnPause();
		void PlaybackCycleAborted();
		void AbortDuringPause();
		void UnexpectedAbort();
	}
}
