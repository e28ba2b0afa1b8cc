/*
 * Connects the main window to the amplifier setup wizard, configuration-file saving, autosave and
 * per-channel time-delay editing. RunConfigureAmplifier and LaunchDelay show modal dialogs, copy
 * the user's choices into channel1 through channel5, delayDistances and the delay spinners in
 * grdDelay, then push them to the amplifier. Delay edits from the spinners update the channel
 * objects at once, but reach the amplifier only when delayTimer elapses, so a burst of changes
 * sends one packet. Saving writes every channel and link setting as "name,value" lines under
 * section headers; the loadingFile and changesMade flags, shared with code elsewhere, control when
 * delays are sent and when the save prompt appears.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Globalization;
using Microsoft.Win32;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the AmplifierSetup wizard modally and acts on how it closed: FileString "UpdateFW"
        /// starts a firmware update, any other non-empty FileString is loaded as a configuration
        /// file, and an empty or null FileString means the wizard's own speaker, crossover and
        /// delay settings are applied and sent. Nothing happens if the dialog returns false.
        /// </summary>
        public void RunConfigureAmplifier()
        {
            MessageBoxResult result;
            AmplifierSetup config = new AmplifierSetup(window, activeSerialNumber, activeName, activeModel, amp1.Bridged, amp2.Bridged, simulationModeActive, speakersSet, delayDistances);
            // Kept in a field so other methods can reach the wizard after it closes.
            this.config = config;
            config.Owner = Application.Current.MainWindow;
            if (config.ShowDialog().Value)
            {
                if (config.FileString != "" && config.FileString != null)
                {
                    if (config.FileString == "UpdateFW")
                    {
                        // Amplifiers at or above firmware 1.1.45 are first switched into
                        // bootloader mode by command; older ones go straight to the notification
                        // path below.
                        if (ampVersion >= new Version("1.1.45"))
                        {
                            // If another message box is already showing, the update request is
                            // dropped without reopening the wizard.
                            if (!MessageBoxWrapper.IsOpen)
                            {
                                result = MessageBoxWrapper.Show(window, "WARNING!!! Some computer USB controllers are not fully compatible with the bootloader and may take up to 4 minutes to update. If this is the case, you can connect the amplifier through one of the recommended hubs to reduce update time.", "Bootloader Mode", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                                if (result == MessageBoxResult.OK)
                                {
                                    // The GUI stays disabled and bootloaderModeActive set so the
                                    // later USBInit treats the reconnected device as a bootloader.
                                    bootloaderModeActive = true;
                                    DisableGUI();
                                    StartBusyIndicator("Waiting for amplifier");
                                    EnterBootloaderMode();
                                    // The 3-second sleep runs off the UI thread so the busy
                                    // indicator keeps animating while the amplifier restarts;
                                    // because the worker is started from the UI thread,
                                    // RunWorkerCompleted comes back on it, where USBInit and
                                    // StopBusyIndicator can touch controls.
                                    BackgroundWorker backgroundWorker = new BackgroundWorker();
                                    backgroundWorker.DoWork += delegate (object backgroundSender, DoWorkEventArgs e)
                                    {
                                        Thread.Sleep(3000);
                                    };
                                    backgroundWorker.RunWorkerCompleted += delegate (object backgroundSender, RunWorkerCompletedEventArgs e)
                                    {
                                        StopBusyIndicator();
                                        USBInit();
                                    };
                                    backgroundWorker.RunWorkerAsync();
                                }
                                else
                                    RunConfigureAmplifier();
                            }
                        }
                        else if (UpdateAmplifierNotification() == MessageBoxResult.OK)
                        {
                            // Older firmware skips EnterBootloaderMode and the wait; USBInit is
                            // called at once with the bootloader flag set. If the user declines,
                            // the wizard reopens only when no speakers were ever set, so a
                            // first-time setup is not left unfinished.
                            bootloaderModeActive = true;
                            USBInit();
                        }
                        else if (!speakersSet)
                            RunConfigureAmplifier();
                    }
                    else
                        LoadFileToAmp(config.FileString);
                }
                else
                {
                    // All bridging and every link are cleared before the wizard values are
                    // applied; bridging is then rebuilt from the wizard choices further down,
                    // while the links stay off.
                    amp1.Bridged = amp2.Bridged = false;
                    amp1.CompressionLink = amp2.CompressionLink = false;
                    amp1.EQLink = amp2.EQLink = false;
                    amp1.LevelLink = amp2.LevelLink = false;
                    amp1.XoverLink = amp2.XoverLink = false;

                    StartBusyIndicator("Configuring Amplifier...");

                    // loadingFile is raised before the delay spinners change below, so
                    // TimeDelayChanged does not start delayTimer and send each channel's delay on
                    // its own; SendDataToAmp_DoWork sends everything instead.
                    changesMade = true;
                    speakersSet = true;
                    loadingFile = true;
                    if (simulationModeActive)
                    {
                        // When the simulated model changes, each channel is first refilled from
                        // the simulation data and the GUI reset, and only then does activeModel
                        // take the new model, so ResetGUI still runs while activeModel holds the
                        // old one.
                        if (config.SimulationModel != activeModel)
                        {
                            simulation.CopyTo(channel1, 2);
                            simulation.CopyTo(channel2, 2);
                            simulation.CopyTo(channel3, 2);
                            simulation.CopyTo(channel4, 2);
                            simulation.CopyTo(channel5, 2);
                        }
                        if (activeModel != config.SimulationModel)
                        {
                            amp1.Bridged = amp2.Bridged = false;
                            ResetGUI();
                        }
                        activeModel = config.SimulationModel;
                    }
                    finishWizard = true;
                    amp1.Bridged = config.Amp1Bridging;
                    amp2.Bridged = config.Amp2Bridging;
                    string setting = "highPassFreq";
                    channel1.SetByName(setting, config.HighPassChannel1);
                    channel2.SetByName(setting, config.HighPassChannel2);
                    channel3.SetByName(setting, config.HighPassChannel3);
                    channel4.SetByName(setting, config.HighPassChannel4);
                    channel5.SetByName(setting, config.HighPassChannel5);
                    setting = "lowPassFreq";
                    channel1.SetByName(setting, config.LowPassChannel1);
                    channel2.SetByName(setting, config.LowPassChannel2);
                    channel3.SetByName(setting, config.LowPassChannel3);
                    channel4.SetByName(setting, config.LowPassChannel4);
                    channel5.SetByName(setting, config.LowPassChannel5);
                    setting = "highPassSlopeIndex";
                    // A cutoff of 0 gives slope index 0, any other cutoff gives index 2; for
                    // example HighPassChannel1 = 80 sets highPassSlopeIndex 2.
                    channel1.SetByName(setting, config.HighPassChannel1 == 0 ? 0 : 2);
                    channel2.SetByName(setting, config.HighPassChannel2 == 0 ? 0 : 2);
                    channel3.SetByName(setting, config.HighPassChannel3 == 0 ? 0 : 2);
                    channel4.SetByName(setting, config.HighPassChannel4 == 0 ? 0 : 2);
                    // Channel 5's high-pass slope depends on its location text: a 0 cutoff gives
                    // index 1 in every case, while a non-zero cutoff gives 2 for a location
                    // containing "Center Channel" and 4 otherwise. Its low-pass slope below uses 1
                    // instead of 2 for a non-zero cutoff.
                    if (config.cmboLocCh5.SelectedItem.ToString().Contains("Center Channel"))
                        channel5.SetByName(setting, config.HighPassChannel5 == 0 ? 1 : 2);
                    else
                        channel5.SetByName(setting, config.HighPassChannel5 == 0 ? 1 : 4);
                    setting = "lowPassSlopeIndex";
                    channel1.SetByName(setting, config.LowPassChannel1 == 0 ? 0 : 2);
                    channel2.SetByName(setting, config.LowPassChannel2 == 0 ? 0 : 2);
                    channel3.SetByName(setting, config.LowPassChannel3 == 0 ? 0 : 2);
                    channel4.SetByName(setting, config.LowPassChannel4 == 0 ? 0 : 2);
                    channel5.SetByName(setting, config.LowPassChannel5 == 0 ? 0 : 1);
                    // Slots 0 to 4 hold the channel distances, slot 5 the reference distance and
                    // slot 6 the unit setting; the same array is handed to the wizards when they
                    // open, so they reopen with these values.
                    delayDistances[0] = (double)config.distanceCh1.Value.Value;
                    delayDistances[1] = (double)config.distanceCh2.Value.Value;
                    delayDistances[2] = (double)config.distanceCh3.Value.Value;
                    delayDistances[3] = (double)config.distanceCh4.Value.Value;
                    delayDistances[4] = (double)config.distanceCh5.Value.Value;
                    delayDistances[5] = (double)config.distanceRef.Value.Value;
                    delayDistances[6] = config.DelayUnits;
                    // Delays are rounded to two decimals before being stored, so the channel
                    // objects and the spinners hold the same value.
                    channel1.SetByName("delayCh1Val", Math.Round(config.DelayChannel1, 2));
                    channel2.SetByName("delayCh2Val", Math.Round(config.DelayChannel2, 2));
                    channel3.SetByName("delayCh3Val", Math.Round(config.DelayChannel3, 2));
                    channel4.SetByName("delayCh4Val", Math.Round(config.DelayChannel4, 2));
                    channel5.SetByName("delayCh5Val", Math.Round(config.DelayChannel5, 2));
                    // Spinners are paired by Tag (channel index 0 to 4). Only enabled wizard
                    // spinners are copied, so a channel whose wizard control was disabled keeps
                    // its current main-window delay on screen, even though its channel object was
                    // set above.
                    foreach (var wizardUpDown in config.grdDelay.Children.OfType<DoubleUpDown>())
                    {
                        foreach (DoubleUpDown mainWindowUpDown in grdDelay.Children.OfType<DoubleUpDown>())
                        {
                            if (Convert.ToByte(wizardUpDown.Tag) == Convert.ToByte(mainWindowUpDown.Tag) && wizardUpDown.IsEnabled)
                            {
                                switch (Convert.ToByte(mainWindowUpDown.Tag))
                                {
                                    case 0:
                                        mainWindowUpDown.Value = Math.Round(config.DelayChannel1, 2);
                                        break;
                                    case 1:
                                        mainWindowUpDown.Value = Math.Round(config.DelayChannel2, 2);
                                        break;
                                    case 2:
                                        mainWindowUpDown.Value = Math.Round(config.DelayChannel3, 2);
                                        break;
                                    case 3:
                                        mainWindowUpDown.Value = Math.Round(config.DelayChannel4, 2);
                                        break;
                                    case 4:
                                        mainWindowUpDown.Value = Math.Round(config.DelayChannel5, 2);
                                        break;
                                }
                            }
                        }
                    }
                    channel1.SetByName("Location", Convert.ToDouble(config.Channel1Locate));
                    channel2.SetByName("Location", Convert.ToDouble(config.Channel2Locate));
                    channel3.SetByName("Location", Convert.ToDouble(config.Channel3Locate));
                    channel4.SetByName("Location", Convert.ToDouble(config.Channel4Locate));
                    channel5.SetByName("Location", Convert.ToDouble(config.Channel5Locate));
                    // Sends the whole configuration, including the delays held back by
                    // loadingFile, to the amplifier.
                    SendDataToAmp_DoWork();
                }
            }
        }
        /// <summary>
        /// Any mouse-up on the bound element marks the configuration as unsaved, which makes
        /// CheckConfigNeedsSave prompt later.
        /// </summary>
        private void ChangesMade_Click(object sender, MouseButtonEventArgs e)
        {
            changesMade = true;
        }
        /// <summary>
        /// Returns false when the user picks Cancel, or picks Yes and the changes are not written
        /// (the file dialog was cancelled). Yes after writing, No, or no pending changes return
        /// true.
        /// </summary>
        private bool CheckConfigNeedsSave()
        {
            MessageBoxResult result;
            if (changesMade)
            {
                result = MessageBoxWrapper.Show(window, "Do you want to save changes to Configuration?", "Save Configuration?", MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Yes)
                {
                    // With no save path yet the user picks one; if they cancel, saveText stays
                    // empty, WriteSaveFile returns without writing, changesMade stays true and the
                    // method returns false.
                    if (saveText == "" || saveText == null)
                        OpenSaveFileDialog();
                    WriteSaveFile(saveText);
                    return !changesMade;
                }
                else if (result == MessageBoxResult.Cancel)
                    return false;
            }
            return true;
        }
        private void StartAutoSave()
        {
            // This constructor starts the timer immediately. It runs DoAutoSave on the window's
            // dispatcher at Background priority, so the save reads the controls on the UI thread
            // without interrupting input handling.
            autoSaveTimer = new DispatcherTimer(TimeSpan.FromMinutes(autoSaveIntervalMinutes), DispatcherPriority.Background, DoAutoSave, Dispatcher);
        }
        private void DoAutoSave(object sender, EventArgs e)
        {
            // Always overwrites the same file. The folder is created first, or StreamWriter throws
            // DirectoryNotFoundException. WriteSaveFile clears changesMade; it is set back, since
            // the autosave file is not the user's file and the save prompt must still come.
            string autoSavePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + "IQ Configuration Files" + "\\" + "Autosave.CFG";
            Directory.CreateDirectory(Path.GetDirectoryName(autoSavePath));
            bool unsavedChanges = changesMade;
            WriteSaveFile(autoSavePath);
            changesMade = unsavedChanges;
        }
        /// <summary>
        /// Asks for a .CFG path under Documents\IQ Configuration Files. Only on OK is saveText set
        /// and autosave started; on cancel both stay as they were.
        /// </summary>
        private void OpenSaveFileDialog()
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();

            saveFileDialog1.Filter = "Configuration File (*.CFG) | *.CFG";
            saveFileDialog1.DefaultExt = "CFG";
            saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + "IQ Configuration Files";
            if (saveFileDialog1.ShowDialog() == true)
            {
                saveText = saveFileDialog1.FileName;
                StartAutoSave();
            }
        }
        /// <summary>
        /// Writes the full configuration as plain text: a section header line, then one
        /// "name,value" line per setting, ending with the speaker locations line. An empty or null
        /// name writes nothing and leaves changesMade unchanged; a successful write clears it.
        /// </summary>
        private void WriteSaveFile(string fileName)
        {
            if (fileName == "" || fileName == null)
                return;
            // One list is reused for every section; WriteListLoop empties it after each write, so
            // each section starts empty.
            List<string> currentSettings = new List<string>();
            // The second argument false overwrites any existing file instead of appending.
            StreamWriter saveFile = new StreamWriter(fileName, false);
            saveFile.WriteLine("Amplifier Model");
            saveFile.WriteLine((int)activeModel);
            channel1.CopyToList(currentSettings);
            saveFile.WriteLine("Channel 1");
            WriteListLoop(currentSettings, saveFile);
            channel2.CopyToList(currentSettings);
            saveFile.WriteLine("Channel 2");
            WriteListLoop(currentSettings, saveFile);
            channel3.CopyToList(currentSettings);
            saveFile.WriteLine("Channel 3");
            WriteListLoop(currentSettings, saveFile);
            channel4.CopyToList(currentSettings);
            saveFile.WriteLine("Channel 4");
            WriteListLoop(currentSettings, saveFile);
            channel5.CopyToList(currentSettings);
            saveFile.WriteLine("Channel 5");
            WriteListLoop(currentSettings, saveFile);
            saveFile.WriteLine("Input Mixer");
            // Each mixer check box is written as its control name and IsChecked value, so loading
            // depends on those control names staying the same.
            foreach (CheckBox mixerCheckBox in grdMapping.Children.OfType<CheckBox>())
            {
                currentSettings.Add(mixerCheckBox.Name);
                currentSettings.Add(mixerCheckBox.IsChecked.ToString());
            }
            WriteListLoop(currentSettings, saveFile);
            saveFile.WriteLine("Bridging");
            currentSettings.Add("Amp1");
            currentSettings.Add(amp1.Bridged.ToString());
            currentSettings.Add("Amp2");
            currentSettings.Add(amp2.Bridged.ToString());
            WriteListLoop(currentSettings, saveFile);
            saveFile.WriteLine("Amp1 Linking");
            currentSettings.Add("Level");
            currentSettings.Add(amp1.LevelLink.ToString());
            currentSettings.Add("Xover");
            currentSettings.Add(amp1.XoverLink.ToString());
            currentSettings.Add("Compression");
            currentSettings.Add(amp1.CompressionLink.ToString());
            currentSettings.Add("EQ");
            currentSettings.Add(amp1.EQLink.ToString());
            WriteListLoop(currentSettings, saveFile);
            saveFile.WriteLine("Amp2 Linking");
            currentSettings.Add("Level");
            currentSettings.Add(amp2.LevelLink.ToString());
            currentSettings.Add("Xover");
            currentSettings.Add(amp2.XoverLink.ToString());
            currentSettings.Add("Compression");
            currentSettings.Add(amp2.CompressionLink.ToString());
            currentSettings.Add("EQ");
            currentSettings.Add(amp2.EQLink.ToString());
            WriteListLoop(currentSettings, saveFile);
            saveFile.WriteLine("Speaker Locations");
            // Written as a single raw line, not as name/value pairs.
            saveFile.WriteLine(activeSpeakerLocations);
            saveFile.Close();
            changesMade = false;
        }
        /// <summary>
        /// Writes the list as consecutive pairs, entry i as the name and i + 1 as the value; e.g.
        /// ["Amp1","True","Amp2","False"] gives "Amp1,True" and "Amp2,False". An odd count makes
        /// listToWrite[i + 1] throw ArgumentOutOfRangeException, so callers must always add pairs.
        /// </summary>
        private void WriteListLoop(List<string> listToWrite, StreamWriter outputStream)
        {
            for (int i = 0; i < listToWrite.Count; i += 2)
                outputStream.WriteLine((listToWrite[i] + "," + listToWrite[i + 1]));
            // Clearing here is what lets WriteSaveFile reuse the list for the next section.
            listToWrite.Clear();
        }
        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so the send is marshalled to the
        /// UI thread through UiInvoke. Stopping first makes the timer one-shot: TimeDelayChanged
        /// restarts it only when it is not running, so edits within one interval send a single
        /// packet with the latest activeDelaySlider and activeDelayValue.
        /// </summary>
        private void DelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            delayTimer.Stop();
            UiInvoke(() => SendTimeDelayPacket(activeSerialNumber, activeDelaySlider, activeDelayValue));
        }

        #region Time Delay
        /// <summary>
        /// Each radio button's Uid holds the step size; it becomes the Increment of every delay
        /// spinner and the TickFrequency of every delay slider.
        /// </summary>
        private void DelayIncrementChange(object sender, RoutedEventArgs e)
        {
            // Checked events raised while the window is still loading are ignored.
            if (!window.IsLoaded) { return; }

            RadioButton rb = (RadioButton)sender;

            // The invariant culture makes a Uid such as "0.1" parse the same way on systems that
            // use a comma as the decimal separator.
            delayIncrementValue = double.Parse(rb.Uid, CultureInfo.InvariantCulture);

            foreach (DoubleUpDown ctrl in grdDelay.Children.OfType<DoubleUpDown>())
            {
                ctrl.Increment = delayIncrementValue;
            }

            foreach (Slider ctrl in grdDelaySliders.Children.OfType<Slider>())
            {
                ctrl.TickFrequency = delayIncrementValue;
            }
        }
        /// <summary>
        /// Moves every delay whose master check box is ticked by one increment, all together or not
        /// at all. Each check box's Uid names the spinner it controls.
        /// </summary>
        private void MasterDelay_Spin(object sender, SpinEventArgs e)
        {
            if (grdMasterCheck == null) { return; }
            // Held true while the spinners change so TimeDelayChanged does not also start
            // delayTimer; each packet is sent directly below instead. Every return path sets it
            // back to false.
            loadingFile = true;

            switch (e.Direction)
            {
                case SpinDirection.Increase:
                    // The first pass only checks limits: if any ticked channel would pass its
                    // Maximum, none move. For example with increment 0.5, a value of 9.8 and
                    // Maximum 10, 10.3 > 10, so the method returns with no change.
                    foreach (CheckBox c in grdMasterCheck.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToBoolean(c.IsChecked))
                        {
                            DoubleUpDown ctrl = (DoubleUpDown)grdDelay.FindName(c.Uid);
                            if (Math.Round((double)ctrl.Value, 2) + delayIncrementValue > ctrl.Maximum) { loadingFile = false; return; }
                        }
                    }
                    // The second pass applies the step and sends each channel's new delay at once,
                    // using the spinner's Tag as the channel number.
                    foreach (CheckBox c in grdMasterCheck.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToBoolean(c.IsChecked))
                        {
                            DoubleUpDown ctrl = (DoubleUpDown)grdDelay.FindName(c.Uid);
                            ctrl.Value = Math.Round((double)ctrl.Value, 2) + delayIncrementValue;
                            SendTimeDelayPacket(activeSerialNumber, Convert.ToByte(ctrl.Tag), (double)ctrl.Value);
                        }
                    }
                    break;
                case SpinDirection.Decrease:
                    // Same two-pass check for the lower limit; one channel that would fall below
                    // its Minimum blocks the whole step.
                    foreach (CheckBox c in grdMasterCheck.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToBoolean(c.IsChecked))
                        {
                            DoubleUpDown ctrl = (DoubleUpDown)grdDelay.FindName(c.Uid);
                            if (Math.Round((double)ctrl.Value, 2) - delayIncrementValue < ctrl.Minimum) { loadingFile = false; return; }
                        }
                    }
                    foreach (CheckBox c in grdMasterCheck.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToBoolean(c.IsChecked))
                        {
                            DoubleUpDown ctrl = (DoubleUpDown)grdDelay.FindName(c.Uid);
                            ctrl.Value = Math.Round((double)ctrl.Value, 2) - delayIncrementValue;
                            SendTimeDelayPacket(activeSerialNumber, Convert.ToByte(ctrl.Tag), (double)ctrl.Value);
                        }
                    }
                    break;
            }

            loadingFile = false;
        }
        /// <summary>
        /// Handles a value change of one delay spinner: it stores the value in the matching channel
        /// object, mirrors it to the bridged partner channel, and schedules the send through
        /// delayTimer.
        /// </summary>
        private void TimeDelayChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Changes made while a channel is loading, before the window is loaded, or during a
            // search are not treated as user edits.
            if (loadingChannel || !window.IsLoaded || searching) { return; }
            timeDelayActive = true;
            DoubleUpDown ctrl = (DoubleUpDown)sender;
            string controlName = ctrl.Name;
            activeDelaySlider = Convert.ToByte(ctrl.Tag);

            // The timer is not started while polling is active, a channel is loading, the delays
            // are resetting, or a file is loading; in those cases the value is still stored below
            // but no packet is scheduled from here.
            if (!pollTimeout.Enabled && !loadingChannel && !timeDelayResetting)
            {
                if (!delayTimer.Enabled && !loadingFile)
                    delayTimer.Start();
            }
            double newValue;
            // A cleared spinner has a null Value and reading .Value throws
            // InvalidOperationException, so the spinner's DefaultValue is used instead.
            try
            {
                newValue = (double)ctrl.Value.Value;
            }
            catch (System.InvalidOperationException)
            {
                newValue = (double)ctrl.DefaultValue.Value;
            }
            activeDelayValue = newValue;
            // Tag is the channel index 0 to 4. When amp1 is bridged, channels 1 and 2 are kept
            // equal, as are channels 3 and 4 when amp2 is bridged, in both the channel objects and
            // the partner spinner; channel 5 has no partner.
            switch (Convert.ToByte(ctrl.Tag))
            {
                case 0:
                    channel1.SetByName(controlName, newValue);
                    if (amp1.Bridged)
                    {
                        channel2.SetByName(controlName, newValue);
                        delayCh2Val.Value = delayCh1Val.Value;
                    }
                    break;
                case 1:
                    channel2.SetByName(controlName, newValue);
                    if (amp1.Bridged)
                    {
                        channel1.SetByName(controlName, newValue);
                        delayCh1Val.Value = delayCh2Val.Value;
                    }
                    break;
                case 2:
                    channel3.SetByName(controlName, newValue);
                    if (amp2.Bridged)
                    {
                        channel4.SetByName(controlName, newValue);
                        delayCh4Val.Value = delayCh3Val.Value;
                    }
                    break;
                case 3:
                    channel4.SetByName(controlName, newValue);
                    if (amp2.Bridged)
                    {
                        channel3.SetByName(controlName, newValue);
                        delayCh3Val.Value = delayCh4Val.Value;
                    }
                    break;
                case 4:
                    channel5.SetByName(controlName, newValue);
                    break;
            }
        }
        /// <summary>
        /// When the user leaves a spinner with its text erased, the text is restored from the last
        /// Value so the box is not left blank.
        /// </summary>
        private void delay_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            DoubleUpDown ctrl = (DoubleUpDown)sender;
            if (ctrl.Text == "")
                ctrl.Text = ctrl.Value.ToString();
        }
        /// <summary>
        /// Bring up the distance based time delay utility.
        /// </summary>
        private void LaunchDelay(object sender, RoutedEventArgs e)
        {
            DelayQuickfind tWizard;
            tWizard = new DelayQuickfind(activeModel, amp1.Bridged, amp2.Bridged, delayDistances);
            tWizard.Owner = window;
            // Nothing is changed if the dialog is closed without confirming.
            if (tWizard.ShowDialog().Value)
            {
                StartBusyIndicator("Configuring Amplifier...");
                // Set before the delay controls change below, so TimeDelayChanged starts no
                // delayTimer of its own; it stays true until the thread has sent the delays.
                loadingFile = true;
                //Set misc distance data.
                delayDistances[0] = (double)tWizard.distanceCh1.Value.Value;
                delayDistances[1] = (double)tWizard.distanceCh2.Value.Value;
                delayDistances[2] = (double)tWizard.distanceCh3.Value.Value;
                delayDistances[3] = (double)tWizard.distanceCh4.Value.Value;
                delayDistances[4] = (double)tWizard.distanceCh5.Value.Value;
                delayDistances[5] = (double)tWizard.distanceRef.Value.Value;
                delayDistances[6] = tWizard.MeasurementUnits();

                //Set GUI Values
                channel1.SetByName("delayCh1Val", Math.Round(tWizard.DelayChannel1, 2));
                channel2.SetByName("delayCh2Val", Math.Round(tWizard.DelayChannel2, 2));
                channel3.SetByName("delayCh3Val", Math.Round(tWizard.DelayChannel3, 2));
                channel4.SetByName("delayCh4Val", Math.Round(tWizard.DelayChannel4, 2));
                channel5.SetByName("delayCh5Val", Math.Round(tWizard.DelayChannel5, 2));
                // Same Tag matching as in RunConfigureAmplifier: only channels whose wizard
                // spinner is enabled have their main-window spinner updated.
                foreach (var wizardUpDown in tWizard.grdDelay.Children.OfType<DoubleUpDown>())
                {
                    foreach (DoubleUpDown mainWindowUpDown in grdDelay.Children.OfType<DoubleUpDown>())
                    {
                        if (Convert.ToByte(wizardUpDown.Tag) == Convert.ToByte(mainWindowUpDown.Tag) && wizardUpDown.IsEnabled)
                        {
                            switch (Convert.ToByte(mainWindowUpDown.Tag))
                            {
                                case 0:
                                    mainWindowUpDown.Value = Math.Round(tWizard.DelayChannel1, 2);
                                    break;
                                case 1:
                                    mainWindowUpDown.Value = Math.Round(tWizard.DelayChannel2, 2);
                                    break;
                                case 2:
                                    mainWindowUpDown.Value = Math.Round(tWizard.DelayChannel3, 2);
                                    break;
                                case 3:
                                    mainWindowUpDown.Value = Math.Round(tWizard.DelayChannel4, 2);
                                    break;
                                case 4:
                                    mainWindowUpDown.Value = Math.Round(tWizard.DelayChannel5, 2);
                                    break;
                            }
                        }
                    }
                }
                // The five delay packets are sent from a separate STA thread, using the values
                // just stored in the channel objects, not the spinners, so the UI thread is free
                // while they go out.
                viewerThread = new Thread(new ThreadStart(() =>
                {
                    SendTimeDelayPacket(activeSerialNumber, 0, channel1.GetByName("delayCh1Val"));
                    SendTimeDelayPacket(activeSerialNumber, 1, channel2.GetByName("delayCh2Val"));
                    SendTimeDelayPacket(activeSerialNumber, 2, channel3.GetByName("delayCh3Val"));
                    SendTimeDelayPacket(activeSerialNumber, 3, channel4.GetByName("delayCh4Val"));
                    SendTimeDelayPacket(activeSerialNumber, 4, channel5.GetByName("delayCh5Val"));

                    // loadingFile is cleared only after all five packets are sent, so spinner
                    // changes during the send do not schedule their own packets.
                    loadingFile = false;
                    StopBusyIndicator();
                    viewerThread.Abort();
                    Dispatcher.Run();
                }));
                viewerThread.SetApartmentState(ApartmentState.STA);
                viewerThread.Start();
            }
        }
        /// <summary>
        /// Builds an 18-byte request: header at indexes 0 and 1, command at 2, serial number from
        /// index 3, channel at 17.
        /// </summary>
        public void RequestTimeDelay(string serialNumber, byte channel)
        {
            // The channel is zero-based, so channel 0 is logged as "Channel 1".
            WriteOutputString("Requesting Time Delay Channel " + (channel + 1));
            byte[] sendPacket = new byte[18];
            sendPacket[0] = 255;
            sendPacket[1] = 85;
            sendPacket[2] = (byte)Commands.GetTimeDelay;
            // Indexes 3 to 16 give room for 14 characters; a longer serial number makes
            // ConstrainedCopy throw ArgumentException.
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, sendPacket, 3, serialNumber.Length);
            sendPacket[17] = channel;
            SendUSB(sendPacket);
        }
        /// <summary>
        /// Handles the amplifier's reply for one channel: it converts the sample count to
        /// milliseconds, shows it in the spinner with that Tag, and moves the polling chain on to
        /// the next request.
        /// </summary>
        public void SetTimeDelay(byte channel, Int32 timeDelay)    //TimeDelay stored as # of samples at 48KHZ
        {
            // Samples to milliseconds: timeDelay × 1000 / 48000, e.g. 480 samples gives 10 ms.
            double delayVal = timeDelay * 1000d;   //Convert to ms for display
            delayVal /= 48000d;
            foreach (DoubleUpDown tDelayControl in grdDelay.Children.OfType<DoubleUpDown>())
            {
                if (Convert.ToByte(tDelayControl.Tag) == channel)
                {
                    // Rounded to two decimals, matching how the wizards and spin handlers store
                    // delays.
                    tDelayControl.Value = Math.Round(delayVal, 2);
                }
            }
            WriteOutputString(string.Format("Process Time Delay Channel {0} Value: {1}ms.", channel + 1, Math.Round(delayVal, 2)));
            // Each reply triggers the next request: when CheckMaxPollingChannel returns true,
            // polling moves on to the gain of GetNextChannel's channel, otherwise it requests that
            // channel's time delay.
            if (CheckMaxPollingChannel())
                RequestChannelGain(activeSerialNumber, GetNextChannel());
            else
                RequestTimeDelay(activeSerialNumber, GetNextChannel());
        }
        #endregion
    }
}
