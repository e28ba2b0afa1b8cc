using System.Windows;

namespace MELVANOR
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public partial class AboutMelvanor : Window
    {
        public AboutMelvanor(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            txtVersion.Text = "Version " + VersionInformation.GUIVersion;
        }
    }
}
