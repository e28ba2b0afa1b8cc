using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Methods

        #region System I/O

        #region Auto-Scan Event Handlers

        /// <summary>
        /// Scans the installed HID devices for amplifiers and adds each new one to the device lists.
        /// </summary>
        private void Scan_DoWork(object sender, DoWorkEventArgs e)
        {
            // memberIndex restarts at 0 so every installed HID interface is examined again;
            // amplifiers already listed are skipped further down rather than added twice.
            memberIndex = 0;
            bool success;
            // The member index last polled again after a timeout; each index gets one retry.
            int retriedIndex = -1;

            // The loop ends when memberIndex reaches 128, or earlier when a
            // bootloader device matches or a read returns an error code.
            while (memberIndex < 128)
            {
                //Reset the bootloader VID and PID for this newly opened device
                bootloaderVID = 0x0000;
                bootloaderPID = 0x0000;

                //Open the device at the current MemberIndex
                OpenDevice(memberIndex);

                // scanAbort is cleared for each device so that a timeout on an earlier device does
                // not end this device's read loop early.
                scanAbort = false;
                scanCounter = 0;
                scanTimeout.Start();

                //First check to see if this device is in bootloader mode
                if (bootloaderModeActive)
                {
                    //Check for the bootloader VID PID combination
                    if ((bootloaderVID == (0x15A2)) && (bootloaderPID == (0x0048)))
                    {
                        // The break leaves memberIndex on the bootloader device's index, and no
                        // later devices are scanned.
                        deviceFound = true;
                        break;
                    }
                    else
                    {
                        deviceHandle.Close();
                        readHandle.Close();
                    }
                }
                //Now check if the device is an WELLERO IQ, with an open handle
                else if (DeviceAttributes.VendorID == myVendorID && !deviceHandle.IsInvalid)
                {
                    deviceFound = true;

                    //Make sure this device has not been added previously
                    if (!deviceIndexList.Contains(memberIndex))
                    {
                        // A device is added only if neither its member index nor its device path
                        // is already in the lists.
                        if (!devicePathList.Contains(devicePathName))
                        {
                            //Add the device handle and memberIndex to their respective lists
                            deviceHandleList.Add(deviceHandle);
                            // deviceHandleList, readHandleList and deviceIndexList are appended
                            // together and must stay the same length, because the timeout branch
                            // below removes the last entry of each.
                            readHandleList.Add(readHandle);
                            deviceIndexList.Add(memberIndex);
                            WriteOutputString("Device Found: Requesting Serial # Then Name");
                            WriteOutputString("Adding Amplifier to list:");
                            WriteOutputString(string.Format("Device Path To Add After Getting Name: {0}", devicePathName));
                            WriteOutputString(string.Format("Device Index: {0}", deviceIndexList[deviceIndexList.Count - 1]));
                            WriteOutputString(string.Format("Device Handle: {0}", deviceHandleList[deviceHandleList.Count - 1]));

                            //Get the preparsed data to use in the HidP function calls
                            success = HidD_GetPreparsedData(deviceHandle, out preparsedData);

                            //Get the device's capabilities using the preparsed data
                            int result = 0;
                            result = HidP_GetCaps(preparsedData, ref Capabilities);

                            #region Request Serial Number / Name

                            // The read loop below ends once deviceNameList is as long as
                            // deviceIndexList, which means this device's name has arrived. It also
                            // ends on a timeout or on an error code in lastError.
                            RequestSerialNumber();

                            #endregion

                            #region Auto-Scan For IQ Info

                            do
                            {
                                ReadUSB();
                            } while (deviceNameList.Count < deviceIndexList.Count 
                                && !scanAbort 
                                && !errorCodes.Contains(lastError));

                            // On an error code the whole scan ends here with deviceFound false.
                            if (errorCodes.Contains(lastError))
                            {
                                deviceFound = false;
                                return;
                            }

                            WriteOutputString(string.Format("Device Name: {0}", activeName));
                            WriteOutputString(string.Format("Device Model: {0}", GetAmplifierModel(DeviceAttributes.ProductID)));

                            //If the scan timed out, remove the newly added device handle, index, and leave the while loop
                            if (scanAbort)
                            {
                                WriteOutputString(string.Format("deviceNameList Count: {0} - deviceIndexList Count: {1}", deviceNameList.Count, deviceIndexList.Count));

                                #region Scan Timed Out
                                // The timed-out device's handles are the last entries, removed
                                // below, so they are closed here.
                                deviceHandle.Close();
                                readHandle.Close();

                                // When the timed-out device is the only entry, clearing the lists
                                // removes it, and deviceFound is reset because no amplifier is
                                // left. With other amplifiers still listed, deviceFound stays
                                // true.
                                if (deviceHandleList.Count == 1)
                                {
                                    deviceFound = false;
                                    deviceHandleList.Clear();
                                    deviceIndexList.Clear();
                                    readHandleList.Clear();
                                }
                                else
                                {
                                    //The scan for this device timed out. Remove things added by the scan and decrement the memberIndex.
                                    deviceHandleList.RemoveAt(deviceHandleList.Count - 1);
                                    deviceIndexList.RemoveAt(deviceIndexList.Count - 1);
                                    readHandleList.RemoveAt(readHandleList.Count - 1);
                                }

                                // This cancels the increment at the end of the loop, so the same
                                // member index is opened and polled again. A second timeout on it
                                // moves on to the next index.
                                if (retriedIndex != memberIndex)
                                {
                                    retriedIndex = memberIndex;
                                    memberIndex--;
                                }

                                WriteOutputString("Device Polling Timed Out.");
                                #endregion

                            }

                            #endregion

                            //Reset the vendor ID to prepare for the next device opning
                            DeviceAttributes.VendorID = 0;

                            // The blank line separates each device's entries in the output log.
                            WriteOutputString(string.Empty);
                        }
                        else
                        {
                            //Close the device handle and read handle for this open device
                            deviceHandle.Close();
                            readHandle.Close();
                        }
                    }
                    else
                    {
                        //Close the device handle and read handle for this open device
                        deviceHandle.Close();
                        readHandle.Close();
                    }
                }
                else
                {
                    //Close the device handle and read handle for this open device
                    deviceHandle.Close();
                    readHandle.Close();
                }

                // The timer is stopped before moving on and restarted at the top of the loop for
                // the next index.
                scanTimeout.Stop();
                memberIndex++;
            } //End Of While Loop
        }

        #endregion

        #endregion

        #endregion
    }
}
