using System.Windows;

namespace MELVANOR
{
    /// <summary>
    /// The application: starts MainWindow (StartupUri) and holds the shared resources.
    /// </summary>
    public partial class App : Application
    {
    }
}
