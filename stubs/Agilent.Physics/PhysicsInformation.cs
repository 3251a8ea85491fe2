// Stand-in for the physics server's result message: a number, a severity and a text.
using System;

namespace Agilent.Physics
{
    [Serializable]
    public class PhysicsInformation
    {
        /// <summary>Message numbers the engine tests for.</summary>
        public static class NumericCode
        {
            public const int OutOfLicensedFrequencyBands = 1203;
        }

        public PhysicsInformation(int number, InformationType severity, string text)
        {
            Number = number;
            Severity = severity;
            Text = text;
        }

        public int Number { get; private set; }

        public InformationType Severity { get; private set; }

        public string Text { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}): {2}", Number, Severity, Text);
        }
    }
}
