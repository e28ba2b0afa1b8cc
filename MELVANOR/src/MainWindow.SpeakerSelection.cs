/*
 * Reloads every editing panel of the main window when a speaker radio button is checked. The
 * button's Tag picks the active channel (0 to 4, read from channel1 to channel5) and its Uid picks
 * the speaker type, which sets the button's image, the label layout and the allowed crossover
 * frequency ranges. The handler then fills the crossover, slope, EQ, level and compressor controls
 * from that channel's stored values, applies amp bridging and link state, and redraws through
 * adjustCompressor and UpdateEQGraph. loadingChannel stays true from the start of the reload until
 * its last step.
 */
namespace MELVANOR {
    using System;
    using System.IO;
    using System.Linq;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Resources;
    using System.Windows.Markup;
    using Xceed.Wpf.Toolkit;


    public partial class MainWindow : Window {
        /// <summary>
        /// Handles a speaker radio button's Checked event. Order matters here: the speaker switch
        /// sets the frequency limits and defaults before any stored value is loaded, and the slope
        /// lists are swapped before the ComboBox loop sets SelectedIndex.
        /// </summary>
        private void RdoSpeakerChecked(object sender, System.Windows.RoutedEventArgs e) {

            // Checked can fire while XAML is still building the window, before the grids exist or
            // the window has loaded; returning early then leaves all state untouched.
            if (grdChannels == null || grdEqSliders == null || !window.IsLoaded) {
                return;
            }

            var senderChannel = (RadioButton)sender;
            // Raised before any control value changes, so it is already true for every change made
            // below; it is lowered only after both graphs are redrawn.
            loadingChannel = true;

            // Tag holds the zero-based channel index 0 to 4 that selects channel1 to channel5 in
            // every switch below; the message shows it one-based, so Tag 0 logs Loading Channel 1
            // Information.
            activeChannel = Convert.ToByte(senderChannel.Tag);
            WriteOutputString(string.Format("Loading Channel {0} Information", (activeChannel + 1)));

            // Default caption; the bridged branches below overwrite it with the amp name.
            txtActiveChannel.Text = ChannelStrings(activeChannel);

            Uri uri;

            // Filled by one of the four speaker branches and assigned to the sender's background
            // after the switch.
            var brush = new ImageBrush();
            brush.Stretch = Stretch.Fill;

            // Uid encodes the speaker type independently of the channel in Tag: 0, 4, 7 and 9 are
            // tweeters, 1, 3, 5, 8 and 10 mids, 2 and 6 mid/bass, and any other value a subwoofer.
            switch (Convert.ToByte(senderChannel.Uid)) {
                case 0:
                case 4:
                case 7:
                case 9: {
                        // Tweeters
                        if ((amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) ||
                            (amp2.Bridged && (activeChannel == 2 || activeChannel == 3))) {
                            // Amp 1 bridges channels 0 and 1 and amp 2 bridges channels 2 and 3;
                            // channel index 4 is never treated as bridged. A bridged channel gets
                            // the red image and shifted label margins, and its caption names the
                            // amp instead of the channel.
                            uri = new Uri("Images/tweeter-red.png", UriKind.Relative);
                            lblCrossover.Margin = new Thickness(-14.333, -4.952, 93.092, 0);
                            lblCrossoverChannel.Margin = new Thickness(162.780, -4.952, 0, 0);
                            if (amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) {
                                txtActiveChannel.Text = "AMP 1 BRIDGED";
                            }
                            else
                                if (amp2.Bridged && (activeChannel == 2 || activeChannel == 3)) {
                                txtActiveChannel.Text = "AMP 2 BRIDGED";
                            }
                        }
                        else {
                            // Unbridged layout; every speaker type uses this same pair of margins,
                            // and the bridged branches use the other pair.
                            lblCrossover.Margin = new Thickness(0, -4.952, 78.759, 0);
                            lblCrossoverChannel.Margin = new Thickness(179.683, -4.952, 0, 0);
                            uri = new Uri("Images/tweeter-yellow.png", UriKind.Relative);
                        }


                        // Loaded from the application's packaged resources by relative URI;
                        // BitmapFrame.Create decodes the image from the returned stream.
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uri);
                        brush.ImageSource = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo.Stream);

                        // The chained assignment runs right to left: lowPassFreq.DefaultValue,
                        // then lowPassFreq.Maximum, then highPassFreq.Maximum all become 20000.
                        // Tweeters are confined to 2000 to 20000 on both filters, with the
                        // high-pass defaulting to 2000.
                        highPassFreq.Maximum = lowPassFreq.Maximum = lowPassFreq.DefaultValue = 20000;
                        highPassFreq.DefaultValue = 2000;
                        lowPassFreq.Minimum = highPassFreq.Minimum = 2000;





                        break;
                    }

