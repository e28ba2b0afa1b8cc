using System.Windows;

namespace MELVANOR
{
    /// <summary>
    /// Asks the user for one line of text.
    /// </summary>
    public partial class InputBox : Window
    {
        public InputBox(string title, string prompt)
        {
            InitializeComponent();
            Title = title;
            txtPrompt.Text = prompt;
            // Focus goes to the input box, so typing starts there at once.
            txtInput.Focus();
        }

        public string GetUserInput()
        {
            return txtInput.Text;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
