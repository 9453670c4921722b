/*
 * Stores the command-line arguments in a static property at startup. It stays null when none are
 * given, and the main window checks for that.
 */
using System.Windows;

namespace exo2csv
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public static string[] CommandLineArgs { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length == 0) return;
            
            CommandLineArgs = e.Args;
        }
    }
}
