using System;
using System.Threading;
using System.Windows;

namespace MELVANOR
{
    /// <summary>
    /// Shows the application's message boxes. IsOpen is true while one of them is showing, so
    /// callers can skip a second box.
    /// </summary>
    public static class MessageBoxWrapper
    {
        private static int openCount;

        public static bool IsOpen
        {
            get { return openCount > 0; }
        }

        /// <summary>
        /// Has no owner, so it can be called from any thread, a crash handler included.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Interlocked.Increment(ref openCount);
            try
            {
                return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
            }
            finally
            {
                Interlocked.Decrement(ref openCount);
            }
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
        {
            return Show(owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(owner, messageBoxText, caption, button, MessageBoxImage.None);
        }

        /// <summary>
        /// A call from a worker thread is run on the owner's dispatcher, because the box must be
        /// shown on the thread that owns its owner.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            if (!owner.Dispatcher.CheckAccess())
            {
                return owner.Dispatcher.Invoke(new Func<MessageBoxResult>(() => Show(owner, messageBoxText, caption, button, icon)));
            }
            Interlocked.Increment(ref openCount);
            try
            {
                return System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon);
            }
            finally
            {
                Interlocked.Decrement(ref openCount);
            }
        }
    }
}
