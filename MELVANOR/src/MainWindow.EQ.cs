/*
 * Handles the graphic EQ and crossover display for the amplifier's five channels. Slider,
 * mouse-wheel and defeat-button input is stored in the active channel's settings object (channel1
 * to channel5) and mirrored to the paired channel when an amp is bridged or linked. Each change
 * redraws the response graph on cnvsGridLines and is sent to the device as a USB packet. Slider
 * changes are held back by eqTimer so that a burst yields one packet. Shared flags (pollTimeout,
 * loadingChannel, loadingFile, EQDefeatUpdating) stop echoing and sending while values are set by
 * code. drawEQFrequencies must run first, because UpdateEQGraph uses its decade2px, pixelsPerdB
 * and trailing canvas children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.IO.Ports;
using System.IO;
using System.Windows.Controls.Primitives;
using Microsoft.Win32.SafeHandles;
using System.Windows.Threading;
using System.Timers;
using Microsoft.Win32;
using System.Diagnostics;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stores one channel's crossover reply and then issues the next request in the polling
        /// chain. xoverType 1 selects the high-pass settings and any other value the low-pass ones.
        /// Channels 0 to 4 map to channel1 to channel5; any other channel stores nothing, but
        /// polling still continues.
        /// </summary>
        public void SetXover(byte channel, byte xoverType, byte curveType, int slope)
        {
            String setting;

            switch (xoverType)
            {
                case 1:
                    setting = "highPassCurveType";
                    WriteOutputString(String.Format("Process High Pass Crossover Channel {0}:", (channel + 1)));
                    break;
                default:
                    setting = "lowPassCurveType";
                    WriteOutputString(String.Format("Process Low Pass Crossover Channel {0}:", (channel + 1)));
                    break;
            }

            // curveType 0 is logged and treated as Butterworth, and any other value as Linkwitz.
            WriteOutputString(String.Format("Curve Type: {0} Slope: {1}", (curveType == 0 ? "Butterworth" : "Linkwitz"), slope));
            switch (channel)
            {
                case 0:
                    channel1.SetByName(setting, Convert.ToDouble(curveType));
                    break;
                case 1:
                    channel2.SetByName(setting, Convert.ToDouble(curveType));
                    break;
                case 2:
                    channel3.SetByName(setting, Convert.ToDouble(curveType));
                    break;
                case 3:
                    channel4.SetByName(setting, Convert.ToDouble(curveType));
                    break;
                case 4:
                    channel5.SetByName(setting, Convert.ToDouble(curveType));
                    break;
            }

            switch (xoverType)
            {
                case 1:
                    setting = "highPassSlopeIndex";
                    break;
                default:
                    setting = "lowPassSlopeIndex";
                    break;
            }

            double slopeIndex = 0;

            // The slope index uses integer division: slope / 6 for Butterworth and slope / 12 for
            // Linkwitz. For example, 24 dB Butterworth gives 4, 24 dB Linkwitz gives 2, and 18 dB
            // Linkwitz truncates to 1.
            switch (channel)
            {
                case 0:
                    channel1.SetByName(setting, slopeIndex = (curveType == 0 ? Convert.ToDouble(slope / 6) : Convert.ToDouble(slope / 12)));
                    break;
                case 1:
                    channel2.SetByName(setting, slopeIndex = (curveType == 0 ? Convert.ToDouble(slope / 6) : Convert.ToDouble(slope / 12)));
                    break;
                case 2:
                    channel3.SetByName(setting, slopeIndex = (curveType == 0 ? Convert.ToDouble(slope / 6) : Convert.ToDouble(slope / 12)));
                    break;
                case 3:
                    channel4.SetByName(setting, slopeIndex = (curveType == 0 ? Convert.ToDouble(slope / 6) : Convert.ToDouble(slope / 12)));
                    break;
                case 4:
                    // Channel 5's low-pass index is stored one lower than the others. A slope
                    // under 6 is first raised to 6, so Butterworth 0 gives 6/6 - 1 = 0 and
                    // Butterworth 24 gives 3.
                    if (setting == "lowPassSlopeIndex")
                    {
                        if (slope / 6 - 1 < 0)
                        {
                            slope = 6;
                        }
                        channel5.SetByName(setting, slopeIndex = ((curveType == 0 ? Convert.ToDouble(slope / 6) : Convert.ToDouble(slope / 12)) - 1));
                    }
                    else
                    {
                        channel5.SetByName(setting, slopeIndex = (curveType == 0 ? Convert.ToDouble(slope / 6) : Convert.ToDouble(slope / 12)));
                    }
                    break;
            }

            // Until CheckMaxPollingChannel is true, the same crossover type is requested from the
            // next channel with flag 1. Once it is true, a low-pass reply (xoverType 0) moves the
            // chain on to compression values, and a high-pass reply moves it on to crossover type
            // 0.
            if (CheckMaxPollingChannel())
            {
                if (xoverType == 0)
                {
                    RequestCompressionValue(activeSerialNumber, GetNextChannel(), 0);
                }
                else
                {
                    RequestXoverValue(activeSerialNumber, GetNextChannel(), 0, 0);
                }
            }
            else
            {
                RequestXoverValue(activeSerialNumber, GetNextChannel(), xoverType, 1);
            }
        }

        /// <summary>
        /// Steps the slider under the mouse by one TickFrequency per wheel event, whatever the size
        /// of the delta, and marks the settings as changed. Focusing the slider first keeps later
        /// keyboard input on it.
        /// </summary>
        private void HandleMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Slider slider = (Slider)sender;
            changesMade = true;

            slider.Focus();

            // Only a Delta above 1 steps up. Zero and negative deltas both step down.
            if (e.Delta > 1)
            {
                slider.Value = slider.Value + slider.TickFrequency;
            }
            else
            {
                slider.Value = slider.Value - slider.TickFrequency;
            }

            // Clamps the stepped value to the slider's range, so a step at either end stays at
            // Minimum or Maximum.
            if (slider.Value > slider.Maximum)
            {
                slider.Value = slider.Maximum;
            }
            else if (slider.Value < slider.Minimum)
            {
                slider.Value = slider.Minimum;
            }
        }

        /// <summary>
        /// Runs on every slider value change. It stores the value in the active channel, arms the
        /// send timer, redraws the graph and shows the level label.
        /// </summary>
        private void SliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Values set while polling or loading a channel, or before the window is loaded, are
            // neither stored nor sent, and the graph is not redrawn.
            if (pollTimeout.Enabled == true || loadingChannel == true || !window.IsLoaded)
            {
                return;
            }

            Slider slider = (Slider)sender;

            // A change of another slider that the timer has not sent yet is sent now, before this
            // slider takes its place.
            if (eqTimer.Enabled && activeSlider != Convert.ToByte(slider.TabIndex))
            {
                EQTimer_Elapsed(eqTimer, null);
            }

            // TabIndex is the band number. It forms the "sliderN" setting name, indexes
            // frequencyValues in UpdateEQGraph, and is sent as the slider number in the EQ packet.
            activeSlider = Convert.ToByte(slider.TabIndex);
            activeSliderValue = slider.Value;

            string sliderName = "slider" + slider.TabIndex;

            if (loadingChannel == false)
            {
                // The timer only starts if it is not already running. A burst of changes to one
                // slider therefore yields one packet, carrying the value recorded when it fires.
                if (eqTimer.Enabled == false && EQResetRunning == false && EQDefeatUpdating == false && loadingFile == false)
                {
                    eqTimer.Start();
                }

                // Channels 0 and 1 share amp1, and channels 2 and 3 share amp2. When that amp is
                // bridged or linked, the whole channel is copied to its partner so both stay
                // equal. Channel 5 has no partner.
                switch (activeChannel)
                {
                    case 0:
                        channel1.SetByName(sliderName, slider.Value);
                        if (amp1.Bridged || CheckAmp1Linking(2))
                        {
                            channel1.CopyTo(channel2, 2);
                        }
                        break;
                    case 1:
                        channel2.SetByName(sliderName, slider.Value);
                        if (amp1.Bridged || CheckAmp1Linking(2))
                        {
                            channel2.CopyTo(channel1, 2);
                        }
                        break;
                    case 2:
                        channel3.SetByName(sliderName, slider.Value);
                        if (amp2.Bridged || CheckAmp2Linking(2))
                        {
                            channel3.CopyTo(channel4, 2);
                        }
                        break;
                    case 3:
                        channel4.SetByName(sliderName, slider.Value);
                        if (amp2.Bridged || CheckAmp2Linking(2))
                        {
                            channel4.CopyTo(channel3, 2);
                        }
                        break;
                    case 4:
                        channel5.SetByName(sliderName, slider.Value);
                        break;
                }
            }

            // Update EQ Graph
            UpdateEQGraph();

            // The label and its fade only follow user changes, not channel loads.
            if (loadingChannel == false)
            {
                // Update EQ Labels
                lblSliderValue.Content = slider.ToolTip + " Level: " + slider.Value.ToString() + " dB.";
                FadeOutTransition();
            }
        }

        /// <summary>
        /// Stopping the timer before sending lets the next slider change start a fresh delay.
        /// SliderValueChanged also calls this directly, with null args, to flush a pending value.
        /// </summary>
        private void EQTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            eqTimer.Stop();
            SendEQPacket(activeSerialNumber, activeChannel, activeSlider, activeSliderValue);
        }

        /// <summary>
        /// Flips the EQ bypass of the active channel (and of its linked partner), swaps the button
        /// image, enables or disables the band sliders, and sends a defeat packet.
        /// </summary>
        private void EQDefeatToggle(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            // && binds tighter than ||, so loadingChannel only blocks the toggle when loadingFile
            // is false. During a file load the toggle proceeds, but SendDefeatPacket then returns
            // early because loadingChannel is set. The stored flag and the button change without a
            // packet.
            if (pollTimeout.Enabled == true || loadingChannel == true && loadingFile == false || !window.IsLoaded)
            {
                return;
            }

            // While this is true, SliderValueChanged does not start eqTimer. It is cleared at the
            // end of this method.
            EQDefeatUpdating = true;

            // grab current defeat value from active channel
            switch (activeChannel)
            {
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

            // flip current value for logic
            defeatOn = !defeatOn;

            Uri resourceUri;

            // A bypass that is now off shows eq-off.png, and one that is now on shows eq-on.png.
            if (!defeatOn)
            {
                resourceUri = new Uri("Images/eq-off.png", UriKind.Relative);
            }
            else
                resourceUri = new Uri("Images/eq-on.png", UriKind.Relative);

            StreamResourceInfo streamInfo = Application.GetResourceStream(resourceUri);
            ImageBrush newBackground = new System.Windows.Media.ImageBrush();
            newBackground.ImageSource = BitmapFrame.Create(streamInfo.Stream);
            button.Background = newBackground;

            // Both branches store the same flipped value and copy it to a linked partner. They
            // differ only in slider state and in the flag sent.
            if (defeatOn)
            {
                switch (activeChannel)
                {
                    case 0:
                        channel1.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp1Linking(2))
                        {
                            channel1.CopyTo(channel2, 6);
                        }
                        break;
                    case 1:
                        channel2.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp1Linking(2))
                        {
                            channel2.CopyTo(channel1, 6);
                        }
                        break;
                    case 2:
                        channel3.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp2Linking(2))
                        {
                            channel3.CopyTo(channel4, 6);
                        }
                        break;
                    case 3:
                        channel4.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp2Linking(2))
                        {
                            channel4.CopyTo(channel3, 6);
                        }
                        break;
                    case 4:
                        channel5.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        break;
                }

                // With the EQ defeated, every band slider is disabled.
                foreach (Slider slider in grdEqSliders.Children.OfType<Slider>())
                {
                    slider.IsEnabled = false;
                }

                SendDefeatPacket(activeSerialNumber, activeChannel, true);
            }
            else
            {
                switch (activeChannel)
                {
                    case 0:
                        channel1.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp1Linking(2))
                        {
                            channel1.CopyTo(channel2, 6);
                        }
                        break;
                    case 1:
                        channel2.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp1Linking(2))
                        {
                            channel2.CopyTo(channel1, 6);
                        }
                        break;
                    case 2:
                        channel3.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp2Linking(2))
                        {
                            channel3.CopyTo(channel4, 6);
                        }
                        break;
                    case 3:
                        channel4.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        if (CheckAmp2Linking(2))
                        {
                            channel4.CopyTo(channel3, 6);
                        }
                        break;
                    case 4:
                        channel5.SetByName("EQBypass", Convert.ToDouble(defeatOn));
                        break;
                }

                // Because the loop breaks rather than skipping, on channel 5 every slider after
                // the first one above 200 Hz is left as it is, not only that one.
                foreach (Slider slider in grdEqSliders.Children.OfType<Slider>())
                {
                    if (activeChannel == 4 && frequencyValues[slider.TabIndex] > 200.00)         // channel 5 must remain defeated above 200Hz
                    {
                        break;
                    }
                    else
                    {
                        slider.IsEnabled = true;
                    }
                }

                SendDefeatPacket(activeSerialNumber, activeChannel, false);
            }

            EQDefeatUpdating = false;
        }

        /// <summary>
        /// Builds the static frequency grid. It draws vertical lines at 1-2-5 and other round
        /// frequencies between 20 Hz and 10 kHz, adds labels, and draws a 0 dB baseline. It also
        /// sets the scale factors UpdateEQGraph uses.
        /// </summary>
        private void drawEQFrequencies()
        {
            // 20 Hz times 1000 is 20 kHz, so the x axis spans log10(1000) = 3 decades.
            globalDecades = Math.Log10(1000);             // 20 - 20k Hz
            decade2px = cnvsGridLines.Width / globalDecades;  // x axis resolution


            // The y axis spans 40 dB (+20 to -20). The factor is negative because canvas y grows
            // downward; a 200 px high canvas gives -5 px per dB.
            pixelsPerdB = -1 * (cnvsGridLines.Height / 40);   // y axis resolution            

            // Draw in vertical lines of frequency graph
            for (int freq = 20; freq < 20000; freq += 10)
            {
                Line axisLine = new Line();
                axisLine.Stroke = System.Windows.Media.Brushes.White;
                axisLine.X1 = 0.0;
                axisLine.X2 = 0.0;
                axisLine.Y1 = 0.0;
                axisLine.Y2 = cnvsGridLines.Height;
                axisLine.HorizontalAlignment = HorizontalAlignment.Left;
                axisLine.VerticalAlignment = VerticalAlignment.Center;
                // x = log10(f / 20) * decade2px. With a 600 px wide canvas (200 px per decade),
                // 1000 Hz lands at log10(50) * 200 ≈ 340 px.
                Canvas.SetLeft(axisLine, Math.Log10(freq / 20.0) * decade2px);
                axisLine.StrokeThickness = 1.5;
                axisLine.Opacity = 0.75;

                // Just going to add labels in here as well
                Label freqLabel = new Label();
                freqLabel.FontSize = 8;
                freqLabel.FontFamily = new System.Windows.Media.FontFamily("Verdana");
                freqLabel.FontWeight = FontWeights.Bold;
                freqLabel.Foreground = System.Windows.Media.Brushes.White;
                freqLabel.Content = freq.ToString();

                // The loop visits every 10 Hz, but only the listed frequencies draw anything.
                // Labeled ones get a line and a label shifted left to centre the text, and the
                // rest get a line only.
                switch (freq)
                {
                    // 20 Hz sits at x 0, on the canvas edge, so it gets a label but no line.
                    case 20:
                        freqLabel.Content = freq + "Hz";
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 5);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 50:
                        cnvsGridLines.Children.Add(axisLine);
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 10);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 100:
                        cnvsGridLines.Children.Add(axisLine);
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 14);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 200:
                        cnvsGridLines.Children.Add(axisLine);
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 14);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 500:
                        cnvsGridLines.Children.Add(axisLine);
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 14);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 1000:
                        cnvsGridLines.Children.Add(axisLine);
                        freqLabel.Content = "1k";
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 10);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 2000:
                        cnvsGridLines.Children.Add(axisLine);
                        freqLabel.Content = "2k";
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 10);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 5000:
                        cnvsGridLines.Children.Add(axisLine);
                        freqLabel.Content = "5k";
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 10);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;
                    case 10000:
                        cnvsGridLines.Children.Add(axisLine);
                        freqLabel.Content = "10k";
                        Canvas.SetLeft(freqLabel, (Math.Log10(freq / 20.0) * decade2px) - 14);
                        Canvas.SetBottom(freqLabel, -17);
                        cnvsGridLines.Children.Add(freqLabel);
                        break;

                    case 30:
                    case 40:
                    case 60:
                    case 70:
                    case 80:
                    case 90:
                    case 300:
                    case 400:
                    case 600:
                    case 700:
                    case 800:
                    case 900:
                    case 3000:
                    case 4000:
                    case 6000:
                    case 7000:
                    case 8000:
                    case 9000:
                        // Only add in the vertical lines here
                        cnvsGridLines.Children.Add(axisLine);
                        break;

                    default:
                        break;
                }
            }

            // 20k endpoint explicitly here
            Label freqLabel2 = new Label();
            freqLabel2.FontSize = 8;
            freqLabel2.FontFamily = new System.Windows.Media.FontFamily("Verdana");
            freqLabel2.FontWeight = FontWeights.Bold;
            freqLabel2.Foreground = System.Windows.Media.Brushes.White;
            freqLabel2.Content = "20k";
            // The 20k label is anchored to the right edge, because the loop stops before 20000.
            Canvas.SetRight(freqLabel2, -5);
            Canvas.SetBottom(freqLabel2, -17);
            cnvsGridLines.Children.Add(freqLabel2);

            // Add in the x axis for the eq chart
            PointCollection startPoint = new PointCollection();
            Polyline axis = new Polyline();
            System.Windows.Media.Brush axisBrush = new SolidColorBrush(Color.FromRgb(0, 16, 255));
            axis.Opacity = 0.50;
            axis.Stroke = axisBrush;
            axis.StrokeThickness = 2;
            axis.FillRule = FillRule.Nonzero;
            axis.Fill = axisBrush;
            // y 103 is the 0 dB row; UpdateEQGraph maps dB values around this same offset.
            Point tempPoint = new Point(0, 103);
            startPoint.Add(tempPoint);
            tempPoint.X = cnvsGridLines.Width;
            tempPoint.Y = 103;
            startPoint.Add(tempPoint);
            axis.Points = startPoint;
            cnvsGridLines.Children.Add(axis);


            Polyline axisTop = new Polyline();
            System.Windows.Media.Brush axisTopBrush = new SolidColorBrush(Color.FromRgb(0, 16, 255));
            axisTop.Opacity = 1.0;
            axisTop.Stroke = axisTopBrush;
            axisTop.StrokeThickness = 3;
            axisTop.FillRule = FillRule.Nonzero;
            // The opaque top line shares the baseline's points and draws over the translucent one.
            axisTop.Points = startPoint;

            // UpdateEQGraph removes the last two canvas children before adding its two curves. The
            // first call after this method therefore replaces these two polylines, provided
            // nothing else was added in between.
            cnvsGridLines.Children.Add(axisTop);
        }

        /// <summary>
        /// Redraws the combined response. It sums every band's peaking curve, adds the high- and
        /// low-pass crossover responses, maps dB to canvas coordinates, and replaces the last two
        /// canvas children with a filled EQ curve and a yellow crossover line.
        /// </summary>
        public void UpdateEQGraph()
        {
            if (grdEqSliders == null || !window.IsLoaded)
            {
                return;
            }
            // Steps of 0.005 across 3 decades give about 600 log-spaced frequencies per curve.
            // Fixed points at 20 Hz and 20 kHz, both 0 dB, are added at each end.
            double f0 = Math.Log10(20.0);
            double f1 = Math.Log10(20000.0);
            double increment = 0.005;


            PointCollection inPoints = new PointCollection();
            PointCollection fixedPoints = new PointCollection();
            PointCollection plotPoints = new PointCollection();
            PointCollection highPass = new PointCollection();
            PointCollection lowPass = new PointCollection();

            // Loop through sliders first - combine all frequencies into one PointCollection
            foreach (Slider slider in grdEqSliders.Children)
            {
                // Set working variables to populate frequency and GAIN values from current sliders
                double fc = frequencyValues[slider.TabIndex];
                // Each child of grdEqSliders is cast to Slider, so the grid must hold only
                // sliders. Every slider uses Q 4.318 at its frequencyValues entry.
                inPoints.Clear();
                inPoints.Add(new Point(20, 0));
                for (double x = f0; x <= f1; x += increment)
                {
                    double p = Math.Pow(10.0, x);
                    double G = 0.0;

                    // Calculate gain for the given frequency of current slider
                    G = FreqRes(p, fc, 4.318, slider.Value);
                    // Points are kept as (frequency in Hz, dB) here; pixel mapping happens after
                    // summing.
                    inPoints.Add(new Point(p, G));
                }
                inPoints.Add(new Point(20000, 0));

                // inPoints now holds a bezier curve of the frequencies along the Y axis


                // First pass just set fixedPoints equal to True inPoints
                // Subsequent passes add the indexes together
                plotPoints.Clear();
                // plotPoints takes the running sum of all previous bands, and fixedPoints is
                // rebuilt as that sum plus the current band.
                plotPoints = fixedPoints.Clone();
                fixedPoints.Clear();

                // Add loop here for each slider value, equal to the length of sliders
                for (int i = 0; i < inPoints.Count; i++)
                {
                    // On the first slider there is no sum yet, so that band's curve becomes the
                    // sum as it is.
                    if (plotPoints.Count == 0)
                    {
                        fixedPoints = inPoints.Clone();
                        break;
                    }

                    // Pointwise addition is valid because every band is sampled at the same
                    // frequencies and gives the same point count.
                    double sumLevel = inPoints.ElementAt(i).Y + plotPoints.ElementAt(i).Y;
                    fixedPoints.Add(new Point(plotPoints.ElementAt(i).X, sumLevel));
                }
            }

            // Adding crossover settings from polling the amplifier to the eq graph
            plotPoints.Clear();
            plotPoints = fixedPoints.Clone();
            fixedPoints.Clear();
            highPass.Clear();


            // With no sliders, plotPoints is empty, and both curves are drawn without points.
            for (int i = 0; i < plotPoints.Count; i++)
            {
                double highPassData = 0;
                double lowPassData = 0;

                if (highPassActive)
                {
                    // SelectedIndex 0 adds no high-pass term. Otherwise the Butterworth order is
                    // slope / 6, so 24 dB gives order 4.
                    if (cmboHighPassSlope.SelectedIndex != 0 && Convert.ToBoolean(rdoHighPassButterworth.IsChecked))
                    {
                        // Use DSP function
                        highPassData = ButterworthFreqRes(plotPoints.ElementAt(i).X, highPassFreq.Value.Value,
                                      (Convert.ToInt16(cmboHighPassSlope.SelectedItem)) / 6, 1, 0.0);
                    }
                    else if (cmboHighPassSlope.SelectedIndex != 0 && Convert.ToBoolean(rdoHighPassLinkwitz.IsChecked))
                    {
                        // Use this to double the X axis values for Linkwitz slopes
                        highPassData = ButterworthFreqRes(plotPoints.ElementAt(i).X, highPassFreq.Value.Value, Convert.ToInt16(cmboHighPassSlope.SelectedItem) / 12, 1, 0.0) * 2.0;
                    }
                }

                if (lowPassActive)
                {
                    // On channel 5 the low-pass curve is drawn even at SelectedIndex 0, so the
                    // "OFF" text is mapped to order 0 rather than parsed.
                    if ((cmboLowPassSlope.SelectedIndex != 0 && Convert.ToBoolean(rdoLowPassButterworth.IsChecked))
                                                || (activeChannel == 4 && Convert.ToBoolean(rdoLowPassButterworth.IsChecked)))
                    {
                        if (cmboLowPassSlope.SelectedItem != null)
                        {
                            int slopeNum;

                            if (cmboLowPassSlope.SelectedItem.ToString() == "OFF")                // Overflow check when setting to OFF
                            {
                                slopeNum = 0;
                            }
                            else
                            {
                                slopeNum = Convert.ToInt16(cmboLowPassSlope.SelectedItem.ToString());
                            }

                            // Use DSP function
                            lowPassData = ButterworthFreqRes(plotPoints.ElementAt(i).X, lowPassFreq.Value.Value, slopeNum / 6, 0, 0.0);
                        }
                    }
                    else if ((cmboLowPassSlope.SelectedIndex != 0 && Convert.ToBoolean(rdoLowPassLinkwitz.IsChecked))
                                        || (activeChannel == 4 && Convert.ToBoolean(rdoLowPassLinkwitz.IsChecked)))
                    {

                        if (cmboLowPassSlope.SelectedItem != null)
                        {
                            int slopeNum;

                            if (cmboLowPassSlope.SelectedItem.ToString() == "OFF")               // Overflow check when setting to OFF
                            {
                                slopeNum = 0;
                            }
                            else
                            {
                                slopeNum = Convert.ToInt16(cmboLowPassSlope.SelectedItem.ToString());
                            }

                            // A Linkwitz slope is drawn as a Butterworth of half the order with
                            // its dB doubled. For example, 24 dB Linkwitz gives order 2, times 2.
                            lowPassData = ButterworthFreqRes(plotPoints.ElementAt(i).X, lowPassFreq.Value.Value, slopeNum / 12, 0, 0.0) * 2.0;
                        }
                    }
                }


                double sumLevel = 0;

                // With any crossover active, both endpoints are forced to -30 dB, which the clamp
                // below puts at the -20 dB row, so the filled shape closes along the bottom.
                if ((i == 0 || i == plotPoints.Count - 1) && (highPassActive || lowPassActive))
                {
                    sumLevel = -30;
                }
                else
                {
                    sumLevel = plotPoints.ElementAt(i).Y + highPassData + lowPassData;

                    if (highPassActive || lowPassActive)
                    {
                        // highPass gathers the crossover-only response (high plus low pass),
                        // excluding the endpoints. It is drawn as the second curve.
                        highPass.Add(new Point(plotPoints.ElementAt(i).X, highPassData + lowPassData));
                    }
                }

                fixedPoints.Add(new Point(plotPoints.ElementAt(i).X, sumLevel));
            }

            // Clean up initial collections
            plotPoints.Clear();
            lowPass.Clear();

            plotPoints = fixedPoints.Clone();
            // From here, lowPass holds the combined crossover response in Hz and dB, and highPass
            // is reused for its pixel points.
            lowPass = highPass.Clone();


            fixedPoints.Clear();
            highPass.Clear();

            // Now have two lineCollections (plotPoints and lowPass) to scale to chart resolution
            for (int i = 0; i < plotPoints.Count; i++)
            {
                double yValue;
                double xValue;

                // Perform sanity check here for plot point values
                if (plotPoints.ElementAt(i).Y > 20)
                {
                    // dB is mapped to canvas y as dB * pixelsPerdB + 103 and clamped to ±20 dB.
                    // For example, with pixelsPerdB = -5, +6 dB lands at y 73 and -30 dB lands at
                    // the -20 dB position, y 203.
                    yValue = (20 * pixelsPerdB) + 103;
                }
                else if (plotPoints.ElementAt(i).Y < -20)
                {
                    yValue = (-20 * pixelsPerdB) + 103;
                }
                else
                {
                    yValue = (plotPoints.ElementAt(i).Y * pixelsPerdB) + 103;
                }

                // Uses the same log mapping as the grid, so a 20 Hz point lands at x 0.
                xValue = Math.Log10(plotPoints.ElementAt(i).X / 20.0) * decade2px;

                fixedPoints.Add(new Point(xValue, yValue));
            }

            // Remove previous EQ Graph before adding in new points
            cnvsGridLines.Children.RemoveAt(cnvsGridLines.Children.Count - 1);


            // The previous EQ fill and crossover line are the last two children. One is removed
            // before this loop and one after, and the two new curves are added in the same order.
            for (int i = 0; i < lowPass.Count; i++)
            {
                double yValue;
                double xValue;

                if (lowPass.ElementAt(i).Y > 20)
                {
                    yValue = (20 * pixelsPerdB) + 103;
                }
                else if (lowPass.ElementAt(i).Y < -20)
                {
                    yValue = (-20 * pixelsPerdB) + 103;
                }
                else
                {
                    yValue = (lowPass.ElementAt(i).Y * pixelsPerdB) + 103;
                }

                xValue = Math.Log10(lowPass.ElementAt(i).X / 20.0) * decade2px;

                // Only plot values above -20 dB
                if (lowPass.ElementAt(i).Y > -20)
                {
                    // Crossover points at or below -20 dB are dropped, so the yellow line ends
                    // where it reaches the bottom of the chart.
                    highPass.Add(new Point(xValue, yValue));
                }
            }

            // Remove previous EQ Graph before adding in new points
            cnvsGridLines.Children.RemoveAt(cnvsGridLines.Children.Count - 1);

            // Plot points - data values in collection need to be scaled to the number of decades in the x axis
            Polyline targetCurvePolyline = new Polyline();
            // The fill is added before the crossover line, so the line stays the last child and is
            // drawn on top.
            System.Windows.Media.Brush linearPolylineBrush = new SolidColorBrush(Color.FromRgb(0, 16, 255));
            targetCurvePolyline.Opacity = 0.8;
            targetCurvePolyline.Stroke = linearPolylineBrush;
            targetCurvePolyline.Stroke.Opacity = 1;
            targetCurvePolyline.StrokeThickness = 2;
            targetCurvePolyline.FillRule = FillRule.Nonzero;
            targetCurvePolyline.Fill = linearPolylineBrush;
            targetCurvePolyline.Points = fixedPoints;
            cnvsGridLines.Children.Add(targetCurvePolyline);

            // Plot second graph for the high pass values
            Polyline highPassPolyline = new Polyline();
            System.Windows.Media.Brush highPolyBrush = new SolidColorBrush(Color.FromRgb(244, 211, 18));
            highPassPolyline.Opacity = 1;
            highPassPolyline.Stroke = highPolyBrush;
            highPassPolyline.StrokeThickness = 2;
            highPassPolyline.FillRule = FillRule.Nonzero;
            highPassPolyline.Points = highPass;
            cnvsGridLines.Children.Add(highPassPolyline);
        }

        /// <summary>
        /// Returns the dB response at frequency f of a peaking band centred at fc with quality Q
        /// and gain G. A cut is drawn as the mirror image of the boost of the same size.
        /// </summary>
        private double FreqRes(double f, double fc, double Q, double G)
        {
            // EQ filter design formulation
            // Freq x(z)
            double Omega = (2.0 * Math.PI * f);
            // Set X Value
            double omega_c = 2.0 * Math.PI * fc;
            // Freq center
            double A = Math.Pow(10, Math.Abs(G) / 20.0) - 1.0;

            // Magnitude parts
            double p = ((omega_c * omega_c) - (Omega * Omega));
            double w = Omega * (omega_c / Q);
            double xp = (A + 1.0) * w;

            // At f = fc, p is 0 and m = A + 1 = 10^(|G|/20), so the result is exactly |G| (6 dB at
            // centre for G = 6). Far from fc, p dominates, m tends to 1 and the result tends to 0
            // dB. G = 0 gives A = 0 and a flat 0 dB.
            double m = Math.Sqrt(p * p + xp * xp) / Math.Sqrt(p * p + w * w);


            double sumMag = 0.0;

            // Negating the dB for a negative G turns a boost into a cut of the same depth.
            if (G >= 0)
            {
                sumMag = 20.0 * Math.Log10(m);
            }
            else
            {
                sumMag = -20.0 * Math.Log10(m);
            }

            // Y Value
            return sumMag;
        }

        /// <summary>
        /// Sends one band's gain to the device. It does nothing when the channel is not supported
        /// or there is no device handle.
        /// </summary>
        public void SendEQPacket(string serialNumber, byte channel, byte sliderNum, double sliderValue)
        {
            if (CheckChannelSupport(channel) == false || deviceHandle == null)
            {
                return;
            }

            // The header is 0xFF 0x55 and the command byte. The serial number starts at byte 3,
            // leaving room for 14 bytes before the channel at 0x11. The slider number is at 0x12
            // and the 24-bit gain at 0x13 to 0x15.
            byte[] outBuffer = new byte[22];


            WriteOutputString(String.Format("Sending EQ Channel {0}: Slider number: {1} Value: {2}", (channel + 1), (sliderNum + 1), sliderValue));

            // Amplitude conversion to Q23
            double linearAmplitude = (Math.Pow(10, Math.Abs(sliderValue) / 20) - 1) / 4;
            // For example, +6 dB gives (10^0.3 - 1) / 4 ≈ 0.2488, times 2^23 ≈ 2,087,000.
            int ampBitValue = Convert.ToInt32(Math.Pow(2, 23) * linearAmplitude);

            // A cut sends the negated value of the same-size boost. Shifting keeps the two's
            // complement bits.
            if (sliderValue < 0)
            {
                ampBitValue = -ampBitValue;
            }

            // Send packet out to initial write
            outBuffer[0x00] = 0xFF;
            outBuffer[0x01] = 0x55;
            outBuffer[0x02] = (byte)Commands.SetEq;
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, outBuffer, 3, serialNumber.Length);

            // Setting values
            outBuffer[0x11] = channel;
            outBuffer[0x12] = sliderNum;
            // The low 24 bits go out most significant byte first.
            outBuffer[0x13] = (byte)(ampBitValue >> 0x10);
            outBuffer[0x14] = (byte)(ampBitValue >> 0x08);
            outBuffer[0x15] = (byte)(ampBitValue);

            // Send the data
            if (loadingFile)
            {
                // During a file load the packet is resent until WaitForAckFailed returns false, so
                // each band is confirmed before the next one.
                do
                {
                    SendUSB(outBuffer);
                }
                while (WaitForAckFailed());
            }
            else
            {
                // For interactive changes the packet is sent once, without waiting for an
                // acknowledgement.
                SendUSB(outBuffer);
            }
        }

        /// <summary>
        /// Sends the EQ bypass state for one channel. It is skipped during polling or channel
        /// loading, for an unsupported channel, or when there is no device handle.
        /// </summary>
        public void SendDefeatPacket(string serialNumber, byte channel, bool defeatOn)
        {
            if (pollTimeout.Enabled == true || loadingChannel == true || !CheckChannelSupport(channel) || deviceHandle == null)
            {
                return;
            }

            byte[] outBuffer = new byte[19];

            WriteOutputString(String.Format("Sending Defeat Channel {0}: Defeat: {1}", (channel + 1), defeatOn));

            // Send packet out to initial write
            outBuffer[0x00] = 0xFF;
            outBuffer[0x01] = 0x55;
            outBuffer[0x02] = (byte)Commands.DefeatEQ;
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, outBuffer, 3, serialNumber.Length);

            // Setting values
            outBuffer[0x11] = channel;
            // Byte 0x12 is 1 for defeated and 0 for active.
            outBuffer[0x12] = Convert.ToByte(defeatOn);

            // Unlike SendEQPacket, this always resends until WaitForAckFailed returns false.
            do
            {
                SendUSB(outBuffer);
            }
            while (WaitForAckFailed());
        }

        /// <summary>
        /// Requests one band's stored gain from the device. It sends once, without the
        /// channel-support, handle or acknowledgement checks the send methods use. Channel and
        /// slider are zero-based on the wire, and the log shows them plus one.
        /// </summary>
        public void RequestEQValue(string serialNumber, byte channel, byte sliderNum)
        {
            WriteOutputString("Requesting EQ Channel " + (channel + 1) + " Slider: " + (sliderNum + 1));

            byte[] outBuffer = new byte[19];

            // Send packet out to initial write
            outBuffer[0x00] = 0xFF;
            outBuffer[0x01] = 0x55;
            outBuffer[0x02] = (byte)Commands.GetEq;
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, outBuffer, 3, serialNumber.Length);


            outBuffer[0x11] = channel;
            outBuffer[0x12] = sliderNum;
            SendUSB(outBuffer);
        }
    }
}
