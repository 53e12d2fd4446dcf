/*
 * Opens the main window at startup unless SuppressMainWindow was set beforehand.
 */
using System.Windows;

namespace Evrovia.Windows;

public partial class App : Application {
    internal bool SuppressMainWindow { get; set; }
    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        if (!SuppressMainWindow) new MainWindow().Show();
    }
}
