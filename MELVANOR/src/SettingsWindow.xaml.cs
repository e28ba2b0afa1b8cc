using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MELVANOR
{
    /// <summary>
    /// The amplifier's name and the channel links of each amp (level, crossover, EQ and
    /// compression; the check box Tags are their LinkType codes). The amps' flags are not changed
    /// here: ApplyLinkSettings compares them with the boxes and sends what changed.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsViewer viewer;

        public SettingsWindow(byte activeModel, Amplifier amp1, Amplifier amp2, string activeName)
        {
            InitializeComponent();
            txtAmpName.Text = activeName;
            LoadLinks(stkAmp1, amp1, DelayQuickfind.ChannelInUse(activeModel, 1));
            LoadLinks(stkAmp2, amp2, DelayQuickfind.ChannelInUse(activeModel, 3));
            viewer = new SettingsViewer((MainWindow)Application.Current.MainWindow);
        }

        /// <summary>
        /// A bridged amp, or one the model does not have, keeps its links as they are.
        /// </summary>
        private static void LoadLinks(StackPanel ampLinks, Amplifier amp, bool ampInUse)
        {
            foreach (CheckBox link in ampLinks.Children.OfType<CheckBox>())
            {
                switch (Convert.ToByte(link.Tag))
                {
                    case LinkType.Level:
                        link.IsChecked = amp.LevelLink;
                        break;
                    case LinkType.Xover:
                        link.IsChecked = amp.XoverLink;
                        break;
                    case LinkType.EQ:
                        link.IsChecked = amp.EQLink;
                        break;
                    case LinkType.Compression:
                        link.IsChecked = amp.CompressionLink;
                        break;
                }
            }
            ampLinks.IsEnabled = ampInUse && !amp.Bridged;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            viewer.ReadLinks(stkAmp1, stkAmp2);
            DialogResult = true;
        }
    }

    /// <summary>
    /// What SettingsMenu reads from the dialog on its worker thread, so it holds plain values and
    /// no controls: the main window's channel objects and the links chosen for each amp.
    /// </summary>
    public class SettingsViewer
    {
        // Indexed by ChannelSettings.CopyTo section: the LinkType codes of the links (0 level,
        // 1 crossover, 2 EQ, 4 compression) and 5 for the mixer inputs. Amp 1 drives channels 1
        // and 2, amp 2 channels 3 and 4.
        private bool[] amp1Links = new bool[6];
        private bool[] amp2Links = new bool[6];

        public ChannelSettings Channel1 { get; private set; }
        public ChannelSettings Channel2 { get; private set; }
        public ChannelSettings Channel3 { get; private set; }
        public ChannelSettings Channel4 { get; private set; }
        public ChannelSettings Channel5 { get; private set; }

        internal SettingsViewer(MainWindow mainWindow)
        {
            Channel1 = mainWindow.channel1;
            Channel2 = mainWindow.channel2;
            Channel3 = mainWindow.channel3;
            Channel4 = mainWindow.channel4;
            Channel5 = mainWindow.channel5;
        }

        public bool CheckLevel(ChannelSettings channel)
        {
            return CheckLink(channel, LinkType.Level);
        }

        public bool CheckXover(ChannelSettings channel)
        {
            return CheckLink(channel, LinkType.Xover);
        }

        public bool CheckEQ(ChannelSettings channel)
        {
            return CheckLink(channel, LinkType.EQ);
        }

        public bool CheckCompression(ChannelSettings channel)
        {
            return CheckLink(channel, LinkType.Compression);
        }

        /// <summary>
        /// Whether the channel's amp shares its mixer inputs (ChannelSettings.CopyTo section 5).
        /// The dialog has no box for it, so this is false and no mixer packet follows.
        /// </summary>
        public bool CheckRca(ChannelSettings channel)
        {
            return CheckLink(channel, 5);
        }

        internal void ReadLinks(Panel stkAmp1, Panel stkAmp2)
        {
            foreach (CheckBox link in stkAmp1.Children.OfType<CheckBox>())
            {
                amp1Links[Convert.ToByte(link.Tag)] = link.IsChecked == true;
            }
            foreach (CheckBox link in stkAmp2.Children.OfType<CheckBox>())
            {
                amp2Links[Convert.ToByte(link.Tag)] = link.IsChecked == true;
            }
        }

        /// <summary>
        /// Channel 5 belongs to no amp and has no links.
        /// </summary>
        private bool CheckLink(ChannelSettings channel, byte linkType)
        {
            if (channel == Channel1 || channel == Channel2)
            {
                return amp1Links[linkType];
            }
            if (channel == Channel3 || channel == Channel4)
            {
                return amp2Links[linkType];
            }
            return false;
        }
    }
}
