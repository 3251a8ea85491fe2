// Not a platform type: the demodulator of the stand-in hardware, as far as a listener can tell from outside.
namespace Agilent.Physics
{
    public partial class SimulatedInput
    {
        /// <summary>The frequency (Hz) the analog demodulator listens at now; null when it is silent.</summary>
        public double? ListeningAt { get; set; }
    }
}
