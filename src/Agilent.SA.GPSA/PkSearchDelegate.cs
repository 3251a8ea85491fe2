using System;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Delegates used by GPSA (mostly for peaksearch).
	/// </summary>
	public delegate void PkSearchDelegate(Boolean found, int selectedMarker, PeakSearchType pkType);
}
