namespace Microsoft.Shell
{
    /// <summary>
    /// Win32 window messages, the message type of NativeMethods.MessageHandler. No message is
    /// handled yet, so no member is declared.
    /// </summary>
    internal enum WM
    {
    }
}
