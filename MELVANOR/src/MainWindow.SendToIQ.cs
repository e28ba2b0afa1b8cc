/*
 * Pushes the active amplifier's stored settings to the device from a new STA thread. The thread
 * first sends delay, location and crossover packets for the channels that activeModel uses. For
 * units where IsMono() is false, it rebuilds the input-matrix checkboxes in grdMapping, turns them
 * into one input mask per output row, and sends linking and mixer packets for the first amp pair.
 * Four- and five-channel units repeat this for the second pair, and five-channel units also for
 * the sub row. A last UI callback renames the amp if its name changed, locks the Master Out boxes
 * of bridged pairs, refreshes the channel controls and clears loadingFile.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Controls;

namespace MELVANOR
{
    public partial class MainWindow : Window
    {
        #region Methods

        /// <summary>
        /// Sends the active amplifier's properties to the device on a background thread.
        /// </summary>
        private void SendDataToAmp_DoWork()
        {
            // All the work runs on a new thread stored in viewerThread. Control and config updates
            // inside it go through UiInvoke, while the packet sends run on the worker thread
            // itself.
            viewerThread = new Thread(() =>
            {
                // These masks for output rows 0 and 1 are set only inside the stereo block's UI
                // callback and sent only from that block, so they stay 0 whenever IsMono() is
                // true.
                byte inputMaskChan1 = 0;
                byte inputMaskChan2 = 0;

                // This is cleared before the switch so each case builds the bitmask from nothing.
                // Each used channel adds the bit at the position given by its Locate setting.
                activeSpeakerLocations = 0;

                //Send the IQ's properties to the device
                switch (activeModel)
                {
                    //Mono
                    case 0x01:
                    // Models 0x01 and 0x02 share one path that drives only channel index 4, which
                    // is channel5.
                    case 0x02:

                        // This sets a single location bit, for example Channel5Locate = 3 gives 1
                        // << 3 = 8. It also disables channel indices 0 to 3 in the UI, since this
                        // path sends nothing for them.
                        UiInvoke(() =>
                        {
                            activeSpeakerLocations = 1 << config.Channel5Locate;

                            EnableDisableChannel(0, false);
                            EnableDisableChannel(1, false);
                            EnableDisableChannel(2, false);
                            EnableDisableChannel(3, false);
                        });

                        // Packets go out in a fixed order: time delay, speaker location, high-pass
                        // and low-pass frequency, then high-pass and low-pass slope. The Location
                        // value passes through Convert.ToByte, so it must lie in 0 to 255 or an
                        // OverflowException is thrown.
                        SendTimeDelayPacket(activeSerialNumber, 4, channel5.GetByName("delayCh5Val"));
                        SendSpeakerLocation(activeSerialNumber, 4, Convert.ToByte(channel5.GetByName("Location")));
                        // In the three-argument crossover calls, the second byte is 1 with
                        // highPassFreq and 0 with lowPassFreq. Convert.ToInt16 requires the value
                        // to fit in -32768 to 32767.
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)1, Convert.ToInt16(channel5.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)0, Convert.ToInt16(channel5.GetByName("lowPassFreq")));
                        // The four-argument overload adds a 0x00 byte and carries the slope index
                        // instead of a frequency, keeping the same 1 for high-pass and 0 for
                        // low-pass.
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)1, (byte)0x00, Convert.ToInt16(channel5.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)0, (byte)0x00, Convert.ToInt16(channel5.GetByName("lowPassSlopeIndex")));
                        break;

                    //2-Channel
                    case 0x03:

                        // The two-channel path sets bits for channels 1 and 2, for example Locates
                        // 0 and 1 give 1 | 2 = 3. Indices 2 to 4 are disabled because nothing is
                        // sent for them.
                        UiInvoke(() =>
                        {
                            activeSpeakerLocations = (1 << config.Channel1Locate) | (1 << config.Channel2Locate);

                            EnableDisableChannel(2, false);
                            EnableDisableChannel(3, false);
                            EnableDisableChannel(4, false);
                        });

                        // The packet order matches the mono path, but each kind of packet is sent
                        // for index 0 and then index 1 before the next kind starts.
                        SendTimeDelayPacket(activeSerialNumber, 0, channel1.GetByName("delayCh1Val"));
                        SendTimeDelayPacket(activeSerialNumber, 1, channel2.GetByName("delayCh2Val"));
                        SendSpeakerLocation(activeSerialNumber, 0, Convert.ToByte(channel1.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 1, Convert.ToByte(channel2.GetByName("Location")));
                        // The frequency and slope calls are grouped by filter side: both high-pass
                        // frequencies, then both low-pass frequencies, then the slopes in the same
                        // order.
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)1, Convert.ToInt16(channel1.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)1, Convert.ToInt16(channel2.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)0, Convert.ToInt16(channel1.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)0, Convert.ToInt16(channel2.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)1, (byte)0x00, Convert.ToInt16(channel1.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)1, (byte)0x00, Convert.ToInt16(channel2.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)0, (byte)0x00, Convert.ToInt16(channel1.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)0, (byte)0x00, Convert.ToInt16(channel2.GetByName("lowPassSlopeIndex")));
                        break;

                    //4-Channel
                    case 0x04:

                        // The four-channel path sets four location bits, for example Locates 0, 1,
                        // 2, 3 give 0x0F. Only index 4 is disabled.
                        UiInvoke(() =>
                        {
                            activeSpeakerLocations = (1 << config.Channel1Locate) | (1 << config.Channel2Locate) | (1 << config.Channel3Locate) | (1 << config.Channel4Locate);

                            EnableDisableChannel(4, false);
                        });

                        // Channels 1 to 4 map to indices 0 to 3. All delays are sent before all
                        // locations, followed by crossover frequencies and then slopes, high-pass
                        // before low-pass.
                        SendTimeDelayPacket(activeSerialNumber, 0, channel1.GetByName("delayCh1Val"));
                        SendTimeDelayPacket(activeSerialNumber, 1, channel2.GetByName("delayCh2Val"));
                        SendTimeDelayPacket(activeSerialNumber, 2, channel3.GetByName("delayCh3Val"));
                        SendTimeDelayPacket(activeSerialNumber, 3, channel4.GetByName("delayCh4Val"));

                        SendSpeakerLocation(activeSerialNumber, 0, Convert.ToByte(channel1.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 1, Convert.ToByte(channel2.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 2, Convert.ToByte(channel3.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 3, Convert.ToByte(channel4.GetByName("Location")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)1, Convert.ToInt16(channel1.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)1, Convert.ToInt16(channel2.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)1, Convert.ToInt16(channel3.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)1, Convert.ToInt16(channel4.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)0, Convert.ToInt16(channel1.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)0, Convert.ToInt16(channel2.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)0, Convert.ToInt16(channel3.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)0, Convert.ToInt16(channel4.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)1, (byte)0x00, Convert.ToInt16(channel1.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)1, (byte)0x00, Convert.ToInt16(channel2.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)1, (byte)0x00, Convert.ToInt16(channel3.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)1, (byte)0x00, Convert.ToInt16(channel4.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)0, (byte)0x00, Convert.ToInt16(channel1.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)0, (byte)0x00, Convert.ToInt16(channel2.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)0, (byte)0x00, Convert.ToInt16(channel3.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)0, (byte)0x00, Convert.ToInt16(channel4.GetByName("lowPassSlopeIndex")));
                        break;

                    //5-Channel
                    default:

                        // Any activeModel other than 0x01 to 0x04 lands here and is treated as
                        // five channels: all five location bits are set and no channel is
                        // disabled. If two channels share a Locate value their bits coincide, so
                        // the mask then has fewer set bits than channels.
                        UiInvoke(() =>
                        {
                            activeSpeakerLocations = (1 << config.Channel1Locate) | (1 << config.Channel2Locate) | (1 << config.Channel3Locate) | (1 << config.Channel4Locate) | (1 << config.Channel5Locate);
                        });

                        // Indices 0 to 4 map to channel1 to channel5, in the same grouped order as
                        // the four-channel path.
                        SendTimeDelayPacket(activeSerialNumber, 0, channel1.GetByName("delayCh1Val"));
                        SendTimeDelayPacket(activeSerialNumber, 1, channel2.GetByName("delayCh2Val"));
                        SendTimeDelayPacket(activeSerialNumber, 2, channel3.GetByName("delayCh3Val"));
                        SendTimeDelayPacket(activeSerialNumber, 3, channel4.GetByName("delayCh4Val"));
                        SendTimeDelayPacket(activeSerialNumber, 4, channel5.GetByName("delayCh5Val"));

                        SendSpeakerLocation(activeSerialNumber, 0, Convert.ToByte(channel1.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 1, Convert.ToByte(channel2.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 2, Convert.ToByte(channel3.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 3, Convert.ToByte(channel4.GetByName("Location")));
                        SendSpeakerLocation(activeSerialNumber, 4, Convert.ToByte(channel5.GetByName("Location")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)1, Convert.ToInt16(channel1.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)1, Convert.ToInt16(channel2.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)1, Convert.ToInt16(channel3.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)1, Convert.ToInt16(channel4.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)1, Convert.ToInt16(channel5.GetByName("highPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)0, Convert.ToInt16(channel1.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)0, Convert.ToInt16(channel2.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)0, Convert.ToInt16(channel3.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)0, Convert.ToInt16(channel4.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)0, Convert.ToInt16(channel5.GetByName("lowPassFreq")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)1, (byte)0x00, Convert.ToInt16(channel1.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)1, (byte)0x00, Convert.ToInt16(channel2.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)1, (byte)0x00, Convert.ToInt16(channel3.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)1, (byte)0x00, Convert.ToInt16(channel4.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)1, (byte)0x00, Convert.ToInt16(channel5.GetByName("highPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)0, (byte)0, (byte)0x00, Convert.ToInt16(channel1.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)1, (byte)0, (byte)0x00, Convert.ToInt16(channel2.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)2, (byte)0, (byte)0x00, Convert.ToInt16(channel3.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)3, (byte)0, (byte)0x00, Convert.ToInt16(channel4.GetByName("lowPassSlopeIndex")));
                        SendXoverPacket(activeSerialNumber, (byte)4, (byte)0, (byte)0x00, Convert.ToInt16(channel5.GetByName("lowPassSlopeIndex")));
                        break;
                }

                //Send the mixer settings for the 5 channels
                byte inputMaskChan3 = 0;
                // These masks for rows 3 and 4 and the sub row are set only by the
                // four/five-channel block's callback.
                byte inputMaskChan4 = 0;
                // inputMaskChan5 gets bits only when IsFiveChannel() is true inside that callback;
                // otherwise it is sent as 0.
                byte inputMaskChan5 = 0;

                #region Stereo Logic

                // This block runs for every model where IsMono() is false. The SendInputMixer
                // calls at its end read masks written inside the UiInvoke callback, so they depend
                // on that callback having completed first.
                if (!IsMono())
                {
                    //Send the link settings for amp1
                    UiInvoke(() =>
                    {
                        //Check the copy settings to update the input matrix controls for the bridged settings
                        if (amp1.Bridged && amp2.Bridged)
                        {
                            // Tag picks the output row and Uid the input column in grdMapping,
                            // both parsed with Convert.ToByte. The mask bit is 1 << Uid, so a Uid
                            // of 8 or more would make Convert.ToByte throw an OverflowException.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                // Every row 0 and row 1 box is unchecked first, so only the boxes
                                // picked by the next loop remain checked.
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x00) || (Convert.ToByte(bridgedCheckbox.Tag) == 0x01))
                                {
                                    bridgedCheckbox.IsChecked = false;
                                }
                            }
                            // With both amps bridged, rows 0 and 1 both take input column 0, so
                            // inputMaskChan1 and inputMaskChan2 each become 1 << 0 = 0x01.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                //Bridged[0]: Left Input Channel
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x00 || Convert.ToByte(bridgedCheckbox.Tag) == 0x01) && Convert.ToByte(bridgedCheckbox.Uid) == 0x00)
                                {
                                    bridgedCheckbox.IsChecked = true;
                                    // The switch routes the bit to the row's own mask: row 0 goes
                                    // into inputMaskChan1 and row 1 into inputMaskChan2. The
                                    // default case cannot be reached here, because the if already
                                    // limits Tag to 0 or 1.
                                    switch (Convert.ToByte(bridgedCheckbox.Tag))
                                    {
                                        case 0x00:
                                            inputMaskChan1 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;

                                        case 0x01:
                                            inputMaskChan2 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                        //Check the copy settings to update the input matrix controls for the non-bridged settings
                        else
                        {
                            // When the amps are not both bridged, the same clear-then-set pattern
                            // applies, but each row takes its own input.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x00) || (Convert.ToByte(bridgedCheckbox.Tag) == 0x01))
                                {
                                    bridgedCheckbox.IsChecked = false;
                                }
                            }
                            // Row 0 takes column 0 and row 1 takes column 1, giving inputMaskChan1
                            // = 0x01 and inputMaskChan2 = 0x02.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                //Bridged[0]: Left Input Channel
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x00 && Convert.ToByte(bridgedCheckbox.Uid) == 0x00)
                                    || (Convert.ToByte(bridgedCheckbox.Tag) == 0x01 && Convert.ToByte(bridgedCheckbox.Uid) == 0x01))
                                {
                                    // The chosen box is checked so the grid shows the same mapping
                                    // the mask is about to send.
                                    bridgedCheckbox.IsChecked = true;
                                    switch (Convert.ToByte(bridgedCheckbox.Tag))
                                    {
                                        case 0x00:
                                            inputMaskChan1 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;

                                        case 0x01:
                                            inputMaskChan2 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                    });

                    //Ideally want a small delay between packets
                    SendLinkingPacket(activeSerialNumber, 36, 5, amp1.Bridged);
                    // Together with the Bridged packet sent just above with 5, these calls pair 2,
                    // 4, 1 and 0 with EQLink, CompressionLink, XoverLink and LevelLink, all under
                    // the value 36. amp1's flags are read here on the worker thread.
                    SendLinkingPacket(activeSerialNumber, 36, 2, amp1.EQLink);
                    SendLinkingPacket(activeSerialNumber, 36, 4, amp1.CompressionLink);
                    SendLinkingPacket(activeSerialNumber, 36, 1, amp1.XoverLink);
                    SendLinkingPacket(activeSerialNumber, 36, 0, amp1.LevelLink);

                    //Send the settings for the input selects
                    SendInputMixer(activeSerialNumber, 0x00, inputMaskChan1);
                    // Mixer targets 0x00 and 0x01 receive the row 0 and row 1 masks built in the
                    // callback above.
                    SendInputMixer(activeSerialNumber, 0x01, inputMaskChan2);
                }

                #endregion

                #region 4-Channel / 5-Channel Logic

                // This runs for four- and five-channel units after the stereo block. It sets the
                // masks for rows 2 and 3 and, for five channels, the sub row.
                if (IsFourChannel() || IsFiveChannel())
                {
                    //Send the link settings for amp2
                    UiInvoke(() =>
                    {
                        //Check the copy settings to update the input matrix controls for the bridged settings
                        if (amp1.Bridged && amp2.Bridged)
                        {
                            // Rows 2 and 3 are unchecked before any are set, as rows 0 and 1 were.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x02) || (Convert.ToByte(bridgedCheckbox.Tag) == 0x03))
                                {
                                    bridgedCheckbox.IsChecked = false;
                                }
                            }
                            // With both amps bridged, rows 2 and 3 both take input column 1, so
                            // inputMaskChan3 and inputMaskChan4 each become 1 << 1 = 0x02.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                //Bridged[0]: Left Input Channel
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x02 || Convert.ToByte(bridgedCheckbox.Tag) == 0x03) && Convert.ToByte(bridgedCheckbox.Uid) == 0x01)
                                {
                                    bridgedCheckbox.IsChecked = true;
                                    switch (Convert.ToByte(bridgedCheckbox.Tag))
                                    {
                                        case 0x02:
                                            inputMaskChan3 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;

                                        case 0x03:
                                            inputMaskChan4 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                        //Check the copy settings to update the input matrix controls for the non-bridged settings
                        else
                        {
                            // When the amps are not both bridged, the source for rows 2 and 3
                            // depends on config.Amp2SourceSelect.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x02) || (Convert.ToByte(bridgedCheckbox.Tag) == 0x03))
                                {
                                    bridgedCheckbox.IsChecked = false;
                                }
                            }

                            // Amp2SourceSelect 0 maps rows 2 and 3 to columns 0 and 1, giving
                            // masks 0x01 and 0x02. A value of 1 maps them to columns 2 and 3,
                            // giving 0x04 and 0x08. Any other value checks no box in these rows
                            // and leaves both masks 0.
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                //Bridged[0]: Left Input Channel
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x02 && Convert.ToByte(bridgedCheckbox.Uid) == 0x00 && config.Amp2SourceSelect == 0x00) || (Convert.ToByte(bridgedCheckbox.Tag) == 0x03 && Convert.ToByte(bridgedCheckbox.Uid) == 0x01 && config.Amp2SourceSelect == 0x00))
                                {
                                    bridgedCheckbox.IsChecked = true;
                                    switch (Convert.ToByte(bridgedCheckbox.Tag))
                                    {
                                        case 0x02:
                                            inputMaskChan3 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        case 0x03:
                                            inputMaskChan4 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x02 && Convert.ToByte(bridgedCheckbox.Uid) == 0x02 && config.Amp2SourceSelect == 0x01) || (Convert.ToByte(bridgedCheckbox.Tag) == 0x03 && Convert.ToByte(bridgedCheckbox.Uid) == 0x03 && config.Amp2SourceSelect == 0x01))
                                {
                                    // This branch sets the same masks as the one above and differs
                                    // only in which columns satisfy its condition.
                                    bridgedCheckbox.IsChecked = true;
                                    switch (Convert.ToByte(bridgedCheckbox.Tag))
                                    {
                                        case 0x02:
                                            inputMaskChan3 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        case 0x03:
                                            inputMaskChan4 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }

                        //Bridged[4]: Subwoofer Channel
                        if (IsFiveChannel())
                        {
                            //Clear all the sub sources
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                // Row 4 is the sub row. It is cleared the same way before one
                                // source is chosen.
                                if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x04))
                                {
                                    bridgedCheckbox.IsChecked = false;
                                }
                            }
                            //Check the one that's saved or is a default
                            foreach (var bridgedCheckbox in grdMapping.Children.OfType<CheckBox>())
                            {
                                // SubSourceSelect 0 checks columns 0 and 1, giving 0x01 | 0x02 =
                                // 0x03. A value of 1 checks columns 2 and 3, giving 0x04 | 0x08 =
                                // 0x0C. Any other value checks column 4 alone, giving 0x10.
                                switch (config.SubSourceSelect)
                                {
                                    case 0:
                                        //Sub Source Select Ch1
                                        if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x04 && (Convert.ToByte(bridgedCheckbox.Uid) == 0x00 || Convert.ToByte(bridgedCheckbox.Uid) == 0x01)))
                                        {
                                            bridgedCheckbox.IsChecked = true;
                                            // Both columns of a sub source are ORed into one mask,
                                            // which is why inputMaskChan5 can carry two bits.
                                            inputMaskChan5 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                        }
                                        break;
                                    case 1:
                                        //Sub Source Select Ch2
                                        if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x04 && (Convert.ToByte(bridgedCheckbox.Uid) == 0x02 || Convert.ToByte(bridgedCheckbox.Uid) == 0x03)))
                                        {
                                            bridgedCheckbox.IsChecked = true;
                                            inputMaskChan5 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                        }
                                        break;
                                    default:
                                        if ((Convert.ToByte(bridgedCheckbox.Tag) == 0x04 && Convert.ToByte(bridgedCheckbox.Uid) == 0x04))
                                        {
                                            bridgedCheckbox.IsChecked = true;
                                            inputMaskChan5 |= Convert.ToByte(1 << Convert.ToByte(bridgedCheckbox.Uid.ToString()));
                                        }
                                        break;
                                }

                            }
                        }

                        // StopBusyIndicator is called only from this callback, so within this
                        // method it runs only for four- and five-channel units.
                        StopBusyIndicator();
                    });

                    //Ideally want a small delay between packets
                    SendLinkingPacket(activeSerialNumber, 39, 5, amp2.Bridged);
                    // The second pair's linking packets use 39 in place of 36, with the same 5, 2,
                    // 4, 1, 0 pairing for amp2's flags.
                    SendLinkingPacket(activeSerialNumber, 39, 2, amp2.EQLink);
                    SendLinkingPacket(activeSerialNumber, 39, 4, amp2.CompressionLink);
                    SendLinkingPacket(activeSerialNumber, 39, 1, amp2.XoverLink);
                    SendLinkingPacket(activeSerialNumber, 39, 0, amp2.LevelLink);

                    //Settings to set the mixers for comm, rear, and headrest
                    SendInputMixer(activeSerialNumber, 0x02, inputMaskChan3);
                    // Targets 0x02, 0x03 and 0x04 take the masks for rows 2, 3 and 4. For a
                    // four-channel unit the sub row is not built, so 0x04 is sent with mask 0.
                    SendInputMixer(activeSerialNumber, 0x03, inputMaskChan4);
                    SendInputMixer(activeSerialNumber, 0x04, inputMaskChan5);
                }

                #endregion

                // This final UI pass is issued after every packet send above has been made from
                // the worker thread.
                UiInvoke(() =>
                {
                    //Make sure the amp's name is updated in the GUI
                    if (activeName != config.txtAmpName.Text)
                    {
                        // activeName is replaced before the send, so the name packet carries the
                        // new text. It is sent only when the text differs from the current name.
                        activeName = config.txtAmpName.Text;
                        SendAmplifierName(activeSerialNumber, activeName);
                        //Update the amp's name in the list/Selected Amp textbox
                        if (cmboAmpList.Items.Count > 0)
                        {
                            //Set the boolean to let the program know a change was detected
                            updatingList = true;

                            //Retain the current selected item to avoid reseting the combobox index
                            int retainSelectedIndex = cmboAmpList.SelectedIndex;

                            //Update the device names list/combobox
                            string[] temp = deviceComboList[cmboAmpList.SelectedIndex].Split(new string[] { "(IQ" }, StringSplitOptions.None);
                            // Each combo entry must contain "(IQ". The text after it is kept and
                            // the new name is placed before it, for example "Old (IQ4)" splits
                            // into "Old " and "4)" and becomes "New (IQ4)".
                            deviceComboList[cmboAmpList.SelectedIndex] = string.Format("{0} (IQ{1}", activeName, temp[1]);
                            // deviceNameList is indexed by the combo's SelectedIndex, so it must
                            // stay in the same order as deviceComboList.
                            deviceNameList[cmboAmpList.SelectedIndex] = activeName;
                            // Setting ItemsSource to null and back makes the ComboBox rebuild its
                            // items from the edited list. Because that drops the selection, the
                            // index saved in retainSelectedIndex is restored afterwards.
                            cmboAmpList.ItemsSource = null;
                            cmboAmpList.ItemsSource = deviceComboList;

                            //Replace the retained selection and enable the update boolean
                            cmboAmpList.SelectedIndex = retainSelectedIndex;
                            updatingList = false;
                        }
                    }

                    #region Check the bridging checkboxes and disable their Master Out boxes
                    // Master Out boxes tagged 1 are disabled when amp1 is bridged, and those
                    // tagged 3 when amp2 is bridged. Nothing in this loop re-enables a box.
                    foreach (var masterCheckbox in grdMasterCheck.Children.OfType<CheckBox>())
                    {
                        if ((Convert.ToByte(masterCheckbox.Tag) == 1 && amp1.Bridged) || (Convert.ToByte(masterCheckbox.Tag) == 3 && amp2.Bridged))
                        {
                            masterCheckbox.IsEnabled = false;
                        }
                        // Any disabled box is also unchecked, including boxes that were disabled
                        // before this pass.
                        if (masterCheckbox.IsEnabled == false)
                            masterCheckbox.IsChecked = false;
                    }
                    #endregion

                    //Update the GUI channel controls
                    RefreshChannels();

                    //Wait until the EQ sliders are enabled again
                    do
                    {
                    } while (grdEqSliders.IsEnabled == false);

                    //Reallow user input since we are done loading a file
                    loadingFile = false;
                });

                viewerThread.Abort();

                //Start the dispatcher so our threads can execute
                Dispatcher.Run();
            });
            // SetApartmentState has to be called before Start, and WPF needs an STA thread for any
            // UI objects used on it.
            viewerThread.SetApartmentState(ApartmentState.STA);
            // Start returns at once, so the caller continues while the packets are still being
            // sent.
            viewerThread.Start();
        }

        #endregion
    }
}
