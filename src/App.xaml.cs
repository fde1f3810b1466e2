/*
 * Saves nonempty command-line arguments in application properties under "Args" for the main window
 * to read.
 */
using System.Windows;

namespace DesktopLauncher {

    public partial class App : Application {

        protected override void OnStartup(StartupEventArgs e) {
            if (e.Args != null && e.Args.Length > 0) {
                Properties["Args"] = e.Args;
            }
            base.OnStartup(e);
        }
    }
}
