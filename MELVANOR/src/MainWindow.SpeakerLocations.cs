/*
 * Reads each channel's speaker location from the USB device, records it on the matching channel
 * radio button and in a bitmask, and then rebuilds which buttons, delay controls and mapping
 * checkboxes are shown or enabled. Reading runs as a chain: RequestSpeakerLocation sends a
 * request, and SetSpeakerLocations, given a location read back, requests the next channel's
 * location or, once CheckMaxPollingChannel returns true, moves on to RequestEQValue.
 * RefreshChannels then turns the bitmask activeSpeakerLocations and the stored Location values
 * into button visibility and Tag values, where a button's Uid is its location and its Tag is the
 * channel it is assigned to. Outgoing commands share a 0xFF 0x55 header, a command byte, the
 * serial number from offset 3 and the channel at offset 17. The remaining methods swap radio
 * button images between plain and yellow sets, show or hide the busy indicator, and run hover and
 * focus scale animations.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Media;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;
using System.Timers;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;

namespace MELVANOR
{
    public partial class MainWindow : System.Windows.Window
    {

        #region Controller Threads

        /// <summary>
        /// Handles a channel radio button being unchecked: it re-enables every EQ slider and
        /// restores the plain image on the sender, then also restores the plain image on buttons of
        /// a linked pair. Channels 0 and 1 are paired through amp1 and channels 2 and 3 through
        /// amp2; with all four links of an amp on, both of its visible buttons are reset, otherwise
        /// only the partner of the active channel is.
        /// </summary>
        private void RdoSpeakerUnchecked(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            var thisRadioButton = (RadioButton)sender;

            // All EQ sliders are enabled here whichever channel was unchecked.
            foreach (Slider item in this.grdEqSliders.Children.OfType<Slider>())
            {
                item.IsEnabled = true;
            }
            ChangeRadioButtonImageUnchecked(thisRadioButton);
            // With compression, EQ, level and crossover all linked on amp1, channels 0 and 1 are
            // handled together, so both of their buttons get the plain image.
            if (amp1.CompressionLink & amp1.EQLink & amp1.LevelLink & amp1.XoverLink)
            {
                if (activeChannel != 0 | activeChannel != 1)
                {
                    foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
                    {
                        // A channel button's Tag holds its channel index, as set by
                        // SetSpeakerLocations and RefreshChannels.
                        if (Convert.ToByte(btn.Tag) == 0 | Convert.ToByte(btn.Tag) == 1)
                        {
                            // Invisible buttons are skipped; RefreshChannels hides buttons for
                            // locations the device did not report.
                            if (btn.IsVisible)
                                ChangeRadioButtonImageUnchecked(btn);
                        }
                    }
                }
            }
            else
            {
                if ((amp1.CompressionLink == false | amp1.EQLink == false | amp1.LevelLink == false | amp1.XoverLink == false) & (activeChannel == 0 | activeChannel == 1))
                {
                    // When amp1 is not fully linked only the other button of the pair is reset:
                    // active channel 1 resets the button tagged 0, and active channel 0 resets the
                    // one tagged 1.
                    foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
                    {
                        if (Convert.ToByte(btn.Tag) == 0 & activeChannel == 1)
                        {
                            if (btn.IsVisible)
                                ChangeRadioButtonImageUnchecked(btn);
                        }
                        else if (Convert.ToByte(btn.Tag) == 1 & activeChannel == 0)
                        {
                            if (btn.IsVisible)
                                ChangeRadioButtonImageUnchecked(btn);
                        }
                    }
                }
            }

            // Same handling for amp2, which pairs channels 2 and 3.
            if (amp2.CompressionLink & amp2.EQLink & amp2.LevelLink & amp2.XoverLink)
            {
                if (activeChannel != 2 | activeChannel != 3)
                {
                    foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
                    {
                        if (Convert.ToByte(btn.Tag) == 2 | Convert.ToByte(btn.Tag) == 3)
                        {
                            if (btn.IsVisible)
                                ChangeRadioButtonImageUnchecked(btn);
                        }
                    }
                }
            }
            else
            {
                if ((amp2.CompressionLink == false | amp2.EQLink == false | amp2.LevelLink == false | amp2.XoverLink == false) & (activeChannel == 2 | activeChannel == 3))
                {
                    // Active channel 3 resets the button tagged 2, and active channel 2 resets the
                    // one tagged 3.
                    foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
                    {
                        if (Convert.ToByte(btn.Tag) == 2 & activeChannel == 3)
                        {
                            if (btn.IsVisible)
                                ChangeRadioButtonImageUnchecked(btn);
                        }
                        else if (Convert.ToByte(btn.Tag) == 3 & activeChannel == 2)
                        {
                            if (btn.IsVisible)
                                ChangeRadioButtonImageUnchecked(btn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives a channel radio button the yellow image for its speaker type, chosen from its Uid,
        /// which holds the speaker location number. Uids 0, 4, 7 and 9 get the tweeter image, 1, 3,
        /// 5, 8 and 10 mid, 2 and 6 mid-bass, and 11 or any other byte sub; a Uid that is not a
        /// number from 0 to 255 makes Convert.ToByte throw.
        /// </summary>
        public void ChangeRadioButtonImageChecked(RadioButton rdo)
        {
            Uri imagePath;
            StreamResourceInfo imageInfo;
            // A new brush is built on every call, with Stretch.Fill so the image covers the whole
            // button background.
            ImageBrush imgBrush = new ImageBrush();
            imgBrush.Stretch = Stretch.Fill;
            switch (Convert.ToByte(rdo.Uid))
            {
                case 0:
                case 4:
                case 7:
                case 9:
                    imagePath = new Uri("Images/tweeter-yellow.png", UriKind.Relative);
                    break;

                case 1:
                case 3:
                case 5:
                case 8:
                case 10:
                    imagePath = new Uri("Images/mid-yellow.png", UriKind.Relative);
                    break;

                case 2:
                case 6:
                    imagePath = new Uri("Images/mid-bass-yellow.png", UriKind.Relative);
                    break;

                // The default label shares case 11 so that every byte value gets an image and
                // imagePath is always assigned.
                default:
                case 11:
                    imagePath = new Uri("Images/sub-yellow.png", UriKind.Relative);
                    break;
            }
            // The image is read from the application's resources by its relative path, and
            // BitmapFrame.Create decodes it from that stream.
            imageInfo = App.GetResourceStream(imagePath);
            imgBrush.ImageSource = BitmapFrame.Create(imageInfo.Stream);
            rdo.Background = imgBrush;
        }

        /// <summary>
        /// Counterpart of ChangeRadioButtonImageChecked with the same Uid grouping but the plain
        /// images; RdoSpeakerUnchecked uses it to restore a button and its partner.
        /// </summary>
        public void ChangeRadioButtonImageUnchecked(RadioButton rdo)
        {
            Uri imagePath;
            StreamResourceInfo imageInfo;
            ImageBrush imgBrush = new ImageBrush();
            imgBrush.Stretch = Stretch.Fill;

            switch (Convert.ToByte(rdo.Uid))
            {
                case 0:
                case 4:
                case 7:
                case 9:
                    imagePath = new Uri("Images/tweeter.png", UriKind.Relative);
                    break;

                case 1:
                case 3:
                case 5:
                case 8:
                case 10:
                    imagePath = new Uri("Images/mid.png", UriKind.Relative);
                    break;

                case 2:
                case 6:
                    imagePath = new Uri("Images/mid-bass.png", UriKind.Relative);
                    break;

                default:
                case 11:
                    imagePath = new Uri("Images/sub.png", UriKind.Relative);
                    break;
            }
            imageInfo = App.GetResourceStream(imagePath);
            imgBrush.ImageSource = BitmapFrame.Create(imageInfo.Stream);
            rdo.Background = imgBrush;
        }

        /// <summary>
        /// Turns a channel's controls on or off: for channels 0 to 4 its delay value box and delay
        /// slider, and for any channel value the mapping checkboxes whose Uid or Tag equals it and
        /// the master checkboxes whose Tag equals it. A channel above 4 skips the switch but still
        /// reaches both loops. Example: channel 2 with false disables delayCh3Val and
        /// sliderDelayCh3 plus every mapping checkbox with Uid 2 or Tag 2.
        /// </summary>
        public void EnableDisableChannel(Byte channel, bool enabledValue)
        {
            switch (channel)
            {
                case 0:
                    delayCh1Val.IsEnabled = enabledValue;
                    sliderDelayCh1.IsEnabled = enabledValue;
                    break;

                case 1:
                    delayCh2Val.IsEnabled = enabledValue;
                    sliderDelayCh2.IsEnabled = enabledValue;
                    break;

                case 2:
                    delayCh3Val.IsEnabled = enabledValue;
                    sliderDelayCh3.IsEnabled = enabledValue;
                    break;

                case 3:
                    delayCh4Val.IsEnabled = enabledValue;
                    sliderDelayCh4.IsEnabled = enabledValue;
                    break;

                case 4:
                    delayCh5Val.IsEnabled = enabledValue;
                    sliderDelayCh5.IsEnabled = enabledValue;
                    break;
            }
            foreach (CheckBox item in this.grdMapping.Children.OfType<CheckBox>())
            {
                // A mapping checkbox matches on either its Uid or its Tag, so it is switched when
                // either one equals the channel.
                if (Convert.ToByte(item.Uid) == channel | Convert.ToByte(item.Tag) == channel)
                {
                    item.IsEnabled = enabledValue;
                }
            }
            foreach (CheckBox item in this.grdMasterCheck.Children.OfType<CheckBox>())
            {
                if (Convert.ToByte(item.Tag) == channel)
                {
                    item.IsEnabled = enabledValue;
                }
            }
        }

        /// <summary>
        /// Sends the 18-byte request for the speaker location of one zero-based channel;
        /// SetSpeakerLocations, given the location read back, calls this again for the next channel
        /// until CheckMaxPollingChannel ends the chain.
        /// </summary>
        public void RequestSpeakerLocation(string serialNumber, Byte channel)
        {
            // The log shows the channel one-based, so channel 0 is logged as Channel 1.
            WriteOutputString("Requesting Speaker Location Channel " + Convert.ToInt32(channel + 1));
            // Bytes 0 and 1 are a fixed header, byte 2 the command, bytes 3 to 16 the serial
            // number and byte 17 the channel.
            Byte[] buffer = new Byte[18 - 1 + 1];

            buffer[0] = 0xFF;
            buffer[1] = 0x55;
            buffer[2] = (byte)Commands.GetSpeakerLocation;
            // serialNumber.Length bytes are copied to offset 3, so the serial must be at most 14
            // characters to stay clear of the channel byte at 17; ConstrainedCopy throws if the
            // copy would run past the end of the buffer or of the GetBytes result.
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, buffer, 3, serialNumber.Length);
            buffer[17] = channel;
            SendUSB(buffer);
        }

        /// <summary>
        /// Records a location read back for a channel and continues the polling chain. The first
        /// radio button whose Uid equals the location gets the channel as its Tag, and the matching
        /// channel object stores the location. The location's bit is then set in
        /// activeSpeakerLocations even if no button matched. Afterwards either the next channel's
        /// location is requested or, when CheckMaxPollingChannel returns true, RequestEQValue is
        /// called for the next channel with 0 as its last argument.
        /// </summary>
        public void SetSpeakerLocations(Byte channel, Byte locationRead)
        {
            WriteOutputString(String.Format("Process Speaker Location Channel {0} Location: {1}", channel + 1, locationRead));

            foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
            {
                if (Convert.ToByte(btn.Uid) == locationRead)
                {
                    btn.Tag = channel;

                    // Channels 0 to 4 map to channel1 to channel5; any other channel value stores
                    // nothing, though the button is still tagged.
                    switch (channel)
                    {
                        case 0:
                            channel1.SetByName("Location", Convert.ToDouble(locationRead));
                            break;

                        case 1:
                            channel2.SetByName("Location", Convert.ToDouble(locationRead));
                            break;

                        case 2:
                            channel3.SetByName("Location", Convert.ToDouble(locationRead));
                            break;

                        case 3:
                            channel4.SetByName("Location", Convert.ToDouble(locationRead));
                            break;

                        case 4:
                            channel5.SetByName("Location", Convert.ToDouble(locationRead));
                            break;
                    }
                    // Leaves the loop after the first button whose Uid matches.
                    break;
                }
            }

            // Each reported location sets one bit; for example location 5 ORs in 1 << 5, which is
            // 32, and RefreshChannels later shows only buttons whose bit is set.
            activeSpeakerLocations = activeSpeakerLocations | (1 << locationRead);

            if (CheckMaxPollingChannel())
            {
                RequestEQValue(activeSerialNumber, GetNextChannel(), 0);
            }
            else
            {
                RequestSpeakerLocation(activeSerialNumber, GetNextChannel());
            }
        }

        /// <summary>
        /// Sends a 19-byte command setting a channel's speaker location, laid out like
        /// RequestSpeakerLocation plus the location at byte 18. It returns without sending while
        /// pollTimeout is running, while loadingChannel is set, for a channel CheckChannelSupport
        /// rejects, or when there is no device handle, so nothing is sent during polling or while a
        /// channel is being loaded.
        /// </summary>
        public void SendSpeakerLocation(string serialNumber, Byte channel, Byte speakerLocation)
        {
            if (pollTimeout.Enabled ||
                loadingChannel ||
                CheckChannelSupport(channel) == false ||
                deviceHandle == null)
            {
                return;
            }

            Byte[] buffer = new Byte[19 - 1 + 1];

            WriteOutputString(String.Format("Sending Speaker Location Channel {0}: Location: {1}", channel + 1, speakerLocation));

            buffer[0] = 0xFF;
            buffer[1] = 0x55;
            buffer[2] = (byte)Commands.SetSpeakerLocation;
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, buffer, 3, serialNumber.Length);
            buffer[17] = channel;
            buffer[18] = speakerLocation;
            // This resends until WaitForAckFailed returns false, so the caller blocks until the
            // device acknowledges or WaitForAckFailed gives up after ackRetries timeouts.
            do
            {
                SendUSB(buffer);
            } while (WaitForAckFailed() == true);
        }

        /// <summary>
        /// Sends an 18-byte chime command for a channel using activeSerialNumber. Because
        /// &amp;&amp; binds tighter than ||, loadingChannel only blocks the send when loadingFile
        /// is false, so chimes still go out while a file is loading. Unlike SendSpeakerLocation it
        /// sends once and does not wait for an acknowledge.
        /// </summary>
        public void SendChime(Byte channel)
        {
            if (pollTimeout.Enabled ||
                loadingChannel && !loadingFile ||
                CheckChannelSupport(channel) == false ||
                deviceHandle == null) { return; }

            Byte[] buffer = new Byte[18 - 1 + 1];

            WriteOutputString(String.Format("Sending Channel {0} Chime", channel));

            buffer[0] = 0xFF;
            buffer[1] = 0x55;
            buffer[2] = (byte)Commands.SendChime;
            // As in RequestSpeakerLocation, activeSerialNumber.Length bytes are copied to offset 3
            // and must end before the channel byte at 17.
            Array.ConstrainedCopy(GetBytes(activeSerialNumber), 0, buffer, 3, activeSerialNumber.Length);
            buffer[17] = channel;
            SendUSB(buffer);
        }

        /// <summary>
        /// Rebuilds the channel view once the locations are known. It hides each button whose
        /// location bit is not set in activeSpeakerLocations, tags each shown button with the
        /// channel whose stored Location equals its Uid, clears the shown buttons and checks the
        /// one for GetFirstChannel. It then enables controls for activeModel and bridged amps,
        /// clears finishWizard, calls EnableGUI and stops the busy indicator.
        /// </summary>
        public void RefreshChannels()
        {
            WriteOutputString("");
            WriteOutputString("");
            WriteOutputString("Setting GUI Speaker Locations");

            // All buttons are made visible first so that the next loop alone decides, from the
            // current bitmask, which stay hidden; a button hidden by an earlier refresh would
            // otherwise stay hidden.
            foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
            {
                btn.Visibility = Visibility.Visible;
            }

            foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
            {
                // Example: a button with Uid 3 stays visible only when bit value 8 is set in
                // activeSpeakerLocations.
                if (!(Convert.ToBoolean(activeSpeakerLocations & (1 << Convert.ToByte(btn.Uid)))))
                {
                    btn.Visibility = Visibility.Hidden;
                }
                else if (Convert.ToByte(btn.Uid) == channel1.GetByName("Location"))
                {
                    // Channels are tried in order 1 to 5, so if two store the same location the
                    // lower channel wins; a shown button matching none of them keeps its previous
                    // Tag.
                    btn.Tag = (byte)0;
                }
                else if (Convert.ToByte(btn.Uid) == channel2.GetByName("Location"))
                {
                    btn.Tag = (byte)1;
                }
                else if (Convert.ToByte(btn.Uid) == channel3.GetByName("Location"))
                {
                    btn.Tag = (byte)2;
                }
                else if (Convert.ToByte(btn.Uid) == channel4.GetByName("Location"))
                {
                    btn.Tag = (byte)3;
                }
                else if (Convert.ToByte(btn.Uid) == channel5.GetByName("Location"))
                {
                    btn.Tag = (byte)4;
                }
            }

            foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
            {
                if (btn.IsVisible)
                {
                    // Clearing first means the IsChecked = true below is a change from false, so
                    // the button's Checked handling runs for the default channel.
                    btn.IsChecked = false;
                }
            }

            WriteOutputString();
            WriteOutputString();
            WriteOutputString("Selecting default channel");
            foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
            {
                if (btn.IsVisible && Convert.ToByte(btn.Tag) == GetFirstChannel() && btn.IsChecked == false)
                {
                    // loadingChannel is set before IsChecked so that code run by the check sees
                    // it; SendSpeakerLocation returns early while it is set, and SendChime does
                    // when no file is loading. It is not cleared in this method.
                    loadingChannel = true;
                    btn.IsChecked = true;
                }
            }


            // Each model enables a subset of channels; the mapping loop in each case runs after
            // the EnableDisableChannel calls and overrides what they set on mapping checkboxes, so
            // that order matters. Models 1 and 2 enable only channel 4 and leave a mapping
            // checkbox on only where its Tag is 4 and its Uid is 4 or 5.
            switch (activeModel)
            {
                case 1:
                case 2:
                    EnableDisableChannel(0, false);
                    EnableDisableChannel(1, false);
                    EnableDisableChannel(2, false);
                    EnableDisableChannel(3, false);
                    EnableDisableChannel(4, true);
                    foreach (CheckBox item in this.grdMapping.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToByte(item.Tag) == 4 & (Convert.ToByte(item.Uid) == 4 | Convert.ToByte(item.Uid) == 5))
                        {
                            item.IsEnabled = true;
                        }
                        else
                        {
                            item.IsEnabled = false;
                        }
                    }
                    break;

                // Model 3 enables channels 0 and 1; a mapping checkbox stays enabled only when its
                // Tag is 0 or 1 and its Uid is 0, 1 or at least 5, so Tag 1 with Uid 5 is enabled
                // but Tag 0 with Uid 3 is not.
                case 3:
                    EnableDisableChannel(0, true);
                    EnableDisableChannel(1, true);
                    EnableDisableChannel(2, false);
                    EnableDisableChannel(3, false);
                    EnableDisableChannel(4, false);
                    foreach (CheckBox item in this.grdMapping.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToByte(item.Tag) > 1 | (Convert.ToByte(item.Uid) > 1 & Convert.ToByte(item.Uid) < 5))
                        {
                            item.IsEnabled = false;
                        }
                        else
                        {
                            item.IsEnabled = true;
                        }
                    }
                    break;

                // Model 4 enables channels 0 to 3; a mapping checkbox is disabled when its Tag is
                // above 3 or its Uid is exactly 4.
                case 4:
                    EnableDisableChannel(0, true);
                    EnableDisableChannel(1, true);
                    EnableDisableChannel(2, true);
                    EnableDisableChannel(3, true);
                    EnableDisableChannel(4, false);
                    foreach (CheckBox item in this.grdMapping.Children.OfType<CheckBox>())
                    {
                        if (Convert.ToByte(item.Tag) > 3 | (Convert.ToByte(item.Uid) > 3 & Convert.ToByte(item.Uid) < 5))
                        {
                            item.IsEnabled = false;
                        }
                        else
                        {
                            item.IsEnabled = true;
                        }
                    }
                    break;

                // Any other model value enables all five channels and every mapping checkbox.
                default:
                    EnableDisableChannel(0, true);
                    EnableDisableChannel(1, true);
                    EnableDisableChannel(2, true);
                    EnableDisableChannel(3, true);
                    EnableDisableChannel(4, true);
                    foreach (CheckBox item in this.grdMapping.Children.OfType<CheckBox>())
                    {
                        item.IsEnabled = true;
                    }
                    break;
            }

            // & binds tighter than |, so a master checkbox is disabled when it has Tag 1 and amp1
            // is bridged, or Tag 3 and amp2 is bridged. This loop only disables; the
            // EnableDisableChannel calls above set the enabled state otherwise, so it must run
            // after them.
            foreach (CheckBox item in this.grdMasterCheck.Children.OfType<CheckBox>())
            {
                if (Convert.ToByte(item.Tag) == 1 & amp1.Bridged | Convert.ToByte(item.Tag) == 3 & amp2.Bridged)
                {
                    item.IsEnabled = false;
                }
            }
            finishWizard = false;
            EnableGUI();
            StopBusyIndicator();
        }

        /// <summary>
        /// Shows the busy indicator with a message, widening it to fit the text. Inside the
        /// UiInvoke delegate a detached Verdana 14 label is measured with unlimited space to get
        /// the text's natural width, and the indicator takes that width or its MinWidth, whichever
        /// is larger; for example text measuring 180 with MinWidth 250 gives width 250.
        /// </summary>
        public void StartBusyIndicator(string contentString)
        {
            WriteOutputString(String.Format("Starting Busy Indicator with Message: {0}", contentString));
            UiInvoke(() =>
            {
                var text = new Label() { FontFamily = new System.Windows.Media.FontFamily("Verdana"), FontSize = 14, Content = contentString };
                text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                var textRect = new Rect(text.DesiredSize);
                if (textRect.Width > busyIndicator.MinWidth)
                {
                    busyIndicator.Width = textRect.Width;
                }
                else
                {
                    busyIndicator.Width = busyIndicator.MinWidth;
                }
                busyIndicator.BusyContent = contentString; busyIndicator.IsBusy = true;
            });
        }

        /// <summary>
        /// Hides the busy indicator through UiInvoke, the same route StartBusyIndicator uses;
        /// RefreshChannels calls it as its last step.
        /// </summary>
        public void StopBusyIndicator()
        {
            WriteOutputString("Stopping Busy Indicator");
            UiInvoke(() => { busyIndicator.IsBusy = false; });
        }

        #endregion

        #region Animations

        /// <summary>
        /// Grows a button by 5% around its centre over 200 ms on hover. A new ScaleTransform
        /// replaces the button's RenderTransform on every call, and the storyboard reaches it
        /// through RenderTransform.ScaleX and ScaleY, which resolve only because the transform is a
        /// ScaleTransform.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = (Button)sender;
            var storyboard = new Storyboard();

            ScaleTransform scale = new System.Windows.Media.ScaleTransform(1, 1);
            // Origin 0.5, 0.5 scales from the centre instead of the top-left corner.
            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = scale;

            var scaleAnimationX = new System.Windows.Media.Animation.DoubleAnimation();
            var scaleAnimationY = new System.Windows.Media.Animation.DoubleAnimation();
            scaleAnimationX.Duration = scaleAnimationY.Duration = TimeSpan.FromMilliseconds(200);
            scaleAnimationX.From = scaleAnimationY.From = 1;
            scaleAnimationX.To = scaleAnimationY.To = 1.05;
            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(scaleAnimationY);
            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(scaleAnimationX, button);

            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(scaleAnimationY, button);

            // With the default hold-end fill behaviour the scale stays at 1.05 after the animation
            // ends, until MouseLeave replaces the transform.
            storyboard.Begin();
        }

        /// <summary>
        /// Reverses Button_MouseEnter from 1.05 back to 1 over 200 ms. Since From is fixed and the
        /// transform is new, leaving during an unfinished grow still starts the shrink at 1.05.
        /// </summary>
        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = (Button)sender;
            var storyboard = new Storyboard();

            ScaleTransform scale = new System.Windows.Media.ScaleTransform(1, 1);
            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = scale;

            var scaleAnimationX = new System.Windows.Media.Animation.DoubleAnimation();
            var scaleAnimationY = new System.Windows.Media.Animation.DoubleAnimation();
            scaleAnimationX.Duration = scaleAnimationY.Duration = TimeSpan.FromMilliseconds(200);
            scaleAnimationX.From = scaleAnimationY.From = 1.05;
            scaleAnimationX.To = scaleAnimationY.To = 1;
            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(scaleAnimationY);
            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(scaleAnimationX, button);

            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(scaleAnimationY, button);

            storyboard.Begin();
        }

        /// <summary>
        /// Same hover growth for channel radio buttons, to 110% over 300 ms.
        /// </summary>
        private void RadioBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            var button = (RadioButton)sender;
            // Z-index 1 draws the enlarged button above its neighbours in the panel.
            Panel.SetZIndex(button, 1);

            var storyboard = new Storyboard();

            ScaleTransform scale = new System.Windows.Media.ScaleTransform(1, 1);
            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = scale;

            var scaleAnimationX = new System.Windows.Media.Animation.DoubleAnimation();
            var scaleAnimationY = new System.Windows.Media.Animation.DoubleAnimation();
            scaleAnimationX.Duration = scaleAnimationY.Duration = TimeSpan.FromMilliseconds(300);
            scaleAnimationX.From = scaleAnimationY.From = 1;
            scaleAnimationX.To = scaleAnimationY.To = 1.1;
            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(scaleAnimationY);
            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(scaleAnimationX, button);

            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(scaleAnimationY, button);

            storyboard.Begin();
        }

        /// <summary>
        /// Shrinks a radio button from 1.1 back to 1 over 300 ms; the z-index set on enter is left
        /// at 1.
        /// </summary>
        private void RadioBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            var button = (RadioButton)sender;

            var storyboard = new Storyboard();

            ScaleTransform scale = new System.Windows.Media.ScaleTransform(1, 1);
            button.RenderTransformOrigin = new Point(0.5, 0.5);
            button.RenderTransform = scale;

            var scaleAnimationX = new System.Windows.Media.Animation.DoubleAnimation();
            var scaleAnimationY = new System.Windows.Media.Animation.DoubleAnimation();
            scaleAnimationX.Duration = scaleAnimationY.Duration = TimeSpan.FromMilliseconds(300);
            scaleAnimationX.From = scaleAnimationY.From = 1.1;
            scaleAnimationX.To = scaleAnimationY.To = 1;
            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(scaleAnimationY);
            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(scaleAnimationX, button);

            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(scaleAnimationY, button);

            storyboard.Begin();
        }

        /// <summary>
        /// Highlights the label tied to a focused slider, colouring it yellow and scaling it to
        /// 130% in 20 ms. The label is looked up first in grdEqBackground by a Tag equal to the
        /// slider's TabIndex, then in grdLevel by a Tag equal to the slider's Tag.
        /// </summary>
        private void SliderHasFocus(object sender, RoutedEventArgs e)
        {
            var slider = (Slider)sender;
            var yellowColor = new SolidColorBrush(Color.FromRgb(244, 211, 18));
            // Starts as a detached label, so when neither grid has a match the colour and
            // animation land on this label and nothing on screen changes.
            var targetLabel = new Label();
            bool foundLink = false;

            foreach (var item in this.grdEqBackground.Children.OfType<Label>())
            {
                if (Convert.ToByte(item.Tag) == slider.TabIndex)
                {
                    targetLabel = item;
                    foundLink = true;
                    break;
                }
            }

            // foundLink only records a hit in the EQ grid; the level grid search needs no flag
            // because targetLabel is simply left unchanged on a miss.
            if (foundLink == false)
            {
                foreach (var item in this.grdLevel.Children.OfType<Label>())
                {
                    if (Convert.ToByte(item.Tag) == Convert.ToByte(slider.Tag))
                    {
                        targetLabel = item;
                        break;
                    }
                }
            }
            // Only the foreground and scale are changed here; nothing in this method restores them
            // when focus leaves.
            targetLabel.Foreground = yellowColor;

            var storyboard = new Storyboard();

            ScaleTransform scale = new System.Windows.Media.ScaleTransform(1, 1);
            targetLabel.RenderTransformOrigin = new Point(0.5, 0.5);
            targetLabel.RenderTransform = scale;

            var scaleAnimationX = new System.Windows.Media.Animation.DoubleAnimation();
            var scaleAnimationY = new System.Windows.Media.Animation.DoubleAnimation();
            scaleAnimationX.Duration = scaleAnimationY.Duration = TimeSpan.FromMilliseconds(20);
            scaleAnimationX.From = scaleAnimationY.From = 1;
            scaleAnimationX.To = scaleAnimationY.To = 1.3;
            storyboard.Children.Add(scaleAnimationX);
            storyboard.Children.Add(scaleAnimationY);
            Storyboard.SetTargetProperty(scaleAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTarget(scaleAnimationX, targetLabel);

            Storyboard.SetTargetProperty(scaleAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(scaleAnimationY, targetLabel);

            storyboard.Begin();
        }

        #endregion
    }
}
