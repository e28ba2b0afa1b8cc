using System.Collections.Generic;

namespace MELVANOR
{
    /// <summary>
    /// The settings of one amplifier channel, keyed by the control names and Uids the window
    /// uses ("slider0".."slider30", "channelLevel", "highPassFreq", "intAttack", "EQBypass", ...).
    /// </summary>
    public class ChannelSettings
    {
        private Dictionary<string, double> values = new Dictionary<string, double>();

        // The mixer inputs routed to this channel.
        public bool Rca0 { get; set; }
        public bool Rca1 { get; set; }
        public bool Rca2 { get; set; }
        public bool Rca3 { get; set; }

        // A key that was never set reads as 0.
        public double GetByName(string name)
        {
            double value;
            return values.TryGetValue(name, out value) ? value : 0d;
        }

        public void SetByName(string name, double value)
        {
            values[name] = value;
        }

        /// <summary>
        /// Copies one part of the settings to target: 0 level, 1 crossover, 2 EQ, 3 time delay
        /// (its keys differ per channel, so nothing is copied), 4 compression, 5 input mixer,
        /// 6 EQ bypass. All but 5 are the LinkType codes; LinkType 5 is Bridged.
        /// </summary>
        public void CopyTo(ChannelSettings target, int section)
        {
            switch (section)
            {
                case LinkType.Level:
                    CopyKeys(target, "channelLevel");
                    break;
                case LinkType.Xover:
                    CopyKeys(target, "highPassFreq", "lowPassFreq", "highPassCurveType", "lowPassCurveType", "highPassSlopeIndex", "lowPassSlopeIndex");
                    break;
                case LinkType.EQ:
                    for (int i = Sliders.slider20; i <= Sliders.slider20K; i++)
                    {
                        CopyKeys(target, "slider" + i);
                    }
                    break;
                case LinkType.Compression:
                    CopyKeys(target, "intAttack", "intRelease", "doubleThreshold", "txtRatio");
                    break;
                case 5: //input mixer
                    target.Rca0 = Rca0;
                    target.Rca1 = Rca1;
                    target.Rca2 = Rca2;
                    target.Rca3 = Rca3;
                    break;
                case LinkType.Bypass:
                    CopyKeys(target, "EQBypass");
                    break;
            }
        }

        private void CopyKeys(ChannelSettings target, params string[] names)
        {
            double value;
            foreach (string name in names)
            {
                if (values.TryGetValue(name, out value))
                {
                    target.values[name] = value;
                }
            }
        }

        /// <summary>
        /// Appends a name and a value entry for every stored setting. The values use the current
        /// culture, as LoadSettingToAmplifier parses them.
        /// </summary>
        public void CopyToList(List<string> list)
        {
            foreach (KeyValuePair<string, double> entry in values)
            {
                list.Add(entry.Key);
                list.Add(entry.Value.ToString());
            }
        }
    }
}
