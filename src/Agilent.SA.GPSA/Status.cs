namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Enumerates how a particular sweep was completed.
	/// </summary>
	public enum LastCompleteReason
	{
		/// <summary>
		/// Sweep completed normally.
		/// </summary>
		Finished,	
		/// <summary>
		/// Sweep was aborted.
		/// </summary>
		Aborted, 
	};

	/// <summary>
	/// Defines how traces are updated.
	/// </summary>
	public enum TraceTypes
	{
		/// <summary>
		/// Values are implicit, with Clearwrite as 0, so reordering members changes the numbers
		/// stored or cast from them.
		/// </summary>
		Clearwrite,
		Maxhold,
		Minhold,
		Avglog,
		Avgpow,
		Avgvolt
	};

	/// <summary>
	/// Results returned when trace data is tested against a given limit line.
	/// </summary>
	public enum LimitPassEnum
	{
		Pass,
		FailMargin,
		Fail,
	};
}
