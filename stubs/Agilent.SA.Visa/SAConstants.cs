// Stand-in for the SCPI/VISA constants of the analyzer. SWEEPT is the swept acquisition technique that
// UserTraceHandler.cs:865 compares with a trace's metadata sweep type.
using Agilent.SA.Types;

namespace Agilent.SA.Visa
{
    public static class SAConstants
    {
        public const AcquisitionTech SWEEPT = AcquisitionTech.Swept;
    }
}
