using System;

namespace MELVANOR
{
    /// <summary>
    /// The bridging and link state of one amplifier (channels 1 and 2, or 3 and 4).
    /// </summary>
    public class Amplifier
    {
        public bool Bridged { get; set; }
        public bool LevelLink { get; set; }
        public bool XoverLink { get; set; }
        public bool EQLink { get; set; }
        public bool CompressionLink { get; set; }

        // Serial numbers and firmware versions of the two units of a bridged pair.
        public string Analog { get; set; }
        public string Digital { get; set; }
        public Version AnalogVersion { get; set; }
        public Version DigitalVersion { get; set; }
    }
}
