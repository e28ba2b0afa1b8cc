#define DEBUG

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;
using Xceed.Wpf.Toolkit;
using Timer = System.Timers.Timer;


namespace MELVANOR
{
    public partial class MainWindow : Window
    {
        private const byte Amp1LinkPacket = 36;
        private const byte Amp1LinkRequest = 37;
        private const byte Amp1LinkResponse = 38;
        private const byte Amp2LinkRequest = 40;

        public void SetLinking(byte linkLocation, byte linkType, bool linkValue)
        {
            if (linkLocation == Amp1LinkResponse)
            {
                switch (linkType)
                {
                    case (byte)LinkType.Bridged:
                        WriteOutputString(string.Format("Process Amp 1 Bridging Status: {0}", linkValue));
                        amp1.Bridged = linkValue;
                        if (amp1.Bridged)
                        {
                            RequestChannelLinking(activeSerialNumber, Amp2LinkRequest, (byte)LinkType.Bridged);
                        }
                        else
                        {
                            RequestChannelLinking(activeSerialNumber, Amp1LinkRequest, (byte)LinkType.Compression);
                        }
                        break;
                    case (byte)LinkType.Compression:
                        WriteOutputString(string.Format("Process Amp 1 Compression Link Status: {0}", linkValue));
                        amp1.CompressionLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp1LinkRequest, (byte)LinkType.EQ);
                        break;
                    case (byte)LinkType.EQ:
                        WriteOutputString(string.Format("Process Amp 1 EQ Link Status: {0}", linkValue));
                        amp1.EQLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp1LinkRequest, (byte)LinkType.Level);
                        break;
                    case (byte)LinkType.Level:
                        WriteOutputString(string.Format("Process Amp 1 Level Link Status: {0}", linkValue));
                        amp1.LevelLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp1LinkRequest, (byte)LinkType.Xover);
                        break;
                    default:
                        WriteOutputString(string.Format("Process Amp 1 Crossover Link Status: {0}", linkValue));
                        amp1.XoverLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp2LinkRequest, (byte)LinkType.Bridged);
                        break;
                }
            }
            else
            {
                switch (linkType)
                {
                    case (byte)LinkType.Bridged:
                        WriteOutputString(string.Format("Process Amp 2 Bridging Status: {0}", linkValue));
                        amp2.Bridged = linkValue;
                        if (amp2.Bridged)
                        {
                            pollTimeout.Stop();
                            UiInvoke(() => EnableGUI());
                            StopBusyIndicator();
                            RefreshChannels();
                            usbTimer.Stop();
                        }
                        else
                        {
                            RequestChannelLinking(activeSerialNumber, Amp2LinkRequest, (byte)LinkType.Compression);
                        }
                        break;
                    case (byte)LinkType.Compression:
                        WriteOutputString(string.Format("Process Amp 2 Compression Link Status: {0}", linkValue));
                        amp2.CompressionLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp2LinkRequest, (byte)LinkType.EQ);
                        break;
                    case (byte)LinkType.EQ:
                        WriteOutputString(string.Format("Process Amp 2 EQ Link Status: {0}", linkValue));
                        amp2.EQLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp2LinkRequest, (byte)LinkType.Level);
                        break;
                    case (byte)LinkType.Level:
                        WriteOutputString(string.Format("Process Amp 2 Level Link Status: {0}", linkValue));
                        amp2.LevelLink = linkValue;
                        RequestChannelLinking(activeSerialNumber, Amp2LinkRequest, (byte)LinkType.Xover);
                        break;
                    default:
                        WriteOutputString(string.Format("Process Amp 2 Crossover Link Status: {0}", linkValue));
                        amp2.XoverLink = linkValue;
                        pollTimeout.Stop();
                        UiInvoke(() => EnableGUI());
                        StopBusyIndicator();
                        RefreshChannels();
                        usbTimer.Stop();
                        break;
                }
            }
        }

        public void SendLinkingPacket(string serialNumber, byte linkedChannels, byte linkType, bool linked)
        {
            if(pollTimeout.Enabled || (loadingChannel && !loadingFile) || !CheckLinkSupport(linkedChannels) || deviceHandle == null)
            {
                //Do not send a linking packet if the device is not present (or not ready)
                //Or if it does not support the link type requested
                return;
            }
            Byte[] outputBuffer = new Byte[19];

            WriteOutputString(string.Format("Sending {0} Linking ", linkedChannels == Amp1LinkPacket ? "Amp 1" : "Amp 2"));
            WriteOutputString(string.Format("Link Type: {0} Value: {1}", GetStringFromLinkType(linkType), linked));

            outputBuffer[0] = 0xFF;
            outputBuffer[1] = 0x55;
            outputBuffer[2] = linkedChannels;
            Array.ConstrainedCopy(GetBytes(serialNumber),0, outputBuffer, 3, serialNumber.Length);
            outputBuffer[17] = linkType;
            outputBuffer[18] = Convert.ToByte(linked);
            do
            {
                SendUSB(outputBuffer);
            }while(WaitForAckFailed());
        }

        public string GetStringFromLinkType(byte linkType)
        {
            switch(linkType)
            {
                case (byte)LinkType.Bridged:
                    return "Bridged";
                case (byte)LinkType.Compression:
                    return "Compression";
                case (byte)LinkType.EQ:
                    return "EQ";
                case (byte)LinkType.Level:
                    return "Level";
                case (byte)LinkType.Xover:
                    return "Crossover";
                default:
                    return "Unknown";
            }
        }

        public void LoadFileToAmp(string filename)
        {
            int inputChannel = 0;
            int rcaMaskChan1 = 0;
            int rcaMaskChan2 = 0;
            int rcaMaskChan3 = 0;
            int rcaMaskChan4 = 0;
            int rcaMaskChan5 = 0;
            bool wrongFile = false;

            StartBusyIndicator("Loading Configuration File to Amplifier...");
            loadingFile = true;
            int tempIndex = cmboAmpList.SelectedIndex;

            var workerLoad = new BackgroundWorker();

            workerLoad.DoWork += new DoWorkEventHandler(
                delegate
                {
                    // The file is what WriteSaveFile writes: a header line per section ("Amplifier
                    // Model", "Channel 1".."Channel 5", "Input Mixer", ..., "Speaker Locations"),
                    // each followed by its name,value lines.
                    string[] lines = File.ReadAllLines(filename);
                    var channelSettings = new List<Tuple<byte, string, string>>();
                    ChannelSettings[] channels = { channel1, channel2, channel3, channel4, channel5 };

                    if (lines.Length < 2 || lines[0] != "Amplifier Model") //If we don't find the model header have it return fail
                    {
                        MessageBoxWrapper.Show(this, "File selected is not an acceptable IQ configuration file.", "Incompatible File");
                        EnableGUI();
                        StopBusyIndicator();
                        loadingFile = false;
                        return;
                    }
                    else
                    {
                        StartBusyIndicator("Loading Configuration File to Amplifier");
                        if (activeModel != Convert.ToByte(lines[1]))
                        {
                            wrongFile = true;
                        }

                        if (wrongFile)
                        {
                            MessageBoxWrapper.Show(this, "There is no matching channel to load file into.", "Incompatible File");
                            EnableGUI();
                            StopBusyIndicator();
                            loadingFile = false;
                            return;
                        }

                        DisableGUI();

                        #region counting inputs into channels
                        // A "Channel N" line is stored into channel N-1's object and kept for the
                        // sends below. An "Input Mixer" line sets its check box (Tag = channel,
                        // Uid = input bit).
                        string section = "";
                        foreach (string line in lines)
                        {
                            int comma = line.IndexOf(',');
                            if (comma < 0)
                            {
                                section = line;
                                if (section == "Speaker Locations")
                                {
                                    channelSettings.Add(Tuple.Create((byte)0, section, ""));
                                }
                            }
                            else if (section.StartsWith("Channel "))
                            {
                                byte fileChannel = (byte)(Convert.ToByte(section.Substring(8)) - 1);
                                channels[fileChannel].SetByName(line.Substring(0, comma), double.Parse(line.Substring(comma + 1), CultureInfo.CurrentCulture));
                                channelSettings.Add(Tuple.Create(fileChannel, line.Substring(0, comma), line.Substring(comma + 1)));
                            }
                            else if (section == "Input Mixer")
                            {
                                int inputBit = 0;
                                UiInvoke(() =>
                                {
                                    CheckBox mixerCheckBox = grdMapping.Children.OfType<CheckBox>().First(item => item.Name == line.Substring(0, comma));
                                    mixerCheckBox.IsChecked = Convert.ToBoolean(line.Substring(comma + 1));
                                    // An unchecked box adds to no channel's mask.
                                    inputChannel = mixerCheckBox.IsChecked == true ? Convert.ToInt16(mixerCheckBox.Tag) : -1;
                                    inputBit = Convert.ToInt16(mixerCheckBox.Uid);
                                });
                                switch (inputChannel)
                                {
                                    case 0:
                                        rcaMaskChan1 += 1 << inputBit;
                                        break;
                                    case 1:
                                        rcaMaskChan2 += 1 << inputBit;
                                        break;
                                    case 2:
                                        rcaMaskChan3 += 1 << inputBit;
                                        break;
                                    case 3:
                                        rcaMaskChan4 += 1 << inputBit;
                                        break;
                                    case 4:
                                        rcaMaskChan5 += 1 << inputBit;
                                        break;
                                }
                            }
                        }
                        #endregion counting inputs into channels

                        SendInputMixer(activeSerialNumber, 0, (byte)rcaMaskChan1);
                        SendInputMixer(activeSerialNumber, 1, (byte)rcaMaskChan2);
                        SendInputMixer(activeSerialNumber, 2, (byte)rcaMaskChan3);
                        SendInputMixer(activeSerialNumber, 3, (byte)rcaMaskChan4);
                        SendInputMixer(activeSerialNumber, 4, (byte)rcaMaskChan5);

                        int channelsHigh = Convert.ToByte(rcaMaskChan1 > 0) + Convert.ToByte(rcaMaskChan2 > 0) + Convert.ToByte(rcaMaskChan3 > 0) + Convert.ToByte(rcaMaskChan4 > 0) + Convert.ToByte(rcaMaskChan5 > 0);
                        int channelsLow = Convert.ToByte(rcaMaskChan1 > 1) + Convert.ToByte(rcaMaskChan2 > 1) + Convert.ToByte(rcaMaskChan3 > 1) + Convert.ToByte(rcaMaskChan4 > 1) + Convert.ToByte(rcaMaskChan5 > 1);

                        if(channelsHigh < 2 && channelsLow > 0)
                        {
                            if(MessageBoxWrapper.Show(this,
                                                      "Warning: Some channel low-level inputs are assigned to multiple channels, but the RCA high-level input is unused on at least one channel. High level inputs prevent the amplifier from sleeping when all amplifier channels are turned off. Be advised that this arrangement may cause an amplifier outage in regular programming.",
                                                      "Amplifier Power Consumption Warning") == MessageBoxResult.No)
                            {
                                EnableGUI();
                                StopBusyIndicator();
                                loadingFile = false;
                                return;
                            }
                        }

                        UiInvoke(() => cmboAmpList.SelectedIndex = tempIndex);
                    }

                    UiInvoke(() => 
                    {
                        #region loop through the config file to construct the channels
                        foreach (Tuple<byte, string, string> setting in channelSettings)
                        {
                            LoadSettingToAmplifier(setting.Item1, setting.Item2, setting.Item3);

                            // The last entry ends the load.
                            if (setting == channelSettings.Last())
                            {
                                if (!(amp1.Bridged && amp2.Bridged) && !(activeModel == (byte)12 && amp1.Bridged))
                                {
                                    UiInvoke(() => cmboAmpList.SelectedIndex = tempIndex);
                                }

                                switch (activeModel)
                                {
                                    case (byte)2:
                                    if (amp1.Bridged && amp2.Bridged)
                                    {
                                        UiInvoke(() => cmboAmpList.SelectedIndex = tempIndex);
                                    }
                                    break;

                                    case (byte)12:
                                    if (amp1.Bridged)
                                    {
                                        UiInvoke(() => cmboAmpList.SelectedIndex = tempIndex);
                                    }
                                    break;
                                }

                                if (channel.Equals(channel3))
                                {
                                    UiInvoke(() => SendSpeakerLocation(activeSerialNumber, 2, Convert.ToByte(channel3.GetByName("Location"))));
                                    UiInvoke(() => SendSpeakerLocation(activeSerialNumber, 3, Convert.ToByte(channel4.GetByName("Location"))));
                                    UiInvoke(() => SendSpeakerLocation(activeSerialNumber, 4, Convert.ToByte(channel5.GetByName("Location"))));
                                }
                                else
                                {
                                    UiInvoke(() => SendSpeakerLocation(activeSerialNumber, 0, Convert.ToByte(channel1.GetByName("Location"))));
                                    UiInvoke(() => SendSpeakerLocation(activeSerialNumber, 1, Convert.ToByte(channel2.GetByName("Location"))));
                                }

                                // Shows what was loaded. The delay boxes send nothing while
                                // loadingFile is set.
                                foreach (DoubleUpDown delayBox in grdDelay.Children.OfType<DoubleUpDown>())
                                {
                                    delayBox.Value = channels[Convert.ToByte(delayBox.Tag)].GetByName(delayBox.Name);
                                }
                                RefreshChannels();
                                UiInvoke(() => EnableGUI());
                                StopBusyIndicator();
                                loadingFile = false;
                            }
                        }
                        #endregion
                    });
                }
            );

            workerLoad.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                delegate(object backgroundSender, RunWorkerCompletedEventArgs e)
                {
                    wrongFile = false;
                    // A file that cannot be read or parsed ends the load here, like a file
                    // without the model header.
                    if (e.Error != null)
                    {
                        WriteOutputString(string.Format("Loading the file failed: {0}", e.Error.Message));
                        MessageBoxWrapper.Show(this, "File selected is not an acceptable IQ configuration file.", "Incompatible File");
                        EnableGUI();
                        StopBusyIndicator();
                        loadingFile = false;
                    }
                });

            DisableGUI();
            workerLoad.RunWorkerAsync();  //launch the thread...
        }

        public void LoadSettingToAmplifier(byte inputChannel, string dictionaryEntry, string value)
        {
            if(dictionaryEntry.Contains("slider"))
            {
                SendEQPacket(activeSerialNumber, inputChannel, Convert.ToByte(dictionaryEntry.Substring(6, dictionaryEntry.Length - 6)), double.Parse(value, CultureInfo.CurrentCulture));
            }
            else if(dictionaryEntry.Contains("highPassFreq") || dictionaryEntry.Contains("lowPassFreq"))
            {
                byte filterType = dictionaryEntry.Contains("high") ? (byte)1 : (byte)0;
                SendXoverPacket(activeSerialNumber, inputChannel, filterType, Convert.ToInt16(value));
            }
            else if(dictionaryEntry.Contains("highPassCurveType") || dictionaryEntry.Contains("lowPassCurveType"))
            {
                byte filterType = dictionaryEntry.Contains("high") ? (byte)1 : (byte)0;
                int slopeIndex;
                switch(inputChannel)
                {
                    case 0:
                        slopeIndex = Convert.ToInt16(channel1.GetByName(filterType == 1 ? "highPassSlopeIndex" : "lowPassSlopeIndex"));
                        break;
                    case 1:
                        slopeIndex = Convert.ToInt16(channel2.GetByName(filterType == 1 ? "highPassSlopeIndex" : "lowPassSlopeIndex"));
                        break;
                    case 2:
                        slopeIndex = Convert.ToInt16(channel3.GetByName(filterType == 1 ? "highPassSlopeIndex" : "lowPassSlopeIndex"));
                        break;
                    case 3:
                        slopeIndex = Convert.ToInt16(channel4.GetByName(filterType == 1 ? "highPassSlopeIndex" : "lowPassSlopeIndex"));
                        break;
                    default:
                        slopeIndex = Convert.ToInt16(channel5.GetByName(filterType == 1 ? "highPassSlopeIndex" : "lowPassSlopeIndex"));
                        if(filterType == 0)
                        {
                            slopeIndex++;
                        }
                        break;
                }

                slopeIndex = Convert.ToByte(value) == 0 ? (slopeIndex * 6) : (slopeIndex * 12);

                SendXoverPacket(activeSerialNumber, inputChannel, filterType, Convert.ToByte(value), slopeIndex);
            }
            else if(dictionaryEntry.Contains("channelLevel"))
            {
                SendGainPacket(activeSerialNumber, inputChannel, double.Parse(value, CultureInfo.CurrentCulture));
            }
            else if(dictionaryEntry.Contains("intAttack") || dictionaryEntry.Contains("intRelease"))
            {
                SendCompressionPacket(activeSerialNumber, inputChannel, dictionaryEntry.Contains("Attack") ? (byte)0 : (byte)1, Convert.ToInt16(value));
            }
            else if(dictionaryEntry.Contains("txtRatio"))
            {
                double threshold;

                switch (inputChannel)
                {
                    case 0:
                        threshold = channel1.GetByName("doubleThreshold");
                        break;
                    case 1:
                        threshold = channel2.GetByName("doubleThreshold");
                        break;
                    case 2:
                        threshold = channel3.GetByName("doubleThreshold");
                        break;
                    case 3:
                        threshold = channel4.GetByName("doubleThreshold");
                        break;
                    default:
                        threshold = channel5.GetByName("doubleThreshold");
                        break;
                }
                SendCompressionPacket(activeSerialNumber, inputChannel, (byte)2, double.Parse(value, CultureInfo.CurrentCulture), threshold);
            }
            else if(dictionaryEntry.Contains("Speaker Locations"))
            {
                SendSpeakerLocation(activeSerialNumber, 0, Convert.ToByte(channel1.GetByName("Location")));
                SendSpeakerLocation(activeSerialNumber, 1, Convert.ToByte(channel2.GetByName("Location")));
                SendSpeakerLocation(activeSerialNumber, 2, Convert.ToByte(channel3.GetByName("Location")));
                SendSpeakerLocation(activeSerialNumber, 3, Convert.ToByte(channel4.GetByName("Location")));
                SendSpeakerLocation(activeSerialNumber, 4, Convert.ToByte(channel5.GetByName("Location")));
            }
            else if(dictionaryEntry.Contains("delay"))
            {
                UiInvoke(() => algorithmDelay.Opacity = 1);
                SendTimeDelayPacket(activeSerialNumber, inputChannel, double.Parse(value, CultureInfo.CurrentCulture));
            }
        }

        public void WriteOutputString(string output)
        {
#if DEBUG
            Debug.WriteLine(output);
#endif
            if(logWriter.BaseStream != null)
            {
                logWriter.WriteLine(output);
            }
        }

        public void WriteOutputString()
        {
#if DEBUG
            Debug.WriteLine("");
#endif
            if(logWriter.BaseStream != null)
            {
                logWriter.WriteLine();
            }
        }

        public void CloseLogFile()
        {
            if(logWriter.BaseStream != null)
            {
                logWriter.Close();
            }
        }

        #region Event Handling
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            switch (Convert.ToByte(item.Tag))
            {
                case MenuItems.open:  //Load File
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.Filter = "Configuration File (*.CFG) | *.CFG";
                    openFileDialog.DefaultExt = "CFG";
                    openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\IQ Configuration Files";
                    bool? result = openFileDialog.ShowDialog();
                    if (result == true)
                    {
                        LoadFileToAmp(openFileDialog.FileName);
                    }
                    break;
                case MenuItems.save: //Save File
                    if (saveText == "" || saveText == null)
                    {
                        OpenSaveFileDialog();
                    }
                    WriteSaveFile(saveText);
                    break;
                case MenuItems.saveAs:  //Save As
                    OpenSaveFileDialog();
                    WriteSaveFile(saveText);
                    break;
                case MenuItems.config:  //Configure Amplifier
                    RunConfigureAmplifier();
                    break;
                case MenuItems.exit:  //Exit Melvanor
                    Close();
                    break;
                case MenuItems.search:  //USB Run Mode
                    bootloaderModeActive = false;
                    if(changesMade && !MessageBoxWrapper.IsOpen)
                    {
                        MessageBoxResult saveChanges = MessageBoxWrapper.Show(window, "Do you want to save changes to Configuration?", "MelvaNor", MessageBoxButton.YesNo);
                        if (saveChanges == MessageBoxResult.Yes)
                        {
                            if (saveText == "" || saveText == null)
                            {
                                OpenSaveFileDialog();
                            }
                            WriteSaveFile(saveText);
                        }
                    }
                    USBInit();
                    break;
                case MenuItems.update:  //USB Bootloader mode  
                    bootloaderModeActive = true;
                    cmboAmpList.Visibility = Visibility.Hidden;
                    if(Title.Contains("Bootloader Mode"))
                    {
                        USBInit();
                        break;
                    }
                    if(ampVersion >= new Version("1.1.45"))
                    {
                        if(!MessageBoxWrapper.IsOpen)
                        {
                            DisableGUI();
                            StartBusyIndicator("Waiting for amplifier");
                            EnterBootloaderMode();
                            BackgroundWorker resumeCheck = new BackgroundWorker();
                            resumeCheck.DoWork += delegate
                            {
                                for(int i = 0; i < 10; i++)
                                {
                                    if(errorCodes.Contains(lastError))
                                    {
                                        // An error has occured, scan for devices
                                        bootloaderModeActive = false;
                                        StartBusyIndicator(string.Format("Communication error, rescanning for amplifiers in {0} seconds", 5 - (i / 2)));
                                    }
                                    Thread.Sleep(500);
                                }
                            };
                            resumeCheck.RunWorkerCompleted += delegate
                            {
                                StopBusyIndicator();
                                USBInit();
                            };
                            resumeCheck.RunWorkerAsync();
                        }
                    }
                    else
                    {
                        if (UpdateAmplifierNotification() == MessageBoxResult.OK)
                        {
                            USBInit();
                        }
                        else if (!speakersSet)
                        {
                            RunConfigureAmplifier();
                        }
                    }
                    break;
                case MenuItems.factoryReset:  //Factory Defaults
                    if (!MessageBoxWrapper.IsOpen)
                    {
                        MessageBoxResult reset = MessageBoxWrapper.Show(window, "This will erase all settings on the amplifier.\n\nAre you really, REALLY sure you want to do that?", "Factory Reset?", MessageBoxButton.YesNo);
                        if (reset == MessageBoxResult.Yes)
                        {
                            DisableGUI();
                            StartBusyIndicator("Please wait while the amplifier is being reset...");
                            factoryResetRunning = true;
                            Byte[] outputBuffer = new Byte[17];
                            outputBuffer[0] = 0xFF;
                            outputBuffer[1] = 0x55;
                            outputBuffer[2] = (byte)Commands.ResetMemChip;
                            Array.ConstrainedCopy(GetBytes(activeSerialNumber), 0, outputBuffer, 3, activeSerialNumber.Length);
                            WriteOutputString("Sending Reset");
                            SendUSB(outputBuffer);
                        }
                        else if(!MessageBoxWrapper.IsOpen)
                        {
                            reset = MessageBoxWrapper.Show(window, "Fine then, be that way, I didn't really want to do it anyways", "Okie Dokie", MessageBoxButton.OK);
                        }
                    }
                    break;
                case MenuItems.settings:  //Settings
                    SettingsMenu();
                    break;
                case MenuItems.helpContent://Help
                    Process.Start(AppDomain.CurrentDomain.BaseDirectory + @"\MelvanorHelp.chm");
                    break;
                case MenuItems.helpAbout:  //About
                    new AboutMelvanor(this).ShowDialog(); //owner
                    break;
            }
        }

        private void ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            var selected = (MenuItem)sender;

            if(selected.Tag == null){ return; }
            switch (Convert.ToByte(selected.Tag))
            {
                case ContextMenuItems.resetAll: //Reset Channel
                    BackgroundWorker workerReset = new BackgroundWorker();
                    foreach(var slider in grdEqSliders.Children)
                    {
                        var temp = (Slider)slider;
                        temp.Value = 0;
                    }
                    foreach(var slider in grdLevel.Children.OfType<Slider>())
                    {
                        var temp = slider;
                        temp.Value = 0;
                    }
                    rdoHighPassButterworth.IsChecked = true;
                    int defaultHighFreq = (int)(highPassFreq.Value = highPassFreq.DefaultValue);
                    if (highPassFreq.DefaultValue == 2000)
                    {
                        cmboHighPassSlope.SelectedIndex = 2;
                    }
                    else
                    {
                        cmboHighPassSlope.SelectedIndex = 0;
                    }
                    CrossoverFreqValueValidated(highPassFreq);
                    byte defaultHighPassIndex = Convert.ToByte(cmboHighPassSlope.SelectedIndex);
                    cmboLowPassSlope.SelectedIndex = 0;
                    int defaultLowFreq;
                    if (activeChannel == 4)
                    {
                        defaultLowFreq = (int)(lowPassFreq.Value = lowPassFreq.DefaultValue = 200);
                    }
                    else
                    {
                        defaultLowFreq = (int)(lowPassFreq.Value = lowPassFreq.DefaultValue);
                    }
                    rdoLowPassButterworth.IsChecked = true;
                    CrossoverFreqValueValidated(lowPassFreq);
                    loadingFile = true;
                    StartBusyIndicator(string.Format("Resetting all settings for channel {0}", activeChannel + 1));
                    workerReset.DoWork += delegate
                    {
                        UiInvoke(() => algorithmDelay.Opacity = .4);
                        // Only the shown channel's mixer returns to its own input.
                        UiInvoke(() =>
                        {
                            foreach (CheckBox item in grdMapping.Children.OfType<CheckBox>())
                            {
                                if (Convert.ToByte(item.Tag) == activeChannel)
                                {
                                    item.IsChecked = Convert.ToByte(item.Uid) == activeChannel;
                                }
                            }
                        });
                        SendInputMixer(activeSerialNumber, activeChannel, (byte)(1 << activeChannel));
                        SendGainPacket(activeSerialNumber, activeChannel, 0);
                        SendResetEQ(activeSerialNumber, activeChannel);
                        SendXoverPacket(activeSerialNumber, activeChannel, 1, defaultHighFreq);
                        SendXoverPacket(activeSerialNumber, activeChannel, 1, 0, defaultHighPassIndex);
                        SendXoverPacket(activeSerialNumber, activeChannel, 0, defaultLowFreq);
                    };

                    workerReset.RunWorkerCompleted += delegate
                    {
                        StopBusyIndicator();
                        loadingFile = false;
                    };
                    workerReset.RunWorkerAsync();
                    break;
                case ContextMenuItems.resetEQ://EQ
                    SendResetEQ(activeSerialNumber, activeChannel);
                    foreach(var slider in grdEqSliders.Children)
                    {
                        var temp = (Slider)slider;
                        temp.Value = 0;
                    }
                    break;
                case ContextMenuItems.resetLevel://Level
                    var group = grdLevel.Children.OfType<Slider>();
                    foreach (var slider in group)
                    {
                        var temp = (Slider)slider;
                        temp.Value = 0;
                    }
                    break;
                case ContextMenuItems.resetHighPass://High
                    rdoHighPassButterworth.IsChecked = true;
                    highPassFreq.Value = highPassFreq.DefaultValue;
                    CrossoverFreqValueValidated(highPassFreq);
                    if (highPassFreq.DefaultValue == 2000)
                    {
                        cmboHighPassSlope.SelectedIndex = 2;
                    }
                    else cmboHighPassSlope.SelectedIndex = 0;
                    break;
                case ContextMenuItems.resetLowPass://Low
                    cmboLowPassSlope.SelectedIndex = 0;
                    lowPassFreq.Value = lowPassFreq.DefaultValue;
                    CrossoverFreqValueValidated(lowPassFreq);
                    rdoLowPassButterworth.IsChecked = true;
                    break;
                case ContextMenuItems.resetDelay://Delay
                    loadingFile = true;
                    var upDownGroup = grdDelay.Children.OfType<DoubleUpDown>();
                    foreach (var upDown in upDownGroup)
                    {
                        upDown.Value = 0;
                        SendTimeDelayPacket(activeSerialNumber, Convert.ToByte(upDown.Tag), (double)upDown.Value);
                    }
                    loadingFile = false;
                    break;
                case ContextMenuItems.resetCompression://Compression
                    CompressionReset();
                    break;
                case ContextMenuItems.resetMixer://I/O mixer
                    ResetInputMixer();
                    SendResetInputMixer();
                    break;
            }
        }
        #endregion

        #region Secondary Menu Load
        public void SettingsMenu()
        {
            var settings = new SettingsWindow(activeModel, amp1, amp2, activeName);
            this.settings = settings;
            settings.Owner = Application.Current.MainWindow;
            bool? result = settings.ShowDialog();
            if (result.Value)
            {
                #region loading thread stuff
                bool tempLevelCheck = false;
                bool tempEqCheck = false;
                bool tempCompCheck = false;
                bool tempXoverCheck = false;
                DisableGUI();
                StartBusyIndicator("Configuring Amplifier...");
                viewerThread = new Thread(delegate()
                {
                    channel1 = settings.viewer.Channel1;
                    channel2 = settings.viewer.Channel2;
                    channel3 = settings.viewer.Channel3;
                    channel4 = settings.viewer.Channel4;
                    channel5 = settings.viewer.Channel5;
                    tempLevelCheck = settings.viewer.CheckLevel(channel);
                    tempEqCheck = settings.viewer.CheckEQ(channel);
                    tempCompCheck = settings.viewer.CheckCompression(channel);
                    tempXoverCheck = settings.viewer.CheckXover(channel);
                    bool tempRcaCheck = settings.viewer.CheckRca(channel);
                    
                    if(tempRcaCheck) //Write input mixer packet
                    {
                        byte rcaMask = 0;
                        switch (activeModel)
                        {
                            case (byte)4:
                                rcaMask = (byte)((channel1.Rca0 && channel1.Rca1 ? 0x1 : 0) +
                                                 (channel1.Rca2 && channel1.Rca3 ? 0x2 : 0) +
                                                 (!channel2.Rca0 && !channel2.Rca1 && (channel2.Rca2 || channel2.Rca3) ? 0x4 : 0) +
                                                 (!channel2.Rca0 && !channel2.Rca1 && (channel2.Rca2 || channel2.Rca3) ? 0x10 : 0) +
                                                 (channel2.Rca0 && channel2.Rca1 ? 0x8 : 0));
                                SendInputMixerPacket(activeSerialNumber, rcaMask);
                                break;
                            case (byte)5:
                                rcaMask = (byte)((channel1.Rca0 && channel1.Rca1 ? 0x1 : 0) +
                                                 (channel2.Rca0 && channel2.Rca1 ? 0x2 : 0) +
                                                 (channel3.Rca0 && channel3.Rca1 ? 0x4 : 0) +
                                                 (!channel3.Rca0 && !channel3.Rca1 && (channel3.Rca2 || channel3.Rca3) ? 0x8 : 0) +
                                                 (!channel3.Rca0 && !channel3.Rca1 && (channel3.Rca2 || channel3.Rca3) ? 0x10 : 0));
                                SendInputMixerPacket(activeSerialNumber, rcaMask);
                                break;
                            case (byte)12:
                                rcaMask = (byte)((channel1.Rca0 && channel1.Rca1 ? 0x1 : 0) +
                                                 (channel2.Rca0 && channel2.Rca1 ? 0x2 : 0) +
                                                 (channel3.Rca2 && channel3.Rca3 ? 0x4 : 0) +
                                                 (channel4.Rca2 && channel4.Rca3 ? 0x8 : 0) +
                                                 (channel5.Rca2 && channel5.Rca3 ? 0x10 : 0));
                                SendInputMixerPacket(activeSerialNumber, rcaMask);
                                break;
                        }
                    }
                    // The links, the name and the release of the GUI follow on this thread.
                    ApplyLinkSettings(null, null);
                });
                viewerThread.SetApartmentState(ApartmentState.STA);
                viewerThread.Start();
                #endregion
            }
        }
        #endregion
    }
}
