namespace Agilent.SA.MAC
{
	/// <summary>
	/// An amplitude correction table as the RF input power ranging sees it.
	/// </summary>
	public interface IAmpcorInfoForPowerRange
	{
	}
}
