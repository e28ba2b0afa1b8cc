using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Channel helpers of the read-back chain and of the packet guards. The channels of a model:
    /// models 1 and 2 (mono) use channel 4 only, model 3 channels 0 and 1, model 4 channels 0
    /// to 3, and any other model channels 0 to 4.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The channel of the read-back request in flight. It is set to the first channel when a
        /// read-back starts and only GetNextChannel moves it on.
        /// </summary>
        internal byte pollingChannel;

        public byte GetFirstChannel()
        {
            return IsMono() ? Channels.Channel5 : Channels.Channel1;
        }

        private byte GetLastChannel()
        {
            if (IsMono() || IsFiveChannel())
            {
                return Channels.Channel5;
            }
            return IsFourChannel() ? Channels.Channel4 : Channels.Channel2;
        }

        public byte GetPollingChannel()
        {
            return pollingChannel;
        }

        /// <summary>
        /// Moves the polling channel on to the model's next channel, from the last one back to the
        /// first, and returns it.
        /// </summary>
        public byte GetNextChannel()
        {
            pollingChannel = CheckMaxPollingChannel() ? GetFirstChannel() : (byte)(pollingChannel + 1);
            return pollingChannel;
        }

        /// <summary>
        /// True when the polling channel is the model's last channel, so the next reply handler
        /// moves on to the next kind of value.
        /// </summary>
        public bool CheckMaxPollingChannel()
        {
            return pollingChannel >= GetLastChannel();
        }

        public bool CheckChannelSupport(byte channel)
        {
            return DelayQuickfind.ChannelInUse(activeModel, channel);
        }

        public bool IsMono()
        {
            return activeModel == AmplifierModels.AmplifierMono500 || activeModel == AmplifierModels.AmplifierMono1000;
        }

        public bool IsFourChannel()
        {
            return activeModel == AmplifierModels.AmplifierFourChannel;
        }

        /// <summary>
        /// Any model other than mono, two and four channel is treated as five channel, as in the
        /// default branches of the model switches.
        /// </summary>
        public bool IsFiveChannel()
        {
            return !IsMono() && activeModel != AmplifierModels.AmplifierTwoChannel && !IsFourChannel();
        }

        /// <summary>
        /// Amp 1 (channels 0 and 1) exists on every model but the mono ones, amp 2 (channels 2 and
        /// 3) only on the four and five channel models.
        /// </summary>
        public bool CheckLinkSupport(byte linkedChannels)
        {
            switch (linkedChannels)
            {
                case SetLinkedChannels.Amp1Channels:
                    return !IsMono();
                case SetLinkedChannels.Amp2Channels:
                    return IsFourChannel() || IsFiveChannel();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets the delay boxes and sliders back to zero on screen only. timeDelayResetting keeps
        /// TimeDelayChanged from sending the zeros; the context menu's delay reset sends them.
        /// </summary>
        public void ResetTimeDelay()
        {
            WriteOutputString("Resetting Time Delay");
            timeDelayResetting = true;

            foreach (DoubleUpDown item in grdDelay.Children.OfType<DoubleUpDown>())
            {
                item.Value = 0;
            }
            foreach (Slider item in grdDelaySliders.Children.OfType<Slider>())
            {
                item.Value = 0;
            }

            timeDelayResetting = false;
        }
    }
}
