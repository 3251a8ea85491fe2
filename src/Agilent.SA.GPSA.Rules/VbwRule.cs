/*
 * Declares an empty rule whose constructor does nothing.
 */
using Agilent.SA.Types;
using Agilent.SA.GpsaTypes;

namespace Agilent.SA.GPSA.Rules
{
	public class VbwRule
	{
      public VbwRule()
		{
		}

	}

}
