/*
 * Handles four jobs for the main window: short scale animations that tie EQ and level sliders to
 * their labels, crash reporting that ends the application, the amplifier firmware update, and the
 * compressor graph with its two draggable handles. A firmware update runs in this order:
 * LoadNewFirmware reads the chosen file on a BackgroundWorker and sends each record, its
 * completion handler asks the device for a result, and ResetAmplifier then leaves bootloader mode
 * and calls USBInit after a delay. All control transfers share the setupPacket, dataStage and
 * bytesReturned fields, so each call overwrites what the previous one left. The compressor graph
 * needs drawCompressorLines to run first, because adjustCompressor expects its polyline to be the
 * canvas's last child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Windows.Interop;
using System.Xml.Serialization;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Collections;
using System.Media;
using System.Timers;
using System.Windows.Threading;
using System.Security.Cryptography;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls.Primitives;

namespace MELVANOR
{
    public partial class MainWindow
    {
        #region "CODE BEGINS HERE"

        #region "Non event functions and subs"

        /// <summary>
        /// Finds the label that belongs to the slider losing focus, sets it back to white and
        /// shrinks it from 1.3 to 1.0 scale. EQ labels are searched first and level labels only if
        /// none matched. If neither grid has a match, currentLabel stays the unattached Label
        /// created below, so later lines never dereference null.
        /// </summary>
        private void SliderLostFocus(object sender, RoutedEventArgs e)
        {
            Slider currentSlider = (Slider)sender;
            Label currentLabel = new Label();
            bool eqLabelFound = false;

            //when moving slider, complete animation of freq label.
            foreach (Label child in grdEqBackground.Children.OfType<Label>())
            {
                // An EQ label is paired with a slider by the label's Tag against the slider's
                // TabIndex, so each Tag must convert to a byte.
                if (Convert.ToByte(child.Tag) == currentSlider.TabIndex)
                {
                    currentLabel = child;
                    eqLabelFound = true;
                    break;
                }
            }
            if (!eqLabelFound)
            {
                // Level labels are paired by Tag against the slider's Tag, not its TabIndex.
                foreach (Label child in grdLevel.Children.OfType<Label>())
                {
                    if (Convert.ToByte(child.Tag) == Convert.ToByte(currentSlider.Tag))
                    {
                        currentLabel = child;
                        break;
                    }
                }
            }

            currentLabel.Foreground = Brushes.White;

            Storyboard sb = new Storyboard();
            // A new ScaleTransform is set on every call, so the animation never starts from a
            // scale left over by an earlier run.
            ScaleTransform aLabelScaleTransform = new ScaleTransform(1.0, 1.0);
            currentLabel.RenderTransformOrigin = new Point(0.5, 0.5);
            currentLabel.RenderTransform = aLabelScaleTransform;

            //create animation
            DoubleAnimation doubleAniX = new DoubleAnimation();
            DoubleAnimation doubleAniY = new DoubleAnimation();

            // Both axes share a 20 ms duration, so the label snaps back almost at once.
            doubleAniX.Duration = doubleAniY.Duration = new Duration(TimeSpan.FromMilliseconds(20));
            doubleAniX.From = doubleAniY.From = 1.3;
            doubleAniX.To = doubleAniY.To = 1.0;

            sb.Children.Add(doubleAniX);
            sb.Children.Add(doubleAniY);

            // "RenderTransform.ScaleX" resolves against the ScaleTransform set above; if a
            // different transform type were set, the path would not find the property.
            Storyboard.SetTargetProperty(doubleAniX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(doubleAniX, currentLabel);
            Storyboard.SetTargetProperty(doubleAniY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(doubleAniY, currentLabel);

            //start animations
            sb.Begin();
        }

        /// <summary>
        /// Reverse of SliderLostFocus: a click on a label gives focus to its slider. EQ sliders are
        /// matched by TabIndex against the label's Tag, then level sliders by Tag. The early
        /// returns mean at most one slider gets focus.
        /// </summary>
        private void FreqLabel_Click(object sender, MouseButtonEventArgs e)
        {
            Label currentLabel = (Label)sender;

            foreach (Slider child in grdEqSliders.Children)
            {
                if (child.TabIndex == Convert.ToByte(currentLabel.Tag))
                {
                    child.Focus();
                    return;
                }
            }

            foreach (Slider child in grdLevel.Children.OfType<Slider>())
            {
                if (Convert.ToByte(child.Tag) == Convert.ToByte(currentLabel.Tag))
                {
                    child.Focus();
                    return;
                }
            }
        }

        /// <summary>
        /// Fades lblSliderValue from fully opaque to fully transparent over three seconds.
        /// </summary>
        private void FadeOutTransition()
        {
            Storyboard sb = new Storyboard();

            TimeSpan duration = new System.TimeSpan(0, 0, 3);

            DoubleAnimation doubleAni = new DoubleAnimation();
            doubleAni.From = 1.0;
            doubleAni.To = 0.0; //fade out
            doubleAni.Duration = new Duration(duration);
            Storyboard.SetTargetProperty(doubleAni, new PropertyPath(OpacityProperty));

            Storyboard.SetTarget(doubleAni, lblSliderValue);
            sb.Children.Add(doubleAni);

            // Begin(this) passes the window as the containing object for the storyboard.
            sb.Begin(this);
        }

        /// <summary>
        /// Gives a pressed button a small pulse by scaling it from 1.05 back to 1.0 about its
        /// centre.
        /// </summary>
        private void Button_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Button theButton = (Button)sender;

            Storyboard sb = new Storyboard();
            ScaleTransform aLabelScaleTransform = new ScaleTransform(1.0, 1.0);
            theButton.RenderTransformOrigin = new Point(0.5, 0.5);
            // Setting a fresh transform each press means repeated clicks always start from scale
            // 1.0.
            theButton.RenderTransform = aLabelScaleTransform;

            //create animation
            DoubleAnimation doubleAniX = new DoubleAnimation();
            DoubleAnimation doubleAniY = new DoubleAnimation();

            doubleAniX.Duration = doubleAniY.Duration = new Duration(TimeSpan.FromMilliseconds(.25));
            doubleAniX.From = doubleAniY.From = 1.05;
            doubleAniX.To = doubleAniY.To = 1.0;

            sb.Children.Add(doubleAniX);
            sb.Children.Add(doubleAniY);

            Storyboard.SetTargetProperty(doubleAniX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(doubleAniX, theButton);
            Storyboard.SetTargetProperty(doubleAniY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(doubleAniY, theButton);

            //start animations
            sb.Begin();
        }

        #endregion

        #region "Exception/Crash Handling"

        /// <summary>
        /// UI-thread exceptions are logged to the output first, then handed to WriteExceptionFile,
        /// which shuts the application down.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            WriteOutputString("System Failure, crash file generated");
            WriteExceptionFile(e.Exception);
        }

        /// <summary>
        /// Catches exceptions from any thread in the domain. Being static, it cannot write to the
        /// output area and goes straight to the crash file.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteExceptionFile((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Writes SystemError.txt to the desktop with OS, bitness, assembly version, message and
        /// stack trace, then tells the user unless a message box is already open. The finally block
        /// calls Shutdown(0) even if writing the file throws, so every crash ends the application.
        /// </summary>
        private static void WriteExceptionFile(Exception e)
        {
            try
            {
                // This StreamWriter constructor creates the file or overwrites it, so only the
                // latest crash is kept.
                StreamWriter writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\SystemError.txt");
                writer.WriteLine(Environment.OSVersion + " 64 bit system (true/false):" + Environment.Is64BitOperatingSystem);
                writer.WriteLine("MelvaNor version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                writer.WriteLine("Please email a copy of this file to support@vendor.example.");
                writer.WriteLine("\n\nBegin Stack Trace:\n");
                writer.WriteLine(e.Message);
                writer.Write(e.StackTrace);
                writer.Close();

                // The IsOpen check keeps a second crash from stacking a dialog on top of one still
                // showing.
                if (! MessageBoxWrapper.IsOpen)
                {
                    MessageBoxWrapper.Show("Whoops, my bad!!!!\n" + 
                    "A crash file has been created, please email a copy of the file: \n\n" + 
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\SystemError.txt" +
                    "\n\nTo support@vendor.example so that we may find and fix the issue.", "Fatal Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                Application.Current.Shutdown(0);
            }
        }

        /// <summary>
        /// Asks the connected amplifier to restart into its bootloader. It returns without sending
        /// while polling is active, while a channel load not tied to a file load runs, before the
        /// window has loaded, or when there is no device handle.
        /// </summary>
        public void EnterBootloaderMode()
        {
            if (pollTimeout.Enabled || (loadingChannel && !loadingFile) || !this.window.IsLoaded || this.deviceHandle == null)
            {
                return;
            }
            else
            {
                string boot = "Enter Bootloader";
                // Layout of the 33 bytes: a two-byte header at 0 and 1, the command at 2, serial
                // number bytes from 3, and the text from 17. The 16-character text fills indexes
                // 17 to 32, the last slot.
                byte[] packet = new byte[33];
                
                WriteOutputString("Send Enter Bootloader");
                packet[0] = 0xFF;
                packet[1] = 0x55;
                packet[2] = (byte)Commands.EnterBootloader;
                // ConstrainedCopy throws unless GetBytes yields at least activeSerialNumber.Length
                // bytes; a serial longer than 14 would run into the text at index 17.
                Array.ConstrainedCopy(GetBytes(activeSerialNumber), 0, packet, 3, activeSerialNumber.Length);
                Array.ConstrainedCopy(GetBytes(boot), 0, packet, 17, boot.Length);

                SendUSB(packet);
            }
        }

        #endregion

        /// <summary>
        /// Shows the bootloader-entry steps and returns the user's OK or Cancel choice. For
        /// amplifier version 1.1.45 or later, the opening sentence reports a driver installation
        /// problem instead of asking for a saved configuration and unplugged amplifiers.
        /// </summary>
        private MessageBoxResult UpdateAmplifierNotification()
        {
            string message = "To proceed please ensure you have saved a copy of your configuration," + 
                " then unplug all other amplifiers and put the amplifier to update into bootloader mode.\n\n";

            if (ampVersion >= new Version("1.1.45"))
            {
                message = "There was a problem installing the bootloader driver, please try the following." + "\n\n";
            }
            
            return MessageBoxWrapper.Show(window, message +
                "1) Remove power from amplifier.\n" +
                "2) Plug USB cable in to computer.\n" +
                "3) Press and hold the Panel Lock Button\n" +
                "4) While holding Panel Lock, plug USB cable in to amplifier.\n" +
                "5) The \"Under Voltage\" LED indicator should light up.\n" +
                "6) Release panel lock button\n" +
                "7) Press \"OK\" to scan again.\n\n" +
                "WARNING!!! " + "Some computer USB controllers are not fully compatible with the bootloader " +
                "and may take up to 4 minutes to update. " +
                "If this is the case, you can connect the amplifier through one of the recommended " + 
                "hubs to reduce update time.",
                "Device Not Found",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Lets the user pick a firmware file and streams its records to the amplifier. Sending
        /// runs on a BackgroundWorker; the completion handler on the UI thread checks the result
        /// and resets the device. If the dialog is cancelled, the device is reset as unsuccessful,
        /// both handles are closed, the bootloader and found flags are cleared, and USB is
        /// initialised again.
        /// </summary>
        public void LoadNewFirmware()
        {
            openFileDialog.Filter = "IQA Firmware File (*.IQA) | *.IQA";
            openFileDialog.DefaultExt = "IQA";
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Syvevex Designs\\Melvanor\\Firmware\\";
            bool? result = openFileDialog.ShowDialog();
            // completionData records whether a 17-byte record went out by control transfer, which
            // decides below whether a separate completion packet is still needed.
            bool completionData = false;
            bool crcError = false;
            char[] characterRead = new Char[100];
            if (result == true)
            {
                DisableGUI();
                StartBusyIndicator("Loading new firmware to Amplifier");

                // data counts bytes sent: 16, 64 or 15 per packet as chosen below, and reset to
                // zero when the device reports failure.
                int data = 0;

                BackgroundWorker completeDownload = new BackgroundWorker();
                string openText = openFileDialog.FileName;

                // Runs on a worker thread and only reads the file and sends packets; no UI
                // elements are touched here.
                completeDownload.DoWork += delegate
                {
                    using (StreamReader reader = File.OpenText(openText))
                    {
                        string tempStr = string.Empty;
                        // The file is read in 100-character blocks until Peek reports no more
                        // characters.
                        while (reader.Peek() > 0)
                        {
                            characterRead = new Char[100];
                            // Each block goes into a freshly allocated array, so a short final
                            // read leaves '\0' characters after the text.
                            reader.ReadBlock(characterRead, 0, 100);
                            tempStr = new string(characterRead);
                            // Records are delimited by the literal text "<cr>". The loop stops
                            // before the last piece, so only text followed by a marker inside the
                            // same block is sent: "A<cr>B<cr>" splits into A, B and an empty tail,
                            // and only A and B are sent.
                            string[] thisPacket = System.Text.RegularExpressions.Regex.Split(tempStr, "<cr>");
                            for (int i = 0; i < thisPacket.Length - 1; i++)
                            {
                                if (thisPacket[0] != null)
                                {
                                    byte[] packet = GetBytes(thisPacket[i]);

                                    // Path for amplifiers below 1.1.19 or when crcError is set:
                                    // records go out as 65-byte transfers.
                                    if ((ampVersion != null && ampVersion < new Version("1.1.19")) || crcError)
                                    {

                                        //send a 65 byte packet
                                        if (bootloaderModeActive)
                                        {
                                            // Bootloader form: byte 0 is 2 and the record follows
                                            // from index 1, so the record must be at most 64
                                            // bytes.
                                            byte[] wTest = new byte[65];

                                            // Byte 55 is incremented before sending; the file's
                                            // comment calls this adjusting the record type for the
                                            // 65-byte format.
                                            packet[55]++; // adjust record type for 65

                                            wTest[0] = 2;
                                            Array.Copy(packet, 0, wTest, 1, packet.Length);

                                            LoadFirmwareBoot(wTest);
                                        }
                                        else
                                        {
                                            packet[55]++; // adjust record type for 65
                                            // Bytes 1 to 3 are combined as a 24-bit number, and
                                            // the ushort cast keeps only the low 16 bits: 0x01,
                                            // 0x02, 0x03 give 0x010203, stored as 0x0203.
                                            setupPacket.Value = (ushort)(packet[1] * 256 * 256 + packet[2] * 256 + packet[3]);
                                            setupPacket.Index = 0;
                                            setupPacket.Length = 65;

                                            // dataStage is sized to the transfer length, and the
                                            // record from byte 4 onward is copied into it, so the
                                            // record can be at most 69 bytes.
                                            Array.Resize(ref dataStage, setupPacket.Length);
                                            Array.Copy(packet, 4, dataStage, 0, packet.Length - 4);

                                            bool result2 = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                                                setupPacket, dataStage, setupPacket.Length,
                                                ref bytesReturned, IntPtr.Zero);
                                        }
                                    }
                                    else if (packet[0] != 0x3a && packet[48] != 0)
                                    {
                                        // A record whose first byte is not 0x3a while byte 48 is
                                        // nonzero is only logged and not sent.
                                        WriteOutputString("Bad Packet");
                                    }
                                    else
                                    {
                                        if (bootloaderModeActive)
                                        {
                                            // The bootloader path writes 2 into byte 16 before
                                            // sending; the comment says only record type 3 is
                                            // needed.
                                            packet[16] = 2; //replace type 4 packet (only 3 type needed)
                                            LoadFirmwareBoot(packet);
                                        }
                                        else
                                        {
                                            //17 byte packet
                                            completionData = true;
                                            // completionData was set just above, so the completion
                                            // handler will not append its own completion packet.
                                            setupPacket.Value = (ushort)(packet[1] * 256 * 256 + packet[2] * 256 + packet[3]);
                                            setupPacket.Index = 0;
                                            // A 17-byte transfer: the record from byte 4 onward
                                            // goes into dataStage.
                                            setupPacket.Length = 17;

                                            Array.Resize(ref dataStage, setupPacket.Length);
                                            Array.Copy(packet, 4, dataStage, 0, packet.Length - 4);

                                            bool result2 = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                                                setupPacket, dataStage, setupPacket.Length,
                                                ref bytesReturned, IntPtr.Zero);
                                        }
                                    }

                                    // Progress count: 16 for a record starting with 0x3a with a
                                    // nonzero byte 48, or for the crcError case on versions below
                                    // 1.1.19; 64 otherwise.
                                    if ((packet[0] == 0x3a && packet[48] != 0) || (crcError && ampVersion < new Version("1.1.19")))
                                    {
                                        data += 16;
                                    }
                                    else
                                    {
                                        data += 64;
                                    }
                                }
                            }
                        }
                    }
                };

                // Raised after DoWork ends. Because the worker was started from the UI thread,
                // this runs on the UI thread and may show dialogs and call USB code. It sets error
                // to zero only when the device reports success.
                completeDownload.RunWorkerCompleted += delegate (object downloadSender, RunWorkerCompletedEventArgs f)
                {
                    byte error = 0;
                    bool result2 = false;

                    // A download that failed part way (the file could not be read, or a packet
                    // threw) sends no completion packet and is reset as unsuccessful.
                    if (f.Error != null)
                    {
                        WriteOutputString(string.Format("Firmware download failed: {0}", f.Error.Message));
                        error = 1;
                    }
                    else if (ampVersion == null || ampVersion > new Version("1.1.37"))
                    {
                        // Runs for an unknown version or one above 1.1.37. If no 17-byte record
                        // set completionData, a fixed completion packet is sent first, by
                        // whichever route the records used.
                        if (!completionData)
                        {
                            //create and send completion packet 
                            byte[] cPacket = new byte[] {
                                            0x02,
                                            0x00,0x00,0x00,0x01,0x1B,
                                            0x8b,0x7f,0x19,0x14,0x93,
                                            0xc2,0x1a,0xf0,0x95,0x12,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00,0x00,
                                            0x00,0x00,0x00,0x00
                                            };

                            // In bootloader mode the completion packet goes out exactly as built;
                            // otherwise bytes 1 to 3 supply the value and bytes from index 4 fill
                            // the 17-byte data stage, as for ordinary records.
                            if (bootloaderModeActive)
                            {
                                LoadFirmwareBoot(cPacket);
                            }
                            else
                            {
                                completionData = true;
                                setupPacket.Value = (ushort)(cPacket[1] * 256 * 256 + cPacket[2] * 256 + cPacket[3]);
                                setupPacket.Index = 0;
                                setupPacket.Length = 17;

                                Array.Resize(ref dataStage, setupPacket.Length);
                                Array.Copy(cPacket, 4, dataStage, 0, cPacket.Length - 4);

                                result2 = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                                    setupPacket, dataStage, setupPacket.Length,
                                    ref bytesReturned, IntPtr.Zero);
                            }
                            data += 15;
                        }

                        // The 100 ms pause comes before the status read, giving the device time
                        // after the last packet.
                        System.Threading.Thread.Sleep(100);

                        //get complete status
                        setupPacket.RequestType = Bootloader.ReadData;
                        setupPacket.Request = Bootloader.GetResult;
                        setupPacket.Value = 0;
                        setupPacket.Index = 0;
                        // Status is one byte read into dataStage[0].
                        setupPacket.Length = 1;

                        result2 = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                        setupPacket, dataStage, setupPacket.Length,
                        ref bytesReturned, IntPtr.Zero);

                        // Any nonzero status byte, or a read that returned other than one byte,
                        // counts as failure, and data goes back to zero.
                        error = dataStage[0];
                        if (bytesReturned != 1 || error != 0)
                        {
                            data = 0;
                        }
                    }
                    else
                    {
                        // Versions at or below 1.1.37 skip the status query and are always reset
                        // as failed.
                        error = 1;
                    }


                    StopBusyIndicator();

                    if (error == 0)
                    {
                        // For a bridged pair, Analog and Digital hold the serial numbers of its
                        // two halves. If the half just updated has no stored version, or a stored
                        // version above ampVersion, SerialInit switches to the other half and
                        // LoadNewFirmware opens the file dialog again. Otherwise the device is
                        // reset as successful.
                        if (amp1.Bridged && (activeSerialNumber == amp1.Analog || activeSerialNumber == amp1.Digital))
                        {
                            if (activeSerialNumber == amp1.Analog)
                            {
                                if (amp1.AnalogVersion == null || ampVersion < new Version(amp1.AnalogVersion.ToString()))
                                {
                                    SerialInit(amp1.Digital);
                                    // This re-entry starts a new dialog and a new worker, and its
                                    // completion handler decides the next reset.
                                    LoadNewFirmware();
                                }
                                else
                                {
                                    ResetAmplifier(true, crcError);
                                }
                            }
                            else
                            {
                                if (amp1.DigitalVersion == null || ampVersion < new Version(amp1.DigitalVersion.ToString()))
                                {
                                    SerialInit(amp1.Analog);
                                    LoadNewFirmware();
                                }
                                else
                                {
                                    ResetAmplifier(true, crcError);
                                }
                            }
                        }
                        else if (amp2.Bridged && (activeSerialNumber == amp2.Analog || activeSerialNumber == amp2.Digital))
                        {
                            if (activeSerialNumber == amp2.Analog)
                            {
                                if (amp2.AnalogVersion == null || ampVersion < new Version(amp2.AnalogVersion.ToString()))
                                {
                                    SerialInit(amp2.Digital);
                                    LoadNewFirmware();
                                }
                                else
                                {
                                    ResetAmplifier(true, crcError);
                                }
                            }
                            else
                            {
                                if (amp2.DigitalVersion == null || ampVersion < new Version(amp2.DigitalVersion.ToString()))
                                {
                                    SerialInit(amp2.Analog);
                                    LoadNewFirmware();
                                }
                                else
                                {
                                    ResetAmplifier(true, crcError);
                                }
                            }
                        }
                        else //only if did not detect that we are updating a bridged pair that needs the second half updated.
                        {
                            ResetAmplifier(true, crcError); //causes window to lose focus, so only do after al FW updates.
                        }
                    }
                    else
                    {
                        // Any failure resets with both flags false, so ResetAmplifier shows no
                        // success message.
                        ResetAmplifier(false, false);
                    }
                };

                // Starts DoWork; this method returns at once while the worker runs.
                completeDownload.RunWorkerAsync();
            }
            else
            {
                // Cancel path: besides the reset, the handles are closed and flags cleared so that
                // USBInit starts its device search fresh.
                ResetAmplifier(false, false);
                deviceHandle.Close();
                readHandle.Close();
                bootloaderModeActive = false;
                deviceFound = false;
                USBInit();
            }
        }

        /// <summary>
        /// Sends the bootloader Reset request with no data stage, brings the window back to the
        /// front and clears bootloaderModeActive. A success message appears only when
        /// updateSuccessful is true and the version is unknown, below 1.1.45, or crcFailure is set:
        /// a successful 1.1.40 update shows the unplug advice, while a successful 1.1.50 update
        /// without crcFailure shows no dialog. The device is re-attached after three seconds.
        /// </summary>
        private void ResetAmplifier(bool updateSuccessful, bool crcFailure)
        {
            bool result = false;

            StopBusyIndicator();

            StartBusyIndicator("Resetting Amplifier");

            // This 5 ms sleep blocks the calling thread, which is the UI thread when called from
            // the download completion handler.
            System.Threading.Thread.Sleep(5);

            //exit bootloader mode
            setupPacket.RequestType = Bootloader.WriteData;
            setupPacket.Request = Bootloader.Reset;
            setupPacket.Value = 0;
            setupPacket.Index = 0;
            setupPacket.Length = 0;

            result = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                setupPacket, dataStage, setupPacket.Length, 
                ref bytesReturned, IntPtr.Zero);

            // Activate restores focus, which the bootloader reset can take away from the window.
            window.Activate();

            bootloaderModeActive = false;

                if (ampVersion == null || ampVersion < new Version("1.1.45") || crcFailure)
                {
                    if (updateSuccessful)
                    {
                        string message = "Firmware update successful.\n\n";
                        if (!MessageBoxWrapper.IsOpen)
                        {
                            if(ampVersion == null || ampVersion < new Version("1.1.45"))
                            {
                                message += "please unplug the USB from your amplifier and return power " +
                                    "before attempting any modifications\n\n";
                            }
                            if(crcFailure)
                            {
                                message += "A hardware incompatibility was detected and the update took longer than " +
                                    "expected to complete.\n" +
                                    "Connecting the amplifier through one of the recommended hubs should improve " +
                                    "future update time.";
                            }
                            MessageBoxWrapper.Show(window, message, "Firmware Update Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }

            // The three-second wait runs on a worker so the UI stays responsive. Its completion
            // handler runs back on the UI thread, stops the busy indicator and calls USBInit.
            BackgroundWorker doAfter = new BackgroundWorker();
            doAfter.DoWork += delegate
            {
                Thread.Sleep(3000);
            };

            doAfter.RunWorkerCompleted += delegate
            {
                StopBusyIndicator();

                //re-attach amplifier
                USBInit();
            };

            doAfter.RunWorkerAsync();
        }

        /// <summary>
        /// Sends a MassErase request with no data, waits two seconds, then reads a one-byte result
        /// into dataStage[0] and waits one more second. The read keeps Value and Index at zero from
        /// the first request, because only RequestType, Request and Length are changed. The status
        /// byte is left in dataStage rather than returned.
        /// </summary>
        public void MassErase()
        {
            setupPacket.RequestType = Bootloader.WriteData;
            setupPacket.Request = Bootloader.MassErase;
            setupPacket.Value = 0;
            setupPacket.Index = 0;
            setupPacket.Length = 0;

            bool result = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                setupPacket, dataStage, setupPacket.Length,
                ref bytesReturned, IntPtr.Zero);

            System.Threading.Thread.Sleep(2000);

            //request erase code
            setupPacket.RequestType = Bootloader.ReadData;
            setupPacket.Request = Bootloader.GetResult;
            setupPacket.Length = 1;

            result = WinUsb_ControlTransfer(myDevInfo.winUsbHandle,
                setupPacket, dataStage, setupPacket.Length,
                ref bytesReturned, IntPtr.Zero);

            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Builds an output file from an .s19 file: the user picks the input, gives a version, and
        /// EncryptFile writes the result to the desktop.
        /// </summary>
        private void btnEncrypt_Click(object sender, RoutedEventArgs e)
{
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = "s19 File (*.s19) | *.s19";
            openFileDlg.DefaultExt = "s19";
            openFileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            bool? result = openFileDlg.ShowDialog();
            if (result == true)
{
                InputBox theInput = new InputBox("Version Number", "Please enter the FW Version Number.");
        
                // ShowDialog returns a nullable bool, and Convert.ToBoolean turns a null into
                // false, so only a confirmed dialog continues.
                if (System.Convert.ToBoolean(theInput.ShowDialog()))
                {
                    // The output name is the text before the first dot plus " v", the version and
                    // ".IQA": "amp.main.s19" with version 2.0 gives "amp v2.0.IQA".
                    string[] nameParts = openFileDlg.SafeFileName.Split('.');
                    EncryptFile(openFileDlg.FileName, Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + nameParts[0] + " v" + theInput.GetUserInput() + ".IQA");
                }
            }
        }

        /// <summary>
        /// Encrypts inputFile into outputFile with Rijndael using a 256-bit block. The same byte
        /// array serves as key and IV, so its length must be a valid key size and also match the
        /// 32-byte IV that a 256-bit block needs. Any exception is caught and reported as a failure
        /// message; otherwise a success message follows, both only when no other message box is
        /// open.
        /// </summary>
        private void EncryptFile(string inputFile, string outputFile)
        {
            bool cryptFail = false;
            try
            {
                string password = @"KEY_PLACEHOLDER!"; // Your Key Here
                // UnicodeEncoding produces two bytes per character, so the key length in bytes is
                // twice the string length.
                UnicodeEncoding UE = new UnicodeEncoding();
                byte[] key = UE.GetBytes(password);
                FileStream fsCrypt = new FileStream(outputFile, FileMode.Create);

                RijndaelManaged RMCrypto = new RijndaelManaged();
                RMCrypto.BlockSize = 256;
                CryptoStream cs = new CryptoStream(fsCrypt, RMCrypto.CreateEncryptor(key, key), CryptoStreamMode.Write);

                FileStream fsIn = new FileStream(inputFile, FileMode.Open);

                int data;
                // Bytes are copied one at a time until ReadByte returns -1 at end of file.
                while ((data = fsIn.ReadByte()) != -1)
                    cs.WriteByte((byte)data);

                fsIn.Close();
                // Closing the CryptoStream writes the final padded block; it must happen before
                // the output file is closed, or the file ends short.
                cs.Close();
                fsCrypt.Close();
            }
            catch
            {
                cryptFail = true;
                if (!MessageBoxWrapper.IsOpen)
                {
                    MessageBoxWrapper.Show(window, "Encryption failed!", "Error");
                }
            }
            if (!cryptFail)
            {
                if (!MessageBoxWrapper.IsOpen)
                {
                    MessageBoxWrapper.Show(window, "Encryption Successful. Please check desktop for .IQA file.", "Success");
                }
            }
        }

        /// <summary>
        /// Draws the compressor grid: lines and a label every 50 pixels from 50 to 400, at 5 pixels
        /// per dB. The scale is the one CompressionChanged reads back with top / -5 + 10.
        /// </summary>
        private void drawCompressorLines()
        {

            Label topLabel = new Label();
            topLabel.FontSize = 9;
            topLabel.FontFamily = new FontFamily("Verdana");
            topLabel.Foreground = Brushes.White;
            topLabel.Content = "+10dB";
            // The +10dB label sits at y -11, which places it at the top edge, 10 dB above the 0 dB
            // row at y 50.
            Canvas.SetTop(topLabel, -11);
            Canvas.SetLeft(topLabel, -37);
            cnvsCompressor.Children.Add(topLabel);

            for (int i = 50; i < 450; i += 50)
            {
                Line horizLine = new Line();
                horizLine.Stroke = Brushes.White;

                horizLine.X1 = 0;
                horizLine.X2 = cnvsCompressor.Width;
                horizLine.Y1 = i;
                horizLine.Y2 = i;
                horizLine.HorizontalAlignment = HorizontalAlignment.Left;
                horizLine.VerticalAlignment = VerticalAlignment.Center;
                horizLine.StrokeThickness = .5;
                cnvsCompressor.Children.Add(horizLine);

                Label theLabel = new Label();
                theLabel.FontSize = 9;
                theLabel.FontFamily = new FontFamily("Verdana");
                theLabel.Foreground = Brushes.White;

                // Only i = 50 gives i / 5 = 10, so only that row reads "0dB" without a minus sign;
                // i = 100 reads "-10dB", and i = 400 reads "-70dB".
                if ((i / 5) == 10)
                {
                    theLabel.Content = (i / 5 - 10) + "dB";
                    // A shorter label text gets a smaller left offset so all labels end at about
                    // the same spot.
                    Canvas.SetLeft(theLabel, -25);
                }
                else
                {
                    theLabel.Content = "-" + (i / 5 - 10) + "dB";
                    Canvas.SetLeft(theLabel, -34);
                }
                // Moving each label up 11 pixels puts its text level with its line.
                Canvas.SetTop(theLabel, i - 11);

                cnvsCompressor.Children.Add(theLabel);

                Line verticLine = new Line();
                verticLine.Stroke = Brushes.White;

                verticLine.X1 = i;
                verticLine.X2 = i;
                verticLine.Y1 = 0;
                verticLine.Y2 = cnvsCompressor.Height;
                verticLine.HorizontalAlignment = HorizontalAlignment.Left;
                verticLine.VerticalAlignment = VerticalAlignment.Center;
                verticLine.StrokeThickness = .5;
                cnvsCompressor.Children.Add(verticLine);
            }
        }

        /// <summary>
        /// Redraws the filled compression curve from the bottom-left corner through the two handles
        /// to the bottom-right corner, and updates the ratio text. Outside initial setup it first
        /// removes the canvas's last child, which must be the previous polyline, so nothing may be
        /// added to cnvsCompressor between redraws.
        /// </summary>
        private void adjustCompressor()
        {
            PointCollection polygonPoints = new PointCollection();
            Brush replaceableBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0,16,255));
            if (!initiatingGUI)
            {
                cnvsCompressor.Children.RemoveAt(cnvsCompressor.Children.Count - 1);
            }
            Compression = new Polyline();
            Compression.StrokeThickness = 1;
            Compression.Stroke = replaceableBrush;
            Compression.FillRule = FillRule.Nonzero;
            Compression.Fill = replaceableBrush;
            // At ratio 1.05 or below there is almost no compression, so the handles and fill are
            // dimmed.
            if (ratio <= 1.05)
            {
                hndlComp0.Opacity = .5;
                hndlComp1.Opacity = .5;
                Compression.Opacity = .25;
            }
            else
            {
                hndlComp0.Opacity = 1;
                hndlComp1.Opacity = 1;
                Compression.Opacity = .5;
            }

            polygonPoints.Add(new Point(1, 449));
            polygonPoints.Add(new Point(Canvas.GetLeft(hndlComp0), Canvas.GetTop(hndlComp0)));
            polygonPoints.Add(new Point(Canvas.GetLeft(hndlComp1) + 1, Canvas.GetTop(hndlComp1)));
            polygonPoints.Add(new Point(cnvsCompressor.Width, cnvsCompressor.Height));
            Compression.Points = polygonPoints;
            cnvsCompressor.Children.Add(Compression);

            // The ratio is shown to one decimal, so 3.96 reads "4:1".
            txtRatio.Text = Math.Round(ratio, 1).ToString() + ":1";
        }

        /// <summary>
        /// Handles vertical drags of the two compressor handles. Tag 0 is hndlComp0, the threshold,
        /// and tag 1 is hndlComp1. A handle's top converts to dB as top / -5 + 10, so top 100 gives
        /// -10 dB. The ratio is the horizontal distance between the handles divided by the vertical
        /// distance: handles at (200, 200) and (400, 250) give 200 / 50, shown as 4:1. The result
        /// is stored on the active channel and, when linked or bridged, on its partner channel.
        /// </summary>
        private void CompressionChanged(object sender, DragDeltaEventArgs e)
        {
            Thumb currentThumb = (Thumb)sender;
            Double cachedLeft = Canvas.GetLeft(currentThumb);
            Double cachedTop = Canvas.GetTop(currentThumb);

            switch (Convert.ToByte(currentThumb.Tag))
            {
                case 0:
                    Canvas.SetTop(currentThumb, Canvas.GetTop(currentThumb) + e.VerticalChange);
                    doubleThreshold.Value = (Canvas.GetTop(hndlComp0) / (-5) + 10);
                    doubleComp0X.Value = doubleThreshold.Value;
                    doubleComp1Y.Value = (Canvas.GetTop(hndlComp1) / (-5) + 10);
                    ratio = Math.Abs((Canvas.GetTop(hndlComp0) - Canvas.GetTop(hndlComp1)));
                    ratio /= Math.Abs((Canvas.GetLeft(hndlComp0) - Canvas.GetLeft(hndlComp1)));
                    ratio = 1 / ratio;
                    // Moves are undone when the ratio would exceed 10, fall below 0.98, or the
                    // threshold would rise above hndlComp1's level; the cached position is
                    // restored.
                    if ((ratio > 10 | ratio < .98) || (doubleThreshold.Value > doubleComp1Y.Value))
                    {
                        Canvas.SetLeft(currentThumb, cachedLeft);
                        Canvas.SetTop(currentThumb, cachedTop);
                        doubleComp0X.Value = doubleThreshold.Value;
                    }
                    break;
                case 1:
                    Canvas.SetTop(currentThumb, Canvas.GetTop(currentThumb) + e.VerticalChange);
                    doubleComp0X.Value = doubleThreshold.Value = (Canvas.GetTop(hndlComp0) / (-5) + 10);
                    doubleComp1Y.Value = (Canvas.GetTop(hndlComp1) / (-5) + 10);
                    ratio = Math.Abs((Canvas.GetTop(hndlComp0) - Canvas.GetTop(hndlComp1)));
                    ratio /= Math.Abs((Canvas.GetLeft(hndlComp0) - Canvas.GetLeft(hndlComp1)));
                    ratio = 1 / ratio;
                    // Handle 1 uses a lower bound of 1 instead of 0.98, and an undo restores only
                    // its top.
                    if ((ratio > 10 | ratio < 1) || (doubleThreshold.Value > doubleComp1Y.Value))
                    {
                        Canvas.SetTop(currentThumb, cachedTop);
                        doubleComp1Y.Value = (Canvas.GetTop(hndlComp1) / (-5) + 10);
                    }
                    break;
            }

            // The ratio is worked out again after any undo, so the stored and displayed value
            // match the handles' final positions.
            ratio = Math.Abs((Canvas.GetTop(hndlComp0) - Canvas.GetTop(hndlComp1)));
            ratio /= Math.Abs((Canvas.GetLeft(hndlComp0) - Canvas.GetLeft(hndlComp1)));
            ratio = 1 / ratio;

            txtRatio.Text = Math.Round(ratio, 1).ToString() + ":1";

            doubleThreshold.Value = (Canvas.GetTop(hndlComp0) / (-5) + 10);
            adjustCompressor();
            // The text box's Name is the setting key given to SetByName.
            string settingName = txtRatio.Name;
                                    
            // Channels 0 to 3 pair up as 0 with 1 and 2 with 3; each pair mirrors the ratio when
            // its amplifier is bridged or its linking check with argument 4 passes. Channel 4 has
            // no partner.
            switch (activeChannel)
            {
                case 0:
                    channel1.SetByName(settingName, ratio);
                    if (amp1.Bridged || CheckAmp1Linking(4))
                    {
                        channel2.SetByName(settingName, ratio);
                    }
                    break;
                case 1:
                    channel2.SetByName(settingName, ratio);
                    if (amp1.Bridged || CheckAmp1Linking(4))
                    {
                        channel1.SetByName(settingName, ratio);
                    }
                    break;
                case 2:
                    channel3.SetByName(settingName, ratio);
                    if (amp2.Bridged || CheckAmp2Linking(4))
                    {
                        channel4.SetByName(settingName, ratio);
                    }
                    break;
                case 3:
                    channel4.SetByName(settingName, ratio);
                    if (amp2.Bridged || CheckAmp2Linking(4))
                    {
                        channel3.SetByName(settingName, ratio);
                    }
                    break;
                case 4:
                    channel5.SetByName(settingName, ratio);
                    break;
            }
        }

        /// <summary>
        /// During a drag only local settings change; the ratio and threshold go to the device once,
        /// when the drag ends. Value.Value throws if doubleThreshold holds no value.
        /// </summary>
        private void CompressionDragComplete(object sender, DragCompletedEventArgs e)
        {
                SendCompressionPacket(activeSerialNumber, activeChannel, 2, ratio, (double)doubleThreshold.Value.Value);
        }
    }
}
        #endregion