                case 1:
                case 3:
                case 5:
                case 8:
                case 10: {
                        // Mids
                        if ((amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) ||
                            (amp2.Bridged && (activeChannel == 2 || activeChannel == 3))) {
                            uri = new Uri("Images/mid-red.png", UriKind.Relative);
                            lblCrossover.Margin = new Thickness(-14.333, -4.952, 93.092, 0);
                            lblCrossoverChannel.Margin = new Thickness(162.780, -4.952, 0, 0);
                            if (amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) {
                                txtActiveChannel.Text = "AMP 1 BRIDGED";
                            } else if (amp2.Bridged && (activeChannel == 2 || activeChannel == 3)) {
                                txtActiveChannel.Text = "AMP 2 BRIDGED";
                            }
                        }
                        else {
                            lblCrossover.Margin = new Thickness(0, -4.952, 78.759, 0);
                            lblCrossoverChannel.Margin = new Thickness(179.683, -4.952, 0, 0);
                            uri = new Uri("Images/mid-yellow.png", UriKind.Relative);
                        }
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uri);



                        // Mids default the high-pass to 25. Only the mid with Uid 3 on channel
                        // index 4 is limited (low-pass 40 to 200 with default 200, high-pass 10 to
                        // 100); every other mid gets 10 to 20000 on both filters.
                        highPassFreq.DefaultValue = 25;
                        if (activeChannel == 4 && Convert.ToByte(senderChannel.Uid) == 3) {
                            // Mid 4 on Amp 5
                            lowPassFreq.Maximum = lowPassFreq.DefaultValue = 200;
                            lowPassFreq.Minimum = 40;
                            highPassFreq.Maximum = 100;
                            highPassFreq.Minimum = 10;
                        }
                        else {
                            highPassFreq.Maximum = lowPassFreq.Maximum = lowPassFreq.DefaultValue = 20000;
                            highPassFreq.Minimum = lowPassFreq.Minimum = 10;
                        }

