/*
 * Runs the main window's lifecycle and amplifier selection. The constructor draws the static
 * graphics. Window_ContentRendered checks an online update file, loads the saved delay increment,
 * wires the timer handlers and starts USB setup, and Window_Closing writes that increment back.
 * Picking an amplifier in cmboAmpList opens its HID handles, disables the GUI and starts a read
 * chain through RequestSerialNumber. SetSlider then stores each reported EQ value into channel1 to
 * channel5 and requests the next one, so each device reply drives the read forward. ResetGUI
 * restores defaults, and cross-thread UI work such as EnableGUI and DisableGUI goes through
 * UiInvoke.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.IO;
using System.Windows.Ink;
using System.Linq;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security;
using System.Globalization;
using System.Xml;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Groups the path, serial, name, bootloader count and WinUSB handle kept for one found
        /// device.
        /// </summary>
        internal struct devInfo
        {
            internal string path;
            internal string serial;
            internal string name;
            internal int bootloaderCount;
            internal IntPtr winUsbHandle;
        }

        /// <summary>
        /// Stores one EQ value reported for a channel and asks for the next value, so each call
        /// moves the read chain forward. channel is zero-based, with 0 to 4 mapping to channel1 to
        /// channel5, and sliderNum is matched against slider TabIndex values; the log line shows
        /// both numbers one-based.
        /// </summary>
        public void SetSlider(byte channel, byte sliderNum, double sliderVal)
        {
            WriteOutputString(string.Format("Process EQ Channel {0} Slider Num: {1} Value: {2}", channel + 1, sliderNum + 1, sliderVal));
            
            // Stays empty when no slider in grdEqSliders has a TabIndex equal to sliderNum, and
            // SetByName is then given an empty name.
            string sliderName = "";
            foreach (System.Windows.Controls.Slider s in grdEqSliders.Children.OfType<System.Windows.Controls.Slider>())
            {
                if (s.TabIndex == sliderNum)
                {
                    // For example, sliderNum 3 finds the slider with TabIndex 3 and builds the
                    // name slider3.
                    sliderName = "slider" + s.TabIndex;
                }
            }

            // A channel above 4 stores nothing here, but the next request below is still sent.
            switch (channel)
            {
                case 0:
                    channel1.SetByName(sliderName, sliderVal);
                    break;
                case 1:
                    channel2.SetByName(sliderName, sliderVal);
                    break;
                case 2:
                    channel3.SetByName(sliderName, sliderVal);
                    break;
                case 3:
                    channel4.SetByName(sliderName, sliderVal);
                    break;
                case 4:
                    channel5.SetByName(sliderName, sliderVal);
                    break;
            }

            // Picks the next request. Slider 10 while polling channel index 4 moves on to
            // crossover values for the next channel. Sliders at or beyond Ch5LPStart either move
            // to crossovers, when CheckMaxPollingChannel is true, or restart the next channel's
            // EQ. Any other slider asks for sliderNum + 1 on the same channel, so channel 0 slider
            // 3 requests slider 4.
            if (GetPollingChannel() == 4 && sliderNum == 10)
            { //Ch5 HP start
                RequestXoverValue(activeSerialNumber, GetNextChannel(), 1, 0);
            }
            else if (sliderNum >= (int)EQSliders.Ch5LPStart)//Ch5 LP start
            {
                if (CheckMaxPollingChannel())
                {
                    RequestXoverValue(activeSerialNumber, GetNextChannel(), 1, 0);
                }
                else
                {
                    // Resetting to 0 makes the next channel's EQ read begin at its first slider.
                    sliderNum = 0;
                    RequestEQValue(activeSerialNumber, GetNextChannel(), Convert.ToByte(sliderNum));
                }
            }
            else
            {
                RequestEQValue(activeSerialNumber, channel, Convert.ToByte(sliderNum + 1));
            }
        }

        /// <summary>
        /// Builds an 18-byte reset-EQ packet and sends it until WaitForAckFailed returns false, so
        /// the call blocks until an acknowledgement arrives. EQResetRunning is set before sending
        /// and is not cleared in this method.
        /// </summary>
        public void SendResetEQ(string serialNumber, byte channel)
        {
            UiInvoke(() =>
            {
                if (pollTimeout.Enabled || ((loadingChannel && !loadingFile) || !window.IsLoaded || deviceHandle == null))
                {
                }
            });

            var reportBuffer = new byte[18];
            EQResetRunning = true;

            WriteOutputString("Sending Reset EQ");

            reportBuffer[0] = 0xFF; //start of packet
            reportBuffer[1] = 0x55;
            reportBuffer[2] = (byte)Commands.ResetEQ;//resetEQ command

            // After the two header bytes and the command byte, bytes 3 to 16 hold the active
            // serial number. A serial longer than 14 characters makes ConstrainedCopy throw before
            // anything is sent.
            Array.ConstrainedCopy(GetBytes(activeSerialNumber), 0, reportBuffer, 0x03, activeSerialNumber.Length);

            // The channel goes in the last byte, which keeps the packet at its fixed 18 bytes.
            reportBuffer[17] = channel; //on what channel
            // The do-while sends at least once, then resends after each failed acknowledgement.
            do
            {
                SendUSB(reportBuffer);
            } while (WaitForAckFailed());
        }

        #region GUI

        /// <summary>
        /// Builds the window, hooks the exception handlers and the window-wide key handler, and
        /// draws the EQ frequency and compressor graphics. initiatingGUI is cleared only after that
        /// drawing is done. The Help and View menus are then disabled.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException; //initialize this first so if an excpetion loading the GUI happens, we can see it
            Application.Current.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // The handler is added on the window itself, so HandleKeyDownEvent receives key
            // presses that bubble up from child controls.
            this.AddHandler(System.Windows.Input.Keyboard.KeyDownEvent, new System.Windows.Input.KeyEventHandler(HandleKeyDownEvent));

            this.Title = "MelvaNor ";
            drawEQFrequencies();
            drawCompressorLines();
            adjustCompressor();

            initiatingGUI = false;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Top-level menu items are identified by their Tag converted to a byte, so each item
            // needs a Tag that Convert.ToByte accepts.
            foreach (MenuItem item in mnuMain.Items)
            {
                if (Convert.ToByte(item.Tag) == (byte)mainMenuTypes.Help)
                {
                    item.IsEnabled = false; //hide the help menu until there's something we need to help with
                }
                if (Convert.ToByte(item.Tag) == (byte)mainMenuTypes.View)
                {
                    item.IsEnabled = false; //hide the view menu until there's something we need to help with
                }
            }
        }

        /// <summary>
        /// Runs after the window first draws. It logs system and version details, then either hands
        /// off to the update download or sets up controls, timers and USB. When DownloadNewVersion
        /// returns true the window has already been asked to close, and none of the setup below
        /// runs.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            WriteOutputString(string.Format("{0} 64 bit system (true/false): {1}", Environment.OSVersion, Environment.Is64BitOperatingSystem));
            WriteOutputString(string.Format("MelvaNor version: {0}", VersionInformation.GUIVersion));
            WriteOutputString();
            WriteOutputString();

            WriteOutputString("Content rendered, Checking for new version");
            if (!DownloadNewVersion())
            {//version is up-to-date
                WriteOutputString("Version is up-to-date, initializing controls");
                // The preference file is read only if it already exists. Without it,
                // delayIncrementValue keeps whatever value it held before this point.
                if (File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + @"\Preferences\melvanorPrefs.prf"))
                {//read last selected incrementing value
                    StreamReader readPref = new StreamReader(System.AppDomain.CurrentDomain.BaseDirectory + @"\Preferences\melvanorPrefs.prf");
                    // The first line holds a number in invariant format, such as 0.05, as
                    // Window_Closing writes it. A blank or unreadable line gives 0, which is
                    // replaced by the default below.
                    double.TryParse(readPref.ReadLine(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out delayIncrementValue);
                    if (delayIncrementValue == 0)
                    {//set this to the default if it was never set from being blank
                        delayIncrementValue = 0.02;
                    }

                    //Set critical items
                    foreach (DoubleUpDown upDown in grdDelay.Children.OfType<DoubleUpDown>())
                    { //this will show the users saved increment
                        upDown.Increment = delayIncrementValue;
                    }

                    foreach (Slider slider in grdDelaySliders.Children.OfType<Slider>())
                    { //this will show the users saved increment
                        slider.TickFrequency = delayIncrementValue;
                    }
                    readPref.Close();
                }

                // Each radio button stores its increment in Uid, and the first whose parsed value
                // exactly equals delayIncrementValue is checked. For example, the default 0.02
                // checks a radio whose Uid is 0.02. If nothing matches, no radio is checked, and a
                // Uid that is not a number throws.
                foreach (RadioButton radio in grdDelay.Children.OfType<RadioButton>())
                {
                    if (double.Parse(radio.Uid, System.Globalization.CultureInfo.InvariantCulture) == delayIncrementValue)
                    {
                        radio.IsChecked = true;
                        break;
                    }
                }

                // ItemsSource is cleared before Items.Clear because WPF rejects changes to Items
                // while ItemsSource is set. Both slope lists then show ButterworthValues with the
                // first entry selected.
                cmboHighPassSlope.ItemsSource = null;
                cmboHighPassSlope.Items.Clear();
                cmboHighPassSlope.ItemsSource = ButterworthValues;
                cmboHighPassSlope.SelectedIndex = 0;

                cmboLowPassSlope.ItemsSource = null;
                cmboLowPassSlope.Items.Clear();
                cmboLowPassSlope.ItemsSource = ButterworthValues;
                cmboLowPassSlope.SelectedIndex = 0;

                // The dictionaries are built before any timer handler or USB code runs.
                InitializeDictionaries();

                // Handlers are attached before USBInit, so any timer started during USB setup
                // already has its handler. ContentRendered is raised once per window, so each
                // handler is attached a single time.
                usbTimer.Elapsed += new ElapsedEventHandler(USBTimer_Elapsed);
                pollTimeout.Elapsed += new ElapsedEventHandler(PollingTimer_Elapsed);
                ackTimeout.Elapsed += new ElapsedEventHandler(AckTimeout_Elapsed);
                eqTimer.Elapsed += new ElapsedEventHandler(EQTimer_Elapsed);
                gainTimer.Elapsed += new ElapsedEventHandler(GainTimer_Elapsed);
                delayTimer.Elapsed += new ElapsedEventHandler(DelayTimer_Elapsed);
                scanTimeout.Elapsed += new ElapsedEventHandler(ScanTimer_Elapsed);

                USBInit();
            }
        }

        /// <summary>
        /// Turns off the main grids, both view radios, the menu and the amplifier list through
        /// UiInvoke. cmboAmpList_SelectionChanged calls it before a device read starts.
        /// </summary>
        public void DisableGUI()
        {
            UiInvoke(() =>
            {
                { //Disable/enable all the controls we can to simulate a close state
                    grdEqSliders.IsEnabled = false;
                    grdChannels.IsEnabled = false;
                    grdCrossovers.IsEnabled = false;
                    grdBasic.IsEnabled = false;
                    grdAdvanced.IsEnabled = false;
                    rdoBasic.IsEnabled = false;
                    rdoAdvanced.IsEnabled = false;
                    mnuMain.IsEnabled = false;
                    cmboAmpList.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// Turns the same nine controls that DisableGUI turns off back on. It goes through
        /// UiInvoke, so callers off the UI thread can use it.
        /// </summary>
        public void EnableGUI()
        {
            UiInvoke(() =>
            {
                { //Enable all controls
                    grdEqSliders.IsEnabled = true;
                    grdChannels.IsEnabled = true;
                    grdCrossovers.IsEnabled = true;
                    grdBasic.IsEnabled = true;
                    grdAdvanced.IsEnabled = true;
                    rdoBasic.IsEnabled = true;
                    rdoAdvanced.IsEnabled = true;
                    mnuMain.IsEnabled = true;
                    cmboAmpList.IsEnabled = true;
                }
            });
        }

        /// <summary>
        /// Puts every channel back to its defaults: EQ bypass off, sections copied from simulation,
        /// delays at zero and default mixer locations. It then redraws the EQ graph and resets the
        /// input mixer and time delay. It sets control properties directly, so it has to run on the
        /// UI thread.
        /// </summary>
        public void ResetGUI()
        {
            guiResetting = true; //used to know when we're resetting for things like the help prompt (we shouldn't prompt the user if they are making changes because they are trying to reset)
            //reset all control values
            { //Settings
                channel1.SetByName("EQBypass", Convert.ToDouble(false));
                channel2.SetByName("EQBypass", Convert.ToDouble(false));
                channel3.SetByName("EQBypass", Convert.ToDouble(false));
                channel4.SetByName("EQBypass", Convert.ToDouble(false));
                channel5.SetByName("EQBypass", Convert.ToDouble(false));
                // Visits sections 0 to 5. The delay block section sets zero delay for each
                // channel, and every other section is copied from simulation into all five
                // channels.
                for (byte section = 0; section < 6; section++)//Reset the EQ slider values for each channel - Only go to 5 (Ch5 LP) since the Ch5 LP uses settings from the ch4 LP
                {
                    if (section == (byte)GenericEnums.DelayBlock)
                    {
                        channel1.SetByName(delayCh1Val.Name, 0);
                        channel2.SetByName(delayCh2Val.Name, 0);
                        channel3.SetByName(delayCh3Val.Name, 0);
                        channel4.SetByName(delayCh4Val.Name, 0);
                        channel5.SetByName(delayCh5Val.Name, 0);
                    }
                    else
                    {
                        this.simulation.CopyTo(channel1, section);
                        this.simulation.CopyTo(channel2, section);
                        this.simulation.CopyTo(channel3, section);
                        this.simulation.CopyTo(channel4, section);
                        this.simulation.CopyTo(channel5, section);
                    }
                }

                //Reset the mixer positions
                channel1.SetByName("Location", 0);
                // Default locations are channel1 0, channel2 4, channel3 1, channel4 5 and
                // channel5 11. Below, each radio whose Uid equals one of these is tagged with that
                // channel.
                channel2.SetByName("Location", 4);
                channel3.SetByName("Location", 1);
                channel4.SetByName("Location", 5);
                channel5.SetByName("Location", 11);

                // Every channel radio is shown and drawn unchecked. A radio whose Uid matches none
                // of the five locations keeps its old Tag.
                foreach (RadioButton radio in grdChannels.Children.OfType<RadioButton>())
                {
                    ChangeRadioButtonImageUnchecked(radio);
                    if (Convert.ToDouble(radio.Uid) == channel1.GetByName("Location"))
                    {
                        radio.Tag = (byte)Channels.Channel1;
                    }
                    else if (Convert.ToDouble(radio.Uid) == channel2.GetByName("Location"))
                    {
                        radio.Tag = (byte)Channels.Channel2;
                    }
                    else if (Convert.ToDouble(radio.Uid) == channel3.GetByName("Location"))
                    {
                        radio.Tag = (byte)Channels.Channel3;
                    }
                    else if (Convert.ToDouble(radio.Uid) == channel4.GetByName("Location"))
                    {
                        radio.Tag = (byte)Channels.Channel4;
                    }
                    else if (Convert.ToDouble(radio.Uid) == channel5.GetByName("Location"))
                    {
                        radio.Tag = (byte)Channels.Channel5;
                    }
                    radio.Visibility = Visibility.Visible;
                }

                // Checks the first visible radio tagged Channel1, or Channel5 when IsMono is true,
                // and the break stops after that one.
                foreach (RadioButton radio in grdChannels.Children.OfType<RadioButton>())
                {
                    if (radio.IsVisible && Convert.ToByte(radio.Tag) == (byte)Channels.Channel1 && !IsMono())
                    {
                        radio.IsChecked = true;
                        break;
                    }
                    else if (radio.IsVisible && Convert.ToByte(radio.Tag) == (byte)Channels.Channel5 && IsMono())
                    {
                        radio.IsChecked = true;
                        break;
                    }
                }

                foreach (Slider slider in grdDelaySliders.Children.OfType<Slider>())
                {
                    slider.Value = 0;
                }
            }
            // These calls run while guiResetting is still true, so code that reads the flag sees a
            // reset in progress.
            UpdateEQGraph();
            ResetInputMixer();
            ResetTimeDelay();
            guiResetting = false;
        }

        /// <summary>
        /// Runs the action synchronously on the application dispatcher. A caller on another thread
        /// waits until the action finishes, and a caller already on the UI thread runs it directly.
        /// </summary>
        public static void UiInvoke(System.Action a)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(a);
        }

        /// <summary>
        /// Switches between the Basic and Advanced views by the sender's Tag. It loads the matching
        /// background image from application resources, then shows one grid and hides the other. A
        /// Tag that is neither value still recolors the text but leaves both grids as they are.
        /// </summary>
        private void DetailViewSelected(object sender, RoutedEventArgs e)
        {
            // Returns without change while either grid is not yet assigned.
            if (grdAdvanced == null || grdBasic == null)
            {
                return;
            }
            RadioButton radio = ((RadioButton)sender);
            // Selected text uses RGB 244, 211, 18, and DetailViewUnselected sets it back to white.
            Brush txtBrush = new SolidColorBrush(Color.FromRgb(244, 211, 18));
            ImageBrush img = new ImageBrush();

            ((RadioButton)sender).Foreground = txtBrush;
            switch (Convert.ToByte(radio.Tag))
            {
                case ((byte)Constants.Basic):
                    // Just like you'd use System.IO.File.OpenRead for a file:
                    Uri resourceUri = new Uri("Images/basic-screen-bg.png", UriKind.Relative);
                    System.Windows.Resources.StreamResourceInfo streamInfo = System.Windows.Application.GetResourceStream(resourceUri);

                    BitmapFrame temp = BitmapFrame.Create(streamInfo.Stream);

                    img.ImageSource = temp;
                    grdBackground.Background = img;

                    // Hidden rather than Collapsed keeps the hidden grid's layout space.
                    grdAdvanced.Visibility = Visibility.Hidden;
                    grdBasic.Visibility = Visibility.Visible;
                    break;
                case ((byte)Constants.Advanced):

                    // Just like you'd use System.IO.File.OpenRead for a file:
                    resourceUri = new Uri("Images/advanced-screen-bg.png", UriKind.Relative);
                    streamInfo = System.Windows.Application.GetResourceStream(resourceUri);

                    temp = BitmapFrame.Create(streamInfo.Stream);

                    img.ImageSource = temp;
                    grdBackground.Background = img;
                    grdBasic.Visibility = Visibility.Hidden;
                    grdAdvanced.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Restores white text on a view radio when it is unchecked.
        /// </summary>
        private void DetailViewUnselected(object sender, RoutedEventArgs e)
        {
            RadioButton radio = ((RadioButton)sender);
            radio.Foreground = Brushes.White;
        }

        /// <summary>
        /// Reads the version and url elements from an online XML file. When the online version is
        /// newer and the url is an absolute http or https address, it offers to open that address.
        /// It returns true only after the user agrees, the link is opened and this window is asked
        /// to close. A read or parse failure, a No answer, or an already open message box returns
        /// false.
        /// </summary>
        private bool DownloadNewVersion()
        {
            Version onlineVersion = null;
            string url = "";

            XmlTextReader reader = null;

            try
            {
                // Load the XML file from the update location.
                reader = new XmlTextReader("https://www.updates.example/app/misc/melvanor/update/tweequpdate.xml");
                // With DTD processing prohibited, a document containing a DTD throws and is caught
                // below.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.MoveToContent();
                string elementName = "";

                // Only content under a root element named melvanor is read. Each text node goes to
                // the most recent element name, so a later version or url element overwrites an
                // earlier one.
                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "melvanor"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            elementName = reader.Name;
                        }
                        else
                        {
                            if (reader.NodeType == XmlNodeType.Text && reader.HasValue)
                            {
                                switch (elementName)
                                {
                                    case "version":
                                        // A version string that Version cannot parse throws and
                                        // ends the read, but values read before it are kept.
                                        onlineVersion = new Version(reader.Value);
                                        break;
                                    case "url":
                                        url = reader.Value;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //If bad url is set to xml file or bad xml format, we don't want it throwing an error because it is non-critical
            }
            finally
            {
                // Close the reader.
                if (reader != null)
                {
                    reader.Close();
                }
            }

            // GUIVersion has to parse as a Version; this line sits outside the try, so a bad
            // string throws from here.
            Version thisVersion = new Version(VersionInformation.GUIVersion);

            //compare versions, only offering a download link that opens as a web page
            Uri downloadUri;
            // If no version was read, onlineVersion stays null and the comparison is false, so no
            // prompt appears. Running 1.2.0 against an online 1.3.0 with an https url does prompt.
            if(thisVersion < onlineVersion && Uri.TryCreate(url, UriKind.Absolute, out downloadUri) &&
                (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
            {
                string title = "New version detected.";
                string message = String.Format("MelvaNor version {0} is available, would you like to download now?", onlineVersion.ToString());
                //Don't allow massive amounts of the same message boxes
                if (!MessageBoxWrapper.IsOpen)
                {
                    if (MessageBoxResult.Yes == MessageBoxWrapper.Show(this,message, title, MessageBoxButton.YesNo, MessageBoxImage.Question))
                    {
                        // Process.Start is given the address, so the system opens it with its
                        // default handler.
                        Process.Start(downloadUri.AbsoluteUri);
                        this.Close();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Handles window-wide keys in a fixed order. Enter first ends a time-delay entry or
        /// validates the active crossover frequency. Ctrl+Shift+E toggles the encrypt button only
        /// in developer mode, Ctrl+Shift+D toggles developer mode, and Ctrl+K opens a modal
        /// slideshow. E and D check only the left Ctrl and Shift keys, while K accepts either Ctrl
        /// key.
        /// </summary>
        private void HandleKeyDownEvent(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // While timeDelayActive is set, Enter only clears that flag and no crossover is
            // validated.
            if ((e.Key == Key.Enter || e.Key == Key.Return) && timeDelayActive)
            {
                timeDelayActive = false; //flag to stop executing this method
            }
            else if ((e.Key == Key.Enter || e.Key == Key.Return) && activeCrossover == (byte)XoverType.HighPass)
            {
                CrossoverFreqValueValidated(highPassFreq);
            }
            else if ((e.Key == Key.Enter || e.Key == Key.Return) && activeCrossover == (byte)XoverType.LowPass)
            {
                CrossoverFreqValueValidated(lowPassFreq);
            }
            else if (e.Key == Key.E && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && developerModeActive)
            { //Crypto obfuscation button. This needs to be right before the "D" and before the default "else" state
                if (Convert.ToBoolean(btnEncrypt.IsVisible) == true)
                {
                    btnEncrypt.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    btnEncrypt.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (e.Key == Key.D && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))
            { //Ctrl + Shift + D = show buttons only used for development
                // Leaving developer mode also hides the encrypt button, so it does not stay
                // visible once Ctrl+Shift+E stops responding.
                developerModeActive = !developerModeActive;
                if (developerModeActive == false)
                { //Hide buttons for developement if we were just in developement mode
                    btnEncrypt.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else if (e.Key == Key.K && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            { //Ctrl + K = show Easter Egg
                KamenSlideshow slideshow = new KamenSlideshow();
                slideshow.Owner = Application.Current.MainWindow;
                // ShowDialog blocks this handler until the slideshow closes.
                slideshow.ShowDialog();
            }
        }
        #endregion

        /// <summary>
        /// Makes the amplifier chosen in the list the active one. It does nothing while there is no
        /// device handle, no selection, a list update in progress or no device found. Otherwise it
        /// may ask for confirmation when EQ defeat is on, then resets per-amp state, takes the
        /// stored handles for that index and starts reading settings.
        /// </summary>
        private void cmboAmpList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (deviceHandle == null || cmboAmpList.SelectedIndex == -1 || updatingList || !deviceFound)//If there are no devices return
            { }
            else
            {
                // The load menu text and the reset menu change before the confirmation, so they
                // change even if the user cancels.
                mnuLoad.Header = "_Load File to Amplifier";
                mnuReset.IsEnabled = true;
                bool result;
                MessageBoxResult action = MessageBoxResult.OK;
                // Any nonzero bypass value counts as on, because Convert.ToBoolean treats nonzero
                // numbers as true.
                if (Convert.ToBoolean(channel1.GetByName("EQBypass")) || Convert.ToBoolean(channel2.GetByName("EQBypass")) ||
                    Convert.ToBoolean(channel3.GetByName("EQBypass")) || Convert.ToBoolean(channel4.GetByName("EQBypass")) ||
                    Convert.ToBoolean(channel5.GetByName("EQBypass")))
                {
                    action = MessageBoxWrapper.Show(window,"EQ Defeat is currently turned on for one of your channels, if you continue, your EQ will remain flat until you cycle power on your amplifier.",
                        "EQ Defeat Enabled", MessageBoxButton.OKCancel);
                }
                if (action == MessageBoxResult.OK)
                {
                    ResetInputMixer();
                    ResetTimeDelay();
                    channel1.SetByName("EQBypass", Convert.ToDouble(false));
                    channel2.SetByName("EQBypass", Convert.ToDouble(false));
                    channel3.SetByName("EQBypass", Convert.ToDouble(false));
                    channel4.SetByName("EQBypass", Convert.ToDouble(false));
                    channel5.SetByName("EQBypass", Convert.ToDouble(false));
                    // The chained assignment clears all ten bridge and link flags on both amps.
                    amp2.Bridged = amp1.Bridged = amp2.CompressionLink = amp1.CompressionLink = amp2.EQLink = amp1.EQLink = amp2.LevelLink = amp1.LevelLink = amp2.XoverLink = amp1.XoverLink = false;

                    saveText = "";
                
                    devicePathName = "";
                    try
                    {
                        // The four lists are read at the same index, so they must stay aligned. An
                        // index past the end of any list throws ArgumentOutOfRangeException, which
                        // is caught below. The remaining steps are then skipped, and
                        // devicePathName may already have been cleared.
                        devicePathName = devicePathList[cmboAmpList.SelectedIndex];
                        activeName = deviceNameList[cmboAmpList.SelectedIndex];
                        deviceHandle = deviceHandleList[cmboAmpList.SelectedIndex];
                        readHandle = readHandleList[cmboAmpList.SelectedIndex];
                        WriteOutputString();
                        WriteOutputString();
                        WriteOutputString("Selecting new amplifier:");
                        
                        //This section ensures that the HID is open in asynchronous mode for reading
                        if (deviceHandle.IsClosed)
                        {
                            //read/write access, shared read/write, open existing
                            deviceHandle = CreateFile(devicePathName, 0xC0000000, 3,
                                                        IntPtr.Zero, 3, FILE_ATTRIBUTE_NORMAL, 0);
                            // The second handle is opened for reading only, with the overlapped
                            // flag for asynchronous reads. deviceHandle is the handle passed to
                            // the HID queries below.
                            readHandle = CreateFile(devicePathName, GENERIC_READ, 3,
                                                        IntPtr.Zero, 3, FILE_FLAG_OVERLAPPED, 0);
                        }

                        //Get start data for Reading
                        DeviceAttributes.Size = Marshal.SizeOf(DeviceAttributes);
                        // HidD_GetAttributes expects Size to hold the structure size, which is why
                        // Size is set on the line before.
                        result = HidD_GetAttributes(deviceHandle, ref DeviceAttributes);
                        result = HidD_GetPreparsedData(deviceHandle, out preparsedData);

                        HidP_GetCaps(preparsedData, ref Capabilities);

                        StartBusyIndicator("Reading Amplifier Settings...");
                        DisableGUI();
                        // The busy indicator and disabled GUI come before the serial request that
                        // starts the read chain, and pollTimeout starts after that request.
                        RequestSerialNumber(); //This will start the reading of all settings and should restart automatically after it finishes
                        pollTimeout.Start();
                    }
                    catch (ArgumentOutOfRangeException aoore)
                    { }
                }
            }
        }

        /// <summary>
        /// Lets the window close only when CheckConfigNeedsSave returns true and the EQ defeat
        /// check passes. That check passes when no channel has EQ defeat on, when another message
        /// box is already open, or when the user picks OK. Every other path sets e.Cancel. On
        /// close, the delay increment is written to the preference file, but only if that file
        /// already exists. CloseLogFile runs on every path, including cancelled ones.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MessageBoxResult action = MessageBoxResult.OK;
            if (Convert.ToBoolean(channel1.GetByName("EQBypass")) || Convert.ToBoolean(channel2.GetByName("EQBypass")) ||
                Convert.ToBoolean(channel3.GetByName("EQBypass")) || Convert.ToBoolean(channel4.GetByName("EQBypass")) ||
                Convert.ToBoolean(channel5.GetByName("EQBypass")))
            {
                if (!MessageBoxWrapper.IsOpen)
                {
                    action = MessageBoxWrapper.Show(window, "EQ Defeat is currently turned on for one of your channels, if you continue, your EQ will remain flat until you cycle power on your amplifier.",
                    "EQ Defeat Enabled", MessageBoxButton.OKCancel);
                }
            }
            if (action == MessageBoxResult.OK)
            {
                if (CheckConfigNeedsSave())
                {
                    if (File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + @"\Preferences\melvanorPrefs.prf"))
                    {//write the users settings to a preferences file
                        try
                        {
                            StreamWriter writePref = new StreamWriter(System.AppDomain.CurrentDomain.BaseDirectory + @"\Preferences\melvanorPrefs.prf", false);
                            // The increment is taken from delayCh1Val and written in invariant
                            // format, such as 0.05, so Window_ContentRendered parses it back the
                            // same way under any culture.
                            writePref.WriteLine(((double)this.delayCh1Val.Increment.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            writePref.Close();
                        }
                        catch (IOException ioe) { }
                    }
                }
                else
                {
                    e.Cancel = true;
                }
            }
            else
            {
                e.Cancel = true;
            }
            CloseLogFile();
        }
    }

}
