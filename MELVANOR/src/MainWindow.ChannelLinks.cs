using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.IO.Ports;
using System.Windows.Threading;





namespace MELVANOR
{
	/// <summary>
	/// First page of the application. It will provide selections for each amplifier settings and routing. 
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Links each non-bridged amp's channel pair (1→2, 3→4) for level, crossover, EQ and
		/// compression, as set by the settings checkboxes. When a link turns on, the device is sent
		/// the source channel's values and the copy is made in memory.
		/// </summary>
		private void ApplyLinkSettings(object sender, RoutedEventArgs e)
		{
			// These flags are shared by both amp blocks. The amp2 block overwrites them only from
			// its own checkboxes.
			bool tempLevelCheck = false;
			bool tempXoverCheck = false;
			bool tempEqCheck = false;
			bool tempCompCheck = false;

			changesMade = true;

			//if amplifier ARE NOT bridged
			if (!amp1.Bridged)
			{
				// The flags are read after this call, so they only hold the checkbox state if
				// UiInvoke has run the delegate by then.
				UiInvoke(new Action(() =>
				{
					foreach (CheckBox chkAmp1 in settings.stkAmp1.Children.OfType<CheckBox>())
					{
						// Tags 0, 2 and 4 are level, EQ and compression. Any other tag counts as
						// crossover, so with several such boxes the last one read wins.
						byte tempStkId = Convert.ToByte(chkAmp1.Tag);
						switch (tempStkId)
						{
							case 0:
								// IsChecked.Value throws if a checkbox is left in the
								// indeterminate (null) state.
								tempLevelCheck = chkAmp1.IsChecked.Value;
								break;
							case 2:
								tempEqCheck = chkAmp1.IsChecked.Value;
								break;
							case 4:
								tempCompCheck = chkAmp1.IsChecked.Value;
								break;
							default:
								tempXoverCheck = chkAmp1.IsChecked.Value;
								break;
						}
					}
				}));

				//pake ini buat apply level ke channel
				if (!amp1.LevelLink && tempLevelCheck)
				{
					//apply the original channel 1 level to channel 2
					SendGainPacket(activeSerialNumber, 1, channel1.GetByName("channelLevel"));
				}
				
				//level check
				if (amp1.LevelLink != tempLevelCheck)
				{
					// This must stay after the push above, which tests the old flag. Set it
					// earlier and the values would never be sent.
					amp1.LevelLink = tempLevelCheck;
					if (amp1.LevelLink)
					{
						// The section numbers passed to CopyTo (0 level, 1 crossover, 2 EQ, 4
						// compression) match the checkbox tags and the link packet index.
						channel1.CopyTo(channel2, 0);//level
						//refresh GUI if channel 2 selected
						if (activeChannel == 1)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 1)
									{
										// Unchecking and rechecking raises Checked again, so the
										// already selected channel 2 (index 1) view reloads with
										// the copied values.
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x24, 0, amp1.LevelLink);
				}
				
				//pake ini buat apply filters ke channel 2
				if (!amp1.XoverLink && tempXoverCheck)
				{
					// Channel index 1 is channel 2. The third argument is 1 for high-pass and 0
					// for low-pass.
					SendXoverPacket(activeSerialNumber, 1, 1, (int)channel1.GetByName("highPassFreq"));
					SendXoverPacket(activeSerialNumber, 1, 0, (int)channel1.GetByName("lowPassFreq"));

					byte tempCurve = Convert.ToByte(channel1.GetByName("highPassCurveType"));
					// Convert.ToInt16 throws OverflowException for a stored index outside the
					// Int16 range.
					int tempSlopeIndex = Convert.ToInt16(channel1.GetByName("highPassSlopeIndex"));
					// Curve type 0 steps 6 per slope index and every other type steps 12. For
					// example, index 3 sends 18 for curve 0 and 36 otherwise.
					SendXoverPacket(activeSerialNumber, 1, 1, tempCurve,
						((tempCurve == 0) ? tempSlopeIndex * 6 : tempSlopeIndex * 12));

					tempCurve = Convert.ToByte(channel1.GetByName("lowPassCurveType"));
					tempSlopeIndex = Convert.ToInt16(channel1.GetByName("lowPassSlopeIndex"));
					SendXoverPacket(activeSerialNumber, 1, 0, tempCurve,
						((tempCurve == 0) ? tempSlopeIndex * 6 : tempSlopeIndex * 12));
				}
				
				//crossover check
				if (amp1.XoverLink != tempXoverCheck)
				{
					amp1.XoverLink = tempXoverCheck;
					if (amp1.XoverLink)
					{
						channel1.CopyTo(channel2, 1);//crossover level
						//refresh GUI if channel 2 selected
						if (activeChannel == 1)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 1)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x24, 1, amp1.XoverLink);
				}

				//equalization check
				if (amp1.EQLink != tempEqCheck)
				{
					amp1.EQLink = tempEqCheck;
					if (amp1.EQLink)
					{
						channel1.CopyTo(channel2, 2);//equalization
						//refresh GUI if channel 2 selected
						if (activeChannel == 1)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 1)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x24, 2, amp1.EQLink);
				}
				
