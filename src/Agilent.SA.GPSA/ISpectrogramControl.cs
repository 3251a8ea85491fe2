/*
 * Declares control over the data offset of stored spectrogram data and a limit on trace-storage
 * updates.
 */
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	public interface ISpectrogramControl
	{
		long SetDataOffset(long startIndex, long stopIndex, StoredGramType storageType);
		int LimitTraceStorageUpdate { get; set; }
	}
}
