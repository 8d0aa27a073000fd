/*
 * Reads an optional single startup argument as the installed version and seeds both shared version
 * fields with it; an unparsable argument shuts the application down.
 */
using System;
using System.Windows;

namespace Update
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        public static Version CurrentVersion = Version.Parse("1.0.0.0");

        public static Version LastVersion = Version.Parse("1.0.0.0");

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Only exactly one argument counts; with none or several, both versions stay
                // 1.0.0.0.
                if (e.Args.Length == 1)
                {
                    CurrentVersion = Version.Parse(e.Args[0]);
                    LastVersion = CurrentVersion;
                }
            }
            catch
            {
                Application.Current.Shutdown();
            }

        }
    }

}