				//compression check
				if (!amp1.CompressionLink && tempCompCheck)
				{
					//apply the original channel 1 compression settings to channel 2
					SendCompressionPacket(activeSerialNumber, 1, 0, (int)channel1.GetByName("intAttack"));
					SendCompressionPacket(activeSerialNumber, 1, 1, (int)channel1.GetByName("intRelease"));
					// Ratio and threshold go in one packet under index 2.
					SendCompressionPacket(activeSerialNumber, 1, 2, channel1.GetByName("txtRatio"), channel1.GetByName("doubleThreshold"));
				}

				//compression check
				if (amp1.CompressionLink != tempCompCheck)
				{
					amp1.CompressionLink = tempCompCheck;
					if (amp1.CompressionLink)
					{
						channel1.CopyTo(channel2, 4);//compression
						//refresh GUI if channel 2 selected
						if (activeChannel == 1)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 1)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x24, 4, amp1.CompressionLink);
				}
			}//end if statement for amp1 checkboxes

			//IF AMPLIFIER 2 FILTER SETTINGS ARE DIFFERENT (AND AMP2 IS AVAILABLE)
			if (!amp2.Bridged)
			{
				// These are the same steps as amp1, applied to channel 3→4 (indices 2→3) with link
				// code 0x27.
				UiInvoke(new Action(() =>
				{
					foreach (CheckBox chkAmp2 in settings.stkAmp2.Children.OfType<CheckBox>())
					{
						byte tempStkId = Convert.ToByte(chkAmp2.Tag);
						switch (tempStkId)
						{
							case 0:
								tempLevelCheck = chkAmp2.IsChecked.Value;
								break;
							case 2:
								tempEqCheck = chkAmp2.IsChecked.Value;
								break;
							case 4:
								tempCompCheck = chkAmp2.IsChecked.Value;
								break;
							default:
								tempXoverCheck = chkAmp2.IsChecked.Value;
								break;
						}
					}
				}));

				//pake ini buat apply level ke channel
				if (!amp2.LevelLink && tempLevelCheck)
				{
					//apply the original channel 3 level to channel 4
					SendGainPacket(activeSerialNumber, 3, channel3.GetByName("channelLevel"));
				}
				
				//level check
				if (amp2.LevelLink != tempLevelCheck)
				{
					amp2.LevelLink = tempLevelCheck;
					if (amp2.LevelLink)
					{
						channel3.CopyTo(channel4, 0);//level
						//refresh GUI if channel 4 selected
						if (activeChannel == 3)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 3)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x27, 0, amp2.LevelLink);
				}
				
				//pake ini buat apply filters ke channel 4
				if (!amp2.XoverLink && tempXoverCheck)
				{
					SendXoverPacket(activeSerialNumber, 3, 1, (int)channel3.GetByName("highPassFreq"));
					SendXoverPacket(activeSerialNumber, 3, 0, (int)channel3.GetByName("lowPassFreq"));

					byte tempCurve = Convert.ToByte(channel3.GetByName("highPassCurveType"));
					int tempSlopeIndex = Convert.ToInt16(channel3.GetByName("highPassSlopeIndex"));
					SendXoverPacket(activeSerialNumber, 3, 1, tempCurve,
						((tempCurve == 0) ? tempSlopeIndex * 6 : tempSlopeIndex * 12));

					tempCurve = Convert.ToByte(channel3.GetByName("lowPassCurveType"));
					tempSlopeIndex = Convert.ToInt16(channel3.GetByName("lowPassSlopeIndex"));
					SendXoverPacket(activeSerialNumber, 3, 0, tempCurve,
						((tempCurve == 0) ? tempSlopeIndex * 6 : tempSlopeIndex * 12));
				}

				//crossover check
				if (amp2.XoverLink != tempXoverCheck)
				{
					amp2.XoverLink = tempXoverCheck;
					if (amp2.XoverLink)
					{
						channel3.CopyTo(channel4, 1);//crossover level
						//refresh GUI if channel 4 selected
						if (activeChannel == 3)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 3)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x27, 1, amp2.XoverLink);
				}

				//equalization check
				if (amp2.EQLink != tempEqCheck)
				{
					amp2.EQLink = tempEqCheck;
					if (amp2.EQLink)
					{
						channel3.CopyTo(channel4, 2);//equalization
						//refresh GUI if channel 4 selected
						if (activeChannel == 3)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 3)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x27, 2, amp2.EQLink);
				}
				
				//compression check
				if (!amp2.CompressionLink && tempCompCheck)
				{
					//apply the original channel 3 compression settings to channel 4
					SendCompressionPacket(activeSerialNumber, 3, 0, (int)channel3.GetByName("intAttack"));
					SendCompressionPacket(activeSerialNumber, 3, 1, (int)channel3.GetByName("intRelease"));
					SendCompressionPacket(activeSerialNumber, 3, 2, channel3.GetByName("txtRatio"), channel3.GetByName("doubleThreshold"));
				}

				//compression check
				if (amp2.CompressionLink != tempCompCheck)
				{
					amp2.CompressionLink = tempCompCheck;
					if (amp2.CompressionLink)
					{
						channel3.CopyTo(channel4, 4);//compression
						//refresh GUI if channel 4 selected
						if (activeChannel == 3)
						{
							UiInvoke(new Action(() =>
							{
								foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
								{
									if (btn.IsVisible && Convert.ToByte(btn.Tag) == 3)
									{
										btn.IsChecked = false;
										btn.IsChecked = true;
									}
								}
							}));
						}
					}
					//send data to amp, no pop up box
					SendLinkingPacket(activeSerialNumber, 0x27, 4, amp2.CompressionLink);
				}
			}//end if statement for amp2 checkboxes
			UiInvoke(new Action(delegate()
			{
				   // The name is only sent and the list only rebuilt when the text actually
				   // changed.
				   if (activeName != settings.txtAmpName.Text)
				   {
					   activeName = settings.txtAmpName.Text;
					   SendAmplifierName(activeSerialNumber, activeName);
					   //update the amp list item
					   if (cmboAmpList.Items.Count > 0)
					   {
						   // This stays true while the list is rebuilt and is cleared at the end.
						   // Resetting ItemsSource drops the selection, so the index is saved
						   // first and restored.
						   updatingList = true;
						   int tempIndex = cmboAmpList.SelectedIndex;
						   // The entry must contain "(IQ", otherwise index 1 is out of range. "Old
						   // (IQ…" becomes "New (IQ…", with everything after the first "(IQ" kept.
						   string[] tempComboParts = deviceComboList[cmboAmpList.SelectedIndex].Split(new string[] { "(IQ" }, StringSplitOptions.None);
						   deviceComboList[cmboAmpList.SelectedIndex] = activeName + " (IQ" + tempComboParts[1];
						   deviceNameList[cmboAmpList.SelectedIndex] = activeName;

						   // Clearing first forces WPF to rebind, because assigning the same list
						   // instance again would not refresh the items.
						   cmboAmpList.ItemsSource = null;
						   cmboAmpList.ItemsSource = deviceComboList;
						   cmboAmpList.SelectedIndex = tempIndex;
						   updatingList = false;
					   }
				   }

				   //reload grid
				   foreach (RadioButton btn in grdChannels.Children.OfType<RadioButton>())
				   {
					   // Only the first checked channel is re-toggled, so whichever channel is
					   // shown reloads once after all copies.
					   if (btn.IsChecked.Value)
					   {
						   btn.IsChecked = false;
						   btn.IsChecked = true;
						   break;
					   }
				   }

				   // The busy indicator and GUI are only released here, after every packet above
				   // has been sent.
				   StopBusyIndicator();
				   EnableGUI();
			   }));
			viewerThread.Abort();
			// Dispatcher.Run starts a message loop on this thread and does not return until its
			// dispatcher shuts down.
			System.Windows.Threading.Dispatcher.Run();
		}//end ApplyLinkSettings
	}
}
