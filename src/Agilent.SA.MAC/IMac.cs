namespace Agilent.SA.MAC
{
	/// <summary>
	/// A measurement application core: the part of a measurement that drives the acquisitions.
	/// </summary>
	public interface IMac
	{
	}
}
