/*
 * Declares the user trace set: setup from source spectra, per-sweep execution and completion,
 * copying and exchange between traces, per-trace mode changes, and shared limits and flags.
 */
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	public interface IUserTraces
	{
		void Execute();
		void Setup(ISpectrum[] srcTraces);
		void Complete();
		void ClearAllTraces();
		void OnSweepComplete();
		/// <summary>
		/// Copy has four overloads: by index, by index with a slot, by name, and from any spectrum
		/// into an index.
		/// </summary>
		void Copy(int srcNum, int destNum);
		void Copy(int srcNum, int destNum, int slotNum);
		void Copy(string srcName, string destName);
		void Copy(ISpectrum srcTrace, int destNum);
		void Exchange(int exch1, int exch2);
		/// <summary>
		/// Of the per-trace change methods, only ModeChange returns a bool.
		/// </summary>
		bool ModeChange(int traceNum, TraceTypes mode);
		void MathModeChange(int traceNum, TraceMathMode mode);
		void UpdateChange(int traceNum, bool update);
		void DisplayChange(int traceNum, bool display);
		void ClearStoredTraces();

		/// <summary>
		/// Traces can be reached by index through the indexer or as the whole UserTraces array.
		/// </summary>
		UserTrace this[int index] { get; }
		UserTrace[] UserTraces { get; }
		ISpectrum[] AllUserTraces { get; }
		int NumOfUserTraces { get; }
		int[] UiToEngineMapping { get; set; }
		int Count { get; set; }
		int CurrentCount { get; set; }
		bool NormalizeState { get; set; }
		double YAdjustDb { get; set; }
		bool Enabled { get; set; }
		double MinTraceValue { get; set; }
		double MaxTraceValue { get; set; }
		bool TraceClearing { get; set; }
		bool ClearTraceHistory { get; set; }
		bool LegacyTrace { get; set;  }
		bool SpectrogramLegacyTraceActionRequired { get; set; }
		bool ApplyNfe { get; set; }

		void InitializeTraces(bool initializeLegacyTraces);
		/// <summary>
		/// This is the collection-level query that goes with ITraceTransformer.DependsUponK.
		/// </summary>
		bool AnyTraceDependsUponK();
	}
}
