using System;
using System.Windows;

namespace monochrome;

/// <summary>
/// The entry point. A preferences file that opens without a password (or no file yet) starts the
/// main window; an encrypted one asks for the master password first, and the prompt opens the main
/// window once the password is right.
/// </summary>
public class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App();
        // The first window is built once the dispatcher runs, so that the connections it starts
        // capture the dispatcher's SynchronizationContext and continue on the UI thread.
        app.Startup += (_, _) => (PreferencesManager.SupplyMasterPassword("") ? new MainWindow() : (Window)new MasterPasswordPrompt()).Show();
        app.Run();
    }
}
