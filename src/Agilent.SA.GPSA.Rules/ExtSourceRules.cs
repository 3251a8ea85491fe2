/*
 * Translates the external source trigger setting into the physics layer's trigger source.
 */
namespace Agilent.SA.GPSA.Rules
{
    using Agilent.SA.Types;
    using Agilent.Physics;

    public class ExtSourceRules
    {
        #region Public members

        /// <summary>
        /// Free, Line and External map one to one; any other value falls back to Free.
        /// </summary>
        public static SourceTriggerSource ToPhysics(ExternalSourceTrigger SourceTrigger)
        {
            switch (SourceTrigger)
            {
                case ExternalSourceTrigger.Free: 
                    return SourceTriggerSource.Free;
                case ExternalSourceTrigger.Line: 
                    return SourceTriggerSource.Line;
                case ExternalSourceTrigger.External: 
                    return SourceTriggerSource.External;
            }

            return SourceTriggerSource.Free;
        }

        #endregion
    }
}
