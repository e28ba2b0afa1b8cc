namespace Microsoft.Shell
{
    /// <summary>
    /// Win32 window messages, the message type of NativeMethods.MessageHandler.
    /// </summary>
    internal enum WM
    {
    }
}
