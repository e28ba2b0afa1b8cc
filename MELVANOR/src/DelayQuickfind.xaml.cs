using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Works out each channel's time delay from its speaker's distance to the listening position.
    /// AmplifierSetup holds the same delay block and uses the helpers below.
    /// </summary>
    public partial class DelayQuickfind : Window
    {
        // Speed of sound at 20 °C, in inches and in centimetres per millisecond.
        private const double InchesPerMs = 13.504;
        private const double CentimetersPerMs = 34.3;

        private bool amp1Bridged;
        private bool amp2Bridged;

        /// <summary>
        /// delayDistances holds the five channel distances, then the reference distance, then the
        /// TimeDelayUnits.
        /// </summary>
        public DelayQuickfind(byte activeModel, bool amp1Bridged, bool amp2Bridged, double[] delayDistances)
        {
            InitializeComponent();
            this.amp1Bridged = amp1Bridged;
            this.amp2Bridged = amp2Bridged;
            LoadDelayBlock(grdDelay, distanceRef, rdoMetric, delayDistances);
            EnableChannels(grdDelay, activeModel, amp1Bridged, amp2Bridged);
        }

        public double DelayChannel1 { get { return ChannelDelay(distanceRef, distanceCh1, MeasurementUnits()); } }
        // The second channel of a bridged pair takes the first one's delay.
        public double DelayChannel2 { get { return amp1Bridged ? DelayChannel1 : ChannelDelay(distanceRef, distanceCh2, MeasurementUnits()); } }
        public double DelayChannel3 { get { return ChannelDelay(distanceRef, distanceCh3, MeasurementUnits()); } }
        public double DelayChannel4 { get { return amp2Bridged ? DelayChannel3 : ChannelDelay(distanceRef, distanceCh4, MeasurementUnits()); } }
        public double DelayChannel5 { get { return ChannelDelay(distanceRef, distanceCh5, MeasurementUnits()); } }

        public byte MeasurementUnits()
        {
            return rdoMetric.IsChecked == true ? TimeDelayUnits.Metric : TimeDelayUnits.Standard;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// The delay in milliseconds that brings a speaker in line with the reference (farthest)
        /// speaker: the distance difference over the speed of sound. A speaker farther than the
        /// reference gets no delay.
        /// </summary>
        internal static double ChannelDelay(DoubleUpDown reference, DoubleUpDown distance, byte units)
        {
            double speed = units == TimeDelayUnits.Metric ? CentimetersPerMs : InchesPerMs;
            return Math.Max(0, reference.Value.Value - distance.Value.Value) / speed;
        }

        /// <summary>
        /// The channels the model has: 4 only for the mono models, 0 and 1 for the two-channel
        /// model, 0 to 3 for the four-channel model and all five otherwise.
        /// </summary>
        internal static bool ChannelInUse(byte model, byte channel)
        {
            switch (model)
            {
                case AmplifierModels.AmplifierMono500:
                case AmplifierModels.AmplifierMono1000:
                    return channel == 4;
                case AmplifierModels.AmplifierTwoChannel:
                    return channel <= 1;
                case AmplifierModels.AmplifierFourChannel:
                    return channel <= 3;
                default:
                    return channel <= 4;
            }
        }

        /// <summary>
        /// Enables the panel's controls (Tag = channel) of the channels in use. The second channel
        /// of a bridged pair (1 for amp 1, 3 for amp 2) is disabled.
        /// </summary>
        internal static void EnableChannels(Panel panel, byte model, bool amp1Bridged, bool amp2Bridged)
        {
            foreach (Control channelControl in panel.Children.OfType<Control>())
            {
                byte channel = Convert.ToByte(channelControl.Tag);
                channelControl.IsEnabled = ChannelInUse(model, channel) && !(channel == 1 && amp1Bridged) && !(channel == 3 && amp2Bridged);
            }
        }

        internal static void LoadDelayBlock(Panel grdDelay, DoubleUpDown distanceRef, RadioButton rdoMetric, double[] delayDistances)
        {
            foreach (DoubleUpDown distance in grdDelay.Children.OfType<DoubleUpDown>())
            {
                distance.Value = delayDistances[Convert.ToByte(distance.Tag)];
            }
            distanceRef.Value = delayDistances[5];
            rdoMetric.IsChecked = delayDistances[6] == TimeDelayUnits.Metric;
        }
    }
}
