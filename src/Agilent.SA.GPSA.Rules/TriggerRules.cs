/*
 * Declares a class with no state, whose only member is an empty constructor.
 */
namespace Agilent.SA.GPSA.Rules
{
	public class TriggerRules
	{
		public TriggerRules()
		{
		}
	}

}
