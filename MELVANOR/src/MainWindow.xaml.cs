/*
 * Turns a zero-based channel byte into the text label the main window shows for that channel.
 */
using System.IO.Ports;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace MELVANOR
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bytes 0 to 3 give labels numbered one higher, so 2 returns CHANNEL 3.
        /// </summary>
        public string ChannelStrings(byte channel)
        {
            switch(channel)
            {
                case 0:{ return "CHANNEL 1"; }
                case 1:{ return "CHANNEL 2"; }
                case 2:{ return "CHANNEL 3"; }
                case 3:{ return "CHANNEL 4"; }
                // Every other byte value, 4 through 255, returns SUBWOOFER.
                default: { return "SUBWOOFER"; }
            }
        }
    }
}
