/*
 * Drives the crossover controls of the main window: radio buttons choose the filter curve for each
 * side, combo boxes choose the slope, and spinner boxes set the edge frequencies. The change
 * handlers refresh the EQ graph and store the value in the active channel's model. On a bridged or
 * linked amp they copy that model to the paired channel, and they send a SetCrossover frame over
 * USB, resending it while WaitForAckFailed reports failure. Frequency edits go through the shared
 * validated flag: a value change clears it, and a spin or a focus loss commits the value and sets
 * it. SetXover takes values coming back from the device and requests the next channel, and
 * ButterworthFreqRes gives a Butterworth filter's gain in dB at one frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Xceed.Wpf.Toolkit;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;
using Xceed.Wpf.Toolkit.Primitives;
using System.IO;
using Microsoft.Win32;
using System.Windows.Media;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Timers;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Crossover GUI
        /// <summary>
        /// Runs when a curve radio button is checked: the Tag picks the curve and the Uid picks the
        /// side ("high" or otherwise low). It lights the button and swaps that side's slope list
        /// for the curve's list, keeping the old slope where it can. It then stores the curve in
        /// the channel model and sends the device a curve and slope frame followed by a frequency
        /// frame.
        /// </summary>
        private void CrossoverChecked(object sender, RoutedEventArgs e)
        {
            // The outer handler only catches NullReferenceException; when it fires, the rest of
            // the method is skipped, so neither the model nor the device is updated for that
            // click.
            try
            {
                int s;
                string previousSlope;
                string name;
                RadioButton r = (RadioButton)sender;

                // Covers Checked events raised while the window is still being built, before the
                // combo boxes and grid are assigned.
                if (r == null || cmboHighPassSlope == null || cmboLowPassSlope == null || grdCrossovers == null)
                    return;

                name = r.Uid;

                // Tag 0 is the Butterworth button and Tag 1 the Linkwitz-Riley button; any other
                // tag skips the image and list swap but still updates the model and device below.
                switch (Convert.ToByte(r.Tag))
                {
                    case 0:
                        // The "on" image is loaded from the application's resources and set as the
                        // button background; CrossoverUnchecked puts back the matching "off"
                        // image.
                        var uriSource = new Uri("Images/butterworth-on.png", UriKind.Relative);
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uriSource);
                        BitmapFrame temp = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo.Stream);

                        ImageBrush brush = new ImageBrush();
                        brush.ImageSource = temp;
                        r.Background = brush;

                        if (name.Contains("high"))
                        {
                            // The old slope text is read before the list is replaced, because it
                            // is used to pick the matching entry in the new list. A null
                            // SelectedItem throws here and ends in the outer catch.
                            previousSlope = cmboHighPassSlope.SelectedItem.ToString();
                            // ItemsSource has to be cleared first: WPF's Items.Clear throws
                            // InvalidOperationException while an ItemsSource is attached.
                            cmboHighPassSlope.ItemsSource = null;
                            cmboHighPassSlope.Items.Clear();
                            cmboHighPassSlope.ItemsSource = ButterworthValues;
                            // While a channel is being loaded, the selection is left for the
                            // loading code to set.
                            if (!loadingChannel)
                            {
                                // Index mapping matches GetSlopeFromIndex for Butterworth (index ×
                                // 6): index 4 is 24 and index 2 is 12. The 12 entry is also chosen
                                // when highPassFreq's DefaultValue is 2000, whatever the old slope
                                // was.
                                if (previousSlope.Contains("24"))
                                {
                                    cmboHighPassSlope.SelectedIndex = 4;
                                }
                                else if (highPassFreq.DefaultValue == 2000 || previousSlope.Contains("12"))
                                {
                                    cmboHighPassSlope.SelectedIndex = 2;
                                }
                                else
                                {
                                    cmboHighPassSlope.SelectedIndex = 0;
                                }
                            }
                        }

                        else
                        {
                            previousSlope = cmboLowPassSlope.SelectedItem.ToString();
                            cmboLowPassSlope.ItemsSource = null;
                            cmboLowPassSlope.Items.Clear();
                            // Channel 5 (activeChannel 4) has its own low-pass lists, which
                            // GetSlopeFromIndex reads one step higher.
                            if (activeChannel == 4)
                            {
                                cmboLowPassSlope.ItemsSource = ButterworthValuesCh5;
                                if (!loadingChannel)
                                {
                                    // For channel 5's low pass a Butterworth index maps as (index
                                    // + 1) × 6, so 24 is index 3 and 12 is index 1.
                                    if (previousSlope.Contains("24"))
                                    {
                                        cmboLowPassSlope.SelectedIndex = 3;
                                    }
                                    else if (previousSlope.Contains("12"))
                                    {
                                        cmboLowPassSlope.SelectedIndex = 1;
                                    }
                                    else
                                    {
                                        cmboLowPassSlope.SelectedIndex = 0;
                                    }
                                }
                            }
                            else
                            {
                                cmboLowPassSlope.ItemsSource = ButterworthValues;
                                if (!loadingChannel)
                                {
                                    if (previousSlope.Contains("24"))
                                    {
                                        cmboLowPassSlope.SelectedIndex = 4;
                                    }
                                    else if (previousSlope.Contains("12"))
                                    {
                                        cmboLowPassSlope.SelectedIndex = 2;
                                    }
                                    else
                                    {
                                        cmboLowPassSlope.SelectedIndex = 0;
                                    }
                                }
                            }
                            
                        }
                        break;
                    case 1:
                        var uriSource2 = new Uri("Images/linkwitz-riley-on.png", UriKind.Relative);
                        StreamResourceInfo streamInfo2 = Application.GetResourceStream(uriSource2);
                        BitmapFrame temp2 = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo2.Stream);

                        ImageBrush brush2 = new ImageBrush();
                        brush2.ImageSource = temp2;
                        r.Background = brush2;

                        if (name.Contains("high"))
                        {
                            previousSlope = cmboHighPassSlope.SelectedItem.ToString();
                            cmboHighPassSlope.ItemsSource = null;
                            cmboHighPassSlope.Items.Clear();
                            // Same swap for the Linkwitz-Riley list on the high-pass side.
                            cmboHighPassSlope.ItemsSource = LinkwitzValues;
                            if (!loadingChannel)
                            {
                                // Linkwitz-Riley uses index × 12, so 24 is index 2 and 12 is index
                                // 1.
                                if (previousSlope.Contains("24"))
                                {
                                    cmboHighPassSlope.SelectedIndex = 2;
                                }
                                else if (highPassFreq.DefaultValue == 2000 || previousSlope.Contains("12"))
                                {
                                    cmboHighPassSlope.SelectedIndex = 1;
                                }
                                else
                                {
                                    cmboHighPassSlope.SelectedIndex = 0;
                                }
                            }
                                
                        }
                        else
                        {
                            previousSlope = cmboLowPassSlope.SelectedItem.ToString();
                            cmboLowPassSlope.ItemsSource = null;
                            cmboLowPassSlope.Items.Clear();
                            if (activeChannel == 4)
                            {
                                // For channel 5 Linkwitz-Riley maps as (index + 1) × 12, so 24 is
                                // index 1 and index 0 is 12.
                                cmboLowPassSlope.ItemsSource = LinkwitzValuesCh5;
                                if (previousSlope.Contains("24"))
                                {
                                    cmboLowPassSlope.SelectedIndex = 1;
                                }
                                else
                                {
                                    cmboLowPassSlope.SelectedIndex = 0;
                                }
                            }
                            else
                            {
                                // On channels 1–4 the low pass uses the same Linkwitz-Riley list
                                // and index mapping as the high pass.
                                cmboLowPassSlope.ItemsSource = LinkwitzValues;
                                
                                if (!loadingChannel)
                                {
                                    if (previousSlope.Contains("24"))
                                    {
                                        cmboLowPassSlope.SelectedIndex = 2;
                                    }
                                    else if (previousSlope.Contains("12"))
                                    {
                                        cmboLowPassSlope.SelectedIndex = 1;
                                    }
                                    else
                                    {
                                        cmboLowPassSlope.SelectedIndex = 0;
                                    }
                                }
                            }

                                
                        }
                        break;
                    default:
                        break;
                }

                // The graph is redrawn before the model and device are updated, so it reflects the
                // control state rather than the stored channel.
                UpdateEQGraph();

                //Update Backend Variables
                switch (activeChannel)
                {
                    // Channels 1/2 share amp1 and channels 3/4 share amp2. When the amp is bridged
                    // or CheckAmp1Linking/CheckAmp2Linking returns true, the edited channel is
                    // copied onto its partner. Channel 5 has no partner.
                    case 0:
                        // The model stores the curve tag (0 or 1) under the button's Uid as a
                        // double.
                        channel1.SetByName(name, Convert.ToDouble(r.Tag));
                        if (amp1.Bridged || CheckAmp1Linking(1))
                        {
                            channel1.CopyTo(channel2, 1);
                        }
                        break;
                    case 1:
                        channel2.SetByName(name, Convert.ToDouble(r.Tag));
                        if (amp1.Bridged || CheckAmp1Linking(1))
                        {
                            channel2.CopyTo(channel1, 1);
                        }
                        break;
                    case 2:
                        channel3.SetByName(name, Convert.ToDouble(r.Tag));
                        if (amp2.Bridged || CheckAmp2Linking(1))
                        {
                            channel3.CopyTo(channel4, 1);
                        }
                        break;
                    case 3:
                        channel4.SetByName(name, Convert.ToDouble(r.Tag));
                        if (amp2.Bridged || CheckAmp2Linking(1))
                        {
                            channel4.CopyTo(channel3, 1);
                        }
                        break;
                    case 4:
                        channel5.SetByName(name, Convert.ToDouble(r.Tag));
                        break;
                }

                //Update Device Registers

                try
                {
                    // The slope sent to the device is the selected item's text parsed as a number.
                    // Non-numeric text or a null selection falls back to 0, which SendXoverPacket
                    // sends as its minimum entry.
                    if (name.Contains("high"))
                    {
                        s = Convert.ToInt16(cmboHighPassSlope.SelectedItem.ToString());
                    }
                    else
                    {
                        s = Convert.ToInt16(cmboLowPassSlope.SelectedItem.ToString());
                    }
                }
                catch (Exception)
                {
                    s = 0;
                }
                // Two frames go out: first the curve and slope frame (type 1), then the frequency
                // frame (type 0), so the device receives both sides of the change.
                SendXoverPacket(activeSerialNumber, activeChannel, (byte)(name.Contains("high") ? 1 : 0), Convert.ToByte(r.Tag), s);
                int n;
                if (name.Contains("high"))
                {
                    // Convert.ToInt32 on an empty box gives 0, which SendXoverPacket replaces with
                    // 25 Hz for high pass or 20000 Hz for low pass.
                    n = Convert.ToInt32(highPassFreq.Value);
                }
                else
                {
                    n = Convert.ToInt32(lowPassFreq.Value);
                }
                SendXoverPacket(activeSerialNumber, activeChannel, (byte)(name.Contains("high") ? 1 : 0), n);

            }
            catch (NullReferenceException)
            {

            }
        }
        /// <summary>
        /// Restores the "off" image for the curve named by the Tag; only the background changes,
        /// with no model or device update.
        /// </summary>
        private void CrossoverUnchecked(object sender, RoutedEventArgs e)
        {
            RadioButton r = (RadioButton)sender;

            var uriSource = new Uri("Images/butterworth-off.png", UriKind.Relative);
            var uriSource2 = new Uri("Images/linkwitz-riley-off.png", UriKind.Relative);
            StreamResourceInfo streamInfo;
            StreamResourceInfo streamInfo2;
            BitmapFrame temp;
            BitmapFrame temp2;
            // A single brush is built and used by whichever case runs; tags other than 0 and 1
            // leave the background unchanged.
            ImageBrush brush = new ImageBrush();

            switch (Convert.ToByte(r.Tag))
            {
                case 0:
                    streamInfo = Application.GetResourceStream(uriSource);
                    temp = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo.Stream);

                    brush.ImageSource = temp;
                    r.Background = brush;
                    break;
                case 1:
                    streamInfo2 = Application.GetResourceStream(uriSource2);
                    temp2 = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo2.Stream);

                    brush.ImageSource = temp2;
                    r.Background = brush;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Fires on every value change, including each keystroke. It sends nothing; it records
        /// which box is being edited and marks the edit as not yet committed.
        /// </summary>
        private void CrossoverFreq_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!window.IsLoaded)
            {
                return;
            }

            IntegerUpDown n = (IntegerUpDown)sender;
            // activeCrossover takes the box's Tag (1 is the high-pass box in Crossover_Spin);
            // CrossoverLostFocus later sets it to 99.
            activeCrossover = Convert.ToByte(n.Tag);

            // Clearing validated makes CrossoverLostFocus commit the value when the box loses
            // focus.
            validated = false;
        }

        /// <summary>
        /// A spin on either spinner commits at once, without waiting for focus loss. Tag 1 commits
        /// the high-pass box and any other tag the low-pass box.
        /// </summary>
        private void Crossover_Spin(object sender, SpinEventArgs e)
        {
            Spinner n = (Spinner)sender;
            if (Convert.ToByte(n.Tag) == 1)
            {
                CrossoverFreqValueValidated(highPassFreq);
            }
            else
            {
                CrossoverFreqValueValidated(lowPassFreq);
            }
        }
        /// <summary>
        /// Commits one frequency box: redraws the graph, sends the frequency frame, stores the
        /// value in the channel model (and its linked partner), then warns about overlapping
        /// crossovers.
        /// </summary>
        public void CrossoverFreqValueValidated(IntegerUpDown current)
        {
            // Does nothing while a channel is loading, so values set by the loader are not echoed
            // to the device or copied between linked channels.
            if (highPassFreq == null || lowPassFreq == null || cmboHighPassSlope == null || cmboLowPassSlope == null || loadingChannel)
            {
                return;
            }

            // Set before sending, so a following CrossoverLostFocus does not commit the same edit
            // again.
            validated = true;

            string name = current.Uid;
            
            // An empty box reaches SendXoverPacket as 0 and is sent as that side's edge frequency;
            // the channel stores it as 0.
            UpdateEQGraph();

            //Update Device Registers
            SendXoverPacket(activeSerialNumber, activeChannel, (byte)(name.Contains("high") ? 1 : 0), Convert.ToInt32(current.Value));

            //Update Backend Variables
            switch (activeChannel)
            {
                // Same model update and partner copy as in CrossoverChecked, but storing the
                // frequency in Hz under the box's Uid.
                case 0:
                    // GetValueOrDefault stores 0 for an empty box, while the device receives the
                    // 25 Hz or 20000 Hz substitute.
                    channel1.SetByName(name, current.Value.GetValueOrDefault());
                    if (amp1.Bridged || CheckAmp1Linking(1))
                    {
                        channel1.CopyTo(channel2, 1);
                    }
                    break;
                case 1:
                    channel2.SetByName(name, current.Value.GetValueOrDefault());
                    if (amp1.Bridged || CheckAmp1Linking(1))
                    {
                        channel2.CopyTo(channel1, 1);
                    }
                    break;
                case 2:
                    channel3.SetByName(name, current.Value.GetValueOrDefault());
                    if (amp2.Bridged || CheckAmp2Linking(1))
                    {
                        channel3.CopyTo(channel4, 1);
                    }
                    break;
                case 3:
                    channel4.SetByName(name, current.Value.GetValueOrDefault());
                    if (amp2.Bridged || CheckAmp2Linking(1))
                    {
                        channel4.CopyTo(channel3, 1);
                    }
                    break;
                case 4:
                    channel5.SetByName(name, current.Value.GetValueOrDefault());
                    break;
            }

            // Warnings are only shown for edits made by hand, not while a channel or file is
            // loading.
            if (!loadingChannel & !loadingFile)
            {
                // When IsMono() returns true, only the high-pass slope has to be past its first
                // entry for a warning. Otherwise both slopes must be past index 0.
                if (IsMono())
                {
                    // The notch check comes first, so HP > LP never also gives the octave warning.
                    // Example: HP 120, LP 100 gives the notch warning.
                    if (highPassFreq.Value > lowPassFreq.Value && cmboHighPassSlope.SelectedIndex != 0)
                    {
                        // The IsOpen check keeps a second warning from stacking on one already
                        // shown, for example when a spin repeats.
                        if (!MessageBoxWrapper.IsOpen)
                        {
                                MessageBoxWrapper.Show(window, "You are about to create a Notch filter, to fix this issue, please enter a High Pass Frequency that is lower than the Low Pass Frequency.", "Notch Filter Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else if ((highPassFreq.Value * 2) >= lowPassFreq.Value && cmboHighPassSlope.SelectedIndex != 0)
                    {
                        if (!MessageBoxWrapper.IsOpen)
                        {
                            MessageBoxWrapper.Show(window, "You are setting your crossovers within 1 Octave of each other, it is recommended that your Low Pass Frequency be at least double your High Pass Frequency.", "Octave Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    // Outside mono, both the low-pass and the high-pass slope must be past index 0
                    // for either warning.
                    if (highPassFreq.Value > lowPassFreq.Value && cmboLowPassSlope.SelectedIndex != 0 && cmboHighPassSlope.SelectedIndex != 0)
                    {
                        if (!MessageBoxWrapper.IsOpen)
                        {
                                MessageBoxWrapper.Show(window, "You are about to create a Notch filter, to fix this issue, please enter a High Pass Frequency that is lower than the Low Pass Frequency.", "Notch Filter Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else if ((highPassFreq.Value * 2) >= lowPassFreq.Value && cmboLowPassSlope.SelectedIndex != 0 && cmboHighPassSlope.SelectedIndex != 0)
                    {
                        if (!MessageBoxWrapper.IsOpen)
                        {
                            MessageBoxWrapper.Show(window, "You are setting your crossovers within 1 Octave of each other, it is recommended that your Low Pass Frequency be at least double your High Pass Frequency.", "Octave Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Commits a typed frequency when the box loses focus, unless a spin or earlier commit
        /// already set validated.
        /// </summary>
        private void CrossoverLostFocus(object sender, RoutedEventArgs e)
        {
            if (highPassFreq == null || lowPassFreq == null || cmboHighPassSlope == null || cmboLowPassSlope == null)
                return;

            // 99 replaces the box tag stored by CrossoverFreq_ValueChanged, so no box is recorded
            // as being edited.
            activeCrossover = 99;

            IntegerUpDown n = (IntegerUpDown)sender;
            if (!validated)
            {
                CrossoverFreqValueValidated(n);
            }
        }
        /// <summary>
        /// Runs when a slope is picked. It finds the checked curve button on the same side and
        /// sends curve and slope to the device, then warns about overlap. It stores the slope index
        /// in the channel model and updates its partner.
        /// </summary>
        private void CrossoverSlopeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made before the window is loaded or while a channel loads, including
            // the selections CrossoverChecked makes during loading.
            if (highPassFreq == null || lowPassFreq == null || cmboHighPassSlope == null || cmboLowPassSlope == null || !window.IsLoaded || loadingChannel)
                return;

            ComboBox c = (ComboBox)sender;
            int s;
            // Placeholder used when no same-side curve button is checked: its Tag is null,
            // Convert.ToByte(null) gives 0, and the frame goes out as Butterworth.
            RadioButton r = new RadioButton();

            // An empty list, such as one just cleared during CrossoverChecked's swap, has nothing
            // to send.
            if (c.Items.Count == 0)
                return;

            string name = c.Uid;

            // The side is matched by "high" or "low" in the Uids; if more than one button on a
            // side were checked, the last one in the grid wins.
            foreach (RadioButton item in grdCrossovers.Children.OfType<RadioButton>())
            {
                if (name.Contains("high") && item.Uid.Contains("high") && Convert.ToBoolean(item.IsChecked) ||
                    name.Contains("low") && item.Uid.Contains("low") && Convert.ToBoolean(item.IsChecked))
                {
                    r = item;
                }
            }

            try
            {
                // A numeric item marks that side active. Non-numeric text throws FormatException,
                // sends slope 0 and marks the side inactive.
                s = Convert.ToInt16(c.SelectedItem.ToString());
                if (name.Contains("high"))
                {
                    highPassActive = true;
                }
                else
                {
                    lowPassActive = true;
                }
            }
            catch (System.FormatException)
            {
                s = 0;
                switch (name.Contains("high"))
                {
                    case true:
                        highPassActive = false;
                        break;
                    case false:
                        lowPassActive = false;
                        break;
                }
            }
            // Channel 5's low pass is always treated as active, even when its slope text is not
            // numeric.
            if (activeChannel == 4)
            {
                lowPassActive = true;
            }

            // The device frame below carries the slope in dB/oct from the item text, while the
            // model update further down stores the list index.
            UpdateEQGraph();

            //Update Device Registers
            SendXoverPacket(activeSerialNumber, activeChannel, (byte)(name.Contains("high") ? 1 : 0), Convert.ToByte(r.Tag), s);
            // Same overlap warnings as in CrossoverFreqValueValidated, but shown without an icon
            // and also while a file is loading.
            if (IsMono())
            {
                if (highPassFreq.Value > lowPassFreq.Value && cmboHighPassSlope.SelectedIndex != 0)
                {
                    if (!MessageBoxWrapper.IsOpen)
                    {
                            MessageBoxWrapper.Show(window, "You are about to create a Notch filter, to fix this issue, please enter a High Pass Frequency that is lower than the Low Pass Frequency.", "Notch Filter Warning", MessageBoxButton.OK);
                    }
                }
                else if ((highPassFreq.Value * 2) >= lowPassFreq.Value && cmboHighPassSlope.SelectedIndex != 0)
                {
                    if (!MessageBoxWrapper.IsOpen)
                    {
                        MessageBoxWrapper.Show(window, "You are setting your crossovers within 1 Octave of each other, it is recommended that your Low Pass Frequency be at least double your High Pass Frequency.", "Octave Warning", MessageBoxButton.OK);
                    }
                }
            }
            else
            {
                if (highPassFreq.Value > lowPassFreq.Value && cmboLowPassSlope.SelectedIndex != 0 && cmboHighPassSlope.SelectedIndex != 0)
                {
                    if (!MessageBoxWrapper.IsOpen)
                    {
                            MessageBoxWrapper.Show(window, "You are about to create a Notch filter, to fix this issue, please enter a High Pass Frequency that is lower than the Low Pass Frequency.", "Notch Filter Warning", MessageBoxButton.OK);
                    }
                }
                else if ((highPassFreq.Value * 2) >= lowPassFreq.Value && cmboLowPassSlope.SelectedIndex != 0 && cmboHighPassSlope.SelectedIndex != 0)
                {
                    if (!MessageBoxWrapper.IsOpen)
                    {
                        MessageBoxWrapper.Show(window, "You are setting your crossovers within 1 Octave of each other, it is recommended that your Low Pass Frequency be at least double your High Pass Frequency.", "Octave Warning", MessageBoxButton.OK);
                    }
                }
            }


            //Update Backend Variables
            switch (activeChannel)
            {
                case 0:
                    // The model gets the selected index rather than the dB value, with -1 (no
                    // selection) stored as 0.
                    channel1.SetByName(name, c.SelectedIndex == -1 ? 0 : c.SelectedIndex);
                    if (amp1.Bridged || CheckAmp1Linking(1))
                    {
                        channel1.CopyTo(channel2, 1);
                    }
                    break;
                case 1:
                    channel2.SetByName(name, c.SelectedIndex == -1 ? 0 : c.SelectedIndex);
                    if (amp1.Bridged || CheckAmp1Linking(1))
                    {
                        channel2.CopyTo(channel1, 1);
                    }
                    break;
                case 2:
                    channel3.SetByName(name, c.SelectedIndex == -1 ? 0 : c.SelectedIndex);
                    if (amp2.Bridged || CheckAmp2Linking(1))
                    {
                        channel3.CopyTo(channel4, 1);
                    }
                    break;
                case 3:
                    channel4.SetByName(name, c.SelectedIndex == -1 ? 0 : c.SelectedIndex);
                    if (amp2.Bridged || CheckAmp2Linking(1))
                    {
                        channel4.CopyTo(channel3, 1);
                    }
                    break;
                case 4:
                    channel5.SetByName(name, c.SelectedIndex == -1 ? 0 : c.SelectedIndex);
                    break;
            }
        }


        /// <summary>
        /// Returns the gain in dB of a Butterworth filter of order N at frequency f for corner fc,
        /// plus offset G. type 0 is low pass and type 1 high pass; any other type returns -1.
        /// </summary>
        private double ButterworthFreqRes(double f, double fc, int N, byte type, double G = 0)
        {
            double num;
            double den;
            double W;

            double magnitude;
            
            // Both frequencies become angular frequencies, so only their ratio matters after the
            // next step.
            num = 2 * Math.PI * f;
            den = 2 * Math.PI * fc;

            switch (type)
            {
                // Low pass uses the normalised frequency w = f / fc; f = 2 × fc gives w = 2.
                case 0:
                    num /= den;
                    break;
                // High pass substitutes w = -fc / f, mirroring the low-pass curve about fc; the
                // sign has no effect on the magnitude.
                case 1:
                    num = -den / num;
                    break;
                default:
                    return -1;
            }


            // den and num become the real and imaginary parts of the Butterworth polynomial
            // evaluated at jw.
            switch (N)
            {
                case 1:
                    // Order 1: s + 1 gives 1 + jw. At f = 2 × fc: 1/√(1 + 4) → about -6.99 dB.
                    den = 1;
                    num = 0 + num;
                    break;
                case 2:
                    // Order 2: s² + 1.4142s + 1 gives (1 - w²) + j·1.4142w. At f = fc the real
                    // part is 0 and the gain is 1/1.4142 → about -3.01 dB.
                    den = 1 - num * num;
                    num = 1.4141999483108520 * num;
                    break;
                case 3:
                    // Order 3: s³ + 2s² + 2s + 1 gives (1 - 2w²) + j(2w - w³).
                    den = 1 - 2 * num * num;
                    num = 2 * num - num * num * num;
                    break;
                case 4:
                    // Order 4: the coefficients 2.6132 and 3.4143 give (w⁴ - 3.4143w² + 1) +
                    // j·2.6132(w - w³).
                    den = num * num * num * num - 3.41430612 * num * num+ 1 ;
                    num = 2.6132 * (num - num * num * num);
                    break;
                default:
                    // Any other order gives W = 1, so the result is just G (0 dB plus the offset).
                    den = 0;
                    num = 1;
                    break;
            }
            // W is the magnitude 1 / |D(jw)|.
            W = 1 / Math.Sqrt(den * den + num * num);

            // Converted to dB as 20·log10, so W = 0.7071 gives about -3.01 dB before G is added.
            magnitude = 20 * Math.Log10(W) + G;

            return magnitude;
        }

        /// <summary>
        /// Sends one crossover edge frequency (xoverType 1 high pass, 0 low pass) as a 23-byte
        /// SetCrossover frame with data type 0.
        /// </summary>
        public void SendXoverPacket(string serialNumber, byte channel, byte xoverType, int frequency)
        {
            // Nothing is sent during a poll, while a channel is loading, for a channel
            // CheckChannelSupport rejects, or without a device handle; the caller gets no sign of
            // it.
            if (pollTimeout.Enabled || loadingChannel || !CheckChannelSupport(channel))
            {
                return;
            }
            if (deviceHandle == null)
            {
                return;
            }

            byte[] b = new byte[23];

            // A frequency of 0, as from an empty box, is replaced by that side's edge of the band:
            // 25 Hz for high pass and 20000 Hz for low pass.
            if (frequency == 0)
            {
                if (xoverType == 1)
                {
                    frequency = 25;
                }
                else
                {
                    frequency = 20000;
                }
            }

            WriteOutputString(string.Format("Sending {0} Crossover Channel {1}: Frequency: {2}Hz.", (xoverType == 1 ? "High Pass" : "Low Pass"), (channel + 1), frequency));

            // The frequency becomes a 24-bit word of 2²³ × 10⁻³ × f / 24, rounded. 1000 Hz gives
            // 349525 (0x055555), 25 Hz gives 8738 (0x002222) and 20000 Hz gives 6990507
            // (0x6AAAAB). Above about 48000 Hz the word passes 24 bits, and only its low three
            // bytes are sent.
            int frequencyWord = Convert.ToInt32(Math.Pow(2, 23) * Math.Pow(10, -3) * (frequency / 24.0));
            
            //Base
            b[0] = 0xFF;
            b[1] = 0x55;
            // Bytes 0–2 are the frame header and command, and the serial number is copied from
            // byte 3 onward, one byte per character.
            b[2] = (byte)Commands.SetCrossover;

            //SN
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, b, 3, serialNumber.Length);

            //Channel
            b[17] = channel;

            //1 = High Pass; 0 = Low Pass
            b[18] = xoverType;

            //0 = Xover; 1 = Custom; 2 = Crossover Settings
            b[19] = 0;

            //Put in the new values
            b[20] = (byte)(frequencyWord >> 16); b[21] = (byte)(frequencyWord >> 8); b[22] = (byte)(frequencyWord);

            // Resends the identical frame until WaitForAckFailed returns false, which it does
            // once the frame is acknowledged or has timed out ackRetries times in a row.
            do
            {
                SendUSB(b);
            }
            while (WaitForAckFailed()); 
        }

        /// <summary>
        /// Sends the curve and slope for one side as a 32-byte SetCrossover frame with data type 1,
        /// using a fixed 12-byte table chosen by slope and curve.
        /// </summary>
        public void SendXoverPacket(string serialNumber, byte channel, byte xoverType, byte curveType, int slope)
        {
            if (pollTimeout.Enabled || loadingChannel || !CheckChannelSupport(channel))
            {
                return;
            }
            if (deviceHandle == null)
            {
                return;
            }

            // Bytes 20–31 hold the table data after the same header, serial, channel and type
            // bytes as the frequency frame.
            byte[] b2 = new byte[32];

            // Values 1–5 are taken as a list index and turned into dB/oct by GetSlopeFromIndex. 0
            // and values of 6 or more are used as given, so a parsed "12" passes straight through.
            if (slope > 0 && slope < 6)
            {
                slope = GetSlopeFromIndex(channel, xoverType, curveType, slope);                
            }

            WriteOutputString(string.Format("Sending {0} Crossover Channel {1}: Slope: {2} Curve: {3}", xoverType == 1 ? "High Pass" : "Low Pass", channel + 1, slope, curveType == 0 ? "Butterworth" : "Linkwitz-Riley"));

            //Base
            b2[0] = 0xFF;
            b2[1] = 0x55;
            b2[2] = (byte)Commands.SetCrossover;

            //SN
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, b2, 3, serialNumber.Length);

            //Channel
            b2[17] = channel;

            //1 = High Pass; 0 = Low Pass
            b2[18] = xoverType;

            //0 = Xover; 1 = Custom; 2 = Crossover Settings
            b2[19] = 1;

            //EQ Filter Custom Data
            switch (slope)
            {
                // Only 6 and 18 ignore the curve type, while 12 and the default case also switch
                // on curveType. Any other slope, such as 24, 30 or 36, uses the default rows.
                case 0://Minimum
                    b2[20] = 0x80; b2[21] = 0x00; b2[22] = 0x00; b2[23] = 0x80; b2[24] = 0x00; b2[25] = 0x00; b2[26] = 0x00; b2[27] = 0x00; b2[28] = 0x00; b2[29] = 0x00; b2[30] = 0x00; b2[31] = 0x00;
                    break;
                case 6:
                    b2[20] = 0xc0; b2[21] = 0x00; b2[22] = 0x00; b2[23] = 0x00; b2[24] = 0x00; b2[25] = 0x01; b2[26] = 0x3b; b2[27] = 0x20; b2[28] = 0xd8; b2[29] = 0x40; b2[30] = 0x00; b2[31] = 0x00;
                    break;
                case 12:
                    switch (curveType)
                    {
                        case 0:
                            b2[20] = 0xc0; b2[21] = 0x00; b2[22] = 0x00; b2[23] = 0x00; b2[24] = 0x00; b2[25] = 0x00; b2[26] = 0x3b; b2[27] = 0x20; b2[28] = 0xd8; b2[29] = 0x2d; b2[30] = 0x41; b2[31] = 0x3d;
                            break;
                        case 1:
                            b2[20] = 0x00; b2[21] = 0x00; b2[22] = 0x01; b2[23] = 0x00; b2[24] = 0x00; b2[25] = 0x01; b2[26] = 0x40; b2[27] = 0x00; b2[28] = 0x00; b2[29] = 0x40; b2[30] = 0x00; b2[31] = 0x00;
                            break;
                        default:
                            // A curve type other than 0 or 1 leaves all twelve data bytes at zero
                            // for slope 12.
                            break;
                    }
                    break;
                case 18:
                    b2[20] = 0x00; b2[21] = 0x00; b2[22] = 0x01; b2[23] = 0x00; b2[24] = 0x00; b2[25] = 0x00; b2[26] = 0x40; b2[27] = 0x00; b2[28] = 0x00; b2[29] = 0x20; b2[30] = 0x00; b2[31] = 0x00;
                    break;
                default://24 or higher
                    b2[20] = 0x00; b2[21] = 0x00; b2[22] = 0x00; b2[23] = 0x00; b2[24] = 0x00; b2[25] = 0x00;
                    switch (curveType)
                    {
                        case 0:
                            b2[26] = 0x3b; b2[27] = 0x20; b2[28] = 0xd8; b2[29] = 0x18; b2[30] = 0x7d; b2[31] = 0xe3;
                            break;
                        case 1:
                            b2[26] = 0x2d; b2[27] = 0x41; b2[28] = 0x3d; b2[29] = 0x2d; b2[30] = 0x41; b2[31] = 0x3d;
                            break;
                        default:
                            // Likewise, an unknown curve type leaves bytes 26–31 at zero for the
                            // default case.
                            break;
                    }
                    break;
            }
            //Invert
            if (xoverType == 1)
            {
                // Set after the table is filled, so high pass gets bit 0x02 in bytes 22 and 25 on
                // every row.
                b2[22] = (byte)(b2[22] | 0x02);
                b2[25] = (byte)(b2[25] | 0x02);
            }

            // Same ack and resend loop as the frequency frame.
            do
            {
                SendUSB(b2);
            }
            while (WaitForAckFailed());
        }
        /// <summary>
        /// Turns a slope list index into dB/oct: 6 per step for Butterworth (curveType 0) and 12
        /// per step otherwise. Channel 5's low-pass lists count from one step higher.
        /// </summary>
        public int GetSlopeFromIndex(byte channel, byte xoverType, byte curveType, int slopeIndex)
        {
            //Convert to byte code 
            int result;
            if (channel == 4 && xoverType == 0)
            {
                // Channel 5 low pass: Butterworth index 3 → (3 + 1) × 6 = 24, and Linkwitz-Riley
                // index 0 → 12.
                result = curveType == 0 ? (slopeIndex + 1) * 6 : (slopeIndex + 1) * 12;
            }
            else
            {
                // Other channels: Butterworth index 2 → 12 and index 4 → 24, and Linkwitz-Riley
                // index 1 → 12. Index 0 gives 0.
                result = curveType == 0 ? (slopeIndex) * 6 : (slopeIndex) * 12;
            }

            return result;
        }

        /// <summary>
        /// Asks the device for one channel's crossover value with a 20-byte GetCrossover frame;
        /// xoverDataType 0 requests the frequency and 1 the custom data.
        /// </summary>
        public void RequestXoverValue(string serialNumber, byte channel, byte xoverType, byte xoverDataType)
        {
            WriteOutputString("Requesting Crossover Channel " + (channel + 1));

            byte[] b = new byte[20];

            //Base
            b[0] = 0xFF;
            b[1] = 0x55;
            b[2] = (byte)Commands.GetCrossover;

            //SN
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, b, 3, serialNumber.Length);

            //Channel
            b[17] = channel;

            //1 = High Pass; 0 = Low Pass
            b[18] = xoverType;

            //0 = Xover; 1 = Custom;
            b[19] = xoverDataType;

            // Unlike the set frames, this request is sent once, with no device or loading checks
            // and no ack wait.
            SendUSB(b);
        }



        /// <summary>
        /// Stores a frequency reported by the device in the matching channel model: xoverType 1 is
        /// high pass and any other value low pass. It then requests the next channel, so each
        /// stored value triggers one further request.
        /// </summary>
        public void SetXover(byte channel, byte xoverType, int frequency)
        {
            string filter;
            switch (xoverType)
            {
                case 1:
                    WriteOutputString(string.Format("Process High Pass Crossover Channel {0} Frequency: {1}Hz.", channel + 1, frequency));
                    filter = "highPassFreq";
                    break;
                default:
                    WriteOutputString(string.Format("Process Low Pass Crossover Channel {0} Frequency: {1}Hz.", channel + 1, frequency));
                    filter = "lowPassFreq";
                    break;
            }

            // A channel above 4 stores nothing but still leads to the next request; UI controls
            // are not touched here.
            switch (channel)
            {
                case 0:
                    this.channel1.SetByName(filter, frequency);
                    break;
                case 1:
                    this.channel2.SetByName(filter, frequency);
                    break;
                case 2:
                    this.channel3.SetByName(filter, frequency);
                    break;
                case 3:
                    this.channel4.SetByName(filter, frequency);
                    break;
                case 4:
                    this.channel5.SetByName(filter, frequency);
                    break;
            }

            //Request Next Crossover Xover Setting
            if (CheckMaxPollingChannel())
            {
                // The data type of the next request is 1 when CheckMaxPollingChannel returns true
                // and 0 otherwise, on the same side (xoverType) as the value just stored.
                RequestXoverValue(activeSerialNumber, GetNextChannel(), xoverType, 1);
            }
            else
            {
                RequestXoverValue(activeSerialNumber, GetNextChannel(), xoverType, 0);
            }
        }
        #endregion
    }
}
