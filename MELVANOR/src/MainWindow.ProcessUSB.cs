/*
 * Turns each USB response from the amplifier into program state and UI changes, and supports the
 * ack handshake and the first load of channel settings. ProcessUSB ignores frames whose bytes 1
 * and 2 are not FF 55, stops the response timeout, reads an optional serial number, and dispatches
 * on the command code in byte 3. Ack frames set ackReceived, which ends the busy loop in
 * WaitForAckFailed; AckTimeout_Elapsed ends that same loop by setting ackReceived and nAck
 * together. At connect, replies chain one request to the next: serial number, then firmware
 * version, then model, then speaker location, or the amplifier name while searching. Per-channel
 * replies must match the polling channel, or the last frame in sentArray is resent.
 * InitializeDictionaries copies the current controls into channel1 and spreads those values to the
 * other channel objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region USB Processing and Packet Building
        /// <summary>
        /// Handles one received frame. It shares builder, sentArray, activeSerialNumber and the
        /// timers with the request methods, so each reply can start the next request in the chain
        /// or resend the last frame.
        /// </summary>
        private void ProcessUSB(byte[] receivedArray)
        {
            // Cleared before the header check, so even a rejected frame frees the bus.
            busBusy = false;
            //Called when USB Data has been received
            if (receivedArray[1] != 0xFF || receivedArray[2] != 0x55)
            {
                // A frame without the FF 55 header is dropped with usbTimer still running, so its
                // timeout can still fire.
                return;
            }

            usbTimer.Stop();        //Received a response, kill the timeout.
            pollingTimeout = 0;
            // builder is shared by every case below, so it starts empty for each frame.
            builder.Clear();

            int i;
            // A nonzero command code means bytes 4 to 17 carry the sender's serial: up to 14
            // characters, ending at the first zero byte. When the code is zero, receivedSerial
            // stays empty.
            if (receivedArray[3] != 0)
            {
                for (i = 4; i < 18; i++)
                {
                    if (receivedArray[i] == 0)
                    {
                        break;
                    }
                    builder.Append(Convert.ToChar(receivedArray[i]));
                }
                WriteOutputString(string.Format("Received Serial Number: {0}", builder.ToString()));
            }
            String receivedSerial = builder.ToString();
            // Commands with a code above 3 are only handled when they come from the active serial
            // number. Codes 0 to 3 pass whatever serial they carry.
            if (receivedSerial != activeSerialNumber && receivedArray[3] > 3)
            {
                return;
            }
            // Scratch values shared by several cases of the switch below.
            int threshold;
            byte channel;
            int D2Value;
            double slider;
            switch ((Commands)receivedArray[3])
            {
                case Commands.Ack:
                    // For an ack, byte 4 names the command being acknowledged.
                    switch ((Commands)receivedArray[4])
                    {
                        // Clearing factoryResetRunning ends the long wait mode in
                        // AckTimeout_Elapsed. The UI is then reset, re-enabled and refreshed on
                        // the UI thread.
                        case Commands.ResetMemChip:
                            WriteOutputString("Process Factory Reset Ack");
                            factoryResetRunning = false;
                            UiInvoke(() =>
                            {
                                WriteOutputString("Process Factory Reset Ack");
                                ResetGUI();
                                EnableGUI();
                                RefreshChannels();
                                StopBusyIndicator();
                                if (!MessageBoxWrapper.IsOpen)
                                {
                                    MessageBoxWrapper.Show(window, "Factory Reset Complete", "Factory Reset", MessageBoxButton.OK);
                                }
                            });
                            break;
                        // Each simple ack sets ackReceived, which ends the waiting loop in
                        // WaitForAckFailed.
                        case Commands.SetInputMixer:
                            WriteOutputString("Process Input Mixer Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetSpeakerLocation:
                            WriteOutputString("Process Speaker Location Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetAmp1Link:
                            WriteOutputString("Process Amp 1 Link Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetAmp2Link:
                            WriteOutputString("Process Amp 2 Link Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetCrossover:
                            WriteOutputString("Process Crossover Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetChannelGain:
                            WriteOutputString("Process Gain Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetTimeDelay:
                            WriteOutputString("Process Time Delay Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetCompression:
                            WriteOutputString("Process Compression Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetAmplifierName:
                            WriteOutputString("Process Amplifier Name Ack");
                            ackReceived = true;
                            break;
                        case Commands.SendChime:
                            WriteOutputString("Process Send Chime Ack");
                            ackReceived = true;
                            break;
                        case Commands.SetEq:
                            WriteOutputString("Process EQ Ack");
                            // Byte 5 is the EQ status; zero means the EQ was applied.
                            if (receivedArray[5] == 0)
                            {
                                WriteOutputString("EQ Successfully Set");
                                ackReceived = true;
                                retryCount = 0;
                            }
                            else
                            {
                                WriteOutputString("Resending USB Packet");
                                // Each failure resends sentArray while retryCount stays below 5,
                                // so there are at most four resends. The fifth failure resets the
                                // count and shows an error, and ackReceived stays false on that
                                // path.
                                retryCount++;
                                if (retryCount < 5)
                                {
                                    SendUSB(sentArray);
                                }
                                else
                                {
                                    retryCount = 0;
                                    if (!MessageBoxWrapper.IsOpen)
                                    {
                                        MessageBoxWrapper.Show(window, "There was a problem setting the EQ, please try again.", "EQ Setting Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                                    }
                                }
                            }
                            break;
                        case Commands.ResetEQ:
                            WriteOutputString("Process EQ Reset Ack");  
                            WriteOutputString("EQ Reset Complete"); 
                            ackReceived = true;
                            // Clearing EQResetRunning takes AckTimeout_Elapsed out of its long
                            // wait mode.
                            EQResetRunning = false;
                            break;

                        case Commands.DefeatEQ:
                            WriteOutputString("Process EQ Defeat Ack");
                            WriteOutputString("EQ Defeat Complete");
                            ackReceived = true;
                            // Clearing EQDefeatUpdating likewise ends the long wait mode for this
                            // ack.
                            EQDefeatUpdating = false;
                            break;
                    }
                    break;
                case Commands.RetSerialNumber:
                    //Check for a bad/missing/short serial number. If not set, don't proceed.
                    WriteOutputString("Process Serial Number");
                    // 0xFF in the first serial byte means no serial is programmed. All timers are
                    // stopped, so no timeout fires while the message box is open, and the
                    // application then shuts down.
                    if (receivedArray[4] == 0xFF)
                    {
                        pollTimeout.Stop();
                        pollingTimeout = 0;
                        usbTimer.Stop();
                        UiInvoke(() =>
                        {
                            StopBusyIndicator();
                            if (!MessageBoxWrapper.IsOpen)
                            {
                                MessageBoxWrapper.Show(window, "Serial Number must be programmed for amplifier to function correctly", "No Serial Number Found", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }

                            Application.Current.Shutdown();
                        });
                        return;
                    }

                    builder.Clear();
                    // Unlike the header read above, this reads to the end of the frame, stopping
                    // at the first zero byte.
                    for (i = 4; i < receivedArray.Length; i++)
                    {
                        if (receivedArray[i] == 0)
                        {
                            break;
                        }
                        builder.Append(Convert.ToChar(receivedArray[i]));
                    }
                    WriteOutputString(string.Format("Process Serial Number: {0}", builder.ToString()));
                    activeSerialNumber = builder.ToString();

                    // In search mode a valid serial leads to a name request, and ReadUSB collects
                    // the reply. Otherwise the serial is shown and the firmware version is
                    // requested, the next step of the connect chain.
                    if (Regex.IsMatch(activeSerialNumber, @"^[0-9]+$", RegexOptions.Compiled))    //All serial numbers are digits.
                    {
                        if (searching)
                        {
                            RequestAmplifierName(activeSerialNumber);
                            ReadUSB();
                        }
                        else
                        {
                            UiInvoke(() => lblSerialNumber.Content = String.Format("Serial Number: {0}", activeSerialNumber));
                            RequestFWVersion(activeSerialNumber);
                        }
                    }
                    else
                    {
                        // A serial with any non-digit character stops every timer and shuts the
                        // application down after the message.
                        pollTimeout.Stop();
                        pollingTimeout = 0;
                        usbTimer.Stop();
                        WriteOutputString(String.Format("***********Serial number corrupted or invalid: {0}", activeSerialNumber));

                        UiInvoke(() =>
                        {
                            StopBusyIndicator();
                            if (!MessageBoxWrapper.IsOpen)
                            {
                                MessageBoxWrapper.Show(window, "Serial Number corrupted, please contact Fabrikam customer service.", "Serial Number Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                            Application.Current.Shutdown();
                        });
                    }
                    break;
                case Commands.RetFWVersion:
                    builder.Clear();
                    try
                    {
                        // The version text starts at byte 18. An empty or malformed string, which
                        // Version rejects with an ArgumentException or FormatException, makes the
                        // version be requested again.
                        for (i = 18; i < receivedArray.Length; i++)
                        {
                            if (receivedArray[i] == 0)
                            {
                                break;
                            }
                            builder.Append(Convert.ToChar(receivedArray[i]));
                        }
                        // The label is formatted from builder when the lambda runs, so it relies
                        // on builder still holding the version text at that moment.
                        UiInvoke(() =>
                        {
                            lblFWVersion.Content = string.Format("Firmware Version: {0}", builder);
                            lblFWVersion.Visibility = Visibility.Visible;
                            lblSerialNumber.Visibility = Visibility.Visible;
                        });
                        WriteOutputString(string.Format("Process FW Version: v{0}", builder.ToString()));
                        // Parses text such as "1.2.3" into a Version. An empty or malformed string
                        // throws, which is caught below.
                        ampVersion = new Version(builder.ToString());
                    }
                    catch (Exception versionError) when (versionError is ArgumentException || versionError is FormatException)
                    {
                        WriteOutputString("Process FW Version Failed, retrying");
                        RequestFWVersion(activeSerialNumber);
                        return;
                    }
                    
                    // Firmware at or above currentVersion goes on to the model request. Older
                    // firmware prompts for an update.
                    if (ampVersion >= currentVersion)
                    {
                        RequestAmplifierModel(activeSerialNumber);
                    }
                    else
                    {
                        // The update prompt is only offered while pollTimeout is running.
                        // Otherwise the frame is dropped and the connect chain stops here.
                        if (!pollTimeout.Enabled)
                        {
                            return;
                        }
                        // Timers are stopped before the dialogs so that no timeout fires while the
                        // user decides.
                        pollTimeout.Stop();
                        pollingTimeout = 0;
                        usbTimer.Stop();
                        UiInvoke(() =>
                        {
                            if (!MessageBoxWrapper.IsOpen)
                            {
                                MessageBoxResult result = MessageBoxWrapper.Show(window, "There is new firmware available for your amplifier, would you like to update?\n\nPlease make sure you have saved your amplifier's configuration before proceeding.", "Firmware Update Available", MessageBoxButton.YesNo);
                                if (result == MessageBoxResult.Yes)
                                {
                                    bootloaderModeActive = true;
                                    // Amplifiers at 1.1.45 or later are switched to the bootloader
                                    // by command. Older ones go through
                                    // UpdateAmplifierNotification.
                                    if (ampVersion >= new Version("1.1.45"))
                                    {
                                        if (!MessageBoxWrapper.IsOpen)
                                        {
                                            result = MessageBoxWrapper.Show(window, "WARNING!!! Some computer USB controllers are not fully compatible with the bootloader and may take up to 4 minutes to update. If this is the case, you can connect the amplifier through one of the recommended hubs to reduce update time.", "Bootloader Mode", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                                            if (result == MessageBoxResult.OK)
                                            {
                                                DisableGUI();
                                                StartBusyIndicator("Waiting for amplifier");
                                                EnterBootloaderMode();
                                                // The worker sleeps five seconds off the UI thread.
                                                // StopBusyIndicator and USBInit then run in its
                                                // completion handler.
                                                var bw = new System.ComponentModel.BackgroundWorker();
                                                bw.DoWork += new System.ComponentModel.DoWorkEventHandler(
                                                    delegate (object backgroundSender, System.ComponentModel.DoWorkEventArgs f)
                                                    {

                                                        Thread.Sleep(5000);
                                                    });
                                                bw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(
                                                    delegate (object backgroundSender, System.ComponentModel.RunWorkerCompletedEventArgs f)
                                                    {
                                                        StopBusyIndicator();
                                                        USBInit();
                                                    });
                                                bw.RunWorkerAsync();
                                            }
                                            else
                                            {
                                                // A declined warning clears the bootloader flag,
                                                // restarts polling and goes on with the normal
                                                // chain.
                                                bootloaderModeActive = false;
                                                pollTimeout.Start();
                                                RequestAmplifierModel(activeSerialNumber);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (UpdateAmplifierNotification() == MessageBoxResult.OK)
                                        {
                                            EnableGUI();
                                            StopBusyIndicator();
                                            USBInit();
                                        }
                                        else
                                        {
                                            bootloaderModeActive = false;
                                            pollTimeout.Start();
                                            RequestAmplifierModel(activeSerialNumber);
                                        }
                                    }
                                }
                                else
                                {
                                    // Declining the update restarts polling and goes on with the
                                    // model request.
                                    pollTimeout.Start();
                                    RequestAmplifierModel(activeSerialNumber);
                                }
                            }
                        });
                    }
                    break;
                case Commands.RetAmplifierModel:
                    // The model comes from DeviceAttributes.ProductID, not from the frame.
                    activeModel = Convert.ToByte(DeviceAttributes.ProductID);
                    WriteOutputString(String.Format("Process Model: {0}", GetAmplifierModel(activeModel)));
                    activeSpeakerLocations = 0;
                    // Speaker location polling starts at the first channel; later location replies
                    // compare against the polling channel.
                    pollingChannel = GetFirstChannel();
                    RequestSpeakerLocation(activeSerialNumber, GetFirstChannel());
                    break;
                case Commands.RetAmplifierName:
                    string ProductModel = GetAmplifierModel(DeviceAttributes.ProductID);

                    builder.Clear();
                    // The name sits in bytes 18 to 33. It ends at a zero byte, at a 0xFF byte, or
                    // at 0x55 followed by 0xFF.
                    for (i = 18; i < 34; i++)
                    {
                        if (receivedArray[i] == 0 || (receivedArray[i] == 0x55 && receivedArray[i + 1] == 255) || receivedArray[i] == 255)
                        {
                            break;
                        }
                        builder.Append(Convert.ToChar(receivedArray[i]));
                    }
                    // 0xFF at byte 18 means no name is stored, so the fixed default name is used.
                    if (receivedArray[18] == 255)
                    {

                        builder.Clear();
                        builder.Append("IQ Amplifier");
                    }
                    activeName = builder.ToString();

                    WriteOutputString(String.Format("Process Name: {0}", builder.ToString()));
                    // A device is added only when its path is new and fewer paths than handles are
                    // known, so each handle gets at most one entry. activeSerialNumber is cleared
                    // after an add.
                    if (!devicePathList.Contains(devicePathName) && devicePathList.Count < deviceHandleList.Count)
                    {
                        activeSerialNumber = "";
                        devicePathList.Add(devicePathName);
                        WriteOutputString(string.Format("Device Path: {0}", devicePathList[devicePathList.Count - 1]));
                        deviceNameList.Add(activeName);
                        deviceComboList.Add(string.Format("{0} ({1})", activeName, ProductModel));
                        WriteOutputString(string.Format("Successfully Added: {0} {1}", activeName, ProductModel));
                    }
                    break;
                case Commands.RetSpeakerLocation:
                    // 0xFF as the location of the first polled channel (channel 0 in stereo,
                    // channel 4 in mono) means the amplifier is not configured. Polling stops,
                    // speakersSet is cleared and configuration starts.
                    if (receivedArray[19] == 0xFF && ((GetPollingChannel() == 0 && !IsMono()) || (GetPollingChannel() == 4 && IsMono())))
                    {
                        WriteOutputString("Process Speaker Location: Speakers Not Set.");
                        pollTimeout.Stop();
                        usbTimer.Stop();
                        pollingTimeout = 0;
                        speakersSet = false;

                        UiInvoke(() =>
                        {
                            if (!MessageBoxWrapper.IsOpen)
                            {
                                MessageBoxWrapper.Show(window, "This Amplifier has not yet been configured, press OK to continue", "Configure Amplifier", MessageBoxButton.OK);
                                EnableGUI();
                                StopBusyIndicator();
                                RunConfigureAmplifier();

                            }
                        });
                    }
                    else
                    {
                        speakersSet = true;
                        // A reply is used only when byte 18 equals the polling channel and its
                        // command code is not one more than the sent code. For example, polling
                        // channel 2 with a reply for channel 1 requests the location again.
                        if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                        {
                            UiInvoke(() =>
                            {
                                SetSpeakerLocations(receivedArray[Received.channel], receivedArray[Received.SpeakerLocation]);
                            });
                        }
                        else
                        {
                            RequestSpeakerLocation(activeSerialNumber, GetPollingChannel());
                            break;
                        }
                    }
                    break;
                case Commands.RetCompression:
                    // Same guard as the speaker location reply. A mismatch resends the last frame.
                    if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                    {
                        // D2Value is an unsigned 24-bit big-endian value from bytes 20 to 22; for
                        // example, 01 00 00 gives 65536.
                        channel = receivedArray[18];
                        D2Value = receivedArray[20];
                        D2Value = (D2Value << 8) + receivedArray[21];
                        D2Value = (D2Value << 8) + receivedArray[22];
                        switch (receivedArray[19])
                        {
                            case 0:
                            case 1:         //Disabled, Peak Limit = 0 
                                // Modes 0 and 1 pass the mode byte itself as the second argument
                                // and skip the threshold.
                                SetCompression(receivedArray[18], receivedArray[19], D2Value);
                                break;
                            default:           //Enabled, Setup Compression
                                // Sign-extends bytes 23 to 25 into threshold when the
                                // sign bit (0x80) of byte 23 is set.
                                if (Convert.ToBoolean(receivedArray[23] & 0x80))
                                {
                                    // 0xFF shifted by 8 gives 0xFF00. After the three bytes are
                                    // added in, the top byte of the int is 0xFF. For example, FF
                                    // FF FE gives 0xFFFFFFFE, which is -2.
                                    threshold = 0xFF;
                                    threshold = threshold << 8;
                                }
                                else
                                {
                                    threshold = 0x00;
                                }
                                threshold = threshold + receivedArray[23];
                                threshold = threshold << 8;
                                threshold = threshold + receivedArray[24];
                                threshold = threshold << 8;
                                threshold = threshold + receivedArray[25];
                                // For enabled modes, the D2Value is passed in the mode byte's
                                // place.
                                SetCompression(channel, D2Value, threshold);
                                break;
                        }
                    }
                    else
                    {
                        // Any reply that fails the guard resends the last request.
                        SendUSB(sentArray);
                    }
                    break;
                case Commands.RetInputMixer:
                    // Same polling channel guard; the channel and mixer mask are read through the
                    // Received indices.
                    if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                    {
                        UiInvoke(() =>
                        {
                            SetInputMixer(receivedArray[Received.channel], receivedArray[Received.D2RcaMask]);
                        });
                    }
                    else
                    {
                        SendUSB(sentArray);
                    }
                    break;
                case Commands.RetChannelGain:
                    if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                    {
                        // Bytes 19 to 21 hold a 24-bit value. When the sign bit (0x80)
                        // of the top byte is set, the upper byte of the int is filled with 0xFF so
                        // the result is negative. For example, FF FF FF gives -1.
                        if (Convert.ToBoolean(receivedArray[19] & 0x80))
                        {
                            D2Value = 0xFF;
                            D2Value = (D2Value << 8);
                        }
                        else
                        {
                            D2Value = 0x00;
                        }
                        // For a positive value, 00 01 00 gives 256.
                        D2Value = D2Value + receivedArray[19];
                        D2Value = (D2Value << 8) + receivedArray[20];
                        D2Value = (D2Value << 8) + receivedArray[21];

                        UiInvoke(() =>
                        {
                            SetChannelGain(receivedArray[Received.channel], D2Value);
                        });
                    }
                    else
                    {
                        SendUSB(sentArray);
                    }
                    break;
                case Commands.RetEq:
                    {
                        // Sign-extends bytes 20 to 22 the same way as the gain value, using the
                        // sign bit (0x80) of byte 20.
                        if (Convert.ToBoolean(receivedArray[20] & 0x80))
                        {
                            D2Value = 0xFF;
                            D2Value = (D2Value << 8);
                        }
                        else
                        {
                            D2Value = 0x00;
                        }
                        D2Value = D2Value + receivedArray[20];
                        D2Value = (D2Value << 8) + receivedArray[21];
                        D2Value = (D2Value << 8) + receivedArray[22];
                    }

                    // The magnitude is scaled by 2^23, then mapped to 20·log10(4x + 1) and rounded
                    // to the nearest half step. For example, 0x200000 gives 0.25, then 20·log10(2)
                    // ≈ 6.02, which rounds to 6.0; with the sign bit set it becomes -6.0.
                    slider = Math.Abs(Convert.ToDouble(D2Value) / Math.Pow(2, 23));
                    slider = 20 * Math.Log10(slider * 4 + 1);
                    if (Convert.ToBoolean(receivedArray[20] & 0x80))
                    {
                        slider = slider * -1;
                    }
                    slider = Math.Round(slider * 2) / 2;
                    // The slider value is computed before this guard, so frames that fail it are
                    // decoded and then discarded.
                    if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                    {
                        UiInvoke(() =>
                        {
                            SetSlider(receivedArray[Received.channel], receivedArray[Received.D2sliderNum], slider);
                        });
                    }
                    else
                    {
                        SendUSB(sentArray);
                    }
                    break;
                case Commands.RetCrossover:
                    if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                    {
                        // Byte 20 picks the format: 0 holds a single 24-bit value in bytes 21 to
                        // 23, and anything else holds filter coefficients.
                        switch (receivedArray[20])
                        {
                            case 0:
                                {
                                    D2Value = receivedArray[21];
                                    D2Value = (D2Value << 8) + receivedArray[22];
                                    D2Value = (D2Value << 8) + receivedArray[23];

                                    // The value is divided by 2^23 × 10^-3 in decimal, multiplied
                                    // by 24 and rounded. For example, 8388 gives about 23.998,
                                    // which becomes 24.
                                    int value = Convert.ToInt32(24 * (D2Value / (Convert.ToDecimal(Math.Pow(2, 23)) * Convert.ToDecimal(Math.Pow(10, -3)))));
                                    SetXover(receivedArray[18], receivedArray[19], value);
                                    break;
                                }
                            default:
                                {
                                    // Four unsigned 24-bit values follow, starting at byte 21:
                                    // upper, lower, corner and damping.
                                    int upperD2Value = receivedArray[21];
                                    upperD2Value = (upperD2Value << 8) + receivedArray[22];
                                    upperD2Value = (upperD2Value << 8) + receivedArray[23];

                                    int lowerD2Value = receivedArray[24];
                                    lowerD2Value = (lowerD2Value << 8) + receivedArray[25];
                                    lowerD2Value = (lowerD2Value << 8) + receivedArray[26];

                                    int cornerFrequency = receivedArray[27];
                                    cornerFrequency = (cornerFrequency << 8) + receivedArray[28];
                                    cornerFrequency = (cornerFrequency << 8) + receivedArray[29];

                                    int dampingValue = receivedArray[30];
                                    dampingValue = (dampingValue << 8) + receivedArray[31];
                                    dampingValue = (dampingValue << 8) + receivedArray[32];

                                    // These three upper values are reported as (0, 0).
                                    switch (upperD2Value)
                                    {
                                        case 8388608:
                                        case 8388610:
                                        case 16777215:
                                            SetXover(receivedArray[18], receivedArray[19], 0, 0);
                                            break;
                                        default:
                                            // When corner equals damping, the corner value picks
                                            // (1, 12) or (1, 24). Any other value gives (0, 0).
                                            if (cornerFrequency == dampingValue)
                                            {
                                                switch (cornerFrequency)
                                                {
                                                    case 4194304:
                                                        SetXover(receivedArray[18], receivedArray[19], 1, 12);
                                                        break;
                                                    case 2965821:
                                                        SetXover(receivedArray[18], receivedArray[19], 1, 24);
                                                        break;
                                                    default:
                                                        SetXover(receivedArray[18], receivedArray[19], 0, 0);
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                // Otherwise the damping value alone picks a slope of
                                                // 6, 12, 18 or 24 with 0 as the first argument. An
                                                // unlisted value gives (0, 0).
                                                switch (dampingValue)
                                                {
                                                    case 4194304:
                                                        SetXover(receivedArray[18], receivedArray[19], 0, 6);
                                                        break;
                                                    case 2965821:
                                                        SetXover(receivedArray[18], receivedArray[19], 0, 12);
                                                        break;
                                                    case 2097152:
                                                        SetXover(receivedArray[18], receivedArray[19], 0, 18);
                                                        break;
                                                    case 1605091:
                                                        SetXover(receivedArray[18], receivedArray[19], 0, 24);
                                                        break;
                                                    default:
                                                        SetXover(receivedArray[18], receivedArray[19], 0, 0);
                                                        break;
                                                }

                                            }
                                            break;
                                    }
                                    break;
                                }
                        }
                    }
                    else
                    {
                        SendUSB(sentArray);
                    }
                    break;
                case Commands.RetTimeDelay:
                    if (receivedArray[18] == GetPollingChannel() && receivedArray[3] != sentArray[3] + 1)
                    {
                        // The delay is an unsigned 24-bit big-endian value from bytes 19 to 21.
                        D2Value = receivedArray[19];
                        D2Value = (D2Value << 8) + receivedArray[20];
                        D2Value = (D2Value << 8) + receivedArray[21];

                        UiInvoke(() =>
                        {
                            SetTimeDelay(receivedArray[Received.channel], D2Value);
                        });
                    }
                    else
                    {
                        SendUSB(sentArray);
                    }
                    break;
                case Commands.RetAmp1Link:
                case Commands.RetAmp2Link:
                    bool linkValue;
                    // 0xFF in byte 19 is rewritten to 0 in the caller's array, so it reads as
                    // unlinked. Any other nonzero byte counts as linked.
                    if (receivedArray[19] == 0xFF)
                    {
                        receivedArray[19] = 0;
                    }
                    linkValue = (receivedArray[19] != 0xFF) && Convert.ToBoolean(receivedArray[19]);
                    UiInvoke(() =>
                    {
                        // Link replies have no polling channel guard and are applied as soon as
                        // they arrive.
                        SetLinking(receivedArray[Received.D2LinkLocation], receivedArray[Received.D2LinkType], linkValue);
                    });
                    break;
                default:
                    // An unknown command code resends the last request.
                    SendUSB(sentArray);
                    break;
            }
        }
        #endregion


        //Used for waiting on command acknowledgements (such as factory reset)
        public bool WaitForAckFailed()
        {

            // ackReceived is not cleared here. It must be false before the call, or the loop ends
            // at once. A true return means the wait timed out and the caller resends; after
            // ackRetries timeouts in a row it returns false, so the frame is given up.
            nAck = false;
            // Restarts the counter used by the long wait mode in AckTimeout_Elapsed.
            longTimeout = 0;
            // ackTimeout's Elapsed handler ends the loop below by setting ackReceived and nAck
            // when no ack arrives.
            ackTimeout.Start();
            WriteOutputString("Waiting For Ack");
            // Busy-waits by pumping ReadUSB; ProcessUSB sets ackReceived when a matching ack
            // arrives.
            while (!ackReceived)
            {
                ReadUSB();
            }
            WriteOutputString("Ack received");
            ackTimeout.Stop();
            // Counts timeouts in a row and resets on a real ack. With ackRetries at 3, the first
            // two timeouts return true and the third returns false, resetting the count. A real
            // ack also returns false, so both outcomes look the same to the caller.
            ackTimeouts = nAck ? ackTimeouts + 1 : 0;
            if (ackTimeouts >= ackRetries)
            {
                WriteOutputString("No acknowledgement, giving up");
                ackTimeouts = 0;
                return false;
            }
            return nAck;
        }

        /// <summary>
        /// Timer handler that ends the wait in WaitForAckFailed. It sets nAck together with
        /// ackReceived, which marks the end as a timeout rather than an ack.
        /// </summary>
        private void AckTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The long wait applies while a factory reset, EQ reset or EQ defeat is flagged. It
            // allows 300 timer ticks before giving up. Any other wait gives up on the first tick.
            if (factoryResetRunning || EQResetRunning || EQDefeatUpdating)
            {
                longTimeout++;
                // Only when the count reaches exactly 300 are the timer stopped and the wait
                // ended.
                if (longTimeout == 300)
                {
                    ackTimeout.Stop();
                    nAck = ackReceived = true;
                }
            }
            else
            {
                WriteOutputString("Wait for Ack timed out");
                ackTimeout.Stop();
                // In normal mode the first tick gives up, with nAck marking the timeout.
                nAck = ackReceived = true;
            }
        }

        //Updates the local channel dictionaries with the current UI state.
        public void InitializeDictionaries()
        {
            //Channel 1 is used as the initial settings.
            channel1.SetByName(sliderchannelLevel.Uid ,sliderchannelLevel.Value);

            // EQ sliders are keyed "slider" plus their TabIndex; for example, TabIndex 3 gives
            // "slider3".
            foreach (Slider element in grdEqSliders.Children.OfType<Slider>())
            {
                string name = "slider" + element.TabIndex;
                channel1.SetByName(name, element.Value);
            }

            string uid;
            foreach (ComboBox element in grdCrossovers.Children.OfType<ComboBox>())
            {
                uid = element.Uid;
                // An unselected ComboBox (SelectedIndex -1) is stored as 0.
                channel1.SetByName(uid, ((element.SelectedIndex == -1) ? 0 : Convert.ToDouble(element.SelectedIndex)));
            }
            RadioButton slope;
            foreach (RadioButton element in grdCrossovers.Children.OfType<RadioButton>())
            {
                slope = element;
                uid = slope.Uid;
                // Only the checked button of each group stores its Tag, so the group's value comes
                // from the checked one. A null IsChecked converts to false.
                if (Convert.ToBoolean(slope.IsChecked))
                {
                    channel1.SetByName(uid, Convert.ToDouble(slope.Tag));
                }
            }
            foreach (IntegerUpDown element in grdCrossovers.Children.OfType<IntegerUpDown>())
            {
                uid = element.Uid;
                // A null IntegerUpDown value converts to 0.
                channel1.SetByName(uid, Convert.ToDouble(element.Value));
            }
            channel1.SetByName(delayCh1Val.Name, Convert.ToDouble(delayCh1Val.Value));
            CompressionReset();
            channel1.SetByName("EQBypass", Convert.ToDouble(defeatOn));
            // Default locations for one amplifier: channels 1 to 5 get 0, 4, 1, 5 and 11.
            channel1.SetByName("Location", 0);     //Default settings for single amp.
            channel2.SetByName("Location", 4);
            channel3.SetByName("Location", 1);
            channel4.SetByName("Location", 5);
            channel5.SetByName("Location", 11);
            // Each channel radio button whose numeric Uid equals a channel's Location gets that
            // channel's index as its Tag. For example, Uid "4" matches channel2 and gets Tag 1.
            // Buttons with no match keep their Tag.
            foreach (RadioButton rb in grdChannels.Children.OfType<RadioButton>())
            {
                slope = rb;
                if (Convert.ToDouble(slope.Uid) == channel1.GetByName("Location"))
                {
                    slope.Tag = (byte)0;
                }
                else if (Convert.ToDouble(slope.Uid) == channel2.GetByName("Location"))
                {
                    slope.Tag = (byte)1;
                }
                else if (Convert.ToDouble(slope.Uid) == channel3.GetByName("Location"))
                {
                    slope.Tag = (byte)2;
                }
                else if (Convert.ToDouble(slope.Uid) == channel4.GetByName("Location"))
                {
                    slope.Tag = (byte)3;
                }
                else if (Convert.ToDouble(slope.Uid) == channel5.GetByName("Location"))
                {
                    slope.Tag = (byte)4;
                }
            }
            // Groups 0 to 6 are copied from channel1 to channels 2 to 5 and to simulation, except
            // index 3. For index 3, each channel instead takes its delay from its own control.
            for (byte i = 0; i <= 6; i++)
            {
                if (i == 3)
                {
                    channel2.SetByName(delayCh2Val.Name, Convert.ToDouble(delayCh2Val.Value));
                    channel3.SetByName(delayCh3Val.Name, Convert.ToDouble(delayCh3Val.Value));
                    channel4.SetByName(delayCh4Val.Name, Convert.ToDouble(delayCh4Val.Value));
                    channel5.SetByName(delayCh5Val.Name, Convert.ToDouble(delayCh5Val.Value));
                }
                else
                {
                    channel1.CopyTo(channel2, i);
                    channel1.CopyTo(channel3, i);
                    channel1.CopyTo(channel4, i);
                    channel1.CopyTo(channel5, i);
                    channel1.CopyTo(simulation, i);
                }
            }
        }
    }
}
