using System.Timers;
using System.Windows;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit;

namespace MELVANOR
{
    /// <summary>
    /// Interaction logic for LoadingIndicator.xaml
    /// </summary>
    public partial class LoadingIndicator : Window, IComponentConnector
    {
        // A custom loading dialog that appears while a file is being searched for or downloaded
        public LoadingIndicator(string messageToDisplay)
        {
            this.InitializeComponent();
            loadingFile.BusyContent = messageToDisplay;
            // IsBusy is set once and never cleared here, so the indicator shows for as long as the
            // window is open.
            loadingFile.IsBusy = true;
        }

        /// <summary>
        /// Only the text changes; the busy state stays as it is.
        /// </summary>
        public void SetMessage(string messageToDisplay)
        {
            loadingFile.BusyContent = messageToDisplay;
        }
    }
}
