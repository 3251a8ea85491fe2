// Not a platform type: the noise source connected to the stand-in hardware. The host or a test says whether a
// smart noise source (SNS) is plugged in; the source keeps its power state and carries an EEPROM with a plain
// ENR table, which the noise source request reads.
using System;
using System.Collections;

namespace Agilent.Physics
{
    public partial class SimulatedInput
    {
        private bool _smartNoiseSourceConnected;

        /// <summary>Raised when a smart noise source is plugged in or out.</summary>
        public event EventHandler SmartNoiseSourceChanged;

        /// <summary>Whether a smart noise source is connected (default: none).</summary>
        public bool SmartNoiseSourceConnected
        {
            get { return _smartNoiseSourceConnected; }
            set
            {
                if (_smartNoiseSourceConnected != value)
                {
                    _smartNoiseSourceConnected = value;
                    SmartNoiseSourceChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>Whether the noise source's drive (+28 V) is on.</summary>
        public bool NoiseSourceOn { get; set; }

        /// <summary>The smart noise source's EEPROM: "FreqPointsNumber", "Frequency" (Hz) and "ENR" (dB).</summary>
        public Hashtable NoiseSourceEeprom { get; set; } = PlainEnrTable();

        private static Hashtable PlainEnrTable()
        {
            double[] frequencies = { 10e6, 100e6, 1e9, 2e9, 4e9, 6e9, 8e9, 10e9, 12e9, 14e9, 16e9, 18e9 };
            double[] enr = new double[frequencies.Length];
            for (int i = 0; i < enr.Length; i++)
            {
                enr[i] = Math.Round(15.2 - 0.04 * frequencies[i] / 1e9, 2);
            }
            Hashtable table = new Hashtable();
            table["FreqPointsNumber"] = frequencies.Length;
            table["Frequency"] = frequencies;
            table["ENR"] = enr;
            return table;
        }
    }
}
