/*
 * Holds a device interface class GUID and a managed copy of the Win32 device-interface broadcast
 * header, for marshaling device notifications into this window.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly Guid WinUsbGUID = new Guid("a54e04ad-e06a-4a03-95bb-25aacc4e6cca");

        /// <summary>
        /// Sequential layout keeps the fields in their declared order, so the class marshals onto
        /// the native header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            /// <summary>
            /// Only the first character of the native variable-length name fits here; the rest
            /// follows it in unmanaged memory.
            /// </summary>
            internal short dbcc_name;
        }
    }
}
