/*
 * Handles the compressor, channel gain and input-mixer controls of the main window and their USB
 * exchange with the amplifier. UI handlers store edited values into the channel objects, mirroring
 * to the partner channel of a bridged or linked amp pair. They also build fixed-layout packets:
 * 0xFF, 0x55, a command byte, the serial number from byte 3, the channel at byte 17, then values
 * as 24-bit big-endian numbers. Reply handlers decode device values with the inverse of the
 * senders' formulas, store them and issue the next request. Compression replies lead through
 * attack, release and ratio/threshold to the input mixer and then time delay, while gain replies
 * end in a linking request. Each Send method returns without sending while pollTimeout runs, a
 * channel is loading, the channel is unsupported or no device handle is open.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow 
    {
        /// <summary>
        /// Clamps the threshold to -80..10 dB, rounds it to one decimal, moves the hndlComp0 handle
        /// to match and stores the value in the active channel. It also stores into the partner
        /// channel when the pair is bridged or compression-linked (link property 4). No packet is
        /// sent from here.
        /// </summary>
        private void doubleThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DoubleUpDown doubleUpDown = (DoubleUpDown)sender;

            // ValueChanged can fire while the XAML is still loading, before cnvsCompHandles is
            // assigned. A cleared box has no value, so nothing is moved or stored.
            if (cnvsCompHandles == null || doubleUpDown.Value == null)
            {
                return;
            }

            // hndlComp0 is looked up by name in the canvas's name scope; it is the same handle
            // that doubleComp0X moves horizontally.
            Thumb hndlComp0 = (Thumb)cnvsCompHandles.FindName("hndlComp0");

            // Out-of-range entries are written back as the limit, so the box itself shows the
            // clamped value.
            if (doubleThreshold.Value < -80 && doubleThreshold.Value != null)
            {
                doubleThreshold.Value = -80;
            }
            else if (doubleThreshold.Value > 10 && doubleThreshold.Value != null)
            {
                doubleThreshold.Value = 10;
            }

            // Rounding to one decimal keeps the handle position and the stored value on 0.1 dB
            // steps.
            doubleUpDown.Value = Math.Round((double)doubleUpDown.Value,1);

            // 5 px per dB measured down from the top: 10 dB puts the handle at 0 and -80 dB at
            // 450.
            Canvas.SetTop(hndlComp0, ((double)doubleThreshold.Value - 10) * -5);

            // The control's name is the key SetByName stores under; the ratio/threshold
            // SetCompression uses the same literal when decoding replies.
            string sender_name = doubleThreshold.Name;
            // Channels 0 and 1 form the amp1 pair, channels 2 and 3 the amp2 pair, and channel 4
            // has no partner. Any other activeChannel stores nothing.
            switch (activeChannel)
            {
                case 0:
                    channel1.SetByName(sender_name, (double)doubleThreshold.Value);

                    if (amp1.Bridged || CheckAmp1Linking(4))
                    {
                        channel2.SetByName(sender_name, (double)doubleThreshold.Value);
                    }

                    break;
                case 1:
                    channel2.SetByName(sender_name, (double)doubleThreshold.Value);

                    if (amp1.Bridged || CheckAmp1Linking(4))
                    {
                        channel1.SetByName(sender_name, (double)doubleThreshold.Value);
                    }
                    break;
                case 2:
                    channel3.SetByName(sender_name, (double)doubleThreshold.Value);

                    if (amp2.Bridged || CheckAmp2Linking(4))
                    {
                        channel4.SetByName(sender_name, (double)doubleThreshold.Value);
                    }
                    break;
                case 3:
                    channel4.SetByName(sender_name, (double)doubleThreshold.Value);

                    if (amp2.Bridged || CheckAmp2Linking(4))
                    {
                        channel3.SetByName(sender_name, (double)doubleThreshold.Value);
                    }
                    break;
                case 4:
                    channel5.SetByName(sender_name, (double)doubleThreshold.Value);

                    break;
            }
        }

        /// <summary>
        /// Clamps the X box to -80..10 and places hndlComp0 horizontally at 5 px per unit, measured
        /// back from the canvas's right edge. The value is neither stored nor sent.
        /// </summary>
        private void doubleComp0X_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DoubleUpDown doubleUpDown = (DoubleUpDown)sender;

            // A cleared box has no value, so nothing is moved.
            if (cnvsCompHandles == null || doubleUpDown.Value == null)
            {
                return;
            }

            Thumb hndlComp0 = (Thumb)cnvsCompHandles.FindName("hndlComp0");

            if (doubleComp0X.Value < -80 && doubleComp0X.Value != null)
            {
                doubleComp0X.Value = -80;
            }
            else if (doubleComp0X.Value > 10 && doubleComp0X.Value != null)
            {
                doubleComp0X.Value = 10;
            }

            // Example: 10 puts the handle at cnvsCompressor.Width, and -80 puts it at Width minus
            // 450.
            Canvas.SetLeft(hndlComp0, ((double)doubleComp0X.Value - 10) * 5 + cnvsCompressor.Width);
        }

        /// <summary>
        /// Uses the threshold's clamp and vertical mapping for the second handle, hndlComp1,
        /// without storing or sending anything.
        /// </summary>
        private void doubleComp1Y_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DoubleUpDown doubleUpDown = (DoubleUpDown)sender;

            // A cleared box has no value, so nothing is moved.
            if (cnvsCompHandles == null || doubleUpDown.Value == null)
            {
                return;
            }

            Thumb hndlComp1 = (Thumb)cnvsCompHandles.FindName("hndlComp1");

            if (doubleComp1Y.Value < -80 && doubleComp1Y.Value != null)
            {
                doubleComp1Y.Value = -80;
            }
            else if (doubleComp1Y.Value > 10 && doubleComp1Y.Value != null)
            {
                doubleComp1Y.Value = 10;
            }

            Canvas.SetTop(hndlComp1, ((double)doubleComp1Y.Value - 10) * -5);
        }

        /// <summary>
        /// Shared by the attack and release boxes. The box's Name is the storage key and its Tag is
        /// the compression type byte placed in the packet.
        /// </summary>
        private void CompressionTimes_ValueChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            // Values pushed into the box while a channel is being loaded are not echoed back to
            // the device.
            if (loadingChannel) { return; }

            IntegerUpDown intUpDown = (IntegerUpDown)sender;
            // A cleared box has no value, so nothing is stored or sent.
            if (intUpDown.Value == null) { return; }
            string sender_name = intUpDown.Name;

            switch (activeChannel)
            {
                case 0:
                    channel1.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));

                    if (amp1.Bridged || CheckAmp1Linking(4))
                    {
                        channel2.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));
                    }

                    break;
                case 1:
                    channel2.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));

                    if (amp1.Bridged || CheckAmp1Linking(4))
                    {
                        channel1.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));
                    }
                    break;
                case 2:
                    channel3.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));

                    if (amp2.Bridged || CheckAmp2Linking(4))
                    {
                        channel4.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));
                    }
                    break;
                case 3:
                    channel4.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));

                    if (amp2.Bridged || CheckAmp2Linking(4))
                    {
                        channel3.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));
                    }
                    break;
                case 4:
                    channel5.SetByName(sender_name, Convert.ToDouble(intUpDown.Value));
                    break;
            }

            // The packet goes to activeChannel only; the partner update above is a store into the
            // partner's channel object. SendCompressionPacket may block here while it waits for an
            // acknowledgement.
            SendCompressionPacket(activeSerialNumber, activeChannel, Convert.ToByte(intUpDown.Tag), (int)intUpDown.Value);
        }

        /// <summary>
        /// Asks the device for one compression parameter of one channel; a SetCompression overload
        /// decodes the reply and then requests the next value. Bytes 3 to 16 hold the serial, so a
        /// serial longer than 14 characters makes ConstrainedCopy throw.
        /// </summary>
        public void RequestCompressionValue(string serialNumber, byte channel, byte compressionType)
        {
            WriteOutputString("Requesting Compression Channel " + (channel + 1));

            byte[] usbPacket = new byte[19];

            usbPacket[0] = 0xFF;                //Begin
            usbPacket[1] = 0x55;                //SUB
            usbPacket[2] = (byte)Commands.GetCompression;                //RequestCompression
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
            usbPacket[17] = channel;            //Channel
            usbPacket[18] = compressionType;    //Compression Type

            SendUSB(usbPacket);
        }

        /// <summary>
        /// Decodes an attack or release reply (type 0 or 1) into milliseconds, inverting
        /// SendCompressionPacket's encoding. ratio2 equals cos(1/(3·ms)) − 1, so acos(ratio2 + 1)
        /// recovers 1/(3·ms). Example: raw 2,359,547 gives ratio2 ≈ −0.05504, and acos(0.94496) ≈
        /// 0.3333, which yields 1 ms.
        /// </summary>
        public void SetCompression(byte channel, byte compressionType, int attackRelease)
        {
            string compressionName = (compressionType == 0 ? "intAttack" : "intRelease");
            const int MSB = 8388608;

            double n2 = Math.Pow(attackRelease, 2);
            double sample_mult = attackRelease - MSB;

            const double sample_ceil = 16777216;
            double ratio2 = (n2 / (sample_ceil * sample_mult));

            double milliseconds = Math.Round(1 / Math.Acos(ratio2 + 1) / 3);

            switch (channel)
            {
                case 0:
                    channel1.SetByName(compressionName, milliseconds);
                    break;
                case 1:
                    channel2.SetByName(compressionName, milliseconds);
                    break;
                case 2:
                    channel3.SetByName(compressionName, milliseconds);
                    break;
                case 3:
                    channel4.SetByName(compressionName, milliseconds);
                    break;
                case 4:
                    channel5.SetByName(compressionName, milliseconds);
                    break;
            }

            WriteOutputString(string.Format("Process Channel {0} Compression {1} Value: {2}",
                (channel + 1), (compressionType == 0 ? "Attack" : "Release"), milliseconds));

            // When CheckMaxPollingChannel reports true, polling moves to the next compression type
            // (attack 0 → release 1 → ratio/threshold 2). Otherwise the same type is requested for
            // GetNextChannel().
            if (CheckMaxPollingChannel())
            {
                if (compressionType == 0)
                {
                    RequestCompressionValue(activeSerialNumber, GetNextChannel(), 1);
                }
                else if (compressionType == 1)
                {
                    RequestCompressionValue(activeSerialNumber, GetNextChannel(), 2);
                }
            }
            else
            {
                RequestCompressionValue(activeSerialNumber, GetNextChannel(), compressionType);
            }
        }

        /// <summary>
        /// Decodes a ratio/threshold reply. The keys "txtRatio" and "doubleThreshold" must match
        /// the control names used when storing from the UI.
        /// </summary>
        public void SetCompression(byte channel, int ratio, int threshold)
        {
            string tempStr = "";
            UiInvoke(new Action(() => tempStr = "txtRatio"));

            WriteOutputString(string.Format("Process Channel {0} Compression Ratio/Threshold",
                (channel + 1)));

            double ratio2;

            // The device stores the ratio as 2^23·(1 − 1/ratio). Example: raw 6,291,456 gives 1/(1
            // − 0.75) = 4, logged as 4:1.
            ratio2 = 1 / (1 - (ratio / (Math.Pow(2, 23))));


            switch (channel)
            {
                case 0:
                    channel1.SetByName(tempStr, ratio2);
                    break;
                case 1:
                    channel2.SetByName(tempStr, ratio2);
                    break;
                case 2:
                    channel3.SetByName(tempStr, ratio2);
                    break;
                case 3:
                    channel4.SetByName(tempStr, ratio2);
                    break;
                case 4:
                    channel5.SetByName(tempStr, ratio2);
                    break;
            }

            WriteOutputString("Ratio: " + ratio2 + ":1");

            UiInvoke(new Action(() => tempStr = "doubleThreshold"));

            // Converts the threshold from a 2^23-scaled fraction to dB: about 3.0103·(32·t/2^23 −
            // 31) + 15.0515, the inverse of the sender's formula. Example: raw ≈ 2,461,630 gives
            // 32·0.29345 − 31 = −21.61, which becomes −50 dB.
            ratio2 = (10 * Math.Log10(2)) * ((32 * (threshold / Math.Pow(2, 23))) - 31) + (10 * Math.Log10(32));

            switch (channel)
            {
                case 0:
                    channel1.SetByName(tempStr, ratio2);
                    break;
                case 1:
                    channel2.SetByName(tempStr, ratio2);
                    break;
                case 2:
                    channel3.SetByName(tempStr, ratio2);
                    break;
                case 3:
                    channel4.SetByName(tempStr, ratio2);
                    break;
                case 4:
                    channel5.SetByName(tempStr, ratio2);
                    break;
            }
            
            WriteOutputString("Threshold: " + ratio2);

            // After ratio/threshold, the input-mixer checkboxes are reset on the UI thread and the
            // input-mixer poll begins. Otherwise ratio/threshold is requested for the next
            // channel.
            if (CheckMaxPollingChannel())
            {
                UiInvoke(new Action(() => ResetInputMixer()));
                RequestInputMixer(activeSerialNumber, GetNextChannel());
            }
            else
            {
                RequestCompressionValue(activeSerialNumber, GetNextChannel(), 2);
            }
        }

        /// <summary>
        /// Encodes an attack/release time in ms as a 24-bit value: n1 = cos(1/(3·ms)) − 1 and n2 =
        /// 2^23·(n1 + √(n1² − 2·n1)), the root that SetCompression inverts. Example: 1 ms gives n1
        /// ≈ −0.05504 and n2 ≈ 2.36 million.
        /// </summary>
        public void SendCompressionPacket(string serialNumber, byte channel, byte compressionType, int attackRelease)
        {
            // Skips the send while pollTimeout runs, while a channel is loading, for channels
            // CheckChannelSupport rejects, and when no device handle is open.
            if (pollTimeout.Enabled || loadingChannel ||
                !CheckChannelSupport(channel) ||
                deviceHandle == null)
            {
                return;
            }

            byte[] usbPacket = new byte[22];

            WriteOutputString(string.Format("Sending Channel {0} Compression {1} Value: {2}ms.",
                (channel + 1), (compressionType == 0 ? "Attack" : "Release"), attackRelease));
            
            try
            {
                // With 0 ms, 1/0 is infinity and the cosine is NaN, so Convert.ToInt32 throws
                // OverflowException. The empty catch then ends the method after the log line,
                // without sending.
                double n1 = Math.Cos(1 / (3 * (double)attackRelease)) - 1;
                int n2 = System.Convert.ToInt32(Math.Pow(2, 23)*(n1 + Math.Sqrt(Math.Pow(n1, 2) - 2*n1)));

                usbPacket[0] = 0xFF;                //Begin
                usbPacket[1] = 0x55;                //SUB
                usbPacket[2] = (byte)Commands.SetCompression;                //Send Compression
                Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
                usbPacket[17] = channel;             //Channel
                usbPacket[18] = compressionType;     //Compression Type
                // Big-endian 24 bits; each byte cast keeps only the low eight bits of its shift.
                usbPacket[19] = (byte)(n2 >> 16); //Compression Value 1
                usbPacket[20] = (byte)(n2 >> 8);     //Compression Value 2
                usbPacket[21] = (byte)(n2);          //Compression Value 3

                // Resends until WaitForAckFailed returns false: acknowledged, or given up after
                // ackRetries timeouts. This blocks the calling thread for as long as that takes.
                do
                {
                    SendUSB(usbPacket);
                } while (WaitForAckFailed());
            } catch (OverflowException) {}
        }


        /// <summary>
        /// Sends ratio and threshold (compression type 2) together, each as a 24-bit big-endian
        /// value. The ratio is encoded as 2^23·(1 − 1/ratio) and the threshold as 2^23·((dB −
        /// 10·log10 32)/(10·log10 2) + 31)/32. Example: 4:1 encodes as 6,291,456 and −50 dB as
        /// about 2,461,630.
        /// </summary>
        public void SendCompressionPacket(string serialNumber, byte channel, byte compressionType, double ratio, double threshold)
        {
            if (pollTimeout.Enabled || loadingChannel ||
                !CheckChannelSupport(channel) ||
                deviceHandle == null)
            {
                return;
            }

            byte[] usbPacket = new byte[25];

            WriteOutputString(string.Format("Sending Channel {0} Compression Ratio: 1:{1} Threshold: {2} dB.",
                (channel + 1), ratio, threshold));

            int rawValue;

            // An OverflowException from either Convert.ToInt32 leaves the method without sending.
            // For example, ratio 0 gives 1 − 1/0 = −infinity.
            try
            {
                usbPacket[0] = 0xFF;                //Begin
                usbPacket[1] = 0x55;                //SUB
                usbPacket[2] = (byte)Commands.SetCompression;                //Send Compression
                Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
                usbPacket[17] = channel;            //Channel
                usbPacket[18] = compressionType;    //Compression Type

                //Ratio set.
                rawValue = Convert.ToInt32(Math.Pow(2, 23) * (1 - (1 / ratio)));
                usbPacket[19] = (byte)(rawValue >> 16);
                usbPacket[20] = (byte)(rawValue >> 8);
                usbPacket[21] = (byte)(rawValue);    //Compression Value 1

                //Threshold set.
                rawValue = Convert.ToInt32(Math.Pow(2, 23) * ((((threshold - 10 * Math.Log10(32)) / (10 * Math.Log10(2)) + 31) / 32)));
                usbPacket[22] = (byte)(rawValue >> 16);    //Compression Value 2
                usbPacket[23] = (byte)(rawValue >> 8);    //Compression Value 3
                usbPacket[24] = (byte)(rawValue);    //Compression Value 4

                // Blocks until WaitForAckFailed returns false, like the attack/release sender.
                do
                {
                    SendUSB(usbPacket);
                } while (WaitForAckFailed());
            } catch (OverflowException) {}
        }
        
        /// <summary>
        /// Restores compressor defaults for the active channel: threshold −50 dB with the current
        /// ratio field, then attack and release of 1 ms each. Each send may wait for an
        /// acknowledgement, so the three packets go out one after another.
        /// </summary>
        private void CompressionReset()
        {
            double _thresh = -50.0;
            int _attack = 1;
            int _release = 1;

            UiInvoke(new Action(() => doubleThreshold.Value = _thresh));
            SendCompressionPacket(activeSerialNumber, activeChannel, 2, ratio, _thresh);
            SendCompressionPacket(activeSerialNumber, activeChannel, 0, _attack);
            SendCompressionPacket(activeSerialNumber, activeChannel, 1, _release);
        }

        /// <summary>
        /// Stores the level slider (keyed by its Uid) into the active channel. On a bridged or
        /// level-linked pair (link property 0) it copies the whole channel object to its partner.
        /// Sending is deferred: the first change starts gainTimer, and GainTimer_Elapsed sends
        /// whatever the slider then holds, so a drag yields one packet per timer run.
        /// </summary>
        private void SliderLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;
            string sender_name = slider.Uid;

            if (!loadingChannel)
            {
                if (!gainTimer.Enabled && !loadingFile)
                {
                    // Not started during channel or file loading, so values set by loading are not
                    // echoed back to the device.
                    gainTimer.Start();
                }
            }

            switch (activeChannel)
            {
                case 0:
                    channel1.SetByName(sender_name, slider.Value);

                    if (amp1.Bridged || CheckAmp1Linking(0))
                    {
                        channel1.CopyTo(channel2, 0);
                    }

                    break;
                case 1:
                    channel2.SetByName(sender_name, slider.Value);

                    if (amp1.Bridged || CheckAmp1Linking(0))
                    {
                        channel2.CopyTo(channel1, 0);
                    }
                    break;
                case 2:
                    channel3.SetByName(sender_name, slider.Value);

                    if (amp2.Bridged || CheckAmp2Linking(0))
                    {
                        channel3.CopyTo(channel4, 0);
                    }
                    break;
                case 3:
                    channel4.SetByName(sender_name, slider.Value);

                    if (amp2.Bridged || CheckAmp2Linking(0))
                    {
                        channel4.CopyTo(channel3, 0);
                    }
                    break;
                case 4:
                    channel5.SetByName(sender_name, slider.Value);

                    break;
            }
        }

        /// <summary>
        /// Stops the timer so the next slider change can start it again, then reads the slider and
        /// sends its current value through UiInvoke.
        /// </summary>
        private void GainTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            gainTimer.Stop();
            UiInvoke(new Action(() => SendGainPacket(activeSerialNumber, activeChannel, sliderchannelLevel.Value)));
        }

        /// <summary>
        /// SetChannelGain decodes the reply.
        /// </summary>
        public void RequestChannelGain(string serialNumber, byte channel)
        {
            WriteOutputString("Requesting Gain Channel " + (channel + 1));

            byte[] usbPacket = new byte[18];

            usbPacket[0] = 0xFF;                //Begin
            usbPacket[1] = 0x55;                //SUB
            usbPacket[2] = (byte)Commands.GetChannelGain;                //RequestChannelGain
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
            usbPacket[17] = channel;            //Channel

            SendUSB(usbPacket);
        }

        /// <summary>
        /// Decodes a gain reply into dB as 20·log10(gainLevel/(−2^23)·16) + 11, inverting
        /// SendGainPacket. Example: −524,288 gives 1 and so 11 dB. A positive gainLevel makes the
        /// log argument negative, and the resulting NaN is stored as 0.0.
        /// </summary>
        public void SetChannelGain(byte channel, int gainLevel)
        {
            string sender_name = sliderchannelLevel.Uid;
            double gainDb;

            gainDb = 20 * Math.Log10((double)(gainLevel / Math.Pow(-2, 23)) * 16) + 11;
            if (double.IsNaN(gainDb)) { gainDb = 0.0; }

            switch(channel)
            {
                case 0:
                    channel1.SetByName(sender_name, Math.Round(gainDb,1));
                    break;
                case 1:
                    channel2.SetByName(sender_name, Math.Round(gainDb,1));
                    break;
                case 2:
                    channel3.SetByName(sender_name, Math.Round(gainDb,1));
                    break;
                case 3:
                    channel4.SetByName(sender_name, Math.Round(gainDb,1));
                    break;
                case 4:
                    channel5.SetByName(sender_name, Math.Round(gainDb, 1));
                    break;
            }

            WriteOutputString(string.Format("Process Gain Channel {0} Value: {1}", (channel + 1), Math.Round(gainDb,1)));

            // After the last gain channel, polling moves on to linking; otherwise the next
            // channel's gain is requested.
            if (CheckMaxPollingChannel())
            {
                RequestChannelLinking(activeSerialNumber, 0x25, 5);
            }
            else
            {
                RequestChannelGain(activeSerialNumber, GetNextChannel());
            }
        }

        /// <summary>
        /// Encodes dB as −2^23·10^((dB − 11)/20)/16, a negative number whose two's-complement low
        /// 24 bits are sent. Example: 11 dB gives −524,288, sent as F8 00 00.
        /// </summary>
        public void SendGainPacket(string serialNumber, byte channel, double gainValue)
        {
            if (pollTimeout.Enabled || loadingChannel ||
                !CheckChannelSupport(channel) ||
                deviceHandle == null)
            {
                return;
            }

            byte[] usbPacket = new byte[21];

            WriteOutputString(string.Format("Sending Gain Channel {0}: Value: {1}", (channel + 1), gainValue));

            
            int rawValue = Convert.ToInt32(Math.Pow(-2, 23) * (Math.Pow(10, ((gainValue - 11) / 20)) / 16));

            usbPacket[0] = 0xFF;                //Begin
            usbPacket[1] = 0x55;                //SUB
            usbPacket[2] = (byte)Commands.SetChannelGain;                //SendChannelGain
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
            usbPacket[17] = channel;            //Channel
            usbPacket[18] = (byte)(rawValue >> 16);
            usbPacket[19] = (byte)(rawValue >> 8);
            usbPacket[20] = (byte)(rawValue);
            
            // Only file loading waits for acknowledgement. A slider send arriving through
            // GainTimer_Elapsed goes out once, without the retry loop.
            if (loadingFile)
            {
                do
                {
                    SendUSB(usbPacket);
                } while (WaitForAckFailed());
            } else {
                SendUSB(usbPacket);
            }
        }

        /// <summary>
        /// Rebuilds the whole input mask for the clicked box's channel (its Tag) from every
        /// grdMapping checkbox with that Tag, using each box's Uid as the bit number. Ignored
        /// before the window has loaded, during file loading, while finishWizard is set and while
        /// ResetInputMixer is setting boxes.
        /// </summary>
        private void InputMixer_Changed(object sender, RoutedEventArgs e)
        {
            if (!window.IsLoaded || loadingFile ||
                finishWizard || inputMixerResetting)
            {
                return;
            }

            CheckBox checkBox = (CheckBox)sender;
            byte currChannel = Convert.ToByte(checkBox.Tag);
            byte inputMask = 0;

            foreach (CheckBox item in grdMapping.Children.OfType<CheckBox>())
            {
                CheckBox rcaChbox = (CheckBox)item;
                if (Convert.ToByte(rcaChbox.Tag) == currChannel)
                {
                    try
                    {
                        // Example: checked boxes with Uid 0 and 5 give mask 0x21. A box whose Uid
                        // is not a number is skipped.
                        if (Convert.ToBoolean(rcaChbox.IsChecked))
                        {
                            inputMask |= Convert.ToByte(1 << Convert.ToByte(rcaChbox.Uid.ToString()));
                        } else {
                            inputMask &= (byte)~Convert.ToByte(1 << Convert.ToByte(rcaChbox.Uid.ToString()));
                        }
                    } catch (System.FormatException) {}
                }
            }
            
            // SendInputMixer waits for an acknowledgement, so it runs on a worker. currChannel and
            // inputMask are captured locals, so the worker sends this click's values.
            BackgroundWorker backgroundMixer = new BackgroundWorker();
            backgroundMixer.DoWork += new DoWorkEventHandler((_sender, _e) =>
            {
                SendInputMixer(activeSerialNumber, currChannel, inputMask);
            });
            backgroundMixer.RunWorkerAsync();
            

            // On a bridged pair, the Uid-5 box is mirrored to the partner channel's Uid-5 box:
            // channels 0↔1 for amp1 and 2↔3 for amp2.
            if (amp1.Bridged)
            {
                if ((currChannel == 0 || currChannel == 1) && Convert.ToByte(checkBox.Uid) == 5)
                {
                    foreach (CheckBox item in grdMapping.Children.OfType<CheckBox>())
                    {
                        CheckBox rcaChbox = (CheckBox)item;
                        if (currChannel == 0)
                        {
                            if (Convert.ToByte(rcaChbox.Tag) == 1 && Convert.ToByte(rcaChbox.Uid) == 5)
                            {
                                rcaChbox.IsChecked = checkBox.IsChecked;
                            }
                        }
                        else
                        {
                            if (Convert.ToByte(rcaChbox.Tag) == 0 && Convert.ToByte(rcaChbox.Uid) == 5)
                            {
                                rcaChbox.IsChecked = checkBox.IsChecked;
                            }
                        }
                    }
                }
            }

            if (amp2.Bridged)
            {
                if ((currChannel == 2 || currChannel == 3) && Convert.ToByte(checkBox.Uid) == 5)
                {
                    foreach (CheckBox item in grdMapping.Children.OfType<CheckBox>())
                    {
                        CheckBox rcaChbox = (CheckBox)item;
                        if (currChannel == 2)
                        {
                            if (Convert.ToByte(rcaChbox.Tag) == 3 && Convert.ToByte(rcaChbox.Uid) == 5)
                            {
                                rcaChbox.IsChecked = checkBox.IsChecked;
                            }
                        }
                        else
                        {
                            if (Convert.ToByte(rcaChbox.Tag) == 2 && Convert.ToByte(rcaChbox.Uid) == 5)
                            {
                                rcaChbox.IsChecked = checkBox.IsChecked;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SetInputMixer decodes the reply.
        /// </summary>
        public void RequestInputMixer(string serialNumber, byte channel)
        {
            WriteOutputString("Requesting Input Mixer Channel " + (channel + 1));

            byte[] usbPacket = new byte[18];

            usbPacket[0] = 0xFF;                //Begin
            usbPacket[1] = 0x55;                //SUB
            usbPacket[2] = (byte)Commands.GetInputMixer;                //RequestInputMixer
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
            usbPacket[17] = channel;            //Channel

            SendUSB(usbPacket);
        }

        /// <summary>
        /// Sets each checkbox of the given channel from the bit of rcaMask numbered by the box's
        /// Uid. Example: mask 0x03 checks Uid 0 and 1 and clears the rest. Boxes of other channels
        /// are left alone.
        /// </summary>
        public void SetInputMixer(byte channel, byte rcaMask)
        {
            foreach (CheckBox item in grdMapping.Children.OfType<CheckBox>())
            {
                byte checkboxChannel = Convert.ToByte(item.Tag);

                if (checkboxChannel == channel)
                {
                    byte checkboxPosition = Convert.ToByte(item.Uid);

                    if (Convert.ToBoolean((rcaMask) & Convert.ToByte(1 << checkboxPosition)))
                    {
                        item.IsChecked = true;
                    }
                    else
                    {
                        item.IsChecked = false;
                    }
                }
            }

            WriteOutputString(string.Format("Process Input Mixer Channel {0}: RCA Mask: {1}",
                (channel + 1), rcaMask));

            // After the last channel, polling moves on to time delay.
            if (CheckMaxPollingChannel())
            {
                RequestTimeDelay(activeSerialNumber, GetNextChannel());
            }
            else
            {
                RequestInputMixer(activeSerialNumber, GetNextChannel());
            }
        }

        /// <summary>
        /// Waits in the acknowledgement loop, which is why InputMixer_Changed and
        /// SendResetInputMixer call it from a BackgroundWorker.
        /// </summary>
        public void SendInputMixer(string serialNumber, byte channel, byte rcaMask)
        {
            if (pollTimeout.Enabled || loadingChannel ||
                !CheckChannelSupport(channel) ||
                deviceHandle == null)
            {
                return;
            }

            byte[] usbPacket = new byte[19];

            WriteOutputString(string.Format("Sending Input Mixer Channel {0} RCA Mask: {1}",
                (channel + 1), rcaMask));

            usbPacket[0] = 0xFF;                //Begin
            usbPacket[1] = 0x55;                //SUB
            usbPacket[2] = (byte)Commands.SetInputMixer;                //SendInputMixer
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
            usbPacket[17] = channel;            //Channel
            usbPacket[18] = rcaMask;            //RCA Values

            do
            {
                SendUSB(usbPacket);
            } while (WaitForAckFailed());
        }

        /// <summary>
        /// Sets the default routing on the UI, where each channel n (Tag 0..4) is fed only by input
        /// n (Uid n). inputMixerResetting is raised meanwhile so InputMixer_Changed ignores the
        /// resulting check changes and sends nothing. Boxes with other Tags are untouched.
        /// </summary>
        public void ResetInputMixer()
        {
            WriteOutputString("Resetting Input Mixer");
            inputMixerResetting = true;

            foreach (CheckBox item in grdMapping.Children.OfType<CheckBox>())
            {
                switch((byte)Convert.ToByte(item.Tag.ToString()))
                {
                    case 0:
                        if (Convert.ToByte(item.Uid.ToString()) == 0) { item.IsChecked = true; }
                        else { item.IsChecked = false; }
                        break;
                    case 1:
                        if (Convert.ToByte(item.Uid.ToString()) == 1) { item.IsChecked = true; }
                        else { item.IsChecked = false; }
                        break;
                    case 2:
                        if (Convert.ToByte(item.Uid.ToString()) == 2) { item.IsChecked = true; }
                        else { item.IsChecked = false; }
                        break;
                    case 3:
                        if (Convert.ToByte(item.Uid.ToString()) == 3) { item.IsChecked = true; }
                        else { item.IsChecked = false; }
                        break;
                    case 4:
                        if (Convert.ToByte(item.Uid.ToString()) == 4) { item.IsChecked = true; }
                        else { item.IsChecked = false; }
                        break;
                }
            }

            inputMixerResetting = false;
        }

        /// <summary>
        /// Sends the same default routing to the device with masks 0x01, 0x02, 0x04, 0x08 and 0x10,
        /// setting bit n for channel n. Channels 0–1 are sent unless the unit is mono, 2–3 on four-
        /// and five-channel units, and 4 on mono and five-channel units.
        /// </summary>
        public void SendResetInputMixer()
        {
            BackgroundWorker backgroundReset = new BackgroundWorker();
            backgroundReset.DoWork += new DoWorkEventHandler((sender, e) =>
            {
                if (!IsMono())
                {
                    SendInputMixer(activeSerialNumber, 0, 0x01);
                    SendInputMixer(activeSerialNumber, 1, 0x02);
                }
                if (IsFourChannel() || IsFiveChannel())
                {
                    SendInputMixer(activeSerialNumber, 2, 0x04);
                    SendInputMixer(activeSerialNumber, 3, 0x08);
                }
                if (IsMono() || IsFiveChannel())
                {
                    SendInputMixer(activeSerialNumber, 4, 0x10);
                }
                
            });
            backgroundReset.RunWorkerAsync();
        }
        
        /// <summary>
        /// Maps a link property code to an amp1 flag: 0 LevelLink, 1 XoverLink, 2 EQLink, 4
        /// CompressionLink. Any other code, 3 included, counts as unlinked.
        /// </summary>
        private bool CheckAmp1Linking(byte linkProperty)
        {
            switch (linkProperty)
            {
                case 0:
                    return amp1.LevelLink;
                case 1:
                    return amp1.XoverLink;
                case 2:
                    return amp1.EQLink;
                case 4:
                    return amp1.CompressionLink;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same code mapping for amp2, the amp used for channels 2 and 3.
        /// </summary>
        private bool CheckAmp2Linking(byte linkProperty)
        {
            switch (linkProperty)
            {
                case 0:
                    return amp2.LevelLink;
                case 1:
                    return amp2.XoverLink;
                case 2:
                    return amp2.EQLink;
                case 4:
                    return amp2.CompressionLink;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The command byte is Amp1LinkRequest when linkLocation equals it, and Amp2LinkRequest for
        /// any other value. linkType goes in byte 17, where the other requests put the channel.
        /// </summary>
        public void RequestChannelLinking(string serialNumber, byte linkLocation, byte linkType)
        {
            WriteOutputString("Requesting Linking");

            byte[] usbPacket = new byte[18];

            usbPacket[0] = 0xFF;                //Begin
            usbPacket[1] = 0x55;                //SUB
            usbPacket[2] = (linkLocation == Amp1LinkRequest ? Amp1LinkRequest : Amp2LinkRequest);                //RequestChannelLevelLinking
            Array.ConstrainedCopy(GetBytes(serialNumber), 0, usbPacket, 3, serialNumber.Length); //Serial Number
            usbPacket[17] = linkType;           //LinkingType

            SendUSB(usbPacket);
        }
    }
}
