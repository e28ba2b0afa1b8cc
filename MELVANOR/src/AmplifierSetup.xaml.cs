using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MELVANOR
{
    /// <summary>
    /// The setup walkthrough, one page per WalkthroughState: name (and the simulated model),
    /// bridging, input sources, speaker locations, crossover frequencies and time delays. From its
    /// first page a configuration file can be loaded or a firmware update started instead;
    /// FileString then holds the file's path or "UpdateFW", and "" after the walkthrough.
    /// </summary>
    public partial class AmplifierSetup : Window
    {
        // The SpeakerLocation names, indexed by location code.
        private static readonly string[] LocationNames =
        {
            "Tweeter: Left Front", "Midrange: Left Front", "Midbass: Left Front", "Center Channel",
            "Tweeter: Right Front", "Midrange: Right Front", "Midbass: Right Front",
            "Tweeter: Left Rear", "Midrange: Left Rear", "Tweeter: Right Rear", "Midrange: Right Rear",
            "Subwoofer"
        };

        /// <summary>
        /// The model passed in; SimulationModel falls back to it while no model item is selected.
        /// </summary>
        private byte activeModel;
        private byte walkthroughState = WalkthroughState.walkthroughWelcome;

        public string FileString { get; private set; }

        public AmplifierSetup(Window window, string serialNumber, string name, byte model, bool amp1Bridged, bool amp2Bridged, bool simulationModeActive, bool speakersSet, double[] delayDistances)
        {
            InitializeComponent();
            Title += " " + serialNumber;
            activeModel = model;
            txtAmpName.Text = name;
            stkSimulation.Visibility = simulationModeActive ? Visibility.Visible : Visibility.Collapsed;
            foreach (ComboBoxItem modelItem in cmboModel.Items)
            {
                // Selects the item whose Tag matches the model. If none matches, nothing is
                // selected and SimulationModel returns the model passed in.
                if (Convert.ToByte(modelItem.Tag) == model)
                {
                    cmboModel.SelectedItem = modelItem;
                }
            }
            chkAmp1Bridged.IsChecked = amp1Bridged;
            chkAmp2Bridged.IsChecked = amp2Bridged;
            foreach (ComboBox location in grdLocations.Children.OfType<ComboBox>())
            {
                location.ItemsSource = LocationNames;
            }
            // The same default locations as ResetGUI.
            cmboLocCh1.SelectedIndex = SpeakerLocation.tweeterLF;
            cmboLocCh2.SelectedIndex = SpeakerLocation.tweeterRF;
            cmboLocCh3.SelectedIndex = SpeakerLocation.midrangeLF;
            cmboLocCh4.SelectedIndex = SpeakerLocation.midrangeRF;
            cmboLocCh5.SelectedIndex = SpeakerLocation.subwoofer;
            // Fills the distance boxes from delayDistances; the Delay properties below read back
            // from these boxes.
            DelayQuickfind.LoadDelayBlock(grdDelay, distanceRef, rdoMetric, delayDistances);
            // Runs last, so the bridging boxes set above can be cleared for models that cannot
            // bridge.
            ShowPage();
        }

        /// <summary>
        /// The model picked in simulation mode; the model passed in when none is picked.
        /// </summary>
        public byte SimulationModel
        {
            // A null selection is the normal case outside simulation mode.
            get { return cmboModel.SelectedItem == null ? activeModel : Convert.ToByte(((ComboBoxItem)cmboModel.SelectedItem).Tag); }
        }

        /// <summary>
        /// An indeterminate check box counts as not bridged.
        /// </summary>
        public bool Amp1Bridging { get { return chkAmp1Bridged.IsChecked == true; } }
        public bool Amp2Bridging { get { return chkAmp2Bridged.IsChecked == true; } }

        // 0 = inputs 1 and 2, 1 = inputs 3 and 4; the subwoofer's 2 = input 5.
        public byte Amp2SourceSelect { get { return (byte)cmboAmp2Source.SelectedIndex; } }
        public byte SubSourceSelect { get { return (byte)cmboSubSource.SelectedIndex; } }

        public byte Channel1Locate { get { return (byte)cmboLocCh1.SelectedIndex; } }
        public byte Channel2Locate { get { return (byte)cmboLocCh2.SelectedIndex; } }
        public byte Channel3Locate { get { return (byte)cmboLocCh3.SelectedIndex; } }
        public byte Channel4Locate { get { return (byte)cmboLocCh4.SelectedIndex; } }
        public byte Channel5Locate { get { return (byte)cmboLocCh5.SelectedIndex; } }

        // Frequencies in Hz; 0 turns the filter off.
        public int HighPassChannel1 { get { return highPassCh1.Value ?? 0; } }
        /// <summary>
        /// An empty frequency box gives 0, which turns that filter off.
        /// </summary>
        public int HighPassChannel2 { get { return highPassCh2.Value ?? 0; } }
        public int HighPassChannel3 { get { return highPassCh3.Value ?? 0; } }
        public int HighPassChannel4 { get { return highPassCh4.Value ?? 0; } }
        public int HighPassChannel5 { get { return highPassCh5.Value ?? 0; } }
        public int LowPassChannel1 { get { return lowPassCh1.Value ?? 0; } }
        public int LowPassChannel2 { get { return lowPassCh2.Value ?? 0; } }
        public int LowPassChannel3 { get { return lowPassCh3.Value ?? 0; } }
        public int LowPassChannel4 { get { return lowPassCh4.Value ?? 0; } }
        public int LowPassChannel5 { get { return lowPassCh5.Value ?? 0; } }

        public byte DelayUnits
        {
            get { return rdoMetric.IsChecked == true ? TimeDelayUnits.Metric : TimeDelayUnits.Standard; }
        }

        /// <summary>
        /// Each delay is worked out from the channel's distance against distanceRef, in the units
        /// chosen by rdoMetric.
        /// </summary>
        public double DelayChannel1 { get { return DelayQuickfind.ChannelDelay(distanceRef, distanceCh1, DelayUnits); } }
        // The second channel of a bridged pair takes the first one's delay.
        public double DelayChannel2 { get { return Amp1Bridging ? DelayChannel1 : DelayQuickfind.ChannelDelay(distanceRef, distanceCh2, DelayUnits); } }
        public double DelayChannel3 { get { return DelayQuickfind.ChannelDelay(distanceRef, distanceCh3, DelayUnits); } }
        /// <summary>
        /// Channel 4 follows channel 3 when amp 2 is bridged, as channel 2 follows channel 1.
        /// </summary>
        public double DelayChannel4 { get { return Amp2Bridging ? DelayChannel3 : DelayQuickfind.ChannelDelay(distanceRef, distanceCh4, DelayUnits); } }
        public double DelayChannel5 { get { return DelayQuickfind.ChannelDelay(distanceRef, distanceCh5, DelayUnits); } }

        private void Navigate(object sender, RoutedEventArgs e)
        {
            // Previous is disabled on the welcome page, so the byte state never steps below it.
            if (Convert.ToByte(((Button)sender).Tag) == GUIButtons.previous)
            {
                walkthroughState--;
            }
            else if (walkthroughState == WalkthroughState.finished)
            {
                // An empty string marks a finished walkthrough, apart from a file path or
                // "UpdateFW".
                FileString = "";
                DialogResult = true;
                return;
            }
            else
            {
                walkthroughState++;
            }
            ShowPage();
        }

        /// <summary>
        /// Shows the current page and enables what the (simulated) model and the bridging use.
        /// </summary>
        private void ShowPage()
        {
            // Read once, so every enable below uses the same model.
            byte model = SimulationModel;
            foreach (FrameworkElement page in grdPages.Children)
            {
                page.Visibility = Convert.ToByte(page.Tag) == walkthroughState ? Visibility.Visible : Visibility.Collapsed;
            }
            btnPrevious.IsEnabled = walkthroughState != WalkthroughState.walkthroughWelcome;
            btnNext.Content = walkthroughState == WalkthroughState.finished ? "Finish" : "Next >";

            // Bridging is offered only when the model uses channel index 1 (amp 1) or 3 (amp 2).
            chkAmp1Bridged.IsEnabled = DelayQuickfind.ChannelInUse(model, 1);
            chkAmp2Bridged.IsEnabled = DelayQuickfind.ChannelInUse(model, 3);
            // Clearing a disabled box keeps Amp1Bridging and Amp2Bridging from reporting a bridge
            // the model cannot use.
            if (!chkAmp1Bridged.IsEnabled)
            {
                chkAmp1Bridged.IsChecked = false;
            }
            if (!chkAmp2Bridged.IsEnabled)
            {
                chkAmp2Bridged.IsChecked = false;
            }
            cmboAmp2Source.IsEnabled = DelayQuickfind.ChannelInUse(model, 2);
            // The subwoofer source choice needs both channel indexes 2 and 4 in use.
            cmboSubSource.IsEnabled = DelayQuickfind.ChannelInUse(model, 2) && DelayQuickfind.ChannelInUse(model, 4);
            // Runs after the bridging boxes are cleared, so the grids follow the final bridging.
            DelayQuickfind.EnableChannels(grdLocations, model, Amp1Bridging, Amp2Bridging);
            DelayQuickfind.EnableChannels(grdSizes, model, Amp1Bridging, Amp2Bridging);
            DelayQuickfind.EnableChannels(grdDelay, model, Amp1Bridging, Amp2Bridging);
        }

        private void LoadFile(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Configuration File (*.CFG) | *.CFG";
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\IQ Configuration Files";
            // Cancelling leaves this window open and FileString unchanged.
            if (openFileDialog.ShowDialog(this) == true)
            {
                FileString = openFileDialog.FileName;
                DialogResult = true;
            }
        }

        private void UpdateFirmware(object sender, RoutedEventArgs e)
        {
            // Tells the caller to start a firmware update instead of applying settings.
            FileString = "UpdateFW";
            DialogResult = true;
        }
    }
}
