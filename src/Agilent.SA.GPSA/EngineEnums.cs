namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Mode of a marker.
	/// </summary>
	public enum MarkerMode
	{
		Off,
		Normal,
		Delta,
		Fixed,
		Discrete,
		Nrma,
	};

	/// <summary>
	/// Peak search commands.
	/// </summary>
	public enum PeakSearchType
	{
		MAX,
		MIN,
		MaxAll,
		MaxThr,
		MaxThrAll,
		MAXPEAK,
		MaxPeakAll,
		NEXTPK,
		NEXTMIN,
		NEXTPK_LEFT,
		NEXTPK_RT,
		NEXTMIN_LEFT,
		NEXTMIN_RT,
		MINNEXTMIN,
		MINNEXTLEFT,
		MINNEXTRIGHT,
		PKTOPK,
		Cont,
	};

	/// <summary>
	/// How the next peak is chosen among the candidates.
	/// </summary>
	public enum PeakCriteriaType
	{
		PEAK,
		NEAREST,
	};

	/// <summary>
	/// Band function of a marker; the values index the band function table.
	/// </summary>
	public enum BandFunctionMode
	{
		/// <summary>
		/// Keep this order: the values are indices into the band function table, so a new mode goes
		/// at the end.
		/// </summary>
		BandOff,
		BandPower,
		BandNoise,
		BandDensity,
	};

	/// <summary>
	/// Trace math of a user trace; the values index the math transformer table.
	/// </summary>
	public enum TraceMathMode
	{
		Off,
		/// <summary>
		/// None shares the value of Off, so both names compare equal and select the same
		/// transformer entry.
		/// </summary>
		None = Off,
		PwrDiff,
		PwrSum,
		LogOff,
		LogDiff,
		MinOfTwo,
	};

	/// <summary>
	/// Shape of the resolution bandwidth filter. The spellings of the Gaussian and of the flat-top shape
	/// name one value each.
	/// </summary>
	public enum RbwShape
	{
		Gaussian,
		Gauss = Gaussian,
		GAUSSIAN = Gaussian,
		BAND_GAUSS = Gaussian,
		kNormal = Gaussian,
		FlatTop,
		Flattop = FlatTop,
		Flat = FlatTop,
		BAND_FLATTOP = FlatTop,
		kFlattop = FlatTop,
		/// <summary>
		/// The aliases take no new values, so IMPULSE follows FlatTop directly, and a name added
		/// between them shifts every later value.
		/// </summary>
		IMPULSE,
		BAND_IMPULSE,
		CHANNEL,
		Gauss3dB,
		Fft,
		Chirp,
	};

	/// <summary>
	/// Configuration of the FFT bucket providers (buffer sizes); the default value is the normal case.
	/// </summary>
	public enum FftConfigType
	{
		/// <summary>
		/// Normal is 0, the value a field of this type holds before anything is assigned.
		/// </summary>
		Normal,
		Minimal,
		ComplexFft,
		SweptQuasi,
		TdSweepAutoMRAD,
		TdSweepAutoSpeed,
		CSAS_None,
		CSAS_NewAquire,
		CSAS_SegmentRequest,
	};
}