                        brush.ImageSource = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo.Stream);
                        break;
                    }
                case 2:
                case 6: {
                        // Mid/Bass
                        if ((amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) ||
                            (amp2.Bridged && (activeChannel == 2 || activeChannel == 3))) {
                            uri = new Uri("Images/mid-bass-red.png", UriKind.Relative);
                            lblCrossover.Margin = new Thickness(-14.333, -4.952, 93.092, 0);
                            lblCrossoverChannel.Margin = new Thickness(162.780, -4.952, 0, 0);
                            if (amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) {
                                txtActiveChannel.Text = "AMP 1 BRIDGED";
                            } else if (amp2.Bridged && (activeChannel == 2 || activeChannel == 3)) {
                                txtActiveChannel.Text = "AMP 2 BRIDGED";
                            }
                        }
                        else {
                            lblCrossover.Margin = new Thickness(0, -4.952, 78.759, 0);
                            lblCrossoverChannel.Margin = new Thickness(179.683, -4.952, 0, 0);
                            uri = new Uri("Images/mid-bass-yellow.png", UriKind.Relative);
                        }
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uri);
                        brush.ImageSource = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo.Stream);

                        highPassFreq.DefaultValue = 25;
                        // Uid is already 2 or 6 here, so the channel index alone selects the
                        // narrow 40 to 200 low-pass and 10 to 100 high-pass ranges.
                        if (activeChannel == 4) {
                            // Mid / Bass 5
                            lowPassFreq.Maximum = lowPassFreq.DefaultValue = 200;
                            lowPassFreq.Minimum = 40;
                            highPassFreq.Maximum = 100;
                            highPassFreq.Minimum = 10;
                        }
                        else {
                            highPassFreq.Maximum = lowPassFreq.Maximum = lowPassFreq.DefaultValue = 20000;
                            highPassFreq.Minimum = lowPassFreq.Minimum = 10;
                        }
                        break;
                    }
                default: {
                        // Subwoofers
                        if ((amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) ||
                            (amp2.Bridged && (activeChannel == 2 || activeChannel == 3))) {
                            uri = new Uri("Images/sub-red.png", UriKind.Relative);
                            lblCrossover.Margin = new Thickness(-14.333, -4.952, 93.092, 0);
                            lblCrossoverChannel.Margin = new Thickness(162.780, -4.952, 0, 0);
                            if (amp1.Bridged && (activeChannel == 0 || activeChannel == 1)) {
                                txtActiveChannel.Text = "AMP 1 BRIDGED";
                            } else if (amp2.Bridged && (activeChannel == 2 || activeChannel == 3)) {
                                txtActiveChannel.Text = "AMP 2 BRIDGED";
                            }
                        }
                        else {
                            lblCrossover.Margin = new Thickness(0, -4.952, 78.759, 0);
                            lblCrossoverChannel.Margin = new Thickness(179.683, -4.952, 0, 0);
                            uri = new Uri("Images/sub-yellow.png", UriKind.Relative);
                        }
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uri);
                        brush.ImageSource = System.Windows.Media.Imaging.BitmapFrame.Create(streamInfo.Stream);

                        highPassFreq.DefaultValue = 25;


                        // A subwoofer on channel index 4 gets the same narrow ranges as the other
                        // channel 5 speakers, and in addition forces the low-pass on and disables
                        // EQ bands above 200.
                        if (activeChannel == 4) {
                            // Sub on Amp 5
                            lowPassFreq.Maximum = lowPassFreq.DefaultValue = 200;
                            lowPassFreq.Minimum = 40;
                            highPassFreq.Maximum = 100;
                            highPassFreq.Minimum = 10;

                            // The ComboBox loop below keeps this true on channel index 4 whatever
                            // index is stored there.
                            lowPassActive = true;
                            // frequencyValues is indexed by each slider's TabIndex, so TabIndex
                            // must match the band's position; a band at 250 is disabled and one at
                            // 200 stays enabled. The EQ enable pass further down resets every
                            // slider and reapplies this 200 limit for any speaker on channel index
                            // 4.
                            foreach (Slider slider in grdEqSliders.Children.OfType<Slider>()) {
                                if (frequencyValues[slider.TabIndex] > 200d) {
                                    slider.IsEnabled = false;
                                }
                            }

                        }
                        else {
                            highPassFreq.Maximum = lowPassFreq.Maximum = lowPassFreq.DefaultValue = 20000;
                            highPassFreq.Minimum = lowPassFreq.Minimum = 10;
                        }
                        break;
                    }
            }

            // The sender's background becomes the speaker image chosen above.
            senderChannel.Background = brush;


            // When an unbridged amp has all four links on (compression, EQ, level, crossover) and
            // the active channel belongs to it, every visible speaker button on either channel of
            // that pair is drawn as checked through ChangeRadioButtonImageChecked. Amp 1 pairs
            // channels 0 and 1 and amp 2 pairs channels 2 and 3; hidden buttons and channel index
            // 4 are skipped.
            if (!amp1.Bridged && amp1.CompressionLink && amp1.EQLink && amp1.LevelLink && amp1.XoverLink && (activeChannel == 0 || activeChannel == 1)) {
                foreach (RadioButton radioButton in grdChannels.Children.OfType<RadioButton>()) {
                    if ((Convert.ToByte(radioButton.Tag) == 0 || Convert.ToByte(radioButton.Tag) == 1) && radioButton.IsVisible) {
                        ChangeRadioButtonImageChecked(radioButton);
                    }

                }
            } else if (!amp2.Bridged && amp2.CompressionLink && amp2.EQLink && amp2.LevelLink && amp2.XoverLink && (activeChannel == 2 || activeChannel == 3)) {
                foreach (RadioButton radioButton in grdChannels.Children.OfType<RadioButton>()) {
                    if ((Convert.ToByte(radioButton.Tag) == 2 || Convert.ToByte(radioButton.Tag) == 3) && radioButton.IsVisible) {
                        ChangeRadioButtonImageChecked(radioButton);
                    }

                }


            }

            // Each crossover radio button's Uid names a stored setting and its Tag the value it
            // stands for. The button whose Tag equals the active channel's stored value is
            // checked, so a stored 1 checks the button tagged 1. Buttons that don't match are not
            // unchecked here.
            foreach (RadioButton radioButton in grdCrossovers.Children.OfType<RadioButton>()) {

                string uid = radioButton.Uid;
                double storedValue;

                switch (activeChannel) {
                    case 0:
                        storedValue = channel1.GetByName(uid);
                        break;
                    case 1:
                        storedValue = channel2.GetByName(uid);
                        break;
                    case 2:
                        storedValue = channel3.GetByName(uid);
                        break;
                    case 3:
                        storedValue = channel4.GetByName(uid);
                        break;
                    case 4:
                        storedValue = channel5.GetByName(uid);
                        break;
                    // Not reached for Tags 0 to 4; any other index compares against 0.
                    default:
                        storedValue = 0;
                        break;
                }
                if (Convert.ToDouble(radioButton.Tag) == storedValue) {
                    radioButton.IsChecked = true;
                }
            }


            // ItemsSource is cleared before Items.Clear because WPF refuses to modify Items while
            // ItemsSource is set. The lists are reassigned before the ComboBox loop below sets
            // SelectedIndex from stored data.
            cmboLowPassSlope.ItemsSource = null;
            cmboLowPassSlope.Items.Clear();
            cmboHighPassSlope.ItemsSource = null;
            cmboHighPassSlope.Items.Clear();
            // Low-pass slopes depend on the filter type radio and on channel index 4, which has
            // its own lists. Convert.ToBoolean turns an unset IsChecked into false, so anything
            // not checked as Butterworth falls through to Linkwitz.
            if (activeChannel == 4 && Convert.ToBoolean(rdoLowPassButterworth.IsChecked)) {
                cmboLowPassSlope.ItemsSource = ButterworthValuesCh5;
            }
            else
                if (Convert.ToBoolean(rdoLowPassButterworth.IsChecked)) {
                cmboLowPassSlope.ItemsSource = ButterworthValues;
            }
            else if (activeChannel == 4 && Convert.ToBoolean(rdoLowPassLinkwitz.IsChecked)) {
                cmboLowPassSlope.ItemsSource = LinkwitzValuesCh5;
            }
            else {
                cmboLowPassSlope.ItemsSource = LinkwitzValues;
            }

            // High-pass slopes have no channel 5 variant.
            if (Convert.ToBoolean(rdoHighPassButterworth.IsChecked)) {
                cmboHighPassSlope.ItemsSource = ButterworthValues;
            }
            else {
                cmboHighPassSlope.ItemsSource = LinkwitzValues;
            }


            // Stored crossover values are converted to Int16, which rounds to the nearest integer
            // with halves going to even (2.5 becomes 2). A zero means unset and loads the
            // control's DefaultValue.
            foreach (var control in grdCrossovers.Children.OfType<IntegerUpDown>()) {
                string uid = control.Uid;

                try {
                    switch (activeChannel) {
                        case 0:
                            control.Value = Convert.ToInt16(channel1.GetByName(uid)) != 0d ? (int?)Convert.ToInt16(channel1.GetByName(uid)) : control.DefaultValue;
                            break;
                        case 1:
                            control.Value = Convert.ToInt16(channel2.GetByName(uid)) != 0d ? (int?)Convert.ToInt16(channel2.GetByName(uid)) : control.DefaultValue;
                            break;
                        case 2:
                            control.Value = Convert.ToInt16(channel3.GetByName(uid)) != 0d ? (int?)Convert.ToInt16(channel3.GetByName(uid)) : control.DefaultValue;
                            break;
                        case 3:
                            control.Value = Convert.ToInt16(channel4.GetByName(uid)) != 0d ? (int?)Convert.ToInt16(channel4.GetByName(uid)) : control.DefaultValue;
                            break;
                        case 4:
                            // Channel index 4 also rejects a stored value above the control's
                            // Maximum, so with Maximum 200 a stored 5000 loads the DefaultValue
                            // instead; a null Maximum accepts any nonzero value.
                            control.Value = Convert.ToInt16(channel5.GetByName(uid)) != 0d && (Convert.ToInt16(channel5.GetByName(uid)) <= control.Maximum || control.Maximum == null) ? (int?)Convert.ToInt16(channel5.GetByName(uid)) : control.DefaultValue;
                            break;
                    }
                }
                catch (System.OverflowException) {
                    // A stored value outside -32768 to 32767 makes Convert.ToInt16 throw; the
                    // control then loads its default and the reload continues.
                    control.Value = control.DefaultValue;
                }


                // Runs for every crossover control after its value is set, whether that value came
                // from storage or from the default.
                CrossoverFreqValueValidated(control);
            }

            // Each ComboBox index comes straight from the stored value. There is no default case,
            // so an index outside 0 to 4 leaves the selection unchanged.
            foreach (var control in grdCrossovers.Children.OfType<ComboBox>()) {
                string uid = control.Uid;

                switch (activeChannel) {
                    case 0:
                        control.SelectedIndex = (int)Convert.ToInt16(channel1.GetByName(uid));
                        break;
                    case 1:
                        control.SelectedIndex = (int)Convert.ToInt16(channel2.GetByName(uid));
                        break;
                    case 2:
                        control.SelectedIndex = (int)Convert.ToInt16(channel3.GetByName(uid));
                        break;
                    case 3:
                        control.SelectedIndex = (int)Convert.ToInt16(channel4.GetByName(uid));
                        break;
                    case 4:
                        control.SelectedIndex = (int)Convert.ToInt16(channel5.GetByName(uid));
                        break;
                }
                // Index 0 or below counts as filter off for any ComboBox whose Uid contains low or
                // high (case-sensitive). On channel index 4 the low-pass is never turned off here,
                // in line with the forced low-pass in the subwoofer branch.
                if (control.SelectedIndex <= 0 && uid.Contains("low") && activeChannel != 4) {
                    lowPassActive = false;
                }
                else if (uid.Contains("low")) {
                    lowPassActive = true;
                }
                if (control.SelectedIndex <= 0 && uid.Contains("high")) {
                    highPassActive = false;
                }
                else if (uid.Contains("high")) {
                    highPassActive = true;
                }

            }

            // EQBypass is read as a boolean, so any nonzero stored value turns the defeat on. For
            // an index outside 0 to 4, defeatOn keeps its previous value.
            switch (activeChannel) {
                case 0:
                    defeatOn = Convert.ToBoolean(channel1.GetByName("EQBypass"));
                    break;
                case 1:
                    defeatOn = Convert.ToBoolean(channel2.GetByName("EQBypass"));
                    break;
                case 2:
                    defeatOn = Convert.ToBoolean(channel3.GetByName("EQBypass"));
                    break;
                case 3:
                    defeatOn = Convert.ToBoolean(channel4.GetByName("EQBypass"));
                    break;
                case 4:
                    defeatOn = Convert.ToBoolean(channel5.GetByName("EQBypass"));
                    break;
            }
            // The defeat button's image shows the bypass state: eq-on when defeatOn is true,
            // eq-off otherwise.
            var defeatBrush = new ImageBrush();
            uri = !defeatOn ? new Uri("Images/eq-off.png", UriKind.Relative) : new Uri("Images/eq-on.png", UriKind.Relative);
            var defeatInfo = Application.GetResourceStream(uri);
            defeatBrush.ImageSource = System.Windows.Media.Imaging.BitmapFrame.Create(defeatInfo.Stream);
            btnEQDefeat.Background = defeatBrush;




            // Every child of grdEqSliders is cast to Slider, so the grid must hold only sliders.
            // Each slider's storage key is built from its TabIndex, so TabIndex 3 reads slider3.
            foreach (var control in grdEqSliders.Children) {
                var slider = (Slider)control;
                String sliderName = "slider" + slider.TabIndex;
                switch (activeChannel) {
                    case 0:
                        slider.Value = channel1.GetByName(sliderName);
                        break;
                    case 1:
                        slider.Value = channel2.GetByName(sliderName);
                        break;
                    case 2:
                        slider.Value = channel3.GetByName(sliderName);
                        break;
                    case 3:
                        slider.Value = channel4.GetByName(sliderName);
                        break;
                    case 4:
                        slider.Value = channel5.GetByName(sliderName);
                        break;
                }
            }

            // Enabling runs after the values are loaded. With the defeat on, every band is
            // disabled; otherwise all bands are enabled except, on channel index 4, those whose
            // frequencyValues entry exceeds 200.
            if (defeatOn) {
                foreach (Slider slider in grdEqSliders.Children.OfType<Slider>()) {
                    slider.IsEnabled = false;
                }
            }
            else {
                foreach (Slider slider in grdEqSliders.Children.OfType<Slider>()) {
                    if (activeChannel == 4 && frequencyValues[slider.TabIndex] > 200d) {
                        slider.IsEnabled = false;
                    } else {
                        slider.IsEnabled = true;
                    }
                }
            }




            // Level sliders use their Uid as the storage key.
            foreach (var control in grdLevel.Children.OfType<Slider>()) {
                var slider = control;
                String sliderUid = slider.Uid;
                switch (activeChannel) {
                    case 0:
                        slider.Value = channel1.GetByName(sliderUid);
                        break;
                    case 1:
                        slider.Value = channel2.GetByName(sliderUid);
                        break;
                    case 2:
                        slider.Value = channel3.GetByName(sliderUid);
                        break;
                    case 3:
                        slider.Value = channel4.GetByName(sliderUid);
                        break;
                    case 4:
                        slider.Value = channel5.GetByName(sliderUid);
                        break;
                }
            }

            // Compressor controls use their Name as the storage key, and a zero loads the
            // DefaultValue. The threshold, ratio and shared X point are rewritten on each pass
            // with the same result; if the grid held no IntegerUpDown, they and ratio would keep
            // their old values.
            foreach (var control in grdCompressor.Children.OfType<IntegerUpDown>()) {

                switch (activeChannel) {
                    case 0:
                        control.Value = Convert.ToInt16(channel1.GetByName(control.Name)) == 0d ? control.DefaultValue : (int?)Convert.ToInt16(channel1.GetByName(control.Name));

                        // doubleComp0X and doubleThreshold receive the same value: the stored
                        // threshold, or the threshold's default when the stored value is zero.
                        doubleComp0X.Value =
                            doubleThreshold.Value = channel1.GetByName(doubleThreshold.Name) != 0d ? (double?)channel1.GetByName(doubleThreshold.Name) : doubleThreshold.DefaultValue;
                        // A stored ratio of 4 shows as 4:1, and a zero shows 1:1. ratio itself is
                        // clamped to at least 1, so the division below never uses zero or a value
                        // under 1.
                        txtRatio.Text = channel1.GetByName(txtRatio.Name) != 0d ? Convert.ToString(channel1.GetByName(txtRatio.Name)) + ":1" : txtRatio.Text = "1:1";
                        ratio = channel1.GetByName(txtRatio.Name) < 1d ? 1d : channel1.GetByName(txtRatio.Name);
                        break;
                    case 1:
                        control.Value = Convert.ToInt16(channel2.GetByName(control.Name)) == 0d ? control.DefaultValue : (int?)Convert.ToInt16(channel2.GetByName(control.Name));
                        doubleComp0X.Value =
                            doubleThreshold.Value = channel2.GetByName(doubleThreshold.Name) != 0d ? (double?)channel2.GetByName(doubleThreshold.Name) : doubleThreshold.DefaultValue;
                        txtRatio.Text = channel2.GetByName(txtRatio.Name) != 0d ? Convert.ToString(channel2.GetByName(txtRatio.Name)) + ":1" : txtRatio.Text = "1:1";
                        ratio = channel2.GetByName(txtRatio.Name) < 1d ? 1d : channel2.GetByName(txtRatio.Name);
                        break;
                    case 2:
                        control.Value = Convert.ToInt16(channel3.GetByName(control.Name)) == 0d ? control.DefaultValue : (int?)Convert.ToInt16(channel3.GetByName(control.Name));
                        doubleComp0X.Value =
                            doubleThreshold.Value = channel3.GetByName(doubleThreshold.Name) != 0d ? (double?)channel3.GetByName(doubleThreshold.Name) : doubleThreshold.DefaultValue;
                        txtRatio.Text = channel3.GetByName(txtRatio.Name) != 0d ? Convert.ToString(channel3.GetByName(txtRatio.Name)) + ":1" : txtRatio.Text = "1:1";
                        ratio = channel3.GetByName(txtRatio.Name) < 1d ? 1d : channel3.GetByName(txtRatio.Name);
                        break;
                    case 3:
                        control.Value = Convert.ToInt16(channel4.GetByName(control.Name)) == 0d ? control.DefaultValue : (int?)Convert.ToInt16(channel4.GetByName(control.Name));
                        doubleComp0X.Value =
                      doubleThreshold.Value = channel4.GetByName(doubleThreshold.Name) != 0d ? (double?)channel4.GetByName(doubleThreshold.Name) : doubleThreshold.DefaultValue;
                        txtRatio.Text = channel4.GetByName(txtRatio.Name) != 0d ? Convert.ToString(channel4.GetByName(txtRatio.Name)) + ":1" : txtRatio.Text = "1:1";
                        ratio = channel4.GetByName(txtRatio.Name) < 1d ? 1d : channel4.GetByName(txtRatio.Name);
                        break;
                    case 4:
                        control.Value = Convert.ToInt16(channel5.GetByName(control.Name)) == 0d ? control.DefaultValue : (int?)Convert.ToInt16(channel5.GetByName(control.Name));
                        doubleComp0X.Value =
                            doubleThreshold.Value = channel5.GetByName(doubleThreshold.Name) != 0d ? (double?)channel5.GetByName(doubleThreshold.Name) : doubleThreshold.DefaultValue;
                        txtRatio.Text = channel5.GetByName(txtRatio.Name) != 0d ? Convert.ToString(channel5.GetByName(txtRatio.Name)) + ":1" : txtRatio.Text = "1:1";
                        ratio = channel5.GetByName(txtRatio.Name) < 1d ? 1d : channel5.GetByName(txtRatio.Name);
                        break;
                }




            }

            // Y is the point at input 10 on a line of slope 1/ratio through (doubleComp0X,
            // threshold). With both at -20 and ratio 4: -20 - 0.25 * (-20 - 10) = -12.5. A null
            // threshold or X makes the result null.
            doubleComp1Y.Value = doubleThreshold.Value - (1d / ratio) * (doubleComp0X.Value - 10d);



            // The compressor curve and the EQ graph are redrawn only after every control holds the
            // new channel's values.
            adjustCompressor();
            UpdateEQGraph();

            // Ends the reload; every control now reflects the active channel.
            loadingChannel = false;
        }
    }
}
