/*
 * Copies a driver INF from a fixed folder under Program Files into the Windows driver store
 * through the SetupAPI call SetupCopyOEMInf, then prints a success line or the Windows text for
 * the failure code.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace DriverInstall
{
    class Program
    {
        internal enum OemSourceMediaType
        {
            SPOST_NONE = 0x00000000,
            SPOST_PATH = 0x00000001,
            SPOST_URL = 0x00000002,
            SPOST_MAX = 0x00000003
        }

        internal enum OemCopyStyle
        {
            SP_COPY_NEWER = 0x00000004,
            SP_COPY_NEWER_ONLY = 0x00010000,   
            SP_COPY_OEMINF_CATALOG_ONLY = 0x00040000
        } 

	/// <summary>
	/// SetLastError = true lets Marshal.GetLastWin32Error in Main return this call's error code.
	/// </summary>
	[DllImport("setupapi.dll", SetLastError = true)]
	public static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation, OemSourceMediaType OEMSourceMediaType, OemCopyStyle CopyStyle, string DestinationInfFileName, int DestinationInfFileNameSize, ref int RequiredSize, string DestinationInfFileNameComponent);
        static void Main(string[] args)
        {
	    System.Console.WriteLine("Please wait while the Bootloader driver is being installed.");
	    int requiredSize = 0;
	    string filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\Syvevex Designs\\Melvanor\\Drivers\\Bootloader.inf";
	    // A null destination buffer with size 0 means the name given to the copied INF is not
	    // returned.
	    bool res = SetupCopyOEMInf(filepath, "", OemSourceMediaType.SPOST_NONE, OemCopyStyle.SP_COPY_NEWER, null, 0, ref requiredSize, null);
	    if (!res)
	    {
               	// This is read straight after the failed call, before other interop calls can
               	// overwrite the last-error value.
               	int err = Marshal.GetLastWin32Error();
               	string result = new Win32Exception(err).Message;
               	System.Console.WriteLine(result);
	    }
	    else
            {
               	System.Console.WriteLine("Bootloader Driver installed successfully.");
            }
        }
    }
}
